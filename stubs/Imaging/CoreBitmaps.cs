// Stands in for Obnevio.Imaging.Core (not shipped): the core bitmap objects, each holding decoded
// pixels in a System.Drawing bitmap; every operation makes a new bitmap from its source.
using System;
using System.Drawing;
using System.Windows;
using Obnevio.Imaging;
using MediaPixelFormat = System.Windows.Media.PixelFormat;

namespace Obnevio.Imaging.Core
{
    public class LfBitmapSource : IDisposable
    {
        internal Bitmap Pixels { get; set; }

        internal LfBitmapSource(Bitmap pixels)
        {
            Pixels = pixels;
        }

        public int Width => Pixels.Width;

        public int Height => Pixels.Height;

        /// <summary>WPF pixel format: needs PresentationCore.</summary>
        public MediaPixelFormat Format => MediaFormats.ToMedia(Pixels.PixelFormat);

        public void Dispose()
        {
            Pixels?.Dispose();
            Pixels = null;
        }
    }

    /// <summary>A bitmap decoded from encoded image data (PNG, JPEG, TIFF, BMP, GIF).</summary>
    public class LfWriteableBitmap : LfBitmapSource
    {
        public LfWriteableBitmap(byte[] imageData) : base(GdiImaging.Decode(imageData)) { }
    }

    public class LfResizedBitmap : LfBitmapSource
    {
        public LfResizedBitmap(LfBitmapSource source, double width, double height, LfiResizeOptions options)
            : base(GdiImaging.Resize(source.Pixels, (int)Math.Round(width), (int)Math.Round(height), GdiImaging.Interpolation(options))) { }
    }

    public class LfCroppedBitmap : LfBitmapSource
    {
        public LfCroppedBitmap(LfBitmapSource source, Int32Rect rect)
            : base(GdiImaging.Crop(source.Pixels, rect.X, rect.Y, rect.Width, rect.Height)) { }
    }

    /// <summary>Converted to another colour depth; the target is a WPF pixel format (needs PresentationCore).</summary>
    public class LfFormatConvertedBitmap : LfBitmapSource
    {
        public LfFormatConvertedBitmap(LfBitmapSource source, MediaPixelFormat format)
            : base(GdiImaging.Convert(source.Pixels, MediaFormats.ToDepth(format))) { }
    }

    /// <summary>Rotated clockwise by the given degrees.</summary>
    public class LfRotatedBitmap : LfBitmapSource
    {
        public LfRotatedBitmap(LfBitmapSource source, double degrees, LfiRotationOptions options)
            : base(GdiImaging.Rotate(source.Pixels, degrees, options == LfiRotationOptions.LfiResizeOptionPreserveSize,
                options == LfiRotationOptions.Bicubic ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic : System.Drawing.Drawing2D.InterpolationMode.Bilinear)) { }
    }
}
