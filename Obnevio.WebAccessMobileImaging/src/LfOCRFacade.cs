using Obnevio.Imaging;
using Obnevio.Imaging.Core;
using LfOCRLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;

namespace Obnevio.WebAccessMobileImaging.Common
{
    /// <summary>
    /// For crop images in Flat or Book format
    /// </summary>
    public enum CropType
    {
        None,
        FLAT,
        BOOK
    }

    /// <summary>
    /// For enhancing the Image.
    /// Also broken out into another enum because only some of these is required for enhance image.
    /// </summary>
    public enum ColorConversion
    {
        None,
        Binary,
        Grayscale,
        TextEnhance
    }

    /// <summary>
    /// For rotating the Image.
    /// </summary>
    public enum ImageOrientation
    {
        UP = 1,
        DOWN = 2,
        LEFT = 3,
        RIGHT = 4,
        UP_MIRRORED = 5,
        DOWN_MIRRORED = 6,
        LEFT_MIRRORED = 7,
        RIGHT_MIRRORED = 8,
    }
    /// <summary>
    /// Static class containing LfOCR functions.
    /// </summary>
    public static class LfOCRFacade
    {
        #region Fields
        /// <summary>
        /// ocrProxyBinding holds the binding that is used to create the proxy for LfOCR. This field is threadsafe, and can only
        /// initialized one time upon setting this field
        /// </summary>
        private static Binding ocrProxyBinding;

        /// <summary>
        /// ocrProxyBindingLock lock is used to ensure that ocrProxyBinding can only be initialized one time
        /// </summary>
        private static object ocrProxyBindingLock = new object();

        /// <summary>
        /// ocrProxyAddress holds the endpoint address of ILfOCR. This field is threadsafe, and can only be initialized one
        /// time
        /// </summary>
        private static string ocrProxyAddress;

        /// <summary>
        /// ocrProxyAddressLock is used to ensure that ocrProxyAddress can only be initialized one time
        /// </summary>
        private static object ocrProxyAddressLock = new object();
        #endregion
        /// <summary>
        /// Used to get/set binding for ocrProxy
        /// </summary>
        public static Binding OCRProxyBinding
        {
            get
            {
                return ocrProxyBinding;
            }
            set
            {
                // Write-once: the first non-null value wins and later assignments are ignored
                // silently.
                lock (ocrProxyBindingLock)
                {
                    if (ocrProxyBinding == null)
                    {
                        ocrProxyBinding = value;
                    }
                }

            }
        }

        /// <summary>
        /// Used to get/set endpoint address of ILfOCR
        /// </summary>
        public static string OCRProxyAddress
        {
            get
            {
                return ocrProxyAddress;
            }
            set
            {
                lock (ocrProxyAddressLock)
                {
                    // Write-once like the binding; CreateOCRProxy reads both fields without
                    // locking.
                    if (ocrProxyAddress == null)
                    {
                        ocrProxyAddress = value;
                    }
                }
            }
        }

        #region Enhance

        /// <summary>
        /// Enhances specified image using the LfOCR service
        /// </summary>
        public static string EnhanceImage(string inputImagePath, string outputDirectoryPath, ColorConversion color)
        {
            string outputFilePath=String.Empty;
            ILfOCRService ocrProxy = CreateOCRProxy();
            try
            {
                outputFilePath = EnhanceImage(inputImagePath, outputDirectoryPath, color, ocrProxy);
            }
            finally
            {
                DisposeProxy((IClientChannel)ocrProxy);
            }
            return outputFilePath;
        }

        /// <summary>
        /// Enhances specified image using the LfOCR service
        /// </summary>
        public static string EnhanceImage(string inputImagePath, string outputDirectoryPath, ColorConversion color, ILfOCRService ocrProxy)
        {
            string retVal = null;

            var options = new Dictionary<string, object>(4);
            // The dictionary made above is replaced by the out parameter, so only the one built
            // here is sent.
            bool success = GetEnhanceOptions(color, out options); //this converts color to necessary options
            var enhanceImageRequest = new Dictionary<string, object>(2);
            enhanceImageRequest["options"] = options;
            enhanceImageRequest["path"] = inputImagePath;

            // ColorConversion.None and unlisted values produce no options, so no service call is
            // made and null is returned.
            if (!success)
            {
                return retVal; // not enough information to generate the enhance image options
            }

            var response = ocrProxy.EnhanceImage(outputDirectoryPath, enhanceImageRequest);
            if (response!=null)
            {
                // Only the first output file is returned even if the service writes several.
                if (response.Files.Count <= 0)
                    return null;
                else
                    return response.Files[0];
            }
            return null;

        }

        #endregion

        #region Dewarp

        /// <summary>
        /// Dewarps given input image path and writes output image to given directory path.
        /// </summary>
        /// <param name="inputImagePath">The path to the image to dewarp.</param>
        /// <param name="outputDirectoryPath">The directory to write the output image to.</param>
        /// <param name="cropType">The type of crop to perform for dewarp.</param>
        /// <returns>A list of file paths that have been written by the dewarp operation</returns>
        public static List<string> DewarpImage(string inputImagePath, string outputDirectoryPath, CropType cropType)
        {
            string cropTypeStr = Enum.GetName(typeof(CropType), cropType);
            List<string> files = new List<string>();
            ILfOCRService ocrProxy = CreateOCRProxy();
            try
            {
                // A null file list from the service becomes an empty list so callers can always
                // enumerate the result.
                files = ocrProxy.DewarpImage(outputDirectoryPath, inputImagePath, cropTypeStr).Files ?? new List<string>();
            }
            finally
            {
                // Runs even if the call throws, so the channel is closed or aborted and not left
                // open.
                DisposeProxy((IClientChannel)ocrProxy);
            }
            return files;
        }

        /// <summary>
        /// Dewarps given input image path and writes output image to given directory path.
        /// </summary>
        /// <param name="inputImagePath">The path to the image to dewarp.</param>
        /// <param name="outputDirectoryPath">The directory to write the output image to.</param>
        /// <param name="cropType">The type of crop to perform for dewarp.</param>
        /// <returns>A list of file paths that have been written by the dewarp operation</returns>
        public static List<string> DewarpImage(string inputImagePath, string outputDirectoryPath, CropType cropType, ILfOCRService ocrProxy)
        {
            string cropTypeStr = Enum.GetName(typeof(CropType), cropType);
            return ocrProxy.DewarpImage(outputDirectoryPath, inputImagePath, cropTypeStr).Files ?? new List<string>();
        }

        #endregion

        #region OCR

        /// <summary>
        /// Preforms OCR the specified image and writes ".loc" and ".txt"
        /// files containing the OCR results.
        /// </summary>
        public static bool OCRImage(string inputImagePath, string outputTextPath, string outputLocPath, string outputDirectoryPath, string language, ILfOCRService ocrProxy)
        {
            // If we have no language to perform OCR, then just return
            if (String.IsNullOrEmpty(language) || language.Equals("NONE"))
            {
                return false;
            }

            // Convert to PNG so it is readable by LfOCR

            string ext = Path.GetExtension(inputImagePath);
            // The original extension is kept in the name, e.g. page.jpg becomes page.jpg.png, so
            // it cannot collide with an existing page.png.
            string pngPath = Path.ChangeExtension(inputImagePath, ext + ".png");
            byte[] pngData = LeadToolsConversion.ConvertToPng(File.ReadAllBytes(inputImagePath));
            File.WriteAllBytes(pngPath, pngData);

            // Send request to OCR Service
            List<string> ocrFiles = new List<string>() { pngPath };
            Dictionary<string, object> ocrOptions = new Dictionary<string, object>();
            ocrOptions["Language"] = language;

            LfOCRResponseRaw response = ocrProxy.doOCRRawEx(ocrFiles.ToArray(), ocrOptions);

            // It's okay if we can't delete, because it isn't in  the staging folder
            try
            {
                // Deleted before the response is checked, so the temporary PNG is removed whatever
                // the result.
                File.Delete(pngPath);
            }
            catch
            {
                // do nothing
            }

            // Only the first result is read because exactly one file was sent; either text or
            // locations alone is enough to write both files.
            if (!String.IsNullOrEmpty(response.Text[0]) ||
                response.Locations[0].Length != 0)
            {
                // Existing output files are overwritten.
                File.WriteAllText(outputTextPath, response.Text[0], Encoding.Unicode); // .txt files are always UTF-16 (Unicode)
                File.WriteAllBytes(outputLocPath, response.Locations[0]);
                // Stale result files next to the input are removed once new results exist;
                // File.Delete does not throw when they are absent.
                File.Delete(inputImagePath + ".loc");
                File.Delete(inputImagePath + ".txt");
                return true;
            }

            return false; // No Data to write
        }

        /// <summary>
        /// Preforms OCR the specified image and writes ".loc" and ".txt"
        /// files containing the OCR results.
        /// </summary>
        public static bool OCRImage(string inputImagePath, string outputTextPath, string outputLocPath, string outputDirectoryPath, string language)
        {
            bool successful = false;
            ILfOCRService ocrProxy = CreateOCRProxy();
            try
            {
                successful = OCRImage(inputImagePath, outputTextPath, outputLocPath, outputDirectoryPath, language, ocrProxy);
            }
            finally
            {
                DisposeProxy((IClientChannel)ocrProxy);
            }
            return successful;
        }
        #endregion

        #region GetOCRLanguagesFromImageProcessingService

        public static List<string> GetOCRLanguagesFromImageProcessingService(ILfOCRService ocrProxy)
        {
            List<string> langList = ocrProxy.GetSupportedLanguages().Languages ?? new List<string>();
            // "NONE" is always first, even when the service returns no languages.
            langList.Insert(0, "NONE");
            return langList;
        }

        public static List<string> GetOCRLanguagesFromImageProcessingService()
        {
            ILfOCRService ocrProxy = CreateOCRProxy();
            try
            {
                return GetOCRLanguagesFromImageProcessingService(ocrProxy);
            }
            finally
            {
                DisposeProxy((IClientChannel)ocrProxy);
            }
        }
        #endregion
        #region Helper Methods

        /// <summary>
        /// Returns Enhance Image options based on a particular ColorConversion selection.  If invalid color conversion is specified then
        /// this function returns false.  
        /// </summary>
        /// <param name="color"></param>
        /// <param name="options"></param>
        /// <returns>Returns false if specified colorConversion selection ot valid.</returns>
        private static bool GetEnhanceOptions(ColorConversion color, out Dictionary<string, object> options)
        {
            bool isValid = false;
            options = new Dictionary<string, object>(4);
            switch (color)
            {
                case ColorConversion.Binary:
                    isValid = true;
                    // Every valid mode sends all four keys with zero margin, differing only in the
                    // three flags.
                    options.Add("MARGIN_PERCENT", 0);
                    options.Add("THRESHOLD", true);
                    options.Add("GRAYSCALE", false);
                    options.Add("TEXTENHANCE", false);
                    break;
                case ColorConversion.TextEnhance:
                    isValid = true;
                    options.Add("MARGIN_PERCENT", 0);
                    options.Add("THRESHOLD", false);
                    options.Add("GRAYSCALE", true);
                    options.Add("TEXTENHANCE", true);
                    break;
                case ColorConversion.Grayscale:
                    isValid = true;
                    options.Add("MARGIN_PERCENT", 0);
                    options.Add("THRESHOLD", false);
                    options.Add("GRAYSCALE", true);
                    options.Add("TEXTENHANCE", false);
                    break;
            }

            return isValid;
        }

        /// <summary>
        /// Create LfOCR channel factory.
        /// </summary>
        /// <returns>Channel factory.</returns>
        private static ILfOCRService CreateOCRProxy()
        {
            // A new factory is made for each call from the write-once binding and address; both
            // must be set before first use.
            ChannelFactory<ILfOCRService> proxyFactory =
                new ChannelFactory<ILfOCRService>(ocrProxyBinding, new EndpointAddress(ocrProxyAddress));
            return proxyFactory.CreateChannel();
        }

        /// <summary>
        /// Disposes proxy based on state of proxy
        /// When proxy is faulted, we must call Abort. Otherwise, we call Close
        /// </summary>
        /// <param name="proxy">Proxy will be cleaned up</param>
        private static void DisposeProxy(IClientChannel proxy)
        {
            // Close on a faulted channel throws, so a faulted channel is aborted instead.
            if (proxy.State == CommunicationState.Faulted)
            {
                proxy.Abort();
            }
            else
            {
                proxy.Close();
            }
        }
        #endregion
    }
}
