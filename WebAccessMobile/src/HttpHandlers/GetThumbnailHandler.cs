/*
 * Turns one page of a repository document into PNG thumbnail bytes for an HTTP caller.
 * ProcessRequest parses a JSON body into arguments and passes them to WriteThumbnailData, which
 * opens the document or one of its versions through the session's repository and then loads the
 * page. A page with no image becomes a small card showing its text or a message. Other pages are
 * exported through a DocumentExporter with watermarks and optional search hit highlights, and are
 * rescaled when a size is requested or the page's X and Y resolutions differ. The size fields are
 * reset at the start of each WriteThumbnailData call and read later in that same call.
 */
using Obnevio.DocumentServices;
using Obnevio.Imaging;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobile.Connection;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Imaging;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
  /// <summary>
  /// HTTP handler that answers each request with PNG bytes. It reads the session but does not write
  /// to it, so it declares IReadOnlySessionState.
  /// </summary>
  public class GetThumbnailHandler : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
  {
    #region Protected variables

    /// <summary>
    /// Target thumbnail width in pixels. It is 120 unless a nonzero "w" is passed, and it is only
    /// used on the resolution-scaling path.
    /// </summary>
    protected int ImgThumbWidth = 120;
    protected int ImgThumbHeight = 120;
    /// <summary>
    /// True when the caller gave a width or a height. It forces the resolution-scaling path instead
    /// of the direct export.
    /// </summary>
    protected bool SizePassedIn = false;

    #endregion Protected variables

    #region Private constants

    /// <summary>
    /// Most page-text characters drawn on a text-only card before "..." is appended.
    /// </summary>
    private const int THUMB_CHARS = 150;
    /// <summary>
    /// Size of the drawn text and error cards. THUMB_WIDTH is also the lowest scale factor the
    /// exporter is given.
    /// </summary>
    private const int THUMB_WIDTH = 100;
    private const int THUMB_HEIGHT = 120;
    /// <summary>
    /// Default thumbnail bound. It is also the fixed bound used when a page's dimensions or
    /// resolutions are partly zero.
    /// </summary>
    private const int IMGTHUMB_SIZE = 120;

    #endregion Private constants

    #region Protected methods

    /// <summary>
    /// Joins the repository name and id with a colon, for example "Main" and 42 give "Main:42".
    /// </summary>
    protected string makeUID(string repository, int id)
    {
      return repository + ":" + id;
    }
    #endregion Protected methods

    #region IHttpHandler Members

    public bool IsReusable
    {
      get { return false; }
    }

    /// <summary>
    /// Write the thumbnail bytes of the specified page in the specified document.
    /// </summary>
    /// <param name="context">HTTP context.</param>
    /// <param name="repository">Name of the repository.</param>
    /// <param name="pageNum">Page number.</param>
    /// <param name="docID">Document ID.</param>
    /// <param name="version">Document version.</param>
    /// <param name="w">Width of thumbnail. Thumbnail will not be the specified size, but when it is provided, the aspect ratio will be honored.</param>
    /// <param name="h">Height of thumbnail. Thumbnail will not be the specified size, but when it is provided, the aspect ratio will be honored.</param>
    /// <param name="annotation">Whether or not annotations will be rendered in the thumbnail. Default value is 0, where annotations will not be rendered. Valid input values are 0 and 1.</param>
    /// <param name="exanno">A flag to specify which annotations are to be excluded. Default value is an empty array where all annotations will be included.</param>
    public byte[] WriteThumbnailData(HttpContext context, string repository, string pageNum, int docID, int version, int w = 0, int h = 0, int annotation = 0, AnnotationType[] exanno = null, string searchid = "")
    {
      // The handler is reused: no size is kept from an earlier request.
      this.ImgThumbWidth = this.ImgThumbHeight = IMGTHUMB_SIZE;
      this.SizePassedIn = false;

      if (w != 0)
      {
        this.ImgThumbWidth = w;
        this.SizePassedIn = true;
      }

      if (h != 0)
      {
        this.ImgThumbHeight = h;
        this.SizePassedIn = true;
      }

      byte[] image = null;
      string repoName = repository;
      try
      {
        WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);

        WAMRepository repo = session.ConnectionManager.GetRepositoryByName(repoName, false);
        // The entry is cast with "as", so anything that is not a DocumentInfo gives null. A
        // positive version then reads that version from the version history cache instead of the
        // current document.
        var doc = repo.OpenEntries.GetEntry(docID, OpenOption.UseCached, ShortcutOption.FollowShortcut) as DocumentInfo;
        var UID = makeUID(repoName, docID);
        IDocumentContents docCon;
        IDocumentContents contents;
        if (version > 0)
        {
          var doc2 = repo.VersionHistoryCache.GetVersion(doc, version);
          contents = doc2;
        }
        else
        {
          contents = doc;
        }
        docCon = contents;
        // A null document or version ends the request with an empty array, not an error card.
        if (docCon == null)
        {
          return new byte[0];
        }

        PageInfo page = null;

        // The page lookup runs as a closure handed to RunActionWithReconnect together with the
        // repository name and context. The closure assigns page, so page is read only after that
        // call returns.
        Action RunGetPage = () =>
        {
          var pages = repo.PageCache.GetPages(repo, docID, version, OpenOption.UseCached);
          page = pages.GetPage(Convert.ToInt32(pageNum));
        };
        WAMConnectionManager.RunActionWithReconnect(repository, context, RunGetPage);

        // Pages without an image get a 100x120 white card. If the page has text, up to 150
        // characters are drawn in black. Otherwise a localized "no text or image" message with the
        // page number is drawn in maroon.
        if (!page.HasImage)
        {
          bool hastext = false;
          string message = StringTable.GetString("THERE_IS_NO_TEXT_OR_IMAGE_FOR_PAGE") + " " + pageNum;
          var errorBrush = new SolidBrush(Color.Maroon);
          if (page.TextDataSize > 0)
          {
            hastext = true;
            var pageReader = page.ReadTextPagePart();
            message = pageReader.ReadToEnd();
            if (message.Length > THUMB_CHARS)
            {
              message = message.Substring(0, THUMB_CHARS) + "...";
            }
          }

          var newBmp = new System.Drawing.Bitmap(THUMB_WIDTH, THUMB_HEIGHT);
          var gfx = System.Drawing.Graphics.FromImage(newBmp);
          var errorFont = new Font("Arial", 7, FontStyle.Regular);
          var textBrush = new SolidBrush(Color.Black);
          gfx.Clear(Color.White);
          gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
          gfx.DrawString(message,
              errorFont,
              hastext ? textBrush : errorBrush,
              new RectangleF(5, 5, THUMB_WIDTH - 10, THUMB_HEIGHT - 10));
          using (MemoryStream newByteArr = new MemoryStream())
          {
            using (newBmp)
            {
              newBmp.Save(newByteArr, ImageFormat.Png);
              image = newByteArr.ToArray();
            }
          }
          textBrush.Dispose();
          errorBrush.Dispose();
          errorFont.Dispose();
          gfx.Dispose();
          return image;

        }

        // Redactions are always blacked out. Annotations are included only when annotation equals
        // 1, and the types in exanno are left out.
        var exporter = new DocumentExporter()
        {
          PageFormat = DocumentPageFormat.PageImage,
          IncludeAnnotations = annotation == 1,
          BlackoutRedactions = true,
          ExcludedAnnotationTypes = exanno,
        };

        string watermarkText = null;

        // In cloud mode with configuration storage, the watermark text and the doc-view switch
        // come from the cloud configuration cache. Otherwise they come from the local
        // Configuration.
        if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.ConfigurationStorage)
        {
          watermarkText = CloudConfigurationCache.Instance.GetBaseConfiguration().CloudGetWatermarkText();
        }
        else
        {
          watermarkText = Configuration.Instance.GetWatermarkText();
        }
        
        WAMBitmapCache.StaticProperties staticProperties = new WAMBitmapCache.StaticProperties(repo.Session);
        var watermarkSpecifications = new List<WatermarkSpecification>();
        bool enabledInDocView = watermarkText != null;
        if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.ConfigurationStorage)
        {
          enabledInDocView = CloudConfigurationCache.Instance.GetBaseConfiguration().GetConfiguration().CloudWatermarkSettings.EnabledInDocView == "1";
        }
        else
        {
           enabledInDocView = Configuration.Instance.GetConfiguration().WatermarkSettings.EnabledInDocView;
        }
        // The group watermark is added only when watermarks are enabled for document view and the
        // user has one. Empty text falls back to the localized default, and tokens in the header
        // and footer are replaced for this session.
        if (enabledInDocView && staticProperties.UserHasGroupWatermark)
        {
          var repositoryOptions = repo.RepositoryOptions;

          watermarkText = string.IsNullOrEmpty(watermarkText) ? StringTable.GetString("DEFAULT_WATERMARK") : watermarkText;
          var watermarkSpecification = new WatermarkSpecification();
          watermarkSpecification.Text = watermarkText;
          if (string.IsNullOrWhiteSpace(watermarkSpecification.Text))
          {
            watermarkSpecification.Text = "\u0001";
          }
          watermarkSpecification.Span = repositoryOptions.WatermarkPointSize;
          watermarkSpecification.FooterText = SystemTokenReplacer.ReplaceTokensInGroupWatermark(repo.Session, repositoryOptions.WatermarkFooter);
          watermarkSpecification.FooterScale = repositoryOptions.WatermarkFooterPointSize;
          watermarkSpecification.HeaderText = SystemTokenReplacer.ReplaceTokensInGroupWatermark(repo.Session, repositoryOptions.WatermarkHeader);
          watermarkSpecification.HeaderScale = repositoryOptions.WatermarkHeaderPointSize;
          watermarkSpecification.Position = repositoryOptions.WatermarkPosition;
          watermarkSpecification.Angle = repositoryOptions.WatermarkRotationAngle;
          watermarkSpecifications.Add(watermarkSpecification);

          // Each watermark string from the server becomes another specification. It uses the same
          // text for body, header and footer, and the repository's sizes, position and angle.
          var serverWatermarkTexts = repo.Session.GetWatermarks();
          if (serverWatermarkTexts != null)
          {
            foreach (string text in serverWatermarkTexts)
            {
              var additionalWatermarkSpecification = new WatermarkSpecification();
              additionalWatermarkSpecification.Text = text;
              additionalWatermarkSpecification.Span = repositoryOptions.WatermarkPointSize;
              additionalWatermarkSpecification.FooterText = text;
              additionalWatermarkSpecification.FooterScale = repositoryOptions.WatermarkFooterPointSize;
              additionalWatermarkSpecification.HeaderText = text;
              additionalWatermarkSpecification.HeaderScale = repositoryOptions.WatermarkHeaderPointSize;
              additionalWatermarkSpecification.Position = repositoryOptions.WatermarkPosition;
              additionalWatermarkSpecification.Angle = repositoryOptions.WatermarkRotationAngle;
              watermarkSpecifications.Add(additionalWatermarkSpecification);
            }
          }
        }

        // Tag watermarks are added whenever the server has watermarks, even if the group watermark
        // was skipped. Their header and footer are blank.
        if (staticProperties.ServerHasWatermarks)
        {
          var tagWatermarks = doc.GetTagWatermarks();
          foreach (var tagWatermark in tagWatermarks)
          {
            var watermarkSpecification = new WatermarkSpecification();
            watermarkSpecification.Angle = tagWatermark.WatermarkRotation;
            watermarkSpecification.Position = tagWatermark.WatermarkPosition;
            watermarkSpecification.Span = tagWatermark.WatermarkTextSize;
            watermarkSpecification.Text = tagWatermark.WatermarkText; ;
            watermarkSpecification.HeaderText = "";
            watermarkSpecification.FooterText = "";
            watermarkSpecifications.Add(watermarkSpecification);
          }
        }

        // The exporter's watermark list is set only when at least one specification was built.
        if (watermarkSpecifications.Count > 0)
        {
          exporter.Watermarks = watermarkSpecifications;
        }

        #region Add Search Hit Highlights

        if (!string.IsNullOrEmpty(searchid))
        {
          Search search = null;
          try
          {
            // The user pref list can be named differently based on if we are performing an image search or text search.
            // The user preference for the highlight color is the same for both types of search so we just use image search color.

            var userSettingsCache = repo.SettingsCache;

            var userSettings = userSettingsCache.GetUserSettings(repo, true);
            string color = userSettings.ImageSearchHitColor;
            // The color is taken between the first "(" and the first ")" and split on commas. For
            // example "rgb(255,255,0)" gives r=255, g=255, b=0.
            int indexLeft = color.IndexOf("(") + 1;
            int indexRight = color.IndexOf(")");
            string[] rgb = color.Substring(indexLeft, indexRight - indexLeft).Split(',');
            int r = Int32.Parse(rgb[0]);
            int g = Int32.Parse(rgb[1]);
            int b = Int32.Parse(rgb[2]);
            var highlightColor = LfColor.FromRgb(r, g, b);

            search = LocalCacheManager.Instance.GetSearch(searchid, context.Session);
            exporter.AddSearchHitHighlights(search.GetHitHighlights(docID, page.PageNumber), highlightColor);
          }
          catch (Exception ex)
          {
            AppServerLogger.LogException(ex);
          }
        }

        #endregion

        // Without a requested size and with square pixels, a direct export is tried first. Either
        // condition sends the page to the scaling path below.
        bool useResolution = this.SizePassedIn || page.ImageXResolution != page.ImageYResolution;

        //We don't need to do any rotation corrections or resizing if we export first, so attempt this first
        try
        {
          if (!useResolution)
          {
            var memoryStreamScaled = new MemoryStream();
            exporter.ExportPage(docCon, Convert.ToInt32(pageNum), memoryStreamScaled);
            image = memoryStreamScaled.ToArray();
          }
        }
        catch (Exception ex)
        {
          AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Service);
          //By exporting the page, we don't need information about the image. But if we can't export it correctly, we will fall back to the code that adjusts for resolution
          useResolution = true;
        }
        // This path runs when a size was given, the resolutions differ, or the direct export
        // threw.
        if (useResolution)
        {
          // For 90 and 270 degree rotations, width and height are swapped, and so are the X and Y
          // resolutions, so the math below uses the page as displayed.
          bool isRotated = page.ImageRotationAngle == 90 || page.ImageRotationAngle == 270;

          int ImageHeight = isRotated ? page.ImageWidth : page.ImageHeight;
          int ImageWidth = isRotated ? page.ImageHeight : page.ImageWidth;
          int Xres = isRotated ? page.ImageYResolution : page.ImageXResolution;
          int Yres = isRotated ? page.ImageXResolution : page.ImageYResolution;
          float imageAspectRatio = 1;
          float resAspectRatio = 1;
          // The lower-resolution axis is stretched to match the higher one. Example: 1700x1100 px
          // at Xres 200 and Yres 100 gives height 1100*200/100 = 2200 and both ratios 2. The
          // longer side sets the scale: 120/2200 ≈ 0.0545, which becomes 545 once multiplied by
          // 10000 and rounded.
          if (ImageHeight != 0 && ImageWidth != 0 && Xres != 0 && Yres != 0)
          {
            if (Xres < Yres)
            {
              ImageWidth = ImageWidth * Yres / Xres;
              imageAspectRatio = (float)Xres / (float)Yres;
              resAspectRatio = (float)Yres / (float)Xres;
            }
            else
            {
              ImageHeight = ImageHeight * Xres / Yres;
              imageAspectRatio = (float)Xres / (float)Yres;
              resAspectRatio = (float)Xres / (float)Yres;
            }
            double scale = 0;
            if (ImageHeight > ImageWidth)
            {
              scale = (1.0 * ImgThumbHeight) / ImageHeight;
            }
            else
            {
              scale = (1.0 * ImgThumbWidth) / ImageWidth;
            }

            // The scale times 10000 is floored at THUMB_WIDTH (100). For example, a scale of 0.005
            // would give 50, which is raised to 100.
            exporter.ScaleFactor = (Convert.ToInt32(scale * 100 * 100) < THUMB_WIDTH) ? THUMB_WIDTH : Convert.ToInt32(scale * 100 * 100);
          }
          else
          {
            exporter.ScaleFactor = 600;
            double scale = 0;
            int newXres = page.ImageXResolution;
            int newYres = page.ImageYResolution;
            ImageWidth = page.ImageWidth;
            ImageHeight = page.ImageHeight;

            if (newXres != 0 && newYres != 0 && ImageWidth != 0 && ImageHeight != 0)
            {
              if (newXres < newYres)
              {
                ImageWidth = ImageWidth * newYres / newXres;
                imageAspectRatio = (float)newXres / (float)newYres;
                resAspectRatio = (float)newYres / (float)newXres;
              }
              else
              {
                ImageHeight = ImageHeight * newXres / newYres;
                imageAspectRatio = (float)newXres / (float)newYres;
                resAspectRatio = (float)newXres / (float)newYres;
              }
              if (ImageHeight > ImageWidth)
              {
                scale = (1.0 * IMGTHUMB_SIZE) / ImageHeight;
              }
              else
              {
                scale = (1.0 * IMGTHUMB_SIZE) / ImageWidth;
              }
            }

            exporter.ScaleFactor = (Convert.ToInt32(scale * 100 * 100) < THUMB_WIDTH) ? THUMB_WIDTH : Convert.ToInt32(scale * 100 * 100);
          }
          exporter.BitsPerPixel = 8;
          // The factor is multiplied by the resolution ratio, rounded up, and capped at 10000. In
          // the example above, 545*2 = 1090.
          exporter.ScaleFactor = (int)Math.Min(10000, Math.Ceiling(exporter.ScaleFactor * resAspectRatio));
          var memoryStream = new MemoryStream();
          exporter.ExportPage(docCon, Convert.ToInt32(pageNum), memoryStream);
          var byteArr = memoryStream.ToArray();
          memoryStream.Close();
          // An export with no bytes is replaced by the no-image-available PNG from the Assets
          // folder. That folder is found under the site root, or under the assembly location when
          // there is no current server.
          if (byteArr.Length == 0)
          {
            string filePath;
            if (HttpContext.Current != null && HttpContext.Current.Server != null)
            {
              filePath = System.IO.Path.Combine(HttpContext.Current.Server.MapPath("~"), "Assets\\images\\no-image-available.png");
            }
            else
            {
              filePath = System.IO.Path.Combine(System.Reflection.Assembly.GetExecutingAssembly().Location, "Assets\\images\\no-image-available.png");
            }

            byteArr = File.ReadAllBytes(filePath);
          }
          try
          {
            // The DPI stretch is undone by shrinking the decoded bitmap along one axis by
            // resAspectRatio. When imageAspectRatio > 1 the width is divided (1090 px wide becomes
            // 545). Otherwise the height is divided, and it is unchanged when the ratio is 1.
            using (var decoder = new LfiWriteableBitmap(byteArr))
            {
              int newWidth = imageAspectRatio > 1 ? (int)Math.Floor(decoder.PixelWidth / resAspectRatio) : decoder.PixelWidth;
              int newHeight = imageAspectRatio > 1 ? decoder.PixelHeight : (int)Math.Floor(decoder.PixelHeight / resAspectRatio);
              using (var resizedImage = new LfiResizedBitmap(decoder, newWidth, newHeight, LfiResizeOptions.HighQuality))
              {
                var frame = new LfiBitmapFrame(resizedImage);
                var encoder = new LfiBitmapEncoder(LfiContainerFormat.Png);
                encoder.Overwrite = true;
                encoder.Frames = new List<LfiBitmapFrame>() { frame };
                encoder.Save(byteArr);
              }
            }
          }
          catch (Exception ex)
          {
            AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Service);
          }
          image = byteArr;
        }

      }
      catch (Exception ex)
      {
        AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Informational, AppServerLogger.ErrorType.Authentication);
        var pex = ErrorHandler.Standardize(ex, WAMLoggingOptions.LogLevel.Debug);
        var newBmp = new System.Drawing.Bitmap(THUMB_WIDTH, THUMB_HEIGHT);
        var gfx = System.Drawing.Graphics.FromImage(newBmp);
        var errorFont = new Font("Arial", 8, FontStyle.Regular);
        var errorBrush = new SolidBrush(Color.Maroon);
        gfx.Clear(Color.White);
        gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
        gfx.DrawString(string.Format("Page {0} Error: {1}", pageNum, pex.Message + ", " + StringTable.GetString("SESSION_TIMEOUT")), errorFont, errorBrush, new RectangleF(5, 5, THUMB_WIDTH - 10, THUMB_HEIGHT - 10));
        using (MemoryStream byteArr = new MemoryStream())
        {
          using (newBmp)
          {
            newBmp.Save(byteArr, ImageFormat.Png);
            image = byteArr.ToArray();
          }
        }
        errorBrush.Dispose();
        errorBrush.Dispose();
        errorFont.Dispose();
        gfx.Dispose();
      }

      return image;
    }

    public void ProcessRequest(HttpContext context)
    {
      HttpContext.Current = context;
      HttpRequest request = context.Request;
      // The body is read as exactly ContentLength bytes, decoded as UTF-8 and parsed as a JSON
      // object whose "args" member holds the parameters.
      byte[] buffer = new byte[request.ContentLength];
      JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();

      // maxJsonLength default in MVC4 returns a exception if over the limit.
      // Note this value cannot exceed 2147483644 as 2147483645 would cause an integer overflow due to the UTF-16 representation of characters in C#
      int maxJsonCharacterLength = int.MaxValue - 3;
      jsonSerializer.MaxJsonLength = maxJsonCharacterLength;

      byte[] renditionData = null;
      try
      {
        request.InputStream.Read(buffer, 0, request.ContentLength);
        string requestData = System.Text.Encoding.UTF8.GetString(buffer);
        Dictionary<string, object> rawInput = jsonSerializer.Deserialize<Dictionary<string, object>>(requestData);

        Dictionary<string, object> args = rawInput["args"] as Dictionary<string, object>;

        // A missing or non-object "args" ends the request through the catch below with an empty
        // response.
        if (args == null)
          throw new Exception(StringTable.GetErrorString("EIC_BAD_REQUEST"));

        string repository = args["repository"] as string;

        // A blank repository name falls back to the repository the session is logged into.
        if (string.IsNullOrWhiteSpace(repository))
        {
          WebAccessMobileSession waSession = WebAccessMobileSession.GetSessionObject(context.Session);
          repository = waSession.ConnectionManager.GetLoggedInRepositoryName();
          if (string.IsNullOrWhiteSpace(repository))
          {
            repository = waSession.ConnectionManager.GetLoggedInRepositoryName();
          }
        }
        // pageNum is converted to an int and back, so "3" and 3 both become "3". "w" and "h" are
        // required keys, and a missing one throws and gives an empty response.
        string pageNum = Convert.ToInt32(args["pageNum"]).ToString();
        int docID = Convert.ToInt32(args["docID"]);
        int width = Convert.ToInt32(args["w"]);
        int height = Convert.ToInt32(args["h"]);
        int annotation = args.ContainsKey("annotation") ? Convert.ToInt32(args["annotation"]) : 0;
        int version = args.ContainsKey("version") ? Convert.ToInt32(args["version"]) : 0;
        string search = args.ContainsKey("search") ? args["search"] as string : null;
        List<AnnotationType> exanno = new List<AnnotationType>();
        // Only entries that are strings naming an AnnotationType member are kept. Other entries
        // are silently skipped.
        if (args.ContainsKey("exanno"))
        {
          var excludedAnnotations = args["exanno"] as IList;
          if (excludedAnnotations != null)
          {
            foreach (var exceluded in excludedAnnotations)
            {
              if (exceluded is string excludedText && System.Enum.TryParse(excludedText, out AnnotationType result))
              {
                exanno.Add(result);
              }
            }
          }
        }

        renditionData = WriteThumbnailData(context, repository, pageNum, docID, version, width, height, annotation, exanno.ToArray(), search);
      }
      catch (Exception renditionException)
      {
        // Any exception here produces an empty body that is still labelled image/png.
        renditionData = new byte[0];

        AppServerLogger.LogException(renditionException, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Service);
      }

      HttpResponse response = context == null ? null : context.Response;
      response.ContentType = "image/png";
      // Expires 0 keeps the thumbnail from being cached, and Buffer false sends the bytes without
      // buffering.
      response.Expires = 0;
      response.Buffer = false;
      // Mono's response stream refuses an empty write (ASP.NET writes nothing).
      if (renditionData.Length > 0)
      {
        response.BinaryWrite(renditionData);
      }
    }

    #endregion IHttpHandler Members
  }
}
