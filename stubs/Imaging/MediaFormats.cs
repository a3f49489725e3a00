// Stands in for the Obnevio.Imaging library's use of WPF pixel formats: maps
// System.Windows.Media.PixelFormat (PresentationCore) to and from System.Drawing depths.
// Mono has no PresentationCore, so every call that reaches this class fails there (see README).
using System.Windows.Media;
using DrawingFormat = System.Drawing.Imaging.PixelFormat;

namespace Obnevio.Imaging
{
    internal static class MediaFormats
    {
        internal static PixelFormat ToMedia(DrawingFormat format)
        {
            switch (format)
            {
                case DrawingFormat.Format1bppIndexed: return PixelFormats.Indexed1;
                case DrawingFormat.Format4bppIndexed: return PixelFormats.Indexed4;
                case DrawingFormat.Format8bppIndexed: return PixelFormats.Indexed8;
                case DrawingFormat.Format24bppRgb: return PixelFormats.Bgr24;
                case DrawingFormat.Format32bppRgb: return PixelFormats.Bgr32;
                case DrawingFormat.Format32bppPArgb: return PixelFormats.Pbgra32;
                default: return PixelFormats.Bgra32;
            }
        }

        internal static Depth ToDepth(PixelFormat format)
        {
            if (format == PixelFormats.Indexed1 || format == PixelFormats.BlackWhite || format == PixelFormats.Indexed2)
            {
                return Depth.BlackWhite;
            }
            if (format == PixelFormats.Indexed4 || format == PixelFormats.Gray4 || format == PixelFormats.Gray2)
            {
                return Depth.Gray4;
            }
            if (format == PixelFormats.Indexed8)
            {
                return Depth.Indexed8;
            }
            if (format == PixelFormats.Gray8)
            {
                return Depth.Gray8;
            }
            if (format == PixelFormats.Rgb24 || format == PixelFormats.Bgr24)
            {
                return Depth.Rgb24;
            }
            return Depth.Argb32;
        }

        /// <summary>Copies a WPF bitmap into a System.Drawing one.</summary>
        internal static System.Drawing.Bitmap FromMedia(System.Windows.Media.Imaging.BitmapSource source)
        {
            var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var pixels = new int[bgra.PixelWidth * bgra.PixelHeight];
            bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
            return GdiImaging.FromArgb(pixels, bgra.PixelWidth, bgra.PixelHeight, (float)bgra.DpiX, (float)bgra.DpiY);
        }
    }
}
