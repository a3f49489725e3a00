using System;

namespace Obnevio.WebAccessMobileCommon.FileShare.DataObjects
{
    /// <summary>
    /// A file offered in a share: its name, type and size, and where it comes from in the
    /// application (see FileShareClient.GetApplicationFileData).
    /// </summary>
    [Serializable]
    public class ShareFileProperties
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public long FileSize { get; set; }
        public string ApplicationFileData { get; set; }
    }
}
