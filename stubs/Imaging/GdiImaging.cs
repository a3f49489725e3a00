// Stands in for the pixel work of the Obnevio.Imaging bitmap library (not shipped): decode, resize,
// crop, rotate, colour-depth reduction and encoding, done with System.Drawing (libgdiplus on Mono).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;

namespace Obnevio.Imaging
{
    /// <summary>Target depth of a colour conversion, in System.Drawing terms.</summary>
    internal enum Depth { BlackWhite, Gray4, Indexed8, Gray8, Rgb24, Argb32 }

    internal static class GdiImaging
    {
        internal static Bitmap Decode(byte[] data)
        {
            // GDI+ reads the stream lazily, so the bitmap gets a copy of the decoded pixels.
            using (var ms = new MemoryStream(data))
            using (var decoded = new Bitmap(ms))
            {
                return decoded.PixelFormat == PixelFormat.DontCare ? ReadTiff(ms, 0, decoded) : Copy(decoded, decoded.PixelFormat);
            }
        }

        internal static Bitmap Decode(Stream stream, int frame)
        {
            using (var decoded = new Bitmap(stream))
            {
                return Frame(decoded, stream, frame);
            }
        }

        /// <summary>A copy of one frame of a bitmap already decoded from the stream.</summary>
        internal static Bitmap Frame(Bitmap decoded, Stream stream, int frame)
        {
            if (decoded.PixelFormat == PixelFormat.DontCare)
            {
                return ReadTiff(stream, frame, decoded);
            }
            if (frame > 0)
            {
                decoded.SelectActiveFrame(FrameDimension.Page, frame);
            }
            return Copy(decoded, decoded.PixelFormat);
        }

        /// <summary>
        /// Reads one TIFF frame as 32-bit ARGB with LibTiff.NET: libgdiplus opens grey and black-and-white
        /// TIFFs with no pixel format, and no later call can use such a bitmap.
        /// </summary>
        private static Bitmap ReadTiff(Stream stream, int frame, Bitmap decoded)
        {
            var data = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(data);
            data.Position = 0;
            using (Tiff tiff = Tiff.ClientOpen("page", "r", data, new TiffStream()))
            {
                tiff.SetDirectory((short)frame);
                int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                var raster = new int[width * height];
                tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT);
                int[] argb = raster.Select(p => Tiff.GetA(p) << 24 | Tiff.GetR(p) << 16 | Tiff.GetG(p) << 8 | Tiff.GetB(p)).ToArray();
                return FromArgb(argb, width, height, decoded.HorizontalResolution, decoded.VerticalResolution);
            }
        }

        /// <summary>Copies the pixels; indexed formats are kept by cloning, others are redrawn.</summary>
        internal static Bitmap Copy(Bitmap source, PixelFormat format)
        {
            if ((format & PixelFormat.Indexed) != 0)
            {
                return source.Clone(new Rectangle(0, 0, source.Width, source.Height), format);
            }
            return Draw(source, source.Width, source.Height, format, InterpolationMode.NearestNeighbor, g => g.DrawImage(source, 0, 0, source.Width, source.Height));
        }

        private static Bitmap Draw(Bitmap source, int width, int height, PixelFormat format, InterpolationMode mode, Action<Graphics> paint)
        {
            var target = new Bitmap(Math.Max(1, width), Math.Max(1, height), format == PixelFormat.Format24bppRgb ? format : PixelFormat.Format32bppArgb);
            SetResolution(target, source.HorizontalResolution, source.VerticalResolution);
            using (var g = Graphics.FromImage(target))
            {
                g.InterpolationMode = mode;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                if (format == PixelFormat.Format24bppRgb)
                {
                    g.Clear(Color.White);
                }
                paint(g);
            }
            return target;
        }

        /// <summary>Keeps the source resolution; images that carry none get 96 dpi.</summary>
        private static void SetResolution(Bitmap target, float dpiX, float dpiY)
        {
            target.SetResolution(dpiX > 0 ? dpiX : 96, dpiY > 0 ? dpiY : 96);
        }

        internal static Bitmap Resize(Bitmap source, int width, int height, InterpolationMode mode)
        {
            return Draw(source, width, height, PixelFormat.Format32bppArgb, mode,
                g => g.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel));
        }

        internal static Bitmap Crop(Bitmap source, int x, int y, int width, int height)
        {
            return Draw(source, width, height, PixelFormat.Format32bppArgb, InterpolationMode.NearestNeighbor,
                g => g.DrawImage(source, new Rectangle(0, 0, width, height), x, y, width, height, GraphicsUnit.Pixel));
        }

        /// <summary>
        /// Rotates clockwise by the given degrees. With keepSize the result has the source's size and
        /// the corners are cut; otherwise it grows to hold the whole rotated image.
        /// </summary>
        internal static Bitmap Rotate(Bitmap source, double degrees, bool keepSize, InterpolationMode mode)
        {
            double turn = ((degrees % 360) + 360) % 360;
            if (!keepSize && turn % 90 == 0)
            {
                Bitmap copy = Draw(source, source.Width, source.Height, PixelFormat.Format32bppArgb, mode, g => g.DrawImage(source, 0, 0, source.Width, source.Height));
                copy.RotateFlip(turn == 90 ? RotateFlipType.Rotate90FlipNone : turn == 180 ? RotateFlipType.Rotate180FlipNone
                    : turn == 270 ? RotateFlipType.Rotate270FlipNone : RotateFlipType.RotateNoneFlipNone);
                return copy;
            }
            double rad = turn * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(rad)), sin = Math.Abs(Math.Sin(rad));
            int width = keepSize ? source.Width : (int)Math.Round(source.Width * cos + source.Height * sin);
            int height = keepSize ? source.Height : (int)Math.Round(source.Width * sin + source.Height * cos);
            return Draw(source, width, height, PixelFormat.Format32bppArgb, mode, g =>
            {
                g.TranslateTransform(width / 2f, height / 2f);
                g.RotateTransform((float)turn);
                g.DrawImage(source, -source.Width / 2f, -source.Height / 2f, source.Width, source.Height);
            });
        }

        internal static Bitmap Convert(Bitmap source, Depth depth)
        {
            if (depth == Depth.Rgb24 || depth == Depth.Argb32)
            {
                return Copy(source, depth == Depth.Rgb24 ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb);
            }
            PixelFormat format = depth == Depth.BlackWhite ? PixelFormat.Format1bppIndexed
                : depth == Depth.Gray4 ? PixelFormat.Format4bppIndexed : PixelFormat.Format8bppIndexed;
            int bits = Image.GetPixelFormatSize(format);
            int[] argb = ReadArgb(source);
            var target = new Bitmap(source.Width, source.Height, format);
            SetResolution(target, source.HorizontalResolution, source.VerticalResolution);
            ColorPalette palette = target.Palette;
            for (int i = 0; i < palette.Entries.Length; i++)
            {
                palette.Entries[i] = PaletteColor(depth, i);
            }
            target.Palette = palette;
            BitmapData data = target.LockBits(new Rectangle(0, 0, target.Width, target.Height), ImageLockMode.WriteOnly, format);
            var row = new byte[data.Stride];
            for (int y = 0; y < target.Height; y++)
            {
                Array.Clear(row, 0, row.Length);
                for (int x = 0; x < target.Width; x++)
                {
                    int index = PaletteIndex(depth, Color.FromArgb(argb[y * source.Width + x]));
                    int bit = x * bits;
                    row[bit / 8] |= (byte)(index << (8 - bits - bit % 8));
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            target.UnlockBits(data);
            return target;
        }

        private static Color PaletteColor(Depth depth, int i)
        {
            switch (depth)
            {
                case Depth.BlackWhite: return i == 0 ? Color.Black : Color.White;
                case Depth.Gray4: return Color.FromArgb(i * 17, i * 17, i * 17);
                case Depth.Gray8: return Color.FromArgb(i, i, i);
                default: return i < 216 ? Color.FromArgb(i / 36 * 51, i / 6 % 6 * 51, i % 6 * 51) : Color.FromArgb((i - 216) * 255 / 39, (i - 216) * 255 / 39, (i - 216) * 255 / 39);
            }
        }

        private static int PaletteIndex(Depth depth, Color c)
        {
            int gray = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
            switch (depth)
            {
                case Depth.BlackWhite: return gray >= 128 ? 1 : 0;
                case Depth.Gray4: return (gray + 8) / 17;
                case Depth.Gray8: return gray;
                default: return (c.R + 25) / 51 * 36 + (c.G + 25) / 51 * 6 + (c.B + 25) / 51;
            }
        }

        internal static int[] ReadArgb(Bitmap source)
        {
            using (Bitmap argb = Copy(source, PixelFormat.Format32bppArgb))
            {
                BitmapData data = argb.LockBits(new Rectangle(0, 0, argb.Width, argb.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var pixels = new int[argb.Width * argb.Height];
                for (int y = 0; y < argb.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * argb.Width, argb.Width);
                }
                argb.UnlockBits(data);
                return pixels;
            }
        }

        internal static Bitmap FromArgb(int[] pixels, int width, int height, float dpiX, float dpiY)
        {
            var target = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            SetResolution(target, dpiX, dpiY);
            BitmapData data = target.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(pixels, y * width, data.Scan0 + y * data.Stride, width);
            }
            target.UnlockBits(data);
            return target;
        }

        internal static InterpolationMode Interpolation(LfiResizeOptions options)
        {
            switch (options)
            {
                case LfiResizeOptions.None: return InterpolationMode.NearestNeighbor;
                case LfiResizeOptions.Bicubic: return InterpolationMode.Bicubic;
                case LfiResizeOptions.Fant: return InterpolationMode.HighQualityBilinear;
                default: return InterpolationMode.HighQualityBicubic;
            }
        }

        /// <summary>Encodes one bitmap; JPEG quality is a percent, the codec picks the TIFF compression.</summary>
        internal static void Encode(Bitmap bitmap, LfiContainerFormat format, LfiBitmapCodec codec, int quality, Stream output)
        {
            ImageFormat imageFormat = ToImageFormat(format);
            var parameters = new EncoderParameters(1);
            Bitmap toSave = bitmap;
            try
            {
                if (imageFormat.Equals(ImageFormat.Jpeg))
                {
                    // JPEG holds no palette or alpha.
                    toSave = Copy(bitmap, PixelFormat.Format24bppRgb);
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Max(1, Math.Min(100, quality)));
                }
                else if (imageFormat.Equals(ImageFormat.Tiff))
                {
                    EncoderValue compression = codec == LfiBitmapCodec.TiffG4 ? EncoderValue.CompressionCCITT4 : EncoderValue.CompressionLZW;
                    if (compression == EncoderValue.CompressionCCITT4 && bitmap.PixelFormat != PixelFormat.Format1bppIndexed)
                    {
                        toSave = Convert(bitmap, Depth.BlackWhite);
                    }
                    parameters.Param[0] = new EncoderParameter(Encoder.Compression, (long)compression);
                }
                else
                {
                    parameters = null;
                }
                ImageCodecInfo encoder = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == imageFormat.Guid);
                toSave.Save(output, encoder, parameters);
            }
            finally
            {
                if (!ReferenceEquals(toSave, bitmap))
                {
                    toSave.Dispose();
                }
            }
        }

        private static ImageFormat ToImageFormat(LfiContainerFormat format)
        {
            switch (format)
            {
                case LfiContainerFormat.BMP: return ImageFormat.Bmp;
                case LfiContainerFormat.JPEG: return ImageFormat.Jpeg;
                case LfiContainerFormat.TIFF: return ImageFormat.Tiff;
                default: return ImageFormat.Png;
            }
        }
    }
}
