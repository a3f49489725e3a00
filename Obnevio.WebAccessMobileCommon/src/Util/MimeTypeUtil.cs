using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Maps file extensions to MIME types and back.
    /// </summary>
    public static class MimeTypeUtil
    {
        // The reverse map for the document types that are imported as electronic files; the first
        // extension listed for a type is the one returned.
        private static readonly KeyValuePair<string, string>[] s_extensions =
        {
            new KeyValuePair<string, string>("application/pdf", "pdf"),
            new KeyValuePair<string, string>("application/msword", "doc"),
            new KeyValuePair<string, string>("application/vnd.openxmlformats-officedocument.wordprocessingml.document", "docx"),
            new KeyValuePair<string, string>("application/vnd.ms-excel", "xls"),
            new KeyValuePair<string, string>("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "xlsx"),
            new KeyValuePair<string, string>("application/vnd.ms-powerpoint", "ppt"),
            new KeyValuePair<string, string>("application/vnd.openxmlformats-officedocument.presentationml.presentation", "pptx"),
            new KeyValuePair<string, string>("application/vnd.ms-outlook", "msg"),
            new KeyValuePair<string, string>("message/rfc822", "eml"),
            new KeyValuePair<string, string>("application/rtf", "rtf"),
            new KeyValuePair<string, string>("text/rtf", "rtf"),
            new KeyValuePair<string, string>("text/plain", "txt"),
            new KeyValuePair<string, string>("text/html", "html"),
            new KeyValuePair<string, string>("text/csv", "csv"),
            new KeyValuePair<string, string>("text/xml", "xml"),
            new KeyValuePair<string, string>("application/xml", "xml"),
            new KeyValuePair<string, string>("application/zip", "zip"),
            new KeyValuePair<string, string>("image/jpeg", "jpg"),
            new KeyValuePair<string, string>("image/png", "png"),
            new KeyValuePair<string, string>("image/gif", "gif"),
            new KeyValuePair<string, string>("image/tiff", "tif"),
            new KeyValuePair<string, string>("image/bmp", "bmp"),
        };

        /// <summary>
        /// The MIME type of a file extension (with or without the dot); application/octet-stream
        /// when it is not known.
        /// </summary>
        public static string GetMimeType(string fileExtension)
        {
            string extension = (fileExtension ?? string.Empty).Trim().TrimStart('.');
            return MimeMapping.GetMimeMapping("file." + extension);
        }

        /// <summary>
        /// The extension (without the dot) of a MIME type; the subtype of the MIME type when the
        /// type is not in the table.
        /// </summary>
        public static string GetExtension(string mimeType)
        {
            string type = (mimeType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
            var known = s_extensions.FirstOrDefault(pair => pair.Key == type);
            if (known.Value != null)
            {
                return known.Value;
            }
            int slash = type.IndexOf('/');
            return slash >= 0 ? type.Substring(slash + 1) : type;
        }
    }
}
