// Stands in for the page-image work of the OCR service stand-in (LfOCRLibNET): loading, content
// bounds and enhancement with System.Drawing, shared with the Obnevio.Imaging stand-in.
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Obnevio.Imaging
{
    internal static class GdiImagingAccess
    {
        public static Bitmap Load(string path)
        {
            return GdiImaging.Decode(File.ReadAllBytes(path));
        }

        /// <summary>The smallest rectangle inside the area that holds every pixel darker than light grey.</summary>
        public static Rectangle ContentBounds(Bitmap page, Rectangle area)
        {
            int[] argb = GdiImaging.ReadArgb(page);
            int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
            for (int y = area.Top; y < area.Bottom; y++)
            {
                for (int x = area.Left; x < area.Right; x++)
                {
                    if (Gray(argb[y * page.Width + x]) < 200)
                    {
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
                }
            }
            return right < 0 ? area : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        public static Bitmap Enhance(Bitmap page, bool gray, bool stretch, bool threshold)
        {
            if (threshold)
            {
                return GdiImaging.Convert(page, Depth.BlackWhite);
            }
            int[] argb = GdiImaging.ReadArgb(page);
            if (stretch)
            {
                int min = argb.Min(p => Gray(p)), max = Math.Max(min + 1, argb.Max(p => Gray(p)));
                argb = argb.Select(p => { int g = (Gray(p) - min) * 255 / (max - min); return unchecked((int)0xFF000000) | g << 16 | g << 8 | g; }).ToArray();
            }
            using (Bitmap result = GdiImaging.FromArgb(argb, page.Width, page.Height, page.HorizontalResolution, page.VerticalResolution))
            {
                return gray ? GdiImaging.Convert(result, Depth.Gray8) : GdiImaging.Copy(result, result.PixelFormat);
            }
        }

        private static int Gray(int argb)
        {
            return (((argb >> 16) & 0xFF) * 299 + ((argb >> 8) & 0xFF) * 587 + (argb & 0xFF) * 114) / 1000;
        }
    }
}
