using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobileCommon.Imaging
{
  internal class TokenSubstitutionPattern
  {
    private string m_tokenEN;
    private string m_tokenLocalized;

    public TokenSubstitutionPattern(string token)
    {
      m_tokenEN = token;
      m_tokenLocalized = StringTable.GetString("TOKEN_" + token.ToUpper() + "_TOKENTEXT");
    }

    // default version
    public string Token
    {
      get { return "%(" + m_tokenEN + ")"; }
    }

    /// <summary>
    /// Alias for token
    /// </summary>
    public string TokenEN
    {
      get { return "%(" + m_tokenEN + ")"; }
    }

    public string TokenLocalized
    {
      get { return "%(" + m_tokenLocalized + ")"; }
    }

    public string TokenOldEN
    {
      get { return "$" + m_tokenEN + "$"; }
    }

    public string TokenOldLocalized
    {
      get { return "$" + m_tokenLocalized + "$"; }

    }

    public string PatternEN
    {
      get { return "(?<!%)%\\(" + m_tokenEN + "\\)"; }
    }

    public string PatternLocalized
    {
      get { return "(?<!%)%\\(" + m_tokenLocalized + "\\)"; }
    }

    public string PatternOldEN
    {
      get { return @"(?<!$)\$" + m_tokenEN + @"\$"; }
    }

    public string PatternOldLocalized
    {
      get { return @"(?<!$)\$" + m_tokenLocalized + @"\$"; }
    }
  }

  public class CreateStampPreviewHandler : IHttpHandler, IReadOnlySessionState
  {
    public bool IsReusable
    {
      get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
      byte[] imageData;
      try
      {
        imageData = GetStampData(context, true);
      }
      catch (Exception ex)
      {
        AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
        imageData = new byte[] { };
      }
      context.Response.Clear();
      context.Response.ContentType = "image/bmp";
      context.Response.Expires = 0;
      context.Response.Buffer = false;
      if (imageData.Length != 0)
      {
        context.Response.BinaryWrite(imageData);
      }
    }

    /// <summary>
    /// Returns an image byte array, with the option to preview it
    /// </summary>
    private static byte[] GetStampData(HttpContext context, bool isPreview)
    {
      string stampText = context.Request["text"];
      string fontFamily = context.Request["font"];
      float fontSize = 12f;
      if (!float.TryParse(context.Request["fontSize"], out fontSize)) { fontSize = 12f; }
      bool fontBold = string.Equals(context.Request["bold"], "true", StringComparison.CurrentCultureIgnoreCase);
      bool fontItalic = string.Equals(context.Request["italic"], "true", StringComparison.CurrentCultureIgnoreCase);
      bool fontUnderline = string.Equals(context.Request["underline"], "true", StringComparison.CurrentCultureIgnoreCase);
      bool fontStrikeout = string.Equals(context.Request["strikeout"], "true", StringComparison.CurrentCultureIgnoreCase);
      int paddingX = 0;
      int.TryParse(context.Request["paddingX"], out paddingX);
      int paddingY = 0;
      int.TryParse(context.Request["paddingY"], out paddingY);
      int borderSize = 0;
      int.TryParse(context.Request["borderSize"], out borderSize);
      int previewWidth = 0;
      int.TryParse(context.Request["previewWidth"], out previewWidth);
      int previewHeight = 0;
      int.TryParse(context.Request["previewHeight"], out previewHeight);
      int docId = 1; // default to the repository template
      if (!int.TryParse(context.Request["documentId"], out docId)) { docId = 1; }
      string repoName = context.Request["db"];
      Bitmap stampBitmap = null;
      WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(context.Session);
      if (isPreview)
      {
        stampText = ReplaceTokens(session, stampText, repoName, docId, context);
        stampBitmap = GetStampPreviewBitmap(stampText, fontFamily, fontSize, fontBold, fontItalic, fontUnderline, fontStrikeout, paddingX, paddingY, borderSize, previewWidth, previewHeight);
      }
      else
      {
        stampText = ReplaceTokens(session, stampText, repoName, docId, context);
        stampBitmap = GetStampBitmap(stampText, fontFamily, fontSize, fontBold, fontItalic, fontUnderline, fontStrikeout, paddingX, paddingY, borderSize);
      }

      MemoryStream ms = new MemoryStream();
      stampBitmap.Save(ms, ImageFormat.Bmp);
      byte[] outByte = new byte[ms.Length];
      ms.Position = 0;
      ms.Read(outByte, 0, (int)(ms.Length));
      return outByte;
    }

    /// <summary>
    /// Gets a preview bitmap of the stamp being configured. Ensures the bitmap shown is no larger
    /// than the actual rendered bitmap.
    /// </summary>
    public static Bitmap GetStampPreviewBitmap(string stampText,
      string fontFamily,
      float fontSize,
      bool fontBold,
      bool fontItalic,
      bool fontUnderline,
      bool fontStrikeout,
      int paddingX,
      int paddingY,
      int borderSize,
      int previewWidth,
      int previewHeight)
    {
      Bitmap renderedBitmap = GetStampBitmap(stampText, fontFamily, fontSize, fontBold, fontItalic, fontUnderline, fontStrikeout, paddingX, paddingY, borderSize);
      previewWidth = (previewWidth == 0) ? renderedBitmap.Width : previewWidth;
      previewHeight = (previewHeight == 0) ? renderedBitmap.Height : previewHeight;
      if (previewWidth < renderedBitmap.Width || previewHeight < renderedBitmap.Height)
      {
        int cropX = Math.Max((int)Math.Floor((renderedBitmap.Width / 2.0) - (previewWidth / 2)), 0);
        int cropY = Math.Max((int)Math.Floor((renderedBitmap.Height / 2.0) - (previewHeight / 2)), 0);
        int cropWidth = Math.Min(previewWidth, renderedBitmap.Width - cropX);
        int cropHeight = Math.Min(previewHeight, renderedBitmap.Height - cropY);
        return ConvertToMonochromeBmp(CropBitmap(renderedBitmap, new Rectangle(cropX, cropY, cropWidth, cropHeight)));
      }
      return renderedBitmap;
    }

    /// <summary>
    /// Render a stamp's image data.
    /// </summary>
    /// <param name="stampText">Stamp text</param>
    /// <param name="fontFamily">Font Family</param>
    /// <param name="fontSize">Font Size</param>
    /// <param name="fontBold">True if font is bold</param>
    /// <param name="fontItalic">True if font is italic</param>
    /// <param name="fontUnderline">True if font is underlined</param>
    /// <param name="fontStrikeout">True if font is strikeout</param>
    /// <param name="paddingX">Pixels between the text and horizontal border</param>
    /// <param name="paddingY">Pixels between the text and vertical border</param>
    /// <param name="borderSize">Width of all edges of the stamp</param>
    /// <returns></returns>
    public static Bitmap GetStampBitmap(string stampText,
      string fontFamily,
      float fontSize,
      bool fontBold,
      bool fontItalic,
      bool fontUnderline,
      bool fontStrikeout,
      int paddingX,
      int paddingY,
      int borderSize)
    {
      // Currently invariant to color
      Color color = Color.Black;

      // enforce a size limitation
      if (stampText.Length > 200)
      {
        stampText = stampText.Substring(0, 100);
      }

      // Enforce a size limitation
      if (fontSize > 300f)
      {
        fontSize = 300f;
      }

      // Enforce a size limitation on the padding and the border as well
      paddingX = Math.Min(paddingX, 300);
      paddingY = Math.Min(paddingY, 300);
      borderSize = Math.Min(borderSize, 300);

      // Pre-Measure the text size with a temporary bitmap
      SizeF textSize = new SizeF(1, 1);
      Font font = null;
      using (Bitmap tempBitmap = new Bitmap(1, 1))
      {
        using (Graphics tempGraphics = Graphics.FromImage(tempBitmap))
        {
          tempGraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

          FontStyle fontStyle = FontStyle.Regular;
          if (fontBold)
          {
            fontStyle |= FontStyle.Bold;
          }
          if (fontItalic)
          {
            fontStyle |= FontStyle.Italic;
          }
          if (fontUnderline)
          {
            fontStyle |= FontStyle.Underline;
          }
          if (fontStrikeout)
          {
            fontStyle |= FontStyle.Strikeout;
          }
          try
          {
            font = new Font(fontFamily, fontSize, fontStyle, GraphicsUnit.Pixel);
          }
          catch (Exception)
          {
            // If a font family is selected which has issues, use a default font
            font = new Font("Open Sans", fontSize, fontStyle, GraphicsUnit.Pixel);
          }
          textSize = tempGraphics.MeasureString(stampText, font);
        }
      }

      // Compute bitmap width/height
      int bmpWidth = (int)textSize.Width + (2 * paddingX) + (2 * borderSize);
      int bmpHeight = (int)textSize.Height + (2 * paddingY) + (2 * borderSize);

      // Create the core bitmap
      using (Bitmap bmp = new Bitmap(bmpWidth, bmpHeight, PixelFormat.Format24bppRgb))
      {
        using (Graphics graphics = Graphics.FromImage(bmp))
        {
          graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
          // Fill background
          using (SolidBrush brush = new SolidBrush(Color.White))
          {
            graphics.FillRectangle(brush, 0, 0, bmp.Width, bmp.Height);
          }

          // Fill border
          if (borderSize > 0)
          {
            using (SolidBrush brush = new SolidBrush(color))
            {
              graphics.FillRectangle(brush, 0, 0, bmp.Width, borderSize);
              graphics.FillRectangle(brush, 0, bmp.Height - borderSize, bmp.Width, bmp.Height);
              graphics.FillRectangle(brush, 0, 0, borderSize, bmp.Height);
              graphics.FillRectangle(brush, bmp.Width - borderSize, 0, bmp.Width, bmp.Height);
            }
          }

          // Draw text
          using (SolidBrush brush = new SolidBrush(color))
          {
            graphics.DrawString(stampText, font, brush, paddingX + borderSize, paddingY + borderSize);
          }

          if (font != null)
          {
            font.Dispose();
          }
          return ConvertToMonochromeBmp(bmp);
        }

      }
    }

    /// <summary>
    /// Converts a bitmap to a monochrome bitmap
    /// </summary>
    private static Bitmap ConvertToMonochromeBmp(Bitmap img)
    {
      int width = img.Width;
      int height = img.Height;

      // Create the 1-bit indexed bitmap
      Bitmap bmp = new Bitmap(width, height, PixelFormat.Format1bppIndexed);
      var bmpData = bmp.LockBits(
          new Rectangle(0, 0, width, height),
          ImageLockMode.ReadWrite,
          PixelFormat.Format1bppIndexed);

      // Loop through rows
      for (int y = 0; y < height; y++)
      {
        // Allocate row buffer (each row must be byte-aligned)
        byte[] row = new byte[(width + 7) / 8];

        // For each pixel in the row
        for (int x = 0; x < width; x++)
        {
          Color pixel = img.GetPixel(x, y);

          // Convert to monochrome (threshold at middle brightness)
          bool isWhite = pixel.GetBrightness() >= 0.5f;

          // Set bit in row buffer for white pixels
          if (isWhite)
            row[x / 8] |= (byte)(0x80 >> (x % 8));
        }

        // Copy row into the locked bitmap data
        System.Runtime.InteropServices.Marshal.Copy(
            row, 0,
            bmpData.Scan0 + (bmpData.Stride * y),
            row.Length);
      }

      bmp.UnlockBits(bmpData);
      return bmp;
    }

    private static Bitmap CropBitmap(Bitmap img, Rectangle cropArea)
    {
      Bitmap source = new Bitmap(img);
      return source.Clone(cropArea, source.PixelFormat);
    }

    public static bool HasTokens(string inString, string repositoryName, int docID, HttpContext context)
    {
      WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(context.Session);

      // determine if document has any tokens
      string outString = ReplaceTokens(WASession, inString, repositoryName, docID, context);

      if (!string.Equals(inString, outString))
      {
        return true;
      }

      string[] tokens = { "UserName", "Name", "ParentName" };
      // check if we have one of the tokens, but with an error
      List<TokenSubstitutionPattern> patterns = new List<TokenSubstitutionPattern>();
      foreach (string s in tokens)
      {
        patterns.Add(new TokenSubstitutionPattern(s));
      }

      foreach (TokenSubstitutionPattern tsp in patterns)
      {
        if (inString.IndexOf(tsp.TokenEN, StringComparison.InvariantCultureIgnoreCase) != -1)
        {
          return true;
        }
        if (inString.IndexOf(tsp.TokenLocalized, StringComparison.InvariantCultureIgnoreCase) != -1)
        {
          return true;
        }
        if (inString.IndexOf(tsp.TokenOldEN, StringComparison.InvariantCultureIgnoreCase) != -1)
        {
          return true;
        }
        if (inString.IndexOf(tsp.TokenOldLocalized, StringComparison.InvariantCultureIgnoreCase) != -1)
        {
          return true;
        }
      }

      return false;
    }

    public static string ReplaceTokens(WebAccessMobileSession WASession, string inString, string repositoryName, int docID, HttpContext context)
    {
      if (string.IsNullOrEmpty(inString))
      {
        return string.Empty;
      }

      string outString = string.Copy(inString);
      // %% is an escaped percent sign; ignore it when replacing % tokens
      outString = outString.Replace("%%", "\u0380");

      try
      {
        WAMConnectionManager cm = WASession.ConnectionManager;
        Action action = () =>
        {
          WAMRepository repo = cm.GetRepositoryByName(repositoryName, false, "", "");
          Session repoSession = repo.Session;

          WAMTokenReplacer tokenReplacer = new WAMTokenReplacer(repo);
          outString = tokenReplacer.ReplaceTokens(outString);

          string[] tokens = { "UserName", "DateTime", "Date", "Time", "GCount", "ParentName", "ParentId", "Name", "Id" };

          List<TokenSubstitutionPattern> patterns = new List<TokenSubstitutionPattern>();
          foreach (string s in tokens)
          {
            patterns.Add(new TokenSubstitutionPattern(s));
          }

          EntryInfo destination = repo.OpenEntries.GetEntry(docID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
          TokenSubstituter substituter = new TokenSubstituter(repoSession);
          substituter.RegisterSystemTokens();
          ITokenSubstitutionContext stampTokenSubstitutionContext = TokenSubstituter.GetDefaultContext(destination);
          ISessionLocale localSessionLocale = repoSession.GetSessionLocale();

          // For each token, and each edition of the token, replace all instances in the stamp string
          foreach (TokenSubstitutionPattern tsp in patterns)
          {
            try
            {
              // Substitute English
              string theseTokens = substituter.SubstituteTokens(tsp.TokenEN, stampTokenSubstitutionContext, localSessionLocale);
              Regex rgxTokens = new Regex(tsp.PatternEN, RegexOptions.IgnoreCase);
              outString = rgxTokens.Replace(outString, theseTokens);

              // Substitute localized name
              string theseTokens2 = substituter.SubstituteTokens(tsp.TokenLocalized, stampTokenSubstitutionContext, localSessionLocale);
              Regex rgxTokens2 = new Regex(tsp.PatternLocalized, RegexOptions.IgnoreCase);
              outString = rgxTokens2.Replace(outString, theseTokens2);

              // Substitute English old-style tokens
              string theseTokens3 = substituter.SubstituteTokens(tsp.TokenOldEN, stampTokenSubstitutionContext, localSessionLocale);
              Regex rgxTokens3 = new Regex(tsp.PatternOldEN, RegexOptions.IgnoreCase);
              outString = rgxTokens3.Replace(outString, theseTokens3);

              // Substitute localized old-style tokens
              string theseTokens4 = substituter.SubstituteTokens(tsp.TokenOldLocalized, stampTokenSubstitutionContext, localSessionLocale);
              Regex rgxTokens4 = new Regex(tsp.PatternOldLocalized, RegexOptions.IgnoreCase);
              outString = rgxTokens4.Replace(outString, theseTokens4);
            }
            catch (Exception ex)
            {
              AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
            }
          }
        };
        WAMConnectionManager.RunActionWithReconnect(repositoryName, context, action);
      }
      catch (Exception ex)
      {
        AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
      }

      outString = outString.Replace("\u0380", "%");
      return outString;
    }

    /// <summary>
    /// Creates a bitmap to use as the watermark stamp, if its
    /// format allows for it. If no tokens are found, or if the format
    /// does not support its creation, null is returned.
    /// </summary>
    public static Bitmap CreateDynamicStamp(StampInfo stamp, string repoName, int docId, HttpContext context)
    {
      // Load the custom properties of the stamp, and use them as the bitmap data
      // Verify the stamp has custom data
      if (string.IsNullOrEmpty(stamp.CustomData))
      {
        return null;
      }
      // Detect the old version of the stamp format, which we no longer support.
      if (stamp.CustomData[0] != '<')
      {
        return null;
      }

      XmlDocument customProps = new XmlDocument();
      customProps.LoadXml(stamp.CustomData);
      XmlNode docNode = customProps.FirstChild;
      string stampText = docNode.Attributes["T"].Value;
      // We only want to create the bitmap once, so if the stamp does not
      // include tokens, it will stay in its original form.
      if (!HasTokens(stampText, repoName, docId, context))
      {
        return null;
      }
      string stampName = docNode.Attributes["N"].Value;
      string font = docNode.Attributes["F"].Value;
      int fontSize = int.Parse(docNode.Attributes["FS"].Value);
      int borderSize = int.Parse(docNode.Attributes["BW"].Value);
      int paddingX = int.Parse(docNode.Attributes["HP"].Value);
      int paddingY = int.Parse(docNode.Attributes["VP"].Value);
      bool bold = bool.Parse(docNode.Attributes["B"].Value);
      bool italic = bool.Parse(docNode.Attributes["I"].Value);
      bool underline = bool.Parse(docNode.Attributes["U"].Value);
      bool strikeout = bool.Parse(docNode.Attributes["S"].Value);

      // Handle token replacement
      string formattedStampText = ReplaceTokens(WebAccessMobileSession.GetSessionObject(context.Session), stampText, repoName, docId, context);

      Bitmap stampBitmap = GetStampBitmap(formattedStampText, font, fontSize, bold, italic, underline, strikeout, paddingX, paddingY, borderSize);
      return stampBitmap;
    }
  }
}
