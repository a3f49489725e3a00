// Stands in for the multi-page TIFF writing of Obnevio.DocumentServices (not shipped): libgdiplus
// writes one frame only, so several pages go into one baseline TIFF (uncompressed RGB), written here.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Obnevio.Imaging;

namespace Obnevio.DocumentServices
{
    internal static class TiffWriter
    {
        internal static void Write(IList<Bitmap> pages, Stream output)
        {
            var w = new BinaryWriter(output);
            long start = output.Position;
            w.Write((byte)'I'); w.Write((byte)'I'); w.Write((short)42);
            long nextIfdPointer = output.Position;
            w.Write(0);
            foreach (Bitmap page in pages)
            {
                // Pixels first, then the resolution values and the directory that points at them.
                long pixels = output.Position - start;
                int[] argb = GdiImaging.ReadArgb(page);
                foreach (int p in argb)
                {
                    w.Write((byte)(p >> 16)); w.Write((byte)(p >> 8)); w.Write((byte)p);
                }
                long bits = output.Position - start;
                w.Write((short)8); w.Write((short)8); w.Write((short)8);
                long resolution = output.Position - start;
                int dpi = (int)(page.HorizontalResolution > 0 ? page.HorizontalResolution : 96);
                w.Write(dpi); w.Write(1);
                if (output.Position % 2 != 0) w.Write((byte)0);
                long ifd = output.Position - start;
                long back = output.Position;
                output.Position = nextIfdPointer;
                w.Write((int)ifd);
                output.Position = back;
                var entries = new List<int[]>
                {
                    new[] { 256, 4, 1, page.Width }, new[] { 257, 4, 1, page.Height }, new[] { 258, 3, 3, (int)bits },
                    new[] { 259, 3, 1, 1 }, new[] { 262, 3, 1, 2 }, new[] { 273, 4, 1, (int)pixels }, new[] { 277, 3, 1, 3 },
                    new[] { 278, 4, 1, page.Height }, new[] { 279, 4, 1, argb.Length * 3 }, new[] { 282, 5, 1, (int)resolution },
                    new[] { 283, 5, 1, (int)resolution }, new[] { 296, 3, 1, 2 },
                };
                w.Write((short)entries.Count);
                foreach (int[] e in entries)
                {
                    w.Write((short)e[0]); w.Write((short)e[1]); w.Write(e[2]);
                    if (e[1] == 3 && e[2] == 1) { w.Write((short)e[3]); w.Write((short)0); } else { w.Write(e[3]); }
                }
                nextIfdPointer = output.Position;
                w.Write(0);
            }
            w.Flush();
        }
    }
}
