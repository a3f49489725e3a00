/*
 * Maps a WA_Document_Format to the DocumentPageFormat of the document services, as an extension
 * method so callers can write fmt.Convert(). Several source formats collapse onto one target, and
 * a format with no case throws ArgumentException instead of returning a default.
 */
using System;
using Obnevio.DocumentServices;

namespace Obnevio.WebAccessMobileCommon
{
    public static class FormatConverter
    {
        public static DocumentPageFormat Convert(this WA_Document_Format fmt)
        {
            switch (fmt)
            {
                case WA_Document_Format.DOCUMENT_FORMAT_BMP :
                    return DocumentPageFormat.BMP;

                case WA_Document_Format.DOCUMENT_FORMAT_JPEG :
                    return DocumentPageFormat.JPEG;

                case WA_Document_Format.DOCUMENT_FORMAT_PNG :
                case WA_Document_Format.DOCUMENT_FORMAT_TWO_COLOR_PNG:
                    return DocumentPageFormat.PNG;

                case WA_Document_Format.DOCUMENT_FORMAT_TIFFJPEG :
                    return DocumentPageFormat.TIFFJPEG;

                // The three TIFF variants collapse to TIFF; TIFFJPEG alone keeps its own target
                // above.
                case WA_Document_Format.DOCUMENT_FORMAT_TIFF:
                case WA_Document_Format.DOCUMENT_FORMAT_TIFFG4:
                case WA_Document_Format.DOCUMENT_FORMAT_TIFFLZW:
                    return DocumentPageFormat.TIFF;

                case WA_Document_Format.DOCUMENT_FORMAT_TEXT:
                    return DocumentPageFormat.PlainText;

                case WA_Document_Format.DOCUMENT_FORMAT_PCX:
                case WA_Document_Format.DOCUMENT_FORMAT_JPEGXR:
                    return DocumentPageFormat.XPS;

                // Any value without a case, including an undefined numeric cast, throws here with
                // fmt's name in the message.
                default:
                    throw new ArgumentException(string.Format("can't convert format {0} to DocumentPageFormat", fmt.ToString()));
            }
        }
    }
}
