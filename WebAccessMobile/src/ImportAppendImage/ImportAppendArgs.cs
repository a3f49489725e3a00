using System;
using Obnevio.WebAccessMobileImaging.Common;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.RepositoryAccess;
using System.Web.SessionState;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// Represent the arguments to the ImportAppend call.
    /// </summary>
    public class ImportAppendArgs
    {
        /// <summary>
        /// A value of 1 means this request may resend a page already received. AddEntryGroup then
        /// replaces that page's last unuploaded group instead of ignoring the request.
        /// </summary>
        public int Retry { get; set; }
        /// <summary>
        /// Session ID.
        /// </summary>
        public string SessionID { get; set; }
        /// <summary>
        /// Doc ID.
        /// </summary>
        public int DocID { get; set; }
        /// <summary>
        /// Convert image to...
        /// </summary>
        public ColorConversion Color { get; set; }
        /// <summary>
        /// Crop type.
        /// </summary>
        public CropType CropType { get; set; }
        /// <summary>
        /// Language.
        /// </summary>
        public string Language { get; set; }
        /// <summary>
        /// Orientation.
        /// </summary>
        public ImageOrientation Orientation { get; set; }
        /// <summary>
        /// Original image buffer.
        /// </summary>
        public byte[] OrigImBuf { get; set; }
        /// <summary>
        /// Text buffer.
        /// </summary>
        public byte[] TextBuffer { get; set; }
        /// <summary>
        /// Text location buffer.
        /// </summary>
        public byte[] TextLocationBuffer { get; set; }
        /// <summary>
        /// Whether or not to run OCR.
        /// </summary>
        public bool BRunOCR { get; set; }
        /// <summary>
        /// Doc Info class.
        /// </summary>
        public DocumentInfo Doc { get; set; }
        /// <summary>
        /// Session to use.
        /// </summary>
        public HttpSessionState Session { get; set; }
        /// <summary>
        /// Folder ID.
        /// </summary>
        public int FolderID { get; set; }
        /// <summary>
        /// Doc name.
        /// </summary>
        public string DocName { get; set; }
        /// <summary>
        /// Temp path.
        /// </summary>
        public string TempPath { get; set; }
        /// <summary>
        /// Page number.
        /// </summary>
        public int PageNum { get; set; }
        /// <summary>
        /// Device ID.
        /// </summary>
        public string DeviceID { get; set; }

        /// <summary>
        /// ImportEntryCacheID.
        /// </summary>
        public ImportEntryCacheID ImportEntryCacheID { get; set; }

        /// <summary>
        /// Whether to use lfOcrServices or lfOCR API.
        /// </summary>
        public bool UseLfOcrService { get; set; }

        /// <summary>
        /// Any color conversion or cropping triggers an upscale. With both set to None, the image
        /// is left at its own size.
        /// </summary>
        public bool NeedToUpscaleImage
        {
            get
            {
                return this.Color != ColorConversion.None || this.CropType != CropType.None;
            }
        }

        public bool NeedToDoOCR
        { 
            get
            {
                // OCR needs the flag and a language; an empty language or the literal "NONE" turns
                // it off even when BRunOCR is true.
                return this.BRunOCR && !string.IsNullOrEmpty(this.Language) && !this.Language.Equals("NONE");
            }
        }

        public bool NeedToDoJPEGCompressionForColorImage 
        {
            get
            {
                // Reads the current configuration on every access rather than keeping the value,
                // so a change applies to the next check.
                var config = Configuration.Instance.GetConfiguration();
                JPEGCompressionOptions JPEGoptions = config.JPEGCompressionOptions;
                return JPEGoptions.UseForColorImports;
            }
        }
    }
}
