namespace Obnevio.WebAccessMobileCommon.Imaging
{
    /// <summary>
    /// <para> This enum contains all of the possible document formats.  Document formats can
    /// be converted to one another. </para>
    /// </summary>
    public enum WAM_Doc_Img_Format {
        /// <summary>
        /// <para>PNG document format.</para>
        /// </summary>
        DOCUMENT_FORMAT_PNG = 1,
        /// <summary>
        /// <para>PNG document format.</para>
        /// </summary>
        DOCUMENT_FORMAT_TWO_COLOR_PNG = 2,
        /// <summary>
        /// <para>JPEG document format.</para>
        /// </summary>
        DOCUMENT_FORMAT_JPEG = 6,
        /// <summary>
        /// <para>Group 4 Tiff document format.</para>
        /// </summary>
        DOCUMENT_FORMAT_TIFFG4 = 7,
        /// <summary>
        /// <para>LZW Tiff document format.</para>
        /// </summary>
        DOCUMENT_FORMAT_TIFFLZW = 8,
        /// <summary>
        /// <para>BMP document format.</para>
        /// </summary>
        DOCUMENT_FORMAT_BMP = 13,
    }
}
