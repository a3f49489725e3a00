using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;

using NLog;
using Obnevio.Imaging;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobileCommon.Imaging
{
  /// <summary>
  /// Exports a Obnevio document page to a bitmap, taking into account
  /// image rotation
  /// </summary>
  /// <remarks>
  /// Because this uses the Obnevio Imaging Library .NET, it should only
  /// be used in a Obnevio App Server process and not on the end device
  /// </remarks>
  public class WebAccessMobileImageExporter : IDisposable
  {
    protected PageInfo m_Page = null;
    protected WAM_Doc_Img_Format m_Format = WAM_Doc_Img_Format.DOCUMENT_FORMAT_PNG;
    protected LfiBitmapSource m_image = null;
    public bool IsChecksumInvalid = false;

    public WebAccessMobileImageExporter()
    {
      m_image = null;
      m_Page = null;
      m_Format = WAM_Doc_Img_Format.DOCUMENT_FORMAT_PNG;
      IsChecksumInvalid = false;
    }

    public void Dispose()
    {
      if (m_image != null)
      {
        m_image.Dispose();
      }
    }

    /// <summary>
    /// Set the page to export
    /// </summary>
    /// <param name="page"></param>
    public void SetLFPage(PageInfo page)
    {
      m_Page = page;
    }

    /// <summary>
    /// Set the output format using the WA format definitions
    /// </summary>
    /// <param name="format"></param>
    public void SetOutputFormat(WAM_Doc_Img_Format format)
    {
      m_Format = format;
    }

    /// <summary>
    /// Set the output format using the RepositoryAccess format definitions
    /// </summary>
    /// <param name="format"></param>
    public void SetOutputFormat(Obnevio.DocumentServices.DocumentPageFormat format)
    {
      string enumName = "DOCUMENT_FORMAT_" + Enum.GetName(typeof(Obnevio.DocumentServices.DocumentPageFormat), format).ToUpper();
      WAM_Doc_Img_Format waFormat = (WAM_Doc_Img_Format)Enum.Parse(typeof(WAM_Doc_Img_Format), enumName, true);
      m_Format = waFormat;
    }

    public void SetOutputFormat(WA_Document_Format format)
    {
      string enumName = Enum.GetName(typeof(WA_Document_Format), format);
      WAM_Doc_Img_Format waFormat = (WAM_Doc_Img_Format)Enum.Parse(typeof(WAM_Doc_Img_Format), enumName, true);
      m_Format = waFormat;
    }

    /// <summary>
    /// Determines whether or not the page can be exported. </summary>
    /// <remarks>
    /// The page is only eligible for export if it has image data and no annotations. </remarks>
    public bool AllowExport
    {
      get
      {
        if ((m_Page == null) || (m_Page.ImageDataSize == 0))
        {
          return false;
        }

        var annotations = m_Page.GetAnnotations();
        if (annotations.Count > 0)
        {
          return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Returns a byte array of the exported image
    /// </summary>
    public byte[] Export(int quality)
    {
      if (!AllowExport)
      {
        throw new NotSupportedException("Export not allowed. This is likely due to annotations being present in the document.");
      }

      List<LfiBitmapSource> bitmaps = new List<LfiBitmapSource>();
      try
      {
        LfiBitmapSource bmp = new LfiWriteableBitmap(GetRawPageImage());
        bitmaps.Add(bmp);

        //create rotation
        if (m_Page.ImageRotation != PageRotation.tdRotation0)
        {
          double degrees = m_Page.ImageRotationAngle;
          bmp = new LfiRotatedBitmap(bmp, degrees, LfiRotationOptions.LfiResizeOptionPreserveSize);
          bitmaps.Add(bmp);
        }

        // Set up output encoder & bitmap, realizing the source image
        LfiBitmapEncoder enc = new LfiBitmapEncoder(GetLfiContainerFormat(m_Format));
        if (m_Format == WAM_Doc_Img_Format.DOCUMENT_FORMAT_JPEG)
        {
          enc.Quality = quality;
        }

        if (m_Format == WAM_Doc_Img_Format.DOCUMENT_FORMAT_TWO_COLOR_PNG)
        {
          PixelFormat format = PixelFormats.BlackWhite;
          bmp = new LfiFormatConvertedBitmap(bmp, format);
          bitmaps.Add(bmp);
        }

        using (var stream = new MemoryStream())
        {
          LfiBitmapFrame frame = new LfiBitmapFrame(bmp, GetLfiBitmapcodec(m_Format));
          enc.Frames = new List<LfiBitmapFrame> { frame };
          
          enc.Save(stream);
          return stream.ToArray();
        }
      }
      finally
      {
        for (int i = bitmaps.Count - 1; i >= 0; i--)
        {
          bitmaps[i].Dispose();
        }
      }
    }

    /// <summary>
    /// Loads the raw image data from the server into memory
    /// </summary>
    protected Stream GetRawPageImage()
    {
      if ((m_Page == null) || (m_Page.ImageDataSize == 0))
      {
        return new MemoryStream(new byte[] { });
      }
      using (ObnevioReadStream stream = m_Page.ReadPagePart(PagePart.tdThisPart, LocationDataFormat.tdLongs))
      {
        var memoryStream = new MemoryStream();
        stream.CopyTo(memoryStream);
        stream.Close();
        string checksum = stream.StoredChecksum;
        if (!string.IsNullOrEmpty(checksum))
        {
          IsChecksumInvalid |= !string.Equals(stream.ComputedChecksum, checksum);
        }
        memoryStream.Seek(0, SeekOrigin.Begin);
        return memoryStream;
      }
    }

    /// <summary>
    /// Convert from WebAccess format strings to a .NET LfiContainerFormat
    /// </summary>
    protected static LfiContainerFormat GetLfiContainerFormat(WAM_Doc_Img_Format format)
    {
      LfiContainerFormat wfcFormat = LfiContainerFormat.Png;
      switch (format)
      {
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_BMP:
          wfcFormat = LfiContainerFormat.Bmp;
          break;
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_JPEG:
          wfcFormat = LfiContainerFormat.Jpeg;
          break;
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_PNG:
          wfcFormat = LfiContainerFormat.Png;
          break;
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_TIFFG4:
          wfcFormat = LfiContainerFormat.Tiff;
          break;
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_TIFFLZW:
          wfcFormat = LfiContainerFormat.Tiff;
          break;
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_TWO_COLOR_PNG:
          wfcFormat = LfiContainerFormat.Png;
          break;
        default:
          wfcFormat = LfiContainerFormat.Png;
          break;
      }
      return wfcFormat;
    }

    /// <summary>
    /// Convert from WebAccess format strings to a .NET LfiBitmapCodec
    /// </summary>
    protected static LfiBitmapCodec GetLfiBitmapcodec(WAM_Doc_Img_Format format)
    {
      LfiBitmapCodec wfcFormat = LfiBitmapCodec.Png;
      switch (format)
      {
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_BMP:
          wfcFormat = LfiBitmapCodec.Bmp;
          break;
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_JPEG:
          wfcFormat = LfiBitmapCodec.Jpeg;
          break;
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_PNG:
          wfcFormat = LfiBitmapCodec.Png;
          break;
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_TIFFG4:
          wfcFormat = LfiBitmapCodec.TiffG4;
          break;
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_TIFFLZW:
          wfcFormat = LfiBitmapCodec.TiffLzw;
          break;
        case WAM_Doc_Img_Format.DOCUMENT_FORMAT_TWO_COLOR_PNG:
          wfcFormat = LfiBitmapCodec.Png;
          break;
        default:
          wfcFormat = LfiBitmapCodec.Png;
          break;
      }
      return wfcFormat;
    }
  }
}
