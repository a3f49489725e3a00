// Stands in for the encoders and converter of Obnevio.Imaging (not shipped): frames are encoded as
// PNG, JPEG, TIFF or BMP with System.Drawing's codecs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Obnevio.Imaging.Core;

namespace Obnevio.Imaging
{
    public enum LfiContainerFormat
    {
        PNG, JPEG, TIFF, BMP,
        Png = PNG, Jpeg = JPEG, Tiff = TIFF, Bmp = BMP, PngGdiPlus = PNG
    }

    /// <summary>Compression inside the container: TiffG4 writes a black-and-white CCITT G4 TIFF, TiffLzw an LZW TIFF.</summary>
    public enum LfiBitmapCodec { Default, Bmp, Jpeg, Png, TiffG4, TiffLzw }

    /// <summary>One image to encode; it holds the bitmap as it is when the frame is made.</summary>
    public class LfiBitmapFrame
    {
        internal Bitmap Pixels { get; }

        internal LfiBitmapCodec Codec { get; }

        public LfiBitmapFrame(LfBitmapSource image)
        {
            Pixels = image.Pixels;
        }

        public LfiBitmapFrame(LfiBitmapSource image) : this(image.CoreBitmap) { }

        public LfiBitmapFrame(LfiBitmapSource image, LfiBitmapCodec codec) : this(image.CoreBitmap)
        {
            Codec = codec;
        }
    }

    public class LfiBitmapEncoder
    {
        private readonly LfiContainerFormat m_format;

        public LfiBitmapEncoder(LfiContainerFormat format)
        {
            m_format = format;
            Frames = new List<LfiBitmapFrame>();
            Quality = 75;
        }

        public List<LfiBitmapFrame> Frames { get; set; }

        /// <summary>JPEG quality in percent.</summary>
        public int Quality { get; set; }

        /// <summary>Allows Save(byte[]) to write over the data in the given array.</summary>
        public bool Overwrite { get; set; }

        /// <summary>Encodes the first frame into the stream.</summary>
        public void Save(Stream output)
        {
            if (Frames == null || Frames.Count == 0)
            {
                throw new InvalidOperationException("The encoder has no frame to save.");
            }
            GdiImaging.Encode(Frames[0].Pixels, m_format, Frames[0].Codec, Quality, output);
        }

        /// <summary>Encodes the first frame over the start of the array, which must be large enough.</summary>
        public void Save(byte[] buffer)
        {
            if (!Overwrite)
            {
                throw new InvalidOperationException("Overwrite is not set: the array is not written over.");
            }
            using (var encoded = new MemoryStream())
            {
                Save(encoded);
                if (encoded.Length > buffer.Length)
                {
                    throw new InvalidOperationException("The encoded image does not fit in the array.");
                }
                encoded.Position = 0;
                encoded.Read(buffer, 0, (int)encoded.Length);
            }
        }
    }

    /// <summary>Re-encodes one frame of an image file into another container.</summary>
    public class LfiImageConverter
    {
        /// <summary>Quality factor from 2 (smallest) to 255 (best).</summary>
        public int Quality { get; set; } = 255;

        /// <summary>
        /// Writes the frame of the input as the given container. With the JPEG codec the pixels go
        /// through JPEG compression at the quality factor; a TIFF then stores them LZW-compressed, as
        /// System.Drawing writes no JPEG-compressed TIFF.
        /// </summary>
        public void ConvertFile(Stream input, int frame, Stream output, LfiContainerFormat format, LfiBitmapCodec codec)
        {
            int percent = Math.Max(1, Math.Min(100, Quality * 100 / 255));
            Bitmap bitmap = GdiImaging.Decode(input, frame);
            try
            {
                if (codec == LfiBitmapCodec.Jpeg && format != LfiContainerFormat.JPEG)
                {
                    using (var jpeg = new MemoryStream())
                    {
                        GdiImaging.Encode(bitmap, LfiContainerFormat.JPEG, codec, percent, jpeg);
                        bitmap.Dispose();
                        bitmap = GdiImaging.Decode(jpeg.ToArray());
                    }
                }
                GdiImaging.Encode(bitmap, format, codec == LfiBitmapCodec.Jpeg ? LfiBitmapCodec.TiffLzw : codec, percent, output);
            }
            finally
            {
                bitmap.Dispose();
            }
        }
    }
}
