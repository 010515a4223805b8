using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace PelbeTro.Design
{
    /// <summary>
    /// The "cfXaml" clipboard format: a vector drawing given as the XAML of a canvas (or of a
    /// viewbox holding one), as drawing programs copy it.
    /// </summary>
    public static class CfXaml
    {
        /// <summary>
        /// Reads the drawing of <paramref name="stream"/> from its start and returns it in a
        /// viewbox, which scales it uniformly to the size it is given. The stream is closed
        /// afterwards when <paramref name="closeStream"/> is true.
        /// </summary>
        public static Viewbox Load(Stream stream, bool closeStream)
        {
            object drawing;
            try
            {
                stream.Position = 0;
                drawing = XamlReader.Load(stream);
            }
            finally
            {
                if (closeStream)
                    stream.Close();
            }
            Viewbox viewbox = drawing as Viewbox;
            if (viewbox == null)
            {
                viewbox = new Viewbox();
                viewbox.Child = (UIElement)drawing;
            }
            return viewbox;
        }
    }
}
