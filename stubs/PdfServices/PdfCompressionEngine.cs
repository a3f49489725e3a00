// Stands in for Obnevio.PdfServices.PdfCompressionEngine (not shipped): how the document exporter
// stores page images in a PDF. With the engine, black-and-white pages become 1-bit images and the
// others JPEG; without it, every page is JPEG at the exporter's quality (lossless PNG at 100).
using System.Drawing;
using System.IO;
using System.Linq;
using Obnevio.Imaging;

namespace Obnevio.PdfServices
{
    public class PdfCompressionEngine
    {
        internal static void Encode(Bitmap page, int quality, bool decompose, Stream output)
        {
            if (decompose && IsBilevel(page))
            {
                using (Bitmap bilevel = GdiImaging.Convert(page, Depth.BlackWhite))
                {
                    GdiImaging.Encode(bilevel, LfiContainerFormat.PNG, LfiBitmapCodec.Png, quality, output);
                }
                return;
            }
            GdiImaging.Encode(page, quality >= 100 ? LfiContainerFormat.PNG : LfiContainerFormat.JPEG, LfiBitmapCodec.Default, quality, output);
        }

        /// <summary>The pixels after JPEG compression at the quality (percent).</summary>
        internal static Bitmap ThroughJpeg(Bitmap page, int quality)
        {
            using (var jpeg = new MemoryStream())
            {
                GdiImaging.Encode(page, LfiContainerFormat.JPEG, LfiBitmapCodec.Jpeg, quality, jpeg);
                return GdiImaging.Decode(jpeg.ToArray());
            }
        }

        private static bool IsBilevel(Bitmap page)
        {
            return GdiImaging.ReadArgb(page).All(p =>
            {
                int r = (p >> 16) & 0xFF, g = (p >> 8) & 0xFF, b = p & 0xFF;
                return (r < 32 && g < 32 && b < 32) || (r > 223 && g > 223 && b > 223);
            });
        }
    }
}
