/*
 * Serves page-image tiles as PNG bytes. ProcessRequest parses a JSON body whose "args" object
 * names the repository, page, scale, tile position and options, then passes them to GetTileData.
 * GetTileData picks tile dimensions for the device and orientation, lets an explicit width/height
 * replace them, and widens them for iPads. It then reads the page's rotation and resolution, snaps
 * the scale to a cached key scale, and crops the matching rectangle out of a cached bitmap before
 * resizing it back to the tile size. The tile dimensions live in instance fields that these
 * helpers overwrite in turn, so they must run in this order before the crop is computed.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Properties;
using Obnevio.WebAccessMobile.Connection;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Imaging;
using Obnevio.WebAccessMobileCommon.Util;
using Web.Util;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccess.WebStorage;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    public class ImportandExportHandler : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// Nothing in this class assigns CROPPADDING, so as an int field it starts at 0, and that
        /// is the value SetCropPadding receives.
        /// </summary>
        protected int CROPPADDING;
        /// <summary>
        /// Tile width and height in output pixels, set per request by
        /// SetTileDimensionsForSpecificDevice, then possibly replaced by the request's width/height
        /// and scaled by AdjustScaleAndTileSizeForIpad.
        /// </summary>
        protected int TILEDIM_W;
        protected int TILEDIM_H;

        /// <summary>
        /// Returning false makes ASP.NET build a new handler for each request, so the
        /// tile-dimension fields written during GetTileData belong to that one request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The processing function to export page tiles from the image source
        /// </summary>
        /// <returns>
        /// tile data in byte array
        /// </returns>
        /// <param name="context">The HttpContext</param>
        /// <param name="repository">The repository name</param>
        /// <param name="id">Unique id for the document/image file/annotation</param>
        /// <param name="version">Unique id for the versions</param>
        /// <param name="x">The x coordiante of the tile (in tile)</param>
        /// <param name="y">The y coordiante of the tile (in tile)</param>
        /// <param name="scale">The scale of the image</param>
        /// <param name="time">The last queue time to detect out-of-date tile</param>
        /// <param name="pagenum">The page number of the image</param>
        /// <param name="landscapeMode">Indicates if landscape mode used</param>
        /// <param name="annotation">Indicates if the image is an annotation</param>
        /// <param name="width">custumized width of the tile</param>
        /// <param name="height">custumized height of the tile</param>
        /// <param name="searchID">the search id.</param>
        /// <param name="rotation">the rotation.</param>
        /// <param name="exanno">the exclude annotations</param>
        /// <returns>byte[] the tiles data</returns>
        public byte[] GetTileData(HttpContext context, string repository, int scale, long time, int x = 0, int y = 0, int id = -1, int pagenum = 1,
             int landscapeMode = 0, int annotation = 0, string searchID = "", int rotation = 0, int width = 0, int height = 0, AnnotationType[] exanno = null,
             int version = 0)
        {
            AppServerLogger.TraceMethod();

            try
            {
                // A null repository falls back to the session's logged-in repository, read through
                // HttpContext.Current, which ProcessRequest sets to the request context first.
                if (repository == null)
                {
                    WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                    repository = session.ConnectionManager.GetLoggedInRepositoryName();
                }

                // set tile dimensions based on device used
                SetTileDimensionsForSpecificDevice(landscapeMode);

                // if there exists specified width/height, use specified width/height as tile width/height
                if (width > 0 || height > 0)
                {
                    // Both values are replaced even if only one is positive, so width 500 with
                    // height 0 yields a 500x0 tile.
                    TILEDIM_W = width;
                    TILEDIM_H = height;
                }

                // Runs after the override so the iPad factor also scales caller-supplied
                // dimensions.
                AdjustScaleAndTileSizeForIpad(ref scale);

                byte[] dataBytes;

                WebAccessMobileSession mobileSession = WebAccessMobileSession.GetSessionObject(context.Session);

                WAMRepository repo = mobileSession.ConnectionManager.GetRepositoryByName(repository, false, "", "");
                PageInfo pageInfo = null;

                // pageInfo is assigned inside the closure and read only after
                // RunActionWithReconnect returns; a missing page cache or page number leaves it
                // null, which produces an empty result.
                var getPageInfo = new Action(() =>
                {
                    var pageCache = repo.PageCache.GetPages(repo, id, version, OpenOption.UseCached);
                    pageInfo = pageCache != null ? pageCache.GetPage(pagenum) : null;
                });
                WAMConnectionManager.RunActionWithReconnect(repository, context, getPageInfo);

                if (pageInfo == null)
                    return new byte[0];

                // The page's stored rotation replaces the rotation argument, so the client's value
                // does not reach the crop or the cache key.
                rotation = pageInfo.ImageRotationAngle;

                int dpi_x = pageInfo.ImageXResolution;
                int dpi_y = pageInfo.ImageYResolution;

                // For non-square pixels bmpSizeFactor is the larger-to-smaller DPI ratio: 200x100
                // and 100x200 DPI both give 2, while equal DPI keeps 1.
                float res = 1;
		        float bmpSizeFactor = 1;
                if (dpi_x != dpi_y)
                {
                    res = (float)dpi_x / dpi_y;
                    bmpSizeFactor = (res < 1) ? (1 / res) : res;
                }

                int effectiveScale = (int)(bmpSizeFactor * scale);
                int calculatedScale = CalculateKeyScale(effectiveScale);

                // Example with equal DPI: scale 60 snaps to key scale 75, ratio 1.25, so a 480x320
                // output tile covers 600x400 pixels of the cached bitmap.
                double scaleRatio = calculatedScale * 1.0 / scale;

                double tileW = TILEDIM_W * scaleRatio;
                double tileH = TILEDIM_H * scaleRatio;

                // if the image is rotated
                if ((dpi_x > dpi_y && (rotation % 180 == 0)) || (dpi_y > dpi_x && (rotation % 180 !=0 )))
                {
                    tileH = (int)(tileH / bmpSizeFactor);
                }
                else if ((dpi_y > dpi_x && (rotation % 180 == 0) ) || (dpi_x > dpi_y && (rotation % 180 !=0 )))
                {
                    tileW = (int)(tileW/ bmpSizeFactor);
                }

                // Tile indices become pixel offsets: with a 600x400 tile, x=2 and y=1 give a
                // rectangle at (1200, 400) of size 600x400.
                Rectangle cropRect = new Rectangle(Convert.ToInt32(x * tileW), Convert.ToInt32(y * tileH), Convert.ToInt32(tileW), Convert.ToInt32(tileH));
                Version currentVersion = Assembly.GetAssembly(typeof(WAMBitmapCache)).GetName().Version;
                Version newCachedVersion = new Version("9.0.1.0");

                WAMBitmapCache cache = repo.WAMBitmapCache;
                // A null exclusion list becomes empty, so the cache lookup always receives an
                // array.
                exanno = exanno ?? new AnnotationType[0];
                Search search = LocalCacheManager.Instance.GetSearch(searchID, context.Session);
                // The entry key combines page id, rotation, key scale, search, annotation flags,
                // device type and version, so any requested scale maps to one of four cached
                // bitmaps per page and option set.
                Token tok = cache.GetBitmapCacheEntryPath(repo, pageInfo.PageId, rotation, calculatedScale * (currentVersion > newCachedVersion ? 100 : 1), id, pagenum, search, ticks: 1, anno: annotation == 1, exanno: exanno, usingipad: IsCurrentUserUsingIpad, versionNum: version);

                // We at least need to write lock while obtaining the cached file. The writelock will be released, but will
                // stay locked until the files are deleted.
                string bitmapPath = null;
                using (Web.Util.Lock.GetWriterLock(m_lock))
                {
                    bitmapPath = WAMUploadManager.GetFilePath(tok);
                    TempFileManager.AddPath(bitmapPath);
                }

                // LoadBitmapRectFromPath takes cropRect by ref and may adjust it. The crop is then
                // resized to the tile dimensions, with the flag true when the effective scale is
                // below 100.
                using (WAMBitmapProcessor bmp = new WAMBitmapProcessor(id, pagenum, pageInfo.PageId))
                {
                    bmp.SetCropPadding(CROPPADDING);
                    bmp.LoadBitmapRectFromPath(repo, bitmapPath, id, ref cropRect);
                    bmp.Resize(TILEDIM_W, TILEDIM_H, effectiveScale < 100);
                    dataBytes = bmp.GetData();
                }
                return dataBytes;
            }
            catch (Exception e)
            {
                // Errors are logged and turned into an empty array, which ProcessRequest answers
                // with a bodiless PNG response.
                AppServerLogger.LogException(e);
                return new byte[0];
            }
        }

        private bool IsCurrentUserUsingIpad
        {
            get
            {
                // Compares the request's device type with DeviceType.Pad, reading
                // HttpContext.Current.
                return WAMConnectionManager.GetDeviceType(HttpContext.Current.Request) == (int)Obnevio.WebAccessMobile.Model.DeviceType.Pad;
            }
        }

        /// <summary>
        /// Snaps a scale to the smallest of 25, 50, 75 and 100 that is not below it: 60 gives 75,
        /// 100 gives 100, 130 gives 100, and 0 or a negative gives 25, so the result is always one
        /// of the four.
        /// </summary>
        protected int CalculateKeyScale(int scale)
        {
            int[] scales = { 25, 50, 75, 100 };

            if (scale > 100)
            {
                return 100;
            }

            return scales.FirstOrDefault(s => scale <= s);
        }


        #region Helper Functions

        /// <summary>
        /// iPads read tile sizes from application settings; other devices use a fixed 480x320 in
        /// landscape and 320x480 in portrait. Any landscapeMode above 0 counts as landscape.
        /// </summary>
        private void SetTileDimensionsForSpecificDevice(int landscapeMode)
        {
            // set tile dimensions based on device used
            if (IsCurrentUserUsingIpad)
            {
                if (landscapeMode > 0)  // landscape
                {
                    TILEDIM_W = Settings.Default.IpadLandscapeTileWidth;
                    TILEDIM_H = Settings.Default.IpadLandscapeTileHeight;
                }
                else
                {
                    TILEDIM_W = Settings.Default.IpadPortraitTileWidth;
                    TILEDIM_H = Settings.Default.IpadPortraitTileHeight;
                }
            }
            else if (landscapeMode > 0)  // landscape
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

        private void AdjustScaleAndTileSizeForIpad(ref int scale)
        {
            double ipadSizeFactor;

            // The factor comes from the cloud configuration cache only in cloud mode with combined
            // cloud and on-premise storage; otherwise it comes from the local configuration.
            if (OperationMode.Mode == Mode.Cloud && WebStorageUtil.GetWebStorageMode() == WebStorageMode.CloudAndOnPremise)
            {
                ipadSizeFactor = CloudConfigurationCache.Instance.GetConfiguration().IPadTileSizeFactor;
            }
            else
            {
                ipadSizeFactor = Configuration.Instance.GetConfiguration().IPadTileSizeFactor;
            }

            // A non-iPad device or a factor of exactly 1 leaves the scale and tile size unchanged.
            if (IsCurrentUserUsingIpad && ipadSizeFactor != 1)
            {
                double factor = ipadSizeFactor;
                // The factor is capped so the scale ends at 100 at most. With factor 1.5, scale 50
                // becomes 75 and the tiles grow by 1.5; scale 80 would reach 120, so the factor
                // becomes 1.25 and the scale 100.
                bool scaleWillGoAboveMax = scale * factor >= 100;

                if (scaleWillGoAboveMax)
                {
                    factor = 100.0 / scale;
                }

                scale = (int)(scale * factor);
                TILEDIM_H = (int)(TILEDIM_H * factor);
                TILEDIM_W = (int)(TILEDIM_W * factor);
            }
        }

        private bool IsErrorFromCroppingTilesThatDontExist(WAMBitmapProcessor bmpProc, Rectangle cropRect)
        {
            // True when the crop rectangle reaches or passes the processor's image width or
            // height.
            return cropRect.Right >= bmpProc.imgWidth || !(cropRect.Bottom < bmpProc.imgHeight);
        }
        #endregion Helper Functions

        /// <summary>
        /// Static, so all handler instances and requests in the process share one lock.
        /// </summary>
        private static ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

        public void ProcessRequest(HttpContext context)
        {
            HttpContext.Current = context;
            HttpRequest req = context.Request;
            byte[] byteArray = new byte[req.ContentLength];
            byte[] data = null;
            // MaxJsonLength is raised close to Int32.MaxValue so large request bodies still
            // deserialize.
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue - 3 };

            try
            {
                // The body is read into a buffer sized from ContentLength and then decoded as
                // UTF-8 JSON.
                req.InputStream.Read(byteArray, 0, req.ContentLength);
                string reqStr = UTF8Encoding.UTF8.GetString(byteArray);
                Dictionary<string, object> jsMsg = json.Deserialize<Dictionary<string, object>>(reqStr);

                // Each key read below through the indexer is required; a missing one throws
                // KeyNotFoundException, which the catch turns into an empty response. Only version
                // and exanno are optional.
                Dictionary<string, object> args = jsMsg["args"] as Dictionary<string, object>;
                if (args == null)
                {
                    throw new Exception(StringTable.GetErrorString("EIC_BAD_REQUEST"));
                }

                string repository = args["repository"] as string;
                if (String.IsNullOrWhiteSpace(repository))
                {
                    WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(context.Session);
                    repository = session.ConnectionManager.GetLoggedInRepositoryName();
                    if (String.IsNullOrWhiteSpace(repository))
                    {
                        repository = session.ConnectionManager.GetLoggedInRepositoryName();
                    }
                }

                // Convert.ToInt32 on a JSON null yields 0, so a null width or height leaves the
                // device tile size in place.
                int scale = Convert.ToInt32(args["scale"]);
                int pagenum = Convert.ToInt32(args["pagenum"]);
                int id = Convert.ToInt32(args["id"]);
                int x = Convert.ToInt32(args["x"]);
                int y = Convert.ToInt32(args["y"]);
                int rotation = Convert.ToInt32(args["rotation"]);
                int landscapeMode = Convert.ToInt32(args["landscapeMode"]);
                int annotation = Convert.ToInt32(args["annotation"]);
                int width = Convert.ToInt32(args["width"]);
                int height = Convert.ToInt32(args["height"]);
                string searchID = args["searchID"] as string;
                long time = Convert.ToInt64(args["time"]);
                int version = args.ContainsKey("version") ? Convert.ToInt32(args["version"]) : 0;
                List<AnnotationType> exanno = new List<AnnotationType>();
                // exanno is a JSON array of annotation type names; entries that are not strings or
                // do not parse as AnnotationType are skipped.
                if (args.ContainsKey("exanno"))
                {
                    var js = args["exanno"] as IList;
                    if (js != null)
                    {
                        foreach (object obj in js)
                        {
                            string str = obj as string;
                            AnnotationType type;
                            if (str != null && Enum.TryParse(str, out type))
                            {
                                exanno.Add(type);
                            }
                        }
                    }
                }
                data = GetTileData(context, repository, scale, time, x, y, id, pagenum, landscapeMode, annotation, searchID, rotation, width, height, exanno.ToArray(), version);
            }
            catch (Exception e)
            {
                // Failures before GetTileData, such as malformed JSON, also end in an empty body.
                data = new byte[0];
                AppServerLogger.LogException(e);
            }

            HttpResponse response = context?.Response;

            // Be sure to always send this header for pngs, otherwise UCO and certain clients have trouble decoding it
            response.ContentType = "image/png";
            response.Expires = 0;
            response.Buffer = false;
            // Mono's response stream refuses an empty write (ASP.NET writes nothing).
            if (data.Length > 0)
            {
                response.BinaryWrite(data);
            }
        }
    }
}
