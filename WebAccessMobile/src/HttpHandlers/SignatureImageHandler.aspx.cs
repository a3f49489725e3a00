/*
 * Returns a signature's image as PNG bytes for a document, chosen by the repoName, documentId and
 * signatureId query values. GetSignatureImage first looks in the repository's signature image
 * cache while holding its lock, and on a miss opens the document entry and scans its signatures
 * for the matching id. A missing or empty image is replaced by a generated placeholder: a 192 by
 * 96 white canvas with a gray dashed border and gray text. ProcessRequest turns any exception into
 * an empty reply and writes nothing once the client has gone.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    public class SignatureImageHandler : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        private const int CROPPADDING = 0;
        private const int TILEDIM = 256; //tile width and height

        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            byte[] data = null;
            try
            {
                data = GetSignatureImage(context);
            }
            catch (Exception ex)
            {
                WebAccessMobileCommon.Util.AppServerLogger.LogException(ex);
                data = new byte[0];
            }

            HttpResponse response = context?.Response;

            if (response == null)
            {
                return;
            }

            if (!response.IsClientConnected)
            {
                return;
            }

            if (response.IsClientConnected)
            {
                response.ContentType = "image/png";
                response.Expires = 0;
                response.Buffer = false;
            }

            // A null result, from a missing repository session or no signature with that id, sends
            // the PNG headers with an empty body.
            if (data!=null && data.Length!=0 && response.IsClientConnected)
            {
                response.BinaryWrite(data);
            }
        }

        private byte[] GetSignatureImage(HttpContext context)
        {
            // Convert.ToInt32 turns a missing value into 0 and throws FormatException on
            // non-numeric text, which ProcessRequest logs.
            string repo = context.Request.QueryString["repoName"];

            int edocId = Convert.ToInt32(context.Request.QueryString["documentId"]);
            int signatureId = Convert.ToInt32(context.Request.QueryString["signatureId"]);

            byte[] signatureimage = null;
            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(context.Session);
            var wamRepository = session.ConnectionManager.GetRepositoryByName(repo, false, "", "");
            var repositoryRepository = wamRepository.Session;

            // Without a repository session there is nothing to look up, and the null result yields
            // an empty reply.
            if (repositoryRepository == null)
            {
                return null;
            }

            var cached = false;
            if (session != null)
            {
                // The lock spans both the presence check and the read, so the entry cannot change
                // between them.
                using (new Web.Util.LockWrapper(wamRepository.SignatureImageCache.SignatureImageLock))
                {
                    if (wamRepository.SignatureImageCache.HasCachedSignatureImage(signatureId))
                    {
                        signatureimage = wamRepository.SignatureImageCache.GetCachedSignatureImage(signatureId);
                        if (signatureimage == null || signatureimage.Length == 0)
                        {
                            signatureimage = GetNoImageBitmapBytes(StringTable.GetString("NO_IMAGE"), false);
                        }

                        // A cache hit, even an empty one, skips the document lookup below.
                        cached = true;
                    }
                }
            }
            
            if (!cached)
            {
                // The cached entry may be reused and shortcuts are followed to the target
                // document. Every signature is scanned without stopping, so if more than one has
                // the id the last one wins, and if none has it the result stays null. A result
                // found here is not stored in the cache.
                var edoc = (DocumentInfo)wamRepository.OpenEntries.GetEntry(edocId,
                    OpenOption.UseCached, ShortcutOption.FollowShortcut);
                var signatures = edoc.GetSignatures();

                foreach (var signature in signatures)
                {
                    if (signature.Id != signatureId)
                    {
                        continue;
                    }

                    var img = signature.Image;

                    if (img == null || img.Length == 0)
                    {
                        signatureimage = GetNoImageBitmapBytes(StringTable.GetString("NO_IMAGE"), false);
                    }
                    else
                    {
                        signatureimage = signature.Image;
                    }
                }
            }

            return signatureimage;
        }

        /// <summary>
        /// Renders the same non-preview placeholder as GetNoImageBitmapBytes but copies the PNG
        /// straight into the given stream.
        /// </summary>
        protected void WriteNoImageData(Stream output)
        {
            string renderedText = StringTable.GetString("NO_IMAGE");
            var isPreview = false;
            var bmp = GetNoImageBitmap(renderedText, isPreview);
            var ms = new MemoryStream();

            using (ms)
            {
                using (bmp)
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.WriteTo(output);
                }
            }
        }

        public static byte[] GetNoImageBitmapBytes(string renderedText, bool isPreview)
        {
            using (var bmp = GetNoImageBitmap(renderedText, isPreview))
            {
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// The text position comes from a fixed box size, not from measuring renderedText. With the
        /// default 74 by 17 box, x = (192 - 74) / 2 = 59 and y = (96 - 17) / 2 = 39 by integer
        /// division; the preview box of 150 by 33 at 24 points gives x = 21 and y = 31. The canvas
        /// is 192 by 96 either way.
        /// </summary>
        private static System.Drawing.Bitmap GetNoImageBitmap(string renderedText, bool isPreview)
        {
            var fontWidth = 74; // default in pixel
            var fontHeight = 17; // default in pixel
            var fontSize = 12.0f; // default in point
            int.TryParse("74", out fontWidth);
            int.TryParse("17", out fontHeight);

            if (isPreview)
            {
                int.TryParse("150", out fontWidth);
                int.TryParse("33", out fontHeight);
                float.TryParse("24", out fontSize);
            }

            float x = (SignatureImageHandler.THUMBNAIL_WIDTH - fontWidth) / 2;
            float y = (SignatureImageHandler.THUMBNAIL_HEIGHT - fontHeight) / 2;

            var bmp = new System.Drawing.Bitmap(SignatureImageHandler.THUMBNAIL_WIDTH,
                SignatureImageHandler.THUMBNAIL_HEIGHT);
            var g = System.Drawing.Graphics.FromImage(bmp);

            var renderedFont = new System.Drawing.Font("Open Sans", fontSize, System.Drawing.FontStyle.Regular);
            var brush = new System.Drawing.SolidBrush(System.Drawing.Color.Gray);

            g.Clear(System.Drawing.Color.White);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;

            g.DrawString(renderedText, renderedFont, brush, new System.Drawing.PointF(x, y));

            // Draw a border around the image
            var graypen = new System.Drawing.Pen(System.Drawing.Color.Gray, 1);
            graypen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
            // The four lines trace the outermost pixels; the -1 keeps them inside the zero-based
            // range, so the far edges are x = 191 and y = 95.
            g.DrawLine(graypen, 0, 0, SignatureImageHandler.THUMBNAIL_WIDTH - 1, 0);
            g.DrawLine(graypen, SignatureImageHandler.THUMBNAIL_WIDTH - 1, 0, SignatureImageHandler.THUMBNAIL_WIDTH - 1,
                SignatureImageHandler.THUMBNAIL_HEIGHT - 1);
            g.DrawLine(graypen, SignatureImageHandler.THUMBNAIL_WIDTH - 1, SignatureImageHandler.THUMBNAIL_HEIGHT - 1,
                0, SignatureImageHandler.THUMBNAIL_HEIGHT - 1);
            g.DrawLine(graypen, 0, SignatureImageHandler.THUMBNAIL_HEIGHT - 1, 0, 0);

            return bmp;
        }

        private const int THUMBNAIL_WIDTH = 192;
        private const int THUMBNAIL_HEIGHT = 96;
    }
}
