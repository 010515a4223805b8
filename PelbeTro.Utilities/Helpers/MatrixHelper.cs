using System.Windows;
using System.Windows.Media;

namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// Builds transform matrices.
    /// </summary>
    public static class MatrixHelper
    {
        /// <summary>
        /// Returns the matrix that scales <paramref name="source"/> evenly into the box of at
        /// most <paramref name="width"/> by <paramref name="height"/> at the top left corner of
        /// <paramref name="destination"/> (no larger than it), centred in that box.
        /// </summary>
        public static Matrix Fit(Rect destination, Rect source, double width, double height)
        {
            Matrix matrix = Matrix.Identity;
            if (destination.IsEmpty || source.IsEmpty || source.Width <= 0.0 || source.Height <= 0.0)
                return matrix;
            width = System.Math.Min(width, destination.Width);
            height = System.Math.Min(height, destination.Height);
            double scale = System.Math.Min(width / source.Width, height / source.Height);
            matrix.Translate(-source.X - source.Width * 0.5, -source.Y - source.Height * 0.5);
            matrix.Scale(scale, scale);
            matrix.Translate(destination.X + width * 0.5, destination.Y + height * 0.5);
            return matrix;
        }
    }
}
