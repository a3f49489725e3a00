using System;

namespace Obnevio.WebAccessMobileCommon.FileShare.DataObjects
{
    /// <summary>
    /// One recipient of a share, with the token of the link sent to that recipient; revoking a
    /// share names its recipients.
    /// </summary>
    [Serializable]
    public class ShareRecipient
    {
        public string Email { get; set; }
        public string ShareToken { get; set; }
        public ShareTokenStatus Status { get; set; }
    }
}
