using System;
using System.Drawing;
using System.Drawing.Imaging;

using System.Web;
using System.Web.UI;
using System.Collections.Generic;

using System.IO;
using System.Linq;

using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;

using Obnevio.DocumentServices;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobileCommon.Pages
{
	/// <summary>
	/// Sets the content-type of this page to image/png for FTI and returns thumbnail bytes 
    /// for both Text pages and Images. 
	/// </summary>
	public class WAMThumbnail : System.Web.UI.Page
	{
		/// <summary>
		/// Text thumbnails keep at most 150 characters plus "..." and are drawn on a 100 by 120
		/// bitmap.
		/// </summary>
		private const int THUMB_CHARS = 150;
        private const int THUMB_WIDTH = 100;
        private const int THUMB_HEIGHT = 120;

        protected int ImgThumbWidth = 120;
        protected int ImgThumbHeight = 120;

        //fit within 120*120
        private const int IMGTHUMB_SIZE = 120;

        /// <summary>
        /// Thumbnail is sized when Width and Height parameters are passed in.
        /// </summary>
        protected bool SizePassedIn = false;
		
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Thumbnails are cached privately for two hours, so a changed page can show a stale
			// image until then.
			Response.Cache.SetCacheability( System.Web.HttpCacheability.Private );
            Response.Cache.SetExpires(DateTime.Now.AddHours(2));
						
			WriteThumbnailData( Response.OutputStream );
            // Ending the response stops the page from rendering any markup after the image bytes.
            Response.End();
		}
		
		protected override void OnError(EventArgs e)
		{
            // Keep the stack trace, it is logged before the response behavior takes place
            ErrorHandler.Standardize(Server.GetLastError(), Obnevio.WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Critical);
		}

		protected string makeUID(string repository, int id)
		{
			return repository + ":" + id;
		}

		protected virtual DocumentInfo GetPages(string repoName, int docID, int version)
		{
			WAMRepository repository = WebAccessMobileSession.GetSessionObject( HttpContext.Current.Session ).ConnectionManager.GetRepositoryByName( repoName,false,"","");
            return ( repository.OpenEntries.GetEntry( docID, OpenOption.UseCached, ShortcutOption.FollowShortcut ) as DocumentInfo);
		}

		protected void WriteThumbnailData( Stream output )
		{
			string repo = HttpContext.Current.Request.QueryString["r"];
			int docID = Convert.ToInt32(HttpContext.Current.Request.QueryString["i"]);
			string pagenum = HttpContext.Current.Request.QueryString["p"];
            string v =Request["v"];
            // A missing version means 0; a non-numeric "v", "showanno" or "exanno" value throws
            // before the error image handling starts.
            int version = String.IsNullOrEmpty(v)?0 : int.Parse(v);

            bool showAnno = Request["showanno"] != null ? bool.Parse(Request["showanno"]) : false;
            string exAnnoString = Request["exanno"] as string;
            // "exanno" is a comma-separated list of numeric annotation types, for example "1,4".
            AnnotationType[] exAnnos = !String.IsNullOrWhiteSpace(exAnnoString) ? exAnnoString.Split(',').Select(s=> (AnnotationType)int.Parse(s)).ToArray() : new AnnotationType[] { } as AnnotationType[];

			string uniqueID = makeUID(repo, docID);
            DocumentInfo lfpages = null;
            try
            {
                lfpages = GetPages(repo, docID, version);

                if (lfpages == null)
                {
                    // An entry that is not a document leaves the response empty.
                    return;
                }

                WAMRepository repository = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session).ConnectionManager.GetRepositoryByName(repo,false,"","");
                PageInfo lfpage = RetrievePage(pagenum, ref lfpages, repository);

                // RetrievePage returns null once its retries are spent, which makes this line
                // throw and produces the error image.
                if (!lfpage.HasImage)
                {
                    Response.Clear();
                    Response.ContentType = "image/png";

                    //  text-only document, use the text of the page
                    bool hasText = false;
                    string text = StringTable.GetString("THERE_IS_NO_TEXT_OR_IMAGE_FOR_PAGE") + " " + pagenum;
                    SolidBrush redBrush = new SolidBrush(System.Drawing.Color.Maroon);

                    if (lfpage.TextDataSize > 0)
                    {
                        hasText = true;
                        text = lfpage.ReadTextPagePart().ReadToEnd();

                        if (text.Length > THUMB_CHARS)
                        {
                            text = text.Substring(0, THUMB_CHARS) + "...";
                        }
                    }

                    Bitmap thumbnailBitmap = new Bitmap(THUMB_WIDTH, THUMB_HEIGHT);
                    Graphics graphicsImage = Graphics.FromImage(thumbnailBitmap);

                    Font pagerangeFont = new Font("Arial", 7, FontStyle.Regular);
                    SolidBrush blueBrush = new SolidBrush(System.Drawing.Color.Black);

                    graphicsImage.Clear(System.Drawing.Color.White);
                    graphicsImage.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
                    graphicsImage.DrawString(text, pagerangeFont, hasText ? blueBrush : redBrush, new RectangleF(5f, 5f, 90f, 110f));

                    using (MemoryStream stream = new MemoryStream())
                    using (thumbnailBitmap)
                    {
                        thumbnailBitmap.Save(stream, ImageFormat.Png);
                        stream.WriteTo(Response.OutputStream); /* You need to keep this! otherwise, some Chinese Character will not show.*/
                    }

                    blueBrush.Dispose();
                    redBrush.Dispose();
                    pagerangeFont.Dispose();
                    graphicsImage.Dispose();
                    return;
                }

                // Get image thumbnail
                Response.ContentType = "image/png";
                DocumentExporter de = new DocumentExporter();
                de.PageFormat = DocumentPageFormat.PNG;
                de.IncludeAnnotations = showAnno;
                de.ExcludedAnnotationTypes = exAnnos;

                // The direct export is used only for unsized requests with square pixels;
                // otherwise, or if it throws, the scaled path below runs.
                bool DIP = (this.SizePassedIn || lfpage.ImageXResolution != lfpage.ImageYResolution); //DIP = Dropped In Preview, which is just an image.
                try
                {
                    if (!DIP)
                    {
                        MemoryStream st = new MemoryStream();
                        de.ExportPage(lfpages, Convert.ToInt32(pagenum), st);

                        BinaryWriter br = new BinaryWriter(output); // Leave it here. Response.write() will cause issue in it.

                        byte[] imgbytes = st.ToArray();
                        br.Write(imgbytes);
                    }
                }
                catch (Exception)
                {
                    DIP = true;
                }
                
                if (DIP)
                {
                    //Calculate dimensions of output thumbnail
                    bool rotate = (lfpage.ImageRotationAngle == 90 || lfpage.ImageRotationAngle == 270);
                    // Width and height are read swapped unless the page is rotated by 90 or 270
                    // degrees, matching how the rest of this block uses them.
                    int imagewidth = rotate ? lfpage.ImageWidth : lfpage.ImageHeight;
                    int imageheight = rotate ? lfpage.ImageHeight : lfpage.ImageWidth;
                    int xres = rotate ? lfpage.ImageYResolution : lfpage.ImageXResolution;
                    int yres = rotate ? lfpage.ImageXResolution : lfpage.ImageYResolution;

                    /*
                     * WebAccessMobile expects thumbnail generation to use the larger document dimension and use this as the base size when
                     * scaling the thumbnail images. To avoid distortion when the X and Y resolutions are not equal, the dimensions of the image
                     * are adjusted based on the X and Y resolutions before calculating the scale factor. The image is then scaled using its
                     * differing X and Y resolutions.
                     */
                    float scaleX = 1, scaleY = 1;

                    //Calculate export scale based on image and thumbnail sizes
                    //Prefer the larger dimension of the document image for consistency between requests.
                    if (imagewidth != 0 && imageheight != 0 && xres != 0 && yres != 0)
                    {
                        if (xres < yres)
                        {
                            // The lower resolution axis is stretched to the higher one, for
                            // example a height of 1000 at 100 by 200 dpi becomes 2000, giving
                            // scaleX 0.5 and scaleY 2.
                            imageheight = (imageheight * yres) / xres;
                            scaleX = (xres / (float)yres);
                            scaleY = (yres / (float)xres);
                        }
                        else
                        {
                            imagewidth = (imagewidth * xres) / yres;
                            scaleX = (xres / (float)yres);
                            scaleY = (xres / (float)yres);
                        }

                        double thumbRatio = 0.0;
                        if (imagewidth > imageheight)
                        {
                            //landscape
                            thumbRatio = (1.0 * ImgThumbHeight / imagewidth);
                        }
                        else
                        {
                            thumbRatio = (1.0 * ImgThumbWidth / imageheight);
                        }
                        de.ScaleFactor = (Convert.ToInt32(thumbRatio * 100 * 100) < THUMB_WIDTH) ? THUMB_WIDTH
                                            : Convert.ToInt32(thumbRatio * 100 * 100);
                    }
                    else
                    {
                        // With an unknown dimension or resolution the scale is 600 unless the
                        // resolutions allow the fallback below to recompute it.
                        de.ScaleFactor = 600;
                        //This is don't know: we set it to be the max
                        double heightInInches = 0;
                        int xresolution = lfpage.ImageXResolution;
                        int yresolution = lfpage.ImageYResolution;
                        imageheight = lfpage.ImageWidth;
                        imagewidth = lfpage.ImageHeight;

                        /* *
                         * WebAccessMobile expects thumbnail generation to use the larger document dimension and use this as the base size when
                         * scaling the thumbnail images. As the Mobile Device now does not store any dimensions when receiving a thumbnail, make sure to implement the 
                         * changes controlling aspect ratios for the default thumbnail as well. Changes modify the dimensions of the defaultthumbnail accordingly.
                         */
                        if (xresolution != 0 && yresolution != 0 && imagewidth != 0 && imageheight != 0)
                        {
                            if (xresolution < yresolution)
                            {
                                imageheight = (imageheight * yresolution) / xresolution;
                                scaleX = (xresolution / (float)yresolution);
                                scaleY = (yresolution / (float)xresolution);
                            }
                            else
                            {
                                imagewidth = (imagewidth * xresolution) / yresolution;
                                scaleX = (xresolution / (float)yresolution);
                                scaleY = (xresolution / (float)yresolution);
                            }

                            if (imagewidth > imageheight)
                            {
                                heightInInches = 120.0 / imagewidth;
                            }
                            else
                            {
                                heightInInches = 120.0 / imageheight;
                            }

                        }
                        de.ScaleFactor = (Convert.ToInt32(heightInInches * 100 * 100) < THUMB_WIDTH) ? THUMB_WIDTH : Convert.ToInt32(heightInInches * 100 * 100);
                    }

                    //Initialize Download rendered thumbnail
                    de.BitsPerPixel = 8;

                    //Simplified calculation from above + fallback to highest supported value.
                    de.ScaleFactor = (int)Math.Min(10000 /*Max Value*/, Math.Ceiling(de.ScaleFactor * scaleY));

                    MemoryStream thumbStream = new MemoryStream();
                    de.ExportPage(lfpages, Convert.ToInt32(pagenum), thumbStream);
                    byte[] thumbBytes = thumbStream.ToArray();
                    thumbStream.Close();

                    // An empty export falls back to the placeholder image under the application
                    // root, or beside the assembly when there is no HTTP context.
                    if ( thumbBytes.Length == 0 )
                    {
                        //  Fall back to the no-image placeholder
                        string noImageFilename = "";
                        if ( HttpContext.Current != null && HttpContext.Current.Server != null )
                        {
                            noImageFilename = HttpContext.Current.Server.MapPath( "~" );
                            noImageFilename = Path.Combine( noImageFilename, "Assets\\images\\no-image-available.png" );
                        }
                        else
                        {
                            noImageFilename = Path.Combine( System.Reflection.Assembly.GetExecutingAssembly().Location, "Assets\\images\\no-image-available.png" );
                        }
                        thumbBytes = File.ReadAllBytes( noImageFilename );
                    }

                    try
                    {
                        using (Obnevio.Imaging.LfiBitmapSource src = new Obnevio.Imaging.LfiWriteableBitmap(thumbBytes))
                        {
                            // The resize shrinks one axis by scaleY to undo the unequal
                            // resolutions; a failure here leaves the unresized bytes to be sent.
                            var scaledWidth = scaleX > 1f ? (int)Math.Floor(src.PixelWidth / scaleY) : src.PixelWidth;
                            var scaledHeight = scaleX > 1f ? src.PixelHeight : (int)Math.Floor(src.PixelHeight / scaleY);
                            using (Obnevio.Imaging.LfiBitmapSource resized = new Obnevio.Imaging.LfiResizedBitmap(src,
                                scaledWidth, scaledHeight, Obnevio.Imaging.LfiResizeOptions.Shrink))
                            {
                                Obnevio.Imaging.LfiBitmapFrame frame = new Obnevio.Imaging.LfiBitmapFrame(resized);
                                Obnevio.Imaging.LfiBitmapEncoder encoder = new Obnevio.Imaging.LfiBitmapEncoder(Obnevio.Imaging.LfiContainerFormat.PngGdiPlus);
                                encoder.Frames = new List<Obnevio.Imaging.LfiBitmapFrame>() { frame };
                                encoder.Save(thumbBytes);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    BinaryWriter br = new BinaryWriter(output); // Leave it here. Response.write() will cause issue in it.

                    br.Write(thumbBytes); //Write directly. Avoids double encoding. DocExporter page format is already Png.
                }
			}
			catch ( Exception ex )
			{
				// Any failure clears partial output and returns a PNG with the page number and the
				// logged error message instead of an HTTP error.
				Response.Clear();
				Response.ContentType = "image/png";

                // Log the Exception
                Exception ex2 = ErrorHandler.Standardize( ex, Obnevio.WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Critical );

				//  Return image with log text
				Bitmap thumbnailBitmap = new Bitmap(THUMB_WIDTH, THUMB_HEIGHT);
				Graphics graphicsImage = Graphics.FromImage(thumbnailBitmap);

				Font pagerangeFont = new Font("Arial", 8, FontStyle.Regular);
				SolidBrush redBrush = new SolidBrush(System.Drawing.Color.Maroon);

				graphicsImage.Clear(System.Drawing.Color.White);
				graphicsImage.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
                graphicsImage.DrawString(String.Format("Page {0} Error: {1}", pagenum, ex2.Message), pagerangeFont, redBrush, new RectangleF(5f, 5f, 90f, 110f));

                using (MemoryStream stream = new MemoryStream())
                using (thumbnailBitmap)
                {
                    thumbnailBitmap.Save(stream, ImageFormat.Png);
                    stream.WriteTo(Response.OutputStream); /* You need to keep this! otherwise, some Chinese Character will not show.*/
                }

				redBrush.Dispose();
				redBrush.Dispose();
				pagerangeFont.Dispose();
				graphicsImage.Dispose();
			}
		}

		private static PageInfo RetrievePage(string pageNum, ref DocumentInfo lfpages, WAMRepository repo)
		{
			//  Sometimes, the Page Annotation data does not immediately get downloaded
			//  and throws an exception.   Give it a few tries before we assume failure.
			int MaxRetries = 1;
			PageInfo pageInfo = null;
			while ( MaxRetries >= 0 )
			{
				try
				{
					pageInfo = repo.PageCache.GetPages(repo, lfpages.Id, OpenOption.UseCached).GetPage(Convert.ToInt32(pageNum));
				}
				catch
				{
					MaxRetries--;
					continue;
				}
				break;
			}
			return pageInfo;
		}
	}
}
