/*
 * Carries a file's name, extension, MIME type and token as a plain property bag.
 */
namespace Obnevio.WebAccessMobileCommon
{
    public class PublicFileInfo
    {
        public string FileName { get; set; }
        public string Extension { get; set; }
        public string MimeType { get; set; }
        public string FileToken { get; set; }
    }
}
