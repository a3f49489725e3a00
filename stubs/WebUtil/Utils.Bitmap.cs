// Stands in for Web.Util.Utils of the shared web library (not shipped), its bitmap members: turns a
// device-independent bitmap (a BITMAPINFOHEADER and its pixels, with no file header) into a .bmp stream.
using System;
using System.IO;

namespace Web.Util
{
    public static partial class Utils
    {
        private const int FileHeaderSize = 14;

        /// <summary>A BITMAPFILEHEADER ("BM") with the file size and pixel offset left at zero.</summary>
        public static byte[] GetBitmapHeader()
        {
            return MakeFileHeader(0, 0);
        }

        /// <summary>The DIB in <paramref name="data"/> with a file header in front, positioned at 0.</summary>
        public static Stream MakeBitmapStream(byte[] data)
        {
            int infoSize = BitConverter.ToInt32(data, 0);
            int paletteBytes = 0;
            if (infoSize >= 40)
            {
                int bitCount = BitConverter.ToInt16(data, 14);
                int compression = BitConverter.ToInt32(data, 16);
                int colorsUsed = BitConverter.ToInt32(data, 32);
                if (colorsUsed == 0 && bitCount <= 8)
                    colorsUsed = 1 << bitCount;
                paletteBytes = 4 * colorsUsed;
                if (compression == 3 && infoSize == 40) // BI_BITFIELDS: three colour masks follow
                    paletteBytes += 12;
            }
            var stream = new MemoryStream(FileHeaderSize + data.Length);
            byte[] header = MakeFileHeader(FileHeaderSize + data.Length, FileHeaderSize + infoSize + paletteBytes);
            stream.Write(header, 0, header.Length);
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
            return stream;
        }

        private static byte[] MakeFileHeader(int fileSize, int pixelOffset)
        {
            var header = new byte[FileHeaderSize];
            header[0] = (byte)'B';
            header[1] = (byte)'M';
            BitConverter.GetBytes(fileSize).CopyTo(header, 2);
            BitConverter.GetBytes(pixelOffset).CopyTo(header, 10);
            return header;
        }
    }
}
