using System;

namespace Obnevio.WebAccessMobileCommon.FileShare.DataObjects
{
    /// <summary>
    /// A share as listed by the file-share service: the file, who sent it, when it expires and
    /// the recipients with the state of each one's link.
    /// </summary>
    [Serializable]
    public class FileShareInfo
    {
        public ShareFileProperties File { get; set; }
        public string SenderEmail { get; set; }
        public string SenderUserName { get; set; }
        public DateTime Expiration { get; set; }
        public ShareRecipient[] Recipients { get; set; }
    }
}
