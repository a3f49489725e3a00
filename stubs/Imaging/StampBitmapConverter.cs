// Stands in for the stamp conversion of the imaging library (not shipped): a WPF bitmap frame
// becomes stamp image data as the repository keeps it, a device-independent bitmap (a BMP file
// without its 14-byte file header). Needs PresentationCore, so it cannot run on Mono.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Obnevio.Imaging
{
    public static class StampBitmapConverter
    {
        public static byte[] GetStampImageData(System.Windows.Media.Imaging.BitmapFrame frame)
        {
            using (Bitmap bitmap = MediaFormats.FromMedia(frame))
            using (var bmp = new MemoryStream())
            {
                bitmap.Save(bmp, ImageFormat.Bmp);
                return bmp.ToArray().Skip(14).ToArray();
            }
        }
    }
}
