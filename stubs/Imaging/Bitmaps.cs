// Stands in for Obnevio.Imaging (not shipped): the bitmap sources the parts wrap around the core
// bitmaps (Obnevio.Imaging.Core), with resize, crop, rotate, colour conversion and pixel blending.
using System;
using System.IO;
using System.Windows;
using Obnevio.Imaging.Core;
using MediaPixelFormat = System.Windows.Media.PixelFormat;

namespace Obnevio.Imaging
{
    public enum LfiResizeOptions { None, Bicubic, Fant, HighQuality, Highest, Shrink }

    /// <summary>PreserveSize keeps the source size (corners cut); the others grow to hold the rotated image.</summary>
    public enum LfiRotationOptions { Resize, Bicubic, LfiResizeOptionPreserveSize, RotateAboutTopLeftCorner }

    /// <summary>Options of LfiWriteableBitmap.BlendPixels; the blend weight is the mask's brightness.</summary>
    public class AlphaBlendOptions { }

    public class LfiBitmapSource : IDisposable
    {
        public LfiBitmapSource(LfBitmapSource coreBitmap)
        {
            CoreBitmap = coreBitmap;
        }

        public LfBitmapSource CoreBitmap { get; }

        public int PixelWidth => CoreBitmap.Width;

        public int PixelHeight => CoreBitmap.Height;

        public double DpiX => CoreBitmap.Pixels.HorizontalResolution;

        /// <summary>WPF pixel format: needs PresentationCore.</summary>
        public MediaPixelFormat Format => CoreBitmap.Format;

        public void Dispose()
        {
            CoreBitmap.Dispose();
        }
    }

    public class LfiWriteableBitmap : LfiBitmapSource
    {
        public LfiWriteableBitmap(byte[] imageData) : base(new LfWriteableBitmap(imageData)) { }

        public LfiWriteableBitmap(Stream stream) : base(new LfBitmapSource(GdiImaging.Decode(stream, 0))) { }

        /// <summary>A file URL is read at its local path; a plain path as written (LocalPath turns a '\' in a file name into '/').</summary>
        public LfiWriteableBitmap(Uri file)
            : this(File.ReadAllBytes(file.OriginalString.StartsWith(Uri.UriSchemeFile + ":", StringComparison.OrdinalIgnoreCase) ? file.LocalPath : file.OriginalString)) { }

        /// <summary>Copies a WPF bitmap (needs PresentationCore).</summary>
        public LfiWriteableBitmap(System.Windows.Media.Imaging.FormatConvertedBitmap source) : base(new LfBitmapSource(MediaFormats.FromMedia(source))) { }

        public LfiWriteableBitmap(LfiBitmapSource source)
            : base(new LfBitmapSource(GdiImaging.Copy(source.CoreBitmap.Pixels, source.CoreBitmap.Pixels.PixelFormat))) { }

        /// <summary>Multiplies the pixels of the rectangle by the colour, as a highlighter does (the colour is WPF's).</summary>
        public void DrawHighlight(Int32Rect rect, System.Windows.Media.Color color)
        {
            int[] pixels = GdiImaging.ReadArgb(CoreBitmap.Pixels);
            ForEach(rect, (x, y) =>
            {
                int i = y * PixelWidth + x;
                int p = pixels[i];
                pixels[i] = (p & unchecked((int)0xFF000000)) | (((p >> 16) & 0xFF) * color.R / 255 << 16) | (((p >> 8) & 0xFF) * color.G / 255 << 8) | ((p & 0xFF) * color.B / 255);
            });
            Replace(pixels);
        }

        /// <summary>
        /// Blends the source image into the rectangle, weighted pixel by pixel by the mask's brightness
        /// (white: source, black: this image). Mask and source are read from the given offsets.
        /// </summary>
        public void BlendPixels(Int32Rect rect, LfiBitmapSource mask, int maskX, int maskY, LfiBitmapSource source, int sourceX, int sourceY, AlphaBlendOptions options)
        {
            int[] pixels = GdiImaging.ReadArgb(CoreBitmap.Pixels);
            int[] maskPixels = GdiImaging.ReadArgb(mask.CoreBitmap.Pixels);
            int[] sourcePixels = GdiImaging.ReadArgb(source.CoreBitmap.Pixels);
            ForEach(rect, (x, y) =>
            {
                int mx = maskX + x - rect.X, my = maskY + y - rect.Y, sx = sourceX + x - rect.X, sy = sourceY + y - rect.Y;
                if (mx >= mask.PixelWidth || my >= mask.PixelHeight || sx >= source.PixelWidth || sy >= source.PixelHeight || mx < 0 || my < 0 || sx < 0 || sy < 0)
                {
                    return;
                }
                int m = maskPixels[my * mask.PixelWidth + mx], s = sourcePixels[sy * source.PixelWidth + sx], d = pixels[y * PixelWidth + x];
                int weight = (((m >> 16) & 0xFF) + ((m >> 8) & 0xFF) + (m & 0xFF)) / 3;
                int blended = unchecked((int)0xFF000000);
                for (int shift = 0; shift < 24; shift += 8)
                {
                    blended |= ((((s >> shift) & 0xFF) * weight + ((d >> shift) & 0xFF) * (255 - weight)) / 255) << shift;
                }
                pixels[y * PixelWidth + x] = blended;
            });
            Replace(pixels);
        }

        private void ForEach(Int32Rect rect, Action<int, int> visit)
        {
            for (int y = Math.Max(0, rect.Y); y < Math.Min(PixelHeight, rect.Y + rect.Height); y++)
            {
                for (int x = Math.Max(0, rect.X); x < Math.Min(PixelWidth, rect.X + rect.Width); x++)
                {
                    visit(x, y);
                }
            }
        }

        private void Replace(int[] pixels)
        {
            System.Drawing.Bitmap old = CoreBitmap.Pixels;
            CoreBitmap.Pixels = GdiImaging.FromArgb(pixels, PixelWidth, PixelHeight, old.HorizontalResolution, old.VerticalResolution);
            old.Dispose();
        }
    }

    public class LfiResizedBitmap : LfiBitmapSource
    {
        public LfiResizedBitmap(LfiBitmapSource source, int width, int height, LfiResizeOptions options)
            : base(new LfResizedBitmap(source.CoreBitmap, width, height, options)) { }
    }

    public class LfiCroppedBitmap : LfiBitmapSource
    {
        public LfiCroppedBitmap(LfiBitmapSource source, Int32Rect rect) : base(new LfCroppedBitmap(source.CoreBitmap, rect)) { }
    }

    /// <summary>Rotated clockwise by the given degrees.</summary>
    public class LfiRotatedBitmap : LfiBitmapSource
    {
        public LfiRotatedBitmap(LfiBitmapSource source, double degrees, LfiRotationOptions options)
            : base(new LfRotatedBitmap(source.CoreBitmap, degrees, options)) { }
    }

    /// <summary>Converted to another colour depth given as a WPF pixel format (needs PresentationCore).</summary>
    public class LfiFormatConvertedBitmap : LfiBitmapSource
    {
        public LfiFormatConvertedBitmap(LfiBitmapSource source, MediaPixelFormat format)
            : base(new LfFormatConvertedBitmap(source.CoreBitmap, format)) { }
    }
}
