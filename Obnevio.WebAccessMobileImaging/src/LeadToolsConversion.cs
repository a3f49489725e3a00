using Obnevio.Imaging.Core;
using Obnevio.Imaging;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;

namespace Obnevio.WebAccessMobileImaging.Common
{
    /// <summary>
    /// Static class containing LeadTools image conversion functions.
    /// </summary>
    public static class LeadToolsConversion
    {
        #region Convert Other Image Types to PNG

        /// <summary>
        /// Each backslash-separated path segment must match this pattern in full; the pattern is
        /// anchored, so every character must be allowed (a slash too, the separator on Mono) and a
        /// parent-directory step is rejected.
        /// </summary>
        private static Regex FILENAME = new Regex(@"^(?!(?:.*/)?[.\s]*\.\.[.\s]*(?:/|\z))[a-zA-Z0-9_\-:.()\s/]+\z");
        public static void ConvertToPng(string inputFilePath, string outputFilePath)
        {
            // The check runs before the file is read, so a rejected path throws before any file
            // access.
            DoPathCheck(inputFilePath);
            // Load image bytes into memory
            byte[] imgData = File.ReadAllBytes(inputFilePath);

            // Convert image bytes
            imgData = ConvertToPng(imgData);

            // Save image to file
            File.WriteAllBytes(outputFilePath, imgData);
        }

        private static void DoPathCheck(string inputFilePath)
        {
            // ensure there are no path exploits in the file
            string[] parts = inputFilePath.Split('\\');
            foreach (var part in parts)
            {
                // An empty segment, as from a leading or doubled backslash, has no allowed
                // character and is rejected.
                if (!FILENAME.IsMatch(part))
                {
                    throw new Exception("Invalid file path component");
                }
            }
        }

        /// <summary>
        /// Loads an image to memory and converts it to PNG.
        /// </summary>
        /// <param name="imgData">image data to convert.</param>
        /// <returns>bytes of converted image.</returns>
        public static byte[] ConvertToPng(byte[] imgData)
        {
            MemoryStream msPNG = new MemoryStream();
            // The input can be any format the writeable bitmap constructor can decode; the output
            // is always a single-frame PNG.
            LfiBitmapFrame singleFrame = new LfiBitmapFrame(new LfWriteableBitmap(imgData));
            LfiBitmapEncoder pngEncoder = new LfiBitmapEncoder(LfiContainerFormat.PNG);
            pngEncoder.Frames = new List<LfiBitmapFrame>() { singleFrame };
            pngEncoder.Save(msPNG);

            // ToArray copies only the written bytes, so the result has no trailing buffer padding.
            return msPNG.ToArray();
        }
        #endregion
        #region Convert Image to A Tiff If Image Is Large
        /// <summary>
        /// Loads an image byte array. If the image is large then it is converted to TIFF, JPG, TIFF.
        /// </summary>
        /// <param name="inputFilePath">Path to image to convert.</param>
        /// <param name="outputFilePath">Path to write converted image to.</param>
        /// <param name="qualityPercent">Quality percent for the JPEG image conversion.</param>
        /// <returns>Bool to indicate whether the image has been converted.</returns>
        public static bool ConvertColorImageToTifJpeg(string inputFilePath, string outputFilePath, double qualityPercent)
        {
            byte[] convertedImgData = null;
            // The private overload always returns true, so the output file is written whenever
            // conversion does not throw.
            bool success = ConvertColorImageToTifJpeg(File.ReadAllBytes(inputFilePath), qualityPercent, out convertedImgData);
            if (success)
            {
                File.WriteAllBytes(outputFilePath, convertedImgData);
            }
            return success;
        }

        /// <summary>
        /// Loads an image byte array. If the image is large then it is converted to TIFF, JPG, TIFF.
        /// </summary>
        /// <param name="qualityPercent">Quality percent for the JPEG image conversion.</param>
        /// <param name="convertedImgData">Writes converted image bytes to this parameter.</param>
        /// <returns>Bool to indicate whether the image has been converted.</returns>
        private static bool ConvertColorImageToTifJpeg(byte[] imgData, double qualityPercent, out byte[] convertedImgData)
        {
            convertedImgData = null;
            // Convert image bytes
            LfiImageConverter converter = new LfiImageConverter();
            // The quality percent is inverted and scaled into the library's 2 to 255 range before
            // conversion.
            converter.Quality = ConvertPercentToLeadToolsQualityFactor(qualityPercent);
            MemoryStream convertedStream = new MemoryStream();
            // Frame 0 only is converted, so any later pages of a multi-page input are dropped.
            converter.ConvertFile(new MemoryStream(imgData), 0, convertedStream, LfiContainerFormat.TIFF, LfiBitmapCodec.Jpeg);
            convertedImgData = convertedStream.ToArray();
            return true; // to indicate there was no error converting image
        }
        /// <summary>
        /// Converts quality percent to LeadTools quality factor
        /// </summary>
        /// <param name="qualityPercent"></param>
        /// <returns></returns>
        private static int ConvertPercentToLeadToolsQualityFactor(double qualityPercent)
        {
            // quality percent is now given in settings.  So we need to convert 
            // percent to a value between 2 - 255, where 255 is the high quality.
            // note: we use 255 because that appears to give better quality than LEAD_JPEG_QFACTOR_MAXIMUM
            double qualityPercentInverted = (double)(100 - qualityPercent);
            int minQuality = 2;   // Best Compression, worst quality 
            int maxQuality = 255; // worst compression, best quality (note: 255 appears to give better "best" quality than LEAD_JPEG_QFACTOR_MAXIMUM
            // Example: 75 percent gives (253 * 25) / 100 = 63, plus 2 = 65; 0 percent gives 255
            // and 100 percent gives 2.
            int qualityFactor = (int)(((maxQuality - minQuality) * qualityPercentInverted) / 100) + minQuality;
            // The clamps keep percents outside 0 to 100 inside 2 to 255, e.g. 150 percent would
            // compute -124 and become 2.
            qualityFactor = Math.Min(maxQuality, qualityFactor);
            qualityFactor = Math.Max(minQuality, qualityFactor);
            return qualityFactor;
        }
        #endregion
    }
}
