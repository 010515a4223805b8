// Stand-in for a scanner plug-in: no scanner or TWAIN driver is driven; "scanning" writes a blank
// (white) page as a BMP file, a temporary one that the program deletes when it ends, and returns its path.
using System;
using System.IO;
using PelbeTro.Plugin;

namespace TwainScanner
{
    /// <summary>
    /// The scanner plug-in the program finds in its Plugins folder.
    /// </summary>
    public class TwainScanner : ITwainPlugin
    {
        private const int PageWidth = 850;
        private const int PageHeight = 1100;
        private const int PixelsPerMeter = 3937; // 100 dpi

        /// <summary>
        /// Acquires a page: writes a blank 24-bit BMP of a letter page at 100 dpi to a temporary
        /// file, named with "__temporary_twain__" in the user's application data folder, where the
        /// program deletes it when it ends (App.OnExit), and returns its path.
        /// </summary>
        public static object RunPlugin()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "__temporary_twain__" + Guid.NewGuid().ToString("N") + ".bmp");
            int stride = (PageWidth * 3 + 3) & ~3;
            int imageSize = stride * PageHeight;

            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // BITMAPFILEHEADER
                writer.Write((byte)'B');
                writer.Write((byte)'M');
                writer.Write(14 + 40 + imageSize);
                writer.Write(0);
                writer.Write(14 + 40);
                // BITMAPINFOHEADER
                writer.Write(40);
                writer.Write(PageWidth);
                writer.Write(PageHeight);
                writer.Write((short)1);
                writer.Write((short)24);
                writer.Write(0);
                writer.Write(imageSize);
                writer.Write(PixelsPerMeter);
                writer.Write(PixelsPerMeter);
                writer.Write(0);
                writer.Write(0);
                // White rows (the padding bytes are white too).
                byte[] row = new byte[stride];
                for (int i = 0; i < stride; i++)
                    row[i] = 0xFF;
                for (int y = 0; y < PageHeight; y++)
                    writer.Write(row);
            }
            return path;
        }
    }
}
