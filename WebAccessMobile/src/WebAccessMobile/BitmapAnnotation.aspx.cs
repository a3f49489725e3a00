/*
 * Serves one bitmap annotation's image as the response body. OnLoad reads the query string into
 * the fields, then hands WriteBitmapData, writing to the response stream, to
 * WAMConnectionManager.RunActionWithReconnect. The image comes either from an uploaded item named
 * by a token, or from a repository annotation found by document, page and annotation identifiers.
 * Depending on the rotation and the list-view flags, the image may be rotated, shrunk to fit a
 * 30-pixel box, or both, and is then re-encoded as PNG by WriteAsPng. Only a non-TIFF upload with
 * no rotation is copied through byte for byte.
 */
namespace Obnevio.WebAccessMobile.WebAccessMobile
{
  using Obnevio.Imaging;
using Obnevio.Imaging.Core;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;

  /// <summary>
  /// Marked IReadOnlySessionState, so the page gets read access to session state, which
  /// WriteBitmapData needs to look up the repository; every field below is per-request state filled
  /// by ProcessQueryString.
  /// </summary>
  public class BitmapAnnotation : Page, IReadOnlySessionState, IRequiresSessionState
  {
    /// <summary>
    /// Represents the out-of-dodument token of this bitmap annotation.
    /// </summary>
    protected Token m_token = null;

    /// <summary>
    /// Represents the name of the repository this bitmap annotation corresponds to.
    /// </summary>
    protected string _repoName = null;

    /// <summary>
    /// Represents the Document Identifier for this bitmap annotation
    /// </summary>
    protected int m_docid;

    /// <summary>
    /// The 1-based Page Number for document contents annotations
    /// </summary>
    protected int m_pageNum;

    /// <summary>
    /// The unique identifier for a page.
    /// </summary>
    protected long m_pageId;

    /// <summary>
    /// Represents the Identifier for the annotation.
    /// </summary>
    protected int m_annotid;

    /// <summary>
    /// Number of degrees to rotate
    /// </summary>
    protected int m_rotation = 0;

    /// <summary>
    /// Transparent color for bitmap annotations.
    /// </summary>
    protected static Color m_transparentColor = Color.FromArgb(255, 255, 0, 0);

    /// <summary>
    /// Whether image should be rendered as icon
    /// </summary>
    protected bool m_inListView = false;

    /// <summary>
    /// Whether the user is in view all mode.
    /// </summary>
    protected bool m_inAllListView = false;

    /// <summary>
    /// Processes the page load event. This method renders the high resolution image for this bitmap annotation
    /// using the appopriate HTTP headers.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnLoad(EventArgs e)       
    {
      base.OnLoad(e);

      // Starting type only: WriteAsPng replaces it with image/png, and the raw-upload path
      // replaces it with the upload's own MIME type.
      Response.ContentType = "image/bmp";
      Response.Expires = 0;

      // Must run before the action below, because WriteBitmapData reads only the fields this
      // fills; a missing or non-numeric d or i throws from int.Parse before anything is written.
      this.ProcessQueryString();

      Action action = delegate
      {
        //Write the hight resolution bitmap annotation stream
        this.WriteBitmapData(Response.OutputStream);
      };


      // On the token path _repoName is still null here, because ProcessQueryString sets it only
      // for repository requests.
      Obnevio.WebAccessMobileCommon.Connection.WAMConnectionManager.RunActionWithReconnect(_repoName, this.Context, action);



    }


    /// <summary>
    /// This method processes the query parameters that were passed to this page.
    /// </summary>
    protected void ProcessQueryString()
    {
      // A token selects an uploaded item; without one, the request must carry repository r,
      // document d and annotation i.
      if (!String.IsNullOrEmpty(Request.QueryString["token"]))
      {
        this.m_token = Token.Parse(System.Web.HttpContext.Current.Request.QueryString["token"]);
        if (!String.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString["ro"]))
        {
          // ro is whole degrees; a non-numeric value throws.
          this.m_rotation = int.Parse(System.Web.HttpContext.Current.Request.QueryString["ro"]);
        }
        if (!String.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString["lv"]))
        {
          // Any non-empty value turns the flag on; thumbnails are made only when both lv and all
          // are set.
          this.m_inListView = true;
        }
        if (!String.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString["all"]))
        {
          this.m_inAllListView = true;
        }
      }
      else
      {
        this._repoName = System.Web.HttpContext.Current.Request.QueryString["r"];
        this.m_docid = int.Parse(System.Web.HttpContext.Current.Request.QueryString["d"]);
        if (!String.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString["ro"]))
        {
          this.m_rotation = int.Parse(System.Web.HttpContext.Current.Request.QueryString["ro"]);
        }
        // p and pid are optional: a missing or bad value leaves 0, and WriteBitmapData looks up by
        // page id only when pid is above 0, otherwise by page number.
        int.TryParse(System.Web.HttpContext.Current.Request.QueryString["p"], out this.m_pageNum);
        long.TryParse(System.Web.HttpContext.Current.Request.QueryString["pid"], out this.m_pageId);
        this.m_annotid = int.Parse(System.Web.HttpContext.Current.Request.QueryString["i"]);
        if (!String.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString["lv"]))
        {
          this.m_inListView = true;
        }
        if (!String.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString["all"]))
        {
          this.m_inAllListView = true;
        }
      }




    }


    /// <summary>
    /// Writes the high resolution bitmap data to the output stream.
    /// </summary>
    /// <param name="output"></param>
    protected void WriteBitmapData(Stream output)
    {

      if (this.m_token != null)
      {
        string mimeType;
        // The mimeType returned here decides the TIFF handling below, while the response type
        // comes from GetMimeType.
        byte[] bytes = WAMUploadManager.GetBytes(m_token, out mimeType);
        this.ContentType = WAMUploadManager.GetMimeType(m_token);
        // On this path the rotation is used as given, without the modulo-360 reduction that the
        // repository path applies.
        if (this.m_rotation != 0)
        {
          using (LfBitmapSource sourceBitmap = new LfWriteableBitmap(bytes))
          {
            using (LfBitmapSource rotated = new LfRotatedBitmap(sourceBitmap, (double)this.m_rotation, Imaging.LfiRotationOptions.RotateAboutTopLeftCorner))
            {
              LfBitmapSource resized = null;
              if (m_inListView && m_inAllListView)
              {
                // The 30-pixel bound is tested on the unrotated source's size. For example, 60
                // high by 40 wide gives newWidth = 30*40/60 = 20, so 20x30; 200 wide by 4 high
                // gives 0.6, which Math.Max lifts to 1.
                if (sourceBitmap.Height > 30 || sourceBitmap.Width > 30)
                {
                  if (sourceBitmap.Height >= sourceBitmap.Width)
                  {
                    double newWidth = Math.Max(1, 30 * (double)sourceBitmap.Width / sourceBitmap.Height);
                    resized = new LfResizedBitmap(rotated, newWidth, 30, LfiResizeOptions.None);
                  }
                  else
                  {
                    double newHeight = Math.Max(1, 30 * (double)sourceBitmap.Height / sourceBitmap.Width);
                    resized = new LfResizedBitmap(rotated, 30, newHeight, LfiResizeOptions.None);
                  }
                }
              }

              // resized is created only on the thumbnail path and sits outside the using blocks,
              // so it is disposed by hand after writing.
              WriteAsPng(resized ?? rotated, output);
              if (resized != null)
              {
                resized.Dispose();
              }


            }
          }
        }



        else
        {
          // TIFF uploads are re-encoded as PNG; any other type is sent unchanged under the type
          // set above.
          if (mimeType != null && mimeType.StartsWith("image/tif", StringComparison.InvariantCultureIgnoreCase))
          {
            using (LfBitmapSource sourceBitmap = new LfWriteableBitmap(bytes))
            {
              WriteAsPng(sourceBitmap, output);
            }
          }
          else
          {

          
            BinaryWriter br = new BinaryWriter(output);
            br.Write(bytes);
          }
        }



      }
      else
      {
        WAMRepository repo = WAMConnectionManager.GetRepositoryHelper(this.Page.Session, this._repoName);
        Obnevio.RepositoryAccess.BitmapAnnotation bmpAnnotation;
        // A positive page id takes precedence; otherwise the annotation is looked up by its page
        // number.
        if (this.m_pageId > 0)
          bmpAnnotation = (Obnevio.RepositoryAccess.BitmapAnnotation)Annotation.GetInfo(this.m_docid, this.m_pageId, this.m_annotid, repo.Session);
        else
          bmpAnnotation = (Obnevio.RepositoryAccess.BitmapAnnotation)Annotation.GetInfo(this.m_docid, this.m_pageNum, this.m_annotid, repo.Session);
        byte[] data = bmpAnnotation.ImageData;

        // Reduces 450 to 90; a negative value keeps its sign, so -90 stays -90.
        this.m_rotation %= 360;
        if (m_rotation != 0)
        {
          using (LfBitmapSource sourceBitmap = new LfWriteableBitmap(data))
          {
            LfBitmapSource rotated = null;
            try
            {
              // Only multiples of 90 are rotated; an angle such as 45 leaves rotated null, and the
              // unrotated bitmap is written.
              if (m_rotation % 90 == 0)
              {
                rotated = new LfRotatedBitmap(sourceBitmap, this.m_rotation, Imaging.LfiRotationOptions.RotateAboutTopLeftCorner);
              }

              // The thumbnail is resized from the unrotated source and stored in the same variable
              // as the rotation, so what gets written and disposed in finally is whichever image
              // the variable holds last.
              if (m_inListView && m_inAllListView)
              {
                if (sourceBitmap.Height > 30 || sourceBitmap.Width > 30)
                {
                  if (sourceBitmap.Height >= sourceBitmap.Width)
                  {
                    double newWidth = Math.Max(1, 30 * (double)sourceBitmap.Width / sourceBitmap.Height);
                    rotated = new LfResizedBitmap(sourceBitmap, (double)newWidth, 30, LfiResizeOptions.None);
                  }
                  else
                  {
                    double newHeight = Math.Max(1, 30 * (double)sourceBitmap.Height / sourceBitmap.Width);
                    rotated = new LfResizedBitmap(sourceBitmap, 30, (double)newHeight, LfiResizeOptions.None);
                  }
                }
              }

              WriteAsPng(rotated ?? sourceBitmap, output);
            }
            finally
            {
              if (rotated != null)
              {
                rotated.Dispose();
              }
            }
          }
        }
        else
        {
          int height, width;
          // System.Drawing.Bitmap is opened only to read the size, to decide whether a thumbnail
          // is needed before the imaging source is built.
          using (Bitmap bmp = new Bitmap(new MemoryStream(data)))
          {
            height = bmp.Height;
            width = bmp.Width;
          }

          if (m_inListView && m_inAllListView)
          {
            if (height > 30 || width > 30)
            {
              LfBitmapSource sourceBitmap = new LfWriteableBitmap(data);

              LfBitmapSource resized;
              if (sourceBitmap.Height >= sourceBitmap.Width)
              {
                // Same fit to 30 pixels as above: an image 90 high by 30 wide becomes 10 wide by
                // 30 high.
                double newWidth = 30 * (double)sourceBitmap.Width / sourceBitmap.Height;
                resized = new LfResizedBitmap(sourceBitmap, newWidth, 30, LfiResizeOptions.None);
              }
              else
              {
                double newHeight = 30 * (double)sourceBitmap.Height / sourceBitmap.Width;
                resized = new LfResizedBitmap(sourceBitmap, 30, newHeight, LfiResizeOptions.None);
              }

              WriteAsPng(resized, output);
              // Returns early so the full-size write below is skipped.
              return;
            }
          }

          // Images already within 30 pixels, and every image outside the all-list view, are
          // re-encoded at full size.
          using (LfBitmapSource sourceBitmap = new LfWriteableBitmap(data))
          {
            WriteAsPng(sourceBitmap, output);
          }
        }
      }
    }

    /// <summary>
    /// Encodes the image as a single PNG frame into memory, then copies the whole buffer to output;
    /// also sets the page content type to image/png.
    /// </summary>
    private void WriteAsPng(LfBitmapSource image, Stream output)
    {
      LfiBitmapFrame frame = new LfiBitmapFrame(image);
      LfiBitmapEncoder encoder = new LfiBitmapEncoder(Imaging.LfiContainerFormat.Png);
      this.ContentType = "image/png";
      encoder.Frames = new List<LfiBitmapFrame>() { frame };

      using (MemoryStream ms = new MemoryStream())
      {
        encoder.Save(ms);
        output.Write(ms.ToArray(), 0, (int)ms.Length);
      }
    }

  }
}
