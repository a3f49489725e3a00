/*
 * Serves one PNG tile of a document page image to a mobile client. OnInit registers BeginAsync and
 * EndAsync as the asynchronous pre-render step. BeginAsync does the whole extraction before it
 * returns, and stores either the tile bytes or the error text in instance fields.
 * OnPreRenderComplete reads those fields and writes either the PNG or a JSON error object, then
 * ends the response. ExtractImage picks the tile size for the device and maps the requested scale
 * to one of four cached scales. It then cuts the matching rectangle out of the cached page bitmap
 * and resizes it to the tile size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using RepositoryAccess = Obnevio.RepositoryAccess;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Win32;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccess.WebStorage;

using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Connection;
using Obnevio.WebAccessMobileCommon.Imaging;
using System.Web.Script.Serialization;
using Obnevio.WebAccessMobileConfig;
using WAConfiguration = Obnevio.WebAccessMobileConfig.Configuration.WAConfiguration;
using Obnevio.WebAccessMobileCommon;

namespace Obnevio.WebAccessMobile.WebAccessMobile
{
    /// <summary>
    /// Provides an image tile to the mobile client.
    /// </summary>
    public class GetTileDataIPhone : Page
    {
        /// <summary>
        /// Set only in BeginAsync's catch, and serialized as the JSON error body in
        /// OnPreRenderComplete.
        /// </summary>
        private string errMsg = string.Empty;
        private string traceMsg = string.Empty;
        private JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
        /// <summary>
        /// Static, so one lock is shared by every request in the process; ExtractImage takes it to
        /// resolve the cache file path and register it as a temp file.
        /// </summary>
        private static ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

        // Specify the dimensions to cut off the window
        protected int CROPPADDING;
        /// <summary>
        /// Tile width and height in output pixels, set per request by
        /// SetTileDimensionsForSpecificDevice and then possibly scaled by
        /// AdjustScaleAndTileSizeForIpad; both must run before ExtractImage computes the proxy
        /// size.
        /// </summary>
        protected int TILEDIM_W;
        protected int TILEDIM_H;

        /// <summary>
        /// Holds the finished tile, or an empty array after a failure; OnPreRenderComplete writes
        /// it only when it is non-empty.
        /// </summary>
        private byte[] m_data;
        /// <summary>
        /// Chooses the response branch in OnPreRenderComplete: true sends JSON error text instead
        /// of an image.
        /// </summary>
        private bool showError;

        /// <summary>
        /// Holds -1 until GetImageTileSize first runs; after that it keeps the resolved size for
        /// the life of the process.
        /// </summary>
        private static int s_imageTileSize = -1;

        private bool IsCurrentUserUsingIpad
        {
            get
            {
                // Evaluated afresh on each access from the current request, so every call site
                // sees the same device decision for that request.
                return (WAMConnectionManager.GetDeviceType(Context.Request) == (int)Obnevio.WebAccessMobile.Model.DeviceType.Pad);
            }
        }

        /// <summary>
        /// Data to display to the users if no image can be found.
        /// </summary>
        private byte[] DummyTileData
        {
            get
            {
                // Builds a new 1x1 gray PNG on every read; nothing is cached.
                Bitmap bitmap = new Bitmap(1, 1);
                bitmap.SetPixel(0, 0, Color.Gray);
                using (MemoryStream stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// The page_load event, caches the content type
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            Response.ExpiresAbsolute = DateTime.Now;
            Response.AddHeader("Cache-Control", "max-age = 0, s-maxage = 0, must-revalidate, proxy-revalidate, no-cache, no-store");
            Response.AddHeader("Pragma", "no-cache");
            Response.Expires = -1;

            base.OnLoad(e);
        }

        /// <summary>
        /// Tells the system to construct an image tile before rendering is completed
        /// Also in charge of requested appropriate bitmapCache entry and merging tiles into requested size.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ea"></param>
        /// <param name="cb"></param>
        /// <param name="extraData"></param>
        /// <returns></returns>
        private IAsyncResult BeginAsync(object sender, EventArgs ea, AsyncCallback cb, object extraData)
        {
            // The returned result reports itself already completed, because all of the work below
            // runs synchronously before BeginAsync returns.
            MyAsyncResult result = new MyAsyncResult();
            string repository = string.Empty;

            Action bitmapExtraction = () =>
                {
                    // A repoName query value takes precedence; without one, the repository the
                    // session is logged into is used.
                    repository = Request["repoName"] ?? WebAccessMobileSession.GetSessionObject(Context.Session).ConnectionManager.GetLoggedInRepositoryName();
                    m_data = ExtractImage(repository);
                    // Note: Response.ContentType and BinaryWrite is updated in OnPreRenderComplete.
                };

            try
            {
                // Any exception that escapes the reconnect wrapper is turned into error fields,
                // not rethrown, so OnPreRenderComplete always runs with showError and m_data set.
                WAMConnectionManager.RunActionWithReconnect(repository, this.Context, bitmapExtraction);
            }
            catch (Exception exception)
            {
                // An empty tile plus showError makes OnPreRenderComplete reply with the exception
                // message and stack trace as JSON.
                m_data = new byte[0];
                showError = true;
                errMsg = exception.Message;
                traceMsg = exception.StackTrace;
            }
            return result;
        }

        /// <summary>
        /// Has nothing to finish, since BeginAsync has already stored its output before returning.
        /// </summary>
        private void EndAsync(IAsyncResult res)
        {

        }

        public static int GetImageTileSize()
        {
            // Reads the registry value only on the first call; later calls return the cached
            // number. For example "1024" gives 1024, "8000" or "5" gives 512, and "abc" gives 512.
            if (s_imageTileSize == -1)
            {
                try
                {
                    using (RegistryKey pathKey = Registry.LocalMachine.OpenSubKey(@"Software\Obnevio\WebAccess"))
                    {
                        if (pathKey != null)
                        {
                            // A missing value comes back as the empty string, which fails TryParse
                            // and falls to the default.
                            string imageTileSizeString = pathKey.GetValue("ImageTileSize", "").ToString();

                            // Try to convert the string value to an integer, keep the default size if it fails.
                            if (!int.TryParse(imageTileSizeString, out s_imageTileSize))
                            {
                                // TryParse writes 0 when it fails, so the default has to be
                                // assigned explicitly here.
                                s_imageTileSize = DEFAULT_TILE_SIZE;
                            }

                            // Validate the image tile size 
                            if (s_imageTileSize < 10 || s_imageTileSize > 4096)
                            {
                                s_imageTileSize = DEFAULT_TILE_SIZE;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignore any exceptions during reading from registry, use the default image tile size instead.
                }

                // Still -1 only when the key is absent or an exception was thrown before any
                // assignment.
                if (s_imageTileSize == -1)
                {
                    // Default value.
                    s_imageTileSize = DEFAULT_TILE_SIZE;
                }
            }

            return s_imageTileSize;
        }

        private const int DEFAULT_TILE_SIZE = 512;

        /// <summary>
        /// Merges the requested tiles together to display the requested image.
        /// </summary>
        /// <param name="repoName"></param>
        /// <returns></returns>
        private byte[] ExtractImage(string repoName)
        {
            // int.TryParse sets its out value to 0 when the parameter is missing or not a number,
            // so these starting values hold only until the matching parse runs.
            int x = 0;
            int y = 0;
            int scale = 100;
            int docID = -1;
            int pageNum = 1;
            string searchId = string.Empty;

            long time = DateTime.Now.Ticks;
            // Any value above 0 selects the landscape tile sizes.
            int landscapeMode = 0; // 1 is landscape mode.
            int showAnnotation = 0;
            int.TryParse(Request["x"], out x);
            int.TryParse(Request["y"], out y);
            int.TryParse(Request["scale"], out scale);
            int.TryParse(Request["id"], out docID);
            int.TryParse(Request["pagenum"], out pageNum);
            int.TryParse(Request["landscapeMode"], out landscapeMode);
            long.TryParse(Request["time"], out time);
            int.TryParse(Request["showAnnotation"], out showAnnotation);
            string annotations = Request["exanno"];
            // exanno is a comma-separated list of integers cast to annotation types; for example
            // "1,3" gives two entries. A non-numeric entry makes int.Parse throw, which BeginAsync
            // turns into an error reply.
            RepositoryAccess.AnnotationType[] exAnnos = (!string.IsNullOrWhiteSpace(annotations)) ? annotations.Split(',').Select(s => ((Obnevio.RepositoryAccess.AnnotationType)int.Parse(s))).ToArray() : new RepositoryAccess.AnnotationType[] { };

            // Set the TILEDIM_W and TILEDIM_H appropriately.
            SetTileDimensionsForSpecificDevice(landscapeMode);
            // Runs after the device sizes are set, because it multiplies TILEDIM_W and TILEDIM_H
            // by the iPad factor and may lower scale to 100.
            AdjustScaleAndTileSizeForIpad(ref scale);

            searchId = Request["searchID"];
            // The entry is cast with as, so an entry that is not a document gives null here.
            DocumentInfo doc = getImage(repoName, docID, pageNum);
            PageInfo pageInfo = doc.GetPageInfo(pageNum);
            WAMRepository wamRepo = WebAccessMobileSession.GetSessionObject(Context.Session)
                .ConnectionManager.GetRepositoryByName(repoName, false, "", "");
            int rotationAngle = pageInfo.ImageRotationAngle;

            // With unequal resolutions, ratio_y becomes the larger resolution divided by the
            // smaller one. For example 200x100 gives ratio_x 2 and ratio_y 2, 100x200 gives
            // ratio_x 0.5 and ratio_y 2, and equal resolutions leave both at 1.
            int res_x = pageInfo.ImageXResolution;
            int res_y = pageInfo.ImageYResolution;
            float ratio_x = 1.0f;
            float ratio_y = 1.0f;
            // If crop rect is set, determine appropriate scale ratio from the user pov.
            if (res_x != res_y)
            {
                ratio_x = (float)res_x / (float)res_y;
                ratio_y = ratio_x < 1 ? 1 / ratio_x : ratio_x;
            }

            // For example a scale of 40 with ratio_y 2 gives convertedScale 80.
            int convertedScale = (int)((ratio_y) * scale);

            // Rounds up to the cached scale; 80 becomes 100.
            int proxyScale = CalculateKeyScale(convertedScale);

            // Projected return val of the tile from CDG Server.
            double proxyWidth = (proxyScale * 1.0) / scale * TILEDIM_W;
            // Size in cached-bitmap pixels that maps onto one output tile. Example: TILEDIM_W 320,
            // TILEDIM_H 480, scale 40 and proxyScale 100 give 800 by 1200. The crop below starts
            // tile (x, y) at (x*proxyWidth, y*proxyHeight).
            double proxyHeight = (proxyScale * 1.0) / scale * TILEDIM_H;

            // In the event that we have a different resolution for x and y
            // change the constraints based on the rotation angle
            if ((res_x > res_y && rotationAngle % 180 == 0) || (res_y > res_x && rotationAngle % 180 != 0))
            {
                // Here the vertical axis, after rotation, has the lower resolution, so its extent
                // is divided by the ratio and truncated. With res_x 200, res_y 100 and rotation 0,
                // a height of 1200 becomes 600.
                proxyHeight = (int)(proxyHeight / ratio_y);
            }
            else if ((res_y > res_x && rotationAngle % 180 == 0) || (res_x > res_y && rotationAngle % 180 != 0))
            {
                // This is the mirror case: the horizontal axis after rotation has the lower
                // resolution, so the width is divided by the ratio instead.
                proxyWidth = (int)(proxyWidth / ratio_y);
            }

            // Used to crop the the bitmap pulled from CG
            Rectangle initialCropRect = new Rectangle(
                Convert.ToInt32(x * proxyWidth),
                Convert.ToInt32(y * proxyHeight),
                Convert.ToInt32(proxyWidth), Convert.ToInt32(proxyHeight));

            // The cache scale passed on is multiplied by 100 only when the WAMBitmapCache assembly
            // version is above 9.0.1.0. For example proxyScale 50 becomes 5000, and stays 50
            // otherwise.
            Version assemblyVersion = Assembly.GetAssembly(typeof(WAMBitmapCache)).GetName().Version;
            Version version901 = new Version("9.0.1.0");
            WAMBitmapCache bitmapCache = wamRepo.WAMBitmapCache;
            Search fullSearch;
            fullSearch = LocalCacheManager.Instance.GetSearch(searchId, Context.Session);
            // The cache key combines page id, rotation, scale, search, annotation flags and device
            // type; ticks is fixed at 1 and versionNum at 0.
            Token token = bitmapCache.GetBitmapCacheEntryPath(
                wamRepo,
                pageInfo.PageId,
                rotationAngle,
                proxyScale * (assemblyVersion > version901 ? 100 : 1),
                docID, pageNum,
                fullSearch,
                ticks: 1,
                anno: showAnnotation == 1,
                exanno: exAnnos, usingipad: IsCurrentUserUsingIpad, versionNum: 0);

            string cachePath = null;

            // Path resolution and temp-file registration happen together under the static writer
            // lock, so only one request in the process performs this pair at a time.
            using (Web.Util.Lock.GetWriterLock(m_lock))
            {
                cachePath = WAMUploadManager.GetFilePath(token);
                TempFileManager.AddPath(cachePath);
            }

            // The crop rectangle is passed by ref, so the load call may adjust it. The resize flag
            // is true only when the converted scale is below 100, and the processor is disposed
            // after GetData returns.
            using (WAMBitmapProcessor bmpProc = new WAMBitmapProcessor(docID, pageNum, pageInfo.PageId))
            {
                bmpProc.SetCropPadding(CROPPADDING);
                bmpProc.LoadBitmapRectFromPath(wamRepo, cachePath, docID, ref initialCropRect);
                bmpProc.Resize(TILEDIM_W, TILEDIM_H, convertedScale < 100);
                return bmpProc.GetData();
            }
        }

        /// <summary>
        /// Gets the width of the image at the requested rotation
        /// </summary>
        /// <param name="waPage"></param>
        /// <param name="requestedRotation"></param>
        /// <returns></returns>
        private static int GetImageWidth(WAMPage waPage, int requestedRotation)
        {
            // Returns 999999 when either resolution is 0 or reading the page throws. At 0 or 180
            // degrees it returns the image width, otherwise the image height.
            int imageWidth = 999999;
            try
            {
                PageInfo page = waPage.Page;
                if (page.ImageXResolution != 0 && page.ImageYResolution != 0)
                {
                    int image_requested_rotation = requestedRotation;

                    if ((image_requested_rotation % 180) == 0)
                    {
                        imageWidth = page.ImageWidth;
                    }
                    else
                    {
                        imageWidth = page.ImageHeight;
                    }
                }
            }
            catch (Exception)
            {
            }
            return imageWidth;

        }

        /// <summary>
        /// Gets the ratio of the horizontal to the vertical resolution at the requested rotation
        /// </summary>
        /// <param name="waPage"></param>
        /// <param name="requestedRotation"></param>
        /// <returns></returns>
        private static float GetDpiRatioXY(WAMPage waPage, int requestedRotation)
        {
            // Returns the x-to-y resolution ratio, inverted for rotations that are not a multiple
            // of 180. For example 200 by 100 gives 2, or 0.5 when rotated 90 degrees. It stays 1
            // when a resolution is 0 or an error occurs.
            float dpiRatioXY = 1.0f;
            try
            {
                PageInfo page = waPage.Page;
                if (page.ImageXResolution != 0 && page.ImageYResolution != 0)
                {
                    dpiRatioXY = (float)page.ImageXResolution / (float)page.ImageYResolution;

                    int image_requested_rotation = requestedRotation;

                    if ((image_requested_rotation % 180) != 0)
                    {
                        dpiRatioXY = 1 / dpiRatioXY;
                    }
                }
            }
            catch (Exception)
            {
            }
            return dpiRatioXY;

        }

        /// <summary>
        /// Gets the DocumentInfo from CDG.
        /// </summary>
        /// <param name="repoName"></param>
        /// <param name="docId"></param>
        /// <param name="pageNum"></param>
        private DocumentInfo getImage(String repoName, int docId, int pageNum)
        {
            WebAccessMobileSession SessionObject = WebAccessMobileSession.GetSessionObject(Context.Session);
            WAMRepository wamRepo = SessionObject.ConnectionManager.GetRepositoryByName(repoName, false, "", "");

            // The as cast yields null for an entry that is not a DocumentInfo.
            return wamRepo.OpenEntries.GetEntry(docId, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
        }

        /// <summary>
        /// The output that will be sent back to the requester
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreRenderComplete(EventArgs e)
        {
            // Runs after BeginAsync has finished, so showError and m_data are already final here.
            base.OnPreRenderComplete(e);

            if (showError)
            {
                Response.ContentType = "text/plain";
                Response.Expires = 0;
                Response.Buffer = false;

                Dictionary<string, object> infoDict = new Dictionary<string, object>();
                infoDict["errMsg"] = errMsg;
                infoDict["traceMsg"] = traceMsg;

                Response.Output.Write(jsSerializer.Serialize(infoDict));
                // Response.End stops further page processing, so no page markup follows the JSON
                // or the image bytes.
                Response.End();
            }
            else
            {
                Response.ContentType = "image/png";
                Response.Expires = 0;
                Response.Buffer = false;
                // After a failure that did not set showError, the client gets an empty image/png
                // body.
                if (m_data.Length > 0)
                {
                    Response.BinaryWrite(m_data);
                }
                Response.End();
            }
        }

        /// <summary>
        /// Tells the handler to display an image on pre render complete
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // AddOnPreRenderCompleteAsync requires the page to be asynchronous; the registered
            // pair runs between PreRender and PreRenderComplete.
            AddOnPreRenderCompleteAsync(new BeginEventHandler(BeginAsync), new EndEventHandler(EndAsync));
        }

        /// <summary>
        /// Rounds a scale up to the nearest of 25, 50, 75 or 100, and caps anything above 100 at
        /// 100. For example 30 gives 50, 25 gives 25, and 0 or a negative value gives 25.
        /// </summary>
        protected int CalculateKeyScale(int scale)
        {
            int[] keyscales = new int[] { 25, 50, 75, 100 };
            // If the scaling is over 100%, we can only ever send a 100% image
            if (scale > 100)
            {
                return 100;
            }

            return keyscales.FirstOrDefault(s => scale <= s);
        }

        private void SetTileDimensionsForSpecificDevice(int landscapeMode)
        {
            // iPad sizes come from application settings, while iPhone sizes are fixed at 480x320
            // in landscape and 320x480 in portrait.
            if (IsCurrentUserUsingIpad)
            {
                if (landscapeMode > 0) // landscape mode
                {
                    TILEDIM_W = Properties.Settings.Default.IpadLandscapeTileWidth;
                    TILEDIM_H = Properties.Settings.Default.IpadLandscapeTileHeight;
                }
                else
                {
                    TILEDIM_W = Properties.Settings.Default.IpadPortraitTileWidth;
                    TILEDIM_H = Properties.Settings.Default.IpadPortraitTileHeight;
                }
            }
            else // iphone
            {
                if (landscapeMode > 0) // landscape mode
                {
                    TILEDIM_W = 480;
                    TILEDIM_H = 320;
                }
                else
                {
                    TILEDIM_W = 320;
                    TILEDIM_H = 480;
                }
            }
        }

        private void AdjustScaleAndTileSizeForIpad(ref int scale)
        {
            double tileSizeFactor;
            // The cloud configuration is used only when both the operation mode and the web
            // storage mode are Cloud; otherwise the local configuration supplies the factor.
            if (OperationMode.Mode == Mode.Cloud && Obnevio.WebAccess.WebStorage.WebStorageUtil.GetWebStorageMode() == Obnevio.WebAccess.WebStorage.WebStorageMode.Cloud)
            {
                tileSizeFactor = ((WAConfiguration)CloudConfigurationCache.Instance.GetConfiguration()).IPadTileSizeFactor;
            }
            else
            {
                tileSizeFactor = ((WAConfiguration)((WAConfiguration)Configuration.Instance.GetConfiguration())).IPadTileSizeFactor;
            }

            if (IsCurrentUserUsingIpad && tileSizeFactor != 1.0)
            {
                double factor = tileSizeFactor;

                // If the factor would reach 100, it is reduced so that scale lands on exactly 100.
                // For example scale 80 with factor 1.5 gives 120, so the factor becomes 1.25,
                // scale becomes 100 and a 320x480 tile grows to 400x600. Scale 40 with factor 1.5
                // simply gives 60 and a 1.5 times larger tile.
                bool isMaxAndAboveMaxScale = ((double)scale) * factor >= 100;

                if (isMaxAndAboveMaxScale)
                {
                    factor = 100.0 / ((double)scale);
                }

                scale = (int)(((double)scale) * factor);
                TILEDIM_H = (int)(TILEDIM_H * factor);
                TILEDIM_W = (int)(TILEDIM_W * factor);
            }
        }

        private bool IsErrorFromCroppingTilesThatDontExist(WAMBitmapProcessor bmpProc, Rectangle cropRect)
        {
            // True when the crop rectangle's right or bottom edge reaches or passes the loaded
            // image's width or height.
            return cropRect.Right >= bmpProc.imgWidth ||
                   cropRect.Bottom >= bmpProc.imgHeight;
        }
    }

    /// <summary>
    /// Helper class that implements the IAsyncResult interface
    /// </summary>
    internal class MyAsyncResult : IAsyncResult
    {
        /// <summary>
        /// Carries no state and always reports an already finished, synchronous operation, matching
        /// BeginAsync, which does all its work before returning.
        /// </summary>
        public object AsyncState
        {
            get { return null; }
        }

        public System.Threading.WaitHandle AsyncWaitHandle
        {
            // A caller that asks for a wait handle gets an exception rather than a handle.
            get { throw new Exception(Obnevio.WebAccessMobileResources.StringTable.GetString("EXCEPTION_OPERATION_NOT_IMPLEMENTED")); }
        }

        public bool CompletedSynchronously
        {
            get { return true; }
        }

        public bool IsCompleted
        {
            get { return true; }
        }
    }

}
