/*
 * Serves a stamp image as the body of an HTTP response. ProcessRequest reads a JSON body whose
 * "args" object ProcessQueryString copies into per-request fields, and WriteStampData then reads
 * only those fields, so the two must run in that order. WriteStampData gets raw bitmap bytes from
 * a personal or common stamp, a page annotation, or a temp file. It repairs truncated BMP data
 * through DecodeBitmap and turns the image by the requested angle. A GIF round trip gives it an
 * 8-bit palette, in which black is recoloured and white made transparent, and the result is
 * encoded as PNG or as a small BMP thumbnail. Processing failures are logged and produce an empty
 * body.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Imaging;
using WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Util;
using System.Windows.Media.Imaging;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Utils = Web.Util.Utils;
using Obnevio.Imaging;
using Obnevio.Imaging.Core;
using static Obnevio.WebAccessMobileCommon.Util.AppServerLogger;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// The handler stores request state in instance fields, so IsReusable returns false and each
    /// request gets its own instance.
    /// </summary>
    public class StampImageHandler : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// Request fields written by ProcessQueryString and read by WriteStampData; WriteStampData
        /// also rewrites _rotation while it normalizes the angle.
        /// </summary>
        private string _repoName = "";
        /// <summary>
        /// Stamp or annotation id as sent; a leading "P" (any case) marks a personal stamp, and
        /// that letter is stripped before parsing the number.
        /// </summary>
        private string _stampid;
        /// <summary>
        /// Relative file name under the configured temp directory; when set (and the stamp is
        /// neither personal nor common) the bytes are read from that file instead of from an
        /// annotation.
        /// </summary>
        private string _otsToken;
        private bool _isCommon = false;
        private bool _isPersonal = false;
        private bool _dynamicStamp = true;
        /// <summary>
        /// Packed colour, split in WriteStampData into its low, middle and high bytes.
        /// </summary>
        private int _color;
        private int _rotation;
        private int _docid;
        private int _pageNum;
        /// <summary>
        /// When above zero it is preferred over _pageNum for finding the annotation's page.
        /// </summary>
        private long _pageId;
        private int _annid;
        private bool _inListView;
        private bool _inAllListView;
        private int _version;

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            byte[] data = null;
            // Sets HttpContext.Current for this thread, since ProcessQueryString and
            // WriteStampData read the session through HttpContext.Current rather than through the
            // context argument.
            HttpContext.Current = context;
            HttpRequest request = context.Request;
            // The whole body is read in one call into a buffer sized by ContentLength, then
            // decoded as UTF-8 JSON.
            byte[] buffer = new byte[request.ContentLength];
            JavaScriptSerializer oSerializer = new JavaScriptSerializer();
            oSerializer.MaxJsonLength = int.MaxValue-3;
            request.InputStream.Read(buffer, 0, request.ContentLength);
            string readString = System.Text.Encoding.UTF8.GetString(buffer);
            // Indexing "args" throws KeyNotFoundException when the key is absent; a present but
            // non-object value gives null and the bad-request exception below, and both escape the
            // handler because they happen outside the try.
            var deserializedResult = oSerializer.Deserialize<Dictionary<string, object>>(readString);
            var argsDict = deserializedResult["args"] as Dictionary<string, object>;
            if (argsDict == null)
            {
                throw new Exception(Obnevio.WebAccessMobileResources.StringTable.GetErrorString("EIC_BAD_REQUEST"));
            }

            string contentType = "";
            // Any failure while parsing arguments or building the image is logged and turns into
            // an empty body; contentType then stays "" because WriteStampData assigns it only just
            // before it returns.
            try
            {
                ProcessQueryString(argsDict);
                data = WriteStampData(out contentType);
            }
            catch (Exception ex)
            {
                data = new byte[0];
                LogException(ex);
            }

            var response = context?.Response;
            if (response != null)
            {
                response.ContentType = contentType;
                // Expires = 0 marks the response as already expired so clients do not reuse a
                // cached stamp; Buffer = false sends output without server-side buffering.
                response.Expires = 0;
                response.Buffer = false;
                // Mono's response stream refuses an empty write (ASP.NET writes nothing).
                if (data.Length > 0)
                {
                    response.BinaryWrite(data);
                }
            }
        }

        protected void ProcessQueryString(Dictionary<string, object> argsDict)
        {
            // Keys read with the indexer ("repository", "Id", "IsCommon", "Color", "Rotation",
            // "DocumentId", "AnnotationId", "Version") are required and throw if absent; "p",
            // "PageId", "ots", "lv" and "all" are checked with ContainsKey and are optional.
            _repoName = argsDict["repository"].ToString();
            if (String.IsNullOrWhiteSpace(_repoName))
            {
                // An empty or whitespace repository name falls back to the repository the
                // session's connection manager reports as logged in.
                WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                _repoName = session.ConnectionManager.GetLoggedInRepositoryName();
                if (String.IsNullOrWhiteSpace(_repoName))
                {
                    _repoName = session.ConnectionManager.GetLoggedInRepositoryName();
                }
            }

            _stampid = argsDict["Id"].ToString() ?? "";
            // bool.Parse accepts only "True" or "False" in any case; other text throws
            // FormatException, which ProcessRequest catches.
            _isCommon = bool.Parse(argsDict["IsCommon"].ToString());
            // Personal is decided from the id prefix alone, and WriteStampData tests it before
            // _isCommon, so a "P" id is personal even when IsCommon is true.
            _isPersonal = _stampid.ToUpper().StartsWith("P");
            _dynamicStamp = true;
            _color = int.Parse(argsDict["Color"].ToString());

            if (!String.IsNullOrEmpty(argsDict["Rotation"].ToString()))
            {
                _rotation = int.Parse(argsDict["Rotation"].ToString());
            }

            if (!String.IsNullOrEmpty(argsDict["DocumentId"].ToString()))
            {
                _docid = int.Parse(argsDict["DocumentId"].ToString());
            }

            if (argsDict.ContainsKey("p"))
            {
                // TryParse leaves the field at 0 when the value is not a number, so a bad page
                // number is not an error here.
                int.TryParse(argsDict["p"].ToString(), out _pageNum);
            }

            if (argsDict.ContainsKey("PageId"))
            {
                long.TryParse(argsDict["PageId"].ToString(), out _pageId);
            }

            if (!String.IsNullOrEmpty(argsDict["AnnotationId"].ToString()))
            {
                int.TryParse(argsDict["AnnotationId"].ToString(), out _annid);
            }

            if (argsDict.ContainsKey("ots"))
            {
                _otsToken = argsDict["ots"].ToString();
            }

            // Any non-empty value turns the flag on, including "false" or "0"; the thumbnail path
            // needs both "lv" and "all".
            if (argsDict.ContainsKey("lv") && !String.IsNullOrEmpty(argsDict["lv"].ToString()))
            {
                _inListView = true;
            }

            if (argsDict.ContainsKey("all") && !String.IsNullOrEmpty(argsDict["all"].ToString()))
            {
                _inAllListView = true;
            }

            if (!String.IsNullOrEmpty(argsDict["Version"].ToString()))
            {
                _version = int.Parse(argsDict["Version"].ToString());
            }
        }


        // On its own so that WriteStampData, which names no WPF type then, runs where WPF is missing (Mono).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] GetStampImageData(MemoryStream memoryStream)
        {
            // PreservePixelFormat keeps the saved BMP's pixel format and OnLoad decodes the image
            // fully while the memory stream is still open, before the caller disposes it; only the
            // first frame is passed to StampBitmapConverter.
            var decoder = BitmapDecoder.Create(
                memoryStream, 
                BitmapCreateOptions.PreservePixelFormat, 
                BitmapCacheOption.OnLoad);

            return StampBitmapConverter.GetStampImageData(decoder.Frames[0]);
        }

        //Writes the stamp data to the response
        public byte[] WriteStampData(out string contentType)
        {
            // Splits the packed colour one byte at a time: for 255 (0x0000FF) b8 = 255, g8 = 0, r8
            // = 0, and the palette code later builds Color.FromArgb(255, b8, g8, r8), which is
            // pure red.
            var colorsInt = _color;
            int b8 = colorsInt % 256;
            colorsInt = (colorsInt - b8) / 256;
            int g8 = colorsInt % 256;
            colorsInt = (colorsInt - g8) / 256;
            int r8 = colorsInt;

            // The session's repository named by _repoName supplies both the connection session for
            // stamp lookups and the page cache used by the fallback in the catch.
            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            var repo = session.ConnectionManager.GetRepositoryByName(_repoName);
            var bytes = (byte[])null;

            try
            {
                StampInfo stampInfo = null;
                // Source order: personal stamp, then common stamp, then a document annotation when
                // no ots token is given, otherwise the temp file named by the token.
                if (_isPersonal)
                {
                    Action act = () =>
                    {
                        // Drops the leading "P" before parsing, so "P12" looks up stamp 12; each
                        // lookup runs inside WAMConnectionManager.RunActionWithReconnect with the
                        // repository name and current context.
                        stampInfo = Stamp.GetInfo(int.Parse(_stampid.Substring(1)), repo.Session);
                    };
                    WAMConnectionManager.RunActionWithReconnect(_repoName, HttpContext.Current, act);
                } else if (_isCommon)
                {
                    Action act = () =>
                    {
                        stampInfo = Stamp.GetInfo(int.Parse(_stampid), repo.Session);
                    };
                    WAMConnectionManager.RunActionWithReconnect(_repoName, HttpContext.Current, act);
                }
                else if (string.IsNullOrEmpty(_otsToken))
                {
                    var pageCache = repo.PageCache.GetPages(repo, _docid, _version, OpenOption.UseCached);
                    StampAnnotation stamp = null;
                    if (_pageId > 0)//use pageId over pageNum for backwards compability for now.
                    {
                        Action act = () =>
                        {
                            // Annotation lookups do not fill stampInfo, so for this branch the raw
                            // annotation bitmap goes straight to decoding below.
                            stamp = (StampAnnotation) Annotation.GetInfo(_docid, _pageId, int.Parse(_stampid),
                                repo.Session);
                        };
                        WAMConnectionManager.RunActionWithReconnect(_repoName, HttpContext.Current, act);
                    }
                    else
                    {
                        Action act = () =>
                        {
                            stamp = (StampAnnotation)Annotation.GetInfo(_docid, _pageNum, int.Parse(_stampid),
                                repo.Session);
                        };
                        WAMConnectionManager.RunActionWithReconnect(_repoName, HttpContext.Current, act);
                    }

                    bytes = stamp.Bitmap;
                }
                else
                {
                    // The token is combined with the temp directory and normalized, so a token
                    // with ".." segments or an absolute path resolves to its real location before
                    // the check.
                    var filePath = _otsToken;
                    //filename includes full path -> no need to use session id
                    var tempDirectory = System.IO.Path.GetFullPath(Configuration.Instance.GetTempDirectoryPath());
                    var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempDirectory, filePath));
                    // The temp root is given exactly one trailing separator, so "C:\Temp2\x" does
                    // not pass a prefix test against "C:\Temp"; a path outside the root yields
                    // empty bytes and later an empty response.
                    var tempRoot = tempDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                    if (fullPath.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        bytes = System.IO.File.ReadAllBytes(fullPath);
                    }
                    else
                    {
                        bytes = new byte[0];
                    }
                }

                if (stampInfo != null)
                {
                    Bitmap stampBitmap = null;
                    if (_dynamicStamp)
                    {
                        // Only stamps fetched by id reach here; when the dynamic stamp builder
                        // returns null, the stamp's stored ImageData is used as is.
                        stampBitmap = CreateStampPreviewHandler.CreateDynamicStamp(stampInfo, _repoName, _docid, HttpContext.Current);
                    }
                    if (stampBitmap != null)
                    {
                        using (stampBitmap)
                        {
                            using (var memoryStream = new MemoryStream())
                            {
                                // The GDI+ bitmap is saved as BMP into memory and reread through
                                // the WPF decoder in GetStampImageData, which is kept in its own
                                // non-inlined method.
                                stampBitmap.Save(memoryStream, ImageFormat.Bmp);
                                bytes = GetStampImageData(memoryStream);
                            }
                        }
                    }
                    else
                    {
                    bytes = stampInfo.ImageData;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the lookup falls back to the cached document pages: the page is
                // chosen by _pageId when above zero, else by _pageNum, and the annotation by
                // _annid; exceptions thrown here go up to ProcessRequest.
                LogException(ex);
                var pageCache = repo.PageCache.GetPages(repo, _docid, _version, OpenOption.UseCached);

                PageInfo pageInfo = null;
                //use pageId over pageNum for backwards compability for now.
                if (_pageId > 0)
                {
                    pageInfo = pageCache.GetPageById((_pageId));
                }
                else
                {
                    pageInfo = pageCache.GetPage(_pageNum);
                }
                // With no annotation id (_annid 0) the fallback stays empty and the method returns
                // an empty body.
                bytes = new byte[0];
                if (_annid > 0)
                {
                    var stamp = (StampAnnotation)pageInfo.GetAnnotation(_annid);
                    bytes = stamp.Bitmap;
                }
            }

            // Null or empty bytes from any source give an empty "image/bmp" result, and
            // ProcessRequest then writes nothing.
            if (bytes == null || bytes.Length == 0)
            {
                contentType = "image/bmp";
                return new byte[0];
            }

            Bitmap bmp = DecodeBitmap(bytes);

            // Normalizes to 0..359: -45 % 360 is -45, plus 360 gives 315.
            _rotation %= 360;
            if (_rotation < 0)
            {
                _rotation += 360;
            }

            // First rotate the fractional part of theta.
            if (_rotation % 90 != 0)
            {
                // Turns by the part below a right angle first; for 315 that is 45 degrees through
                // RotateImage, which disposes the old bitmap and returns a new one.
                bmp = RotateImage(bmp, _rotation % 90);
            }

            // Keeps only the whole right angles: floor(315 / 90) * 90 = 270, then handled by the
            // lossless RotateFlip calls below.
            _rotation = Convert.ToInt32(Math.Floor(((double)_rotation / 90))) * 90;

            // Now rotate the integral part of theta.
            switch (_rotation)
            {
                case 90:
                    bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;
                case 180:
                    // Two quarter turns give the 180-degree case.
                    bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;
                case 270:
                    bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    break;
                case 0:
                default:
                    break;
            }

            MemoryStream rotatedStream = new MemoryStream();

            // Saving as GIF reduces the image to an 8-bit palette, which the code below rewrites
            // to recolour the stamp.
            bmp.Save(rotatedStream, ImageFormat.Gif);

            System.Drawing.Image img = null;
            try
            {
                img = System.Drawing.Image.FromStream(rotatedStream);
            }
            catch (Exception ex)
            {
                LogException(ex);
                img = null;
            }

            if (img == null)
            {
                contentType = "image/gif";
                return new byte[0];
            }
            // A zero-sized reloaded image also ends with an empty "image/gif" result.
            if (img.Width == 0 || img.Height == 0)
            {
                contentType = "image/gif";
                return new byte[0];
            }

            // The output is 8-bit indexed, so each pixel is a palette index and recolouring needs
            // only palette edits plus a plain copy of the indices.
            var outputStampBitmap = new Bitmap(((Bitmap)img).Width, ((Bitmap)img).Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

            var colorPaletteStamp = outputStampBitmap.Palette;

            var indexOfTransparency = -1;
            var currentEntryIndex = 0;
            var colorPaletteRotated = ((Bitmap)img).Palette;

            //the foreach below will go through each palette entry and correct it if the entry is black
            foreach (var entry in colorPaletteRotated.Entries)
            {
                // Pure black entries take the requested stamp colour, fully opaque; other
                // non-white entries are copied with full opacity.
                if (entry.R == 0 && entry.G == 0 && entry.B == 0)
                {
                    // reset black to the color in r8,g8,b8

                    colorPaletteStamp.Entries[currentEntryIndex] = Color.FromArgb(255, b8, g8, r8);

                }
                else if (entry.R == 255 && entry.G == 255 && entry.B == 255)
                {
                    // remember white for transparency

                    indexOfTransparency = currentEntryIndex;
                    // Only the last white entry's index is kept in indexOfTransparency; at index
                    // 255 it is made transparent at once.
                    if (currentEntryIndex == 255)
                    { // don't want to steal 255 for white; it will become the new 255.
                        colorPaletteStamp.Entries[currentEntryIndex] = Color.FromArgb(0, entry);
                    }
                    else
                    {
                        // At any other index the white entry first gets an opaque placeholder,
                        // which the step after the loop replaces with transparent white.
                        colorPaletteStamp.Entries[currentEntryIndex] = Color.FromArgb(255, currentEntryIndex, 0, 0);
                    }

                }
                else
                {
                    // Entries past the end of the reloaded GIF's palette keep the output bitmap's
                    // default values.
                    colorPaletteStamp.Entries[currentEntryIndex] = Color.FromArgb(255, entry);
                }
                currentEntryIndex++;
            }

            // Example: palette [black, white, gray] ends as [stamp colour, transparent white,
            // opaque gray], because index 1 is overwritten after the loop.
            if (indexOfTransparency != 255 && indexOfTransparency != -1)
            {
                // put in the old transparent entry and hope no one is using 255 for anything else.
                // at least one file appears to be having this problem.
                colorPaletteStamp.Entries[indexOfTransparency] = Color.FromArgb(0, 255, 255, 255);
            }

            // Palette returns a copy, so the edited palette has to be assigned back to take
            // effect.
            outputStampBitmap.Palette = colorPaletteStamp;

            // Both images are locked in their own pixel formats; the copy below moves one byte per
            // pixel, which fits an 8-bit indexed source.
            var sourceData = ((Bitmap)img).LockBits(new Rectangle(0, 0, ((Bitmap)img).Width, ((Bitmap)img).Height),
                ImageLockMode.ReadOnly, ((Bitmap)img).PixelFormat);
            var destinationData = outputStampBitmap.LockBits(new Rectangle(0, 0, outputStampBitmap.Width, outputStampBitmap.Height),
                ImageLockMode.WriteOnly, outputStampBitmap.PixelFormat);

            for (var y = 0; y < ((Bitmap)img).Height; ++y)
            {
                for (var x = 0; x < ((Bitmap)img).Width; ++x)
                {
                    // Rows are addressed through each bitmap's Stride, since rows are padded and
                    // Width alone would misplace every row after the first.
                    Marshal.WriteByte(destinationData.Scan0, destinationData.Stride * y + x,
                        Marshal.ReadByte(sourceData.Scan0, sourceData.Stride * y + x));
                }
            }

            ((Bitmap)img).UnlockBits(sourceData);
            outputStampBitmap.UnlockBits(destinationData);
            /********* end of stamp bit array correction */

            if (_inListView && _inAllListView) // Size the stamp in the list view
            {
                // The list-view thumbnail is made only when both "lv" and "all" were sent with
                // values; otherwise the full-size PNG branch runs.
                var memoryStream = new MemoryStream();
                outputStampBitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
                LfBitmapSource stampPreviewBitmapSource = new LfWriteableBitmap(memoryStream.GetBuffer());

                // size our stamps when displaying in the list view so the cells look more uniform
                if (stampPreviewBitmapSource.Height > 30 || stampPreviewBitmapSource.Width > 30)
                {
                    if (stampPreviewBitmapSource.Height >= stampPreviewBitmapSource.Width)
                    {
                        var width = Math.Max(1, 30 * stampPreviewBitmapSource.Width / stampPreviewBitmapSource.Height);
                        stampPreviewBitmapSource = new LfResizedBitmap(stampPreviewBitmapSource, width, 30, LfiResizeOptions.Highest);
                    }
                    else
                    {
                        var height = Math.Max(1, 30 * stampPreviewBitmapSource.Height / stampPreviewBitmapSource.Width);
                        stampPreviewBitmapSource = new LfResizedBitmap(stampPreviewBitmapSource, 30, height, LfiResizeOptions.Highest);
                    }
                }

                using (var ms = new MemoryStream())
                {
                    var frame = new LfiBitmapFrame(stampPreviewBitmapSource);
                    var encoder = new LfiBitmapEncoder(LfiContainerFormat.Bmp);
                    encoder.Frames = new List<LfiBitmapFrame>() { frame };
                    encoder.Save(ms);

                    stampPreviewBitmapSource.Dispose();
                    memoryStream.Dispose();
                    ms.Dispose();
                    contentType = "image/bmp";
                    // ToArray still works after Dispose. The returned bytes are the encoded
                    // thumbnail in ms.
                    return ms.ToArray();
                }
            }
            else
            {
                // PNG keeps the indexed palette's transparent entry, so the white background stays
                // see-through at full size.
                MemoryStream imgStream = new MemoryStream();
                outputStampBitmap.Save(imgStream, ImageFormat.Png);
                contentType = "image/png";
                return imgStream.ToArray(); //This is the preferred code for stamps we will use this moving forward.
            }
        }

        /// <summary>
        /// Decodes the bytes in byte[] data and returns a new Bitmap from it.
        /// </summary>
        private static Bitmap DecodeBitmap(byte[] data)
        {
            try
            {
                // The normal path decodes the bytes through Utils.MakeBitmapStream; only an
                // ArgumentException from GDI+ triggers the repair below.
                return new Bitmap(Utils.MakeBitmapStream(data));
            }
            catch (ArgumentException ex)
            {
                LogException(ex);

                // catch the exception from the GDI decoder when the data is missing 2 bytes at the end:
                var reader = new BinaryReader(new MemoryStream(data));
                // The bytes are read as a BITMAPINFOHEADER with no file header; 40 is that
                // header's size, and any other value rethrows the original exception. Data shorter
                // than the header makes the reads throw EndOfStreamException instead.
                int biSize = reader.ReadInt32();
                if (biSize == 40)
                {
                    int biWidth = reader.ReadInt32();
                    int biHeight = reader.ReadInt32();
                    short biPlanes = reader.ReadInt16();
                    short biBitCount = reader.ReadInt16();
                    int biCompression = reader.ReadInt32();
                    int biSizeImage = reader.ReadInt32();
                    int biXPelsPerMeter = reader.ReadInt32();
                    int biYPelsPerMeter = reader.ReadInt32();
                    int biClrUsed = reader.ReadInt32();
                    int biClrImportant = reader.ReadInt32();
                    // Palette size in bytes, four per colour: 8 for 1-bit, 64 for 4-bit, 1024 for
                    // 8-bit, and none at 16 bits or more.
                    int expectedNumColors = (biBitCount < 16) ? 4 * (1 << biBitCount) : 0;
                    if (biWidth % 8 != 0)
                    {
                        if (biBitCount == 1)
                        {
                            // Rounds 1-bit widths up to whole bytes (13 becomes 16) and 4-bit
                            // widths up to even numbers; other depths keep their width.
                            biWidth = ((biWidth + 7) / 8) * 8; // 1-bit
                        }
                        else if (biBitCount == 4)
                        {
                            biWidth = ((biWidth + 1) / 2) * 2; // 4-bit
                        }
                    }
                    // Example: 1-bit, width 13 (now 16), height 10, biSizeImage 0: 40 +
                    // max(16*10*1/8 = 20, 0) + 8 = 68 bytes expected; data of 66 bytes gets 2 zero
                    // bytes added.
                    int expectedSize = biSize +
                                       Math.Max((biWidth * biHeight * biBitCount) / 8, biSizeImage) +
                                       expectedNumColors;
                    if (expectedSize > data.Length)
                    {
                        // Okay, this BMP really seems to be missing bytes!
                        // Let's pad the data with the bitmap file header and the missing bytes as a last ditch repair job:
                        int numMissingBytes = expectedSize - data.Length;
                        var bmpStream = new MemoryStream();
                        // The repaired stream is a file header from Utils.GetBitmapHeader, then
                        // the original bytes, then zero padding, rewound so the Bitmap constructor
                        // reads from the start.
                        var bmpHeader = Utils.GetBitmapHeader();
                        bmpStream.Write(bmpHeader, 0, bmpHeader.Length);
                        bmpStream.Write(data, 0, data.Length);
                        bmpStream.Write(new byte[numMissingBytes], 0, numMissingBytes);
                        bmpStream.Seek(0, SeekOrigin.Begin);
                        return new Bitmap(bmpStream);
                    }
                }

                // Also reached when the header is not 40 bytes or the data is already long enough,
                // so those cases keep the GDI+ error.
                throw; // propagate the original exception now, since we can't figure out a reasonable fix for this problem.
            }
        }

        public static Bitmap RotateImage(Bitmap bitmap, float angle)
        {
            // A square canvas twice the diagonal, plus a margin, holds the image at any angle when
            // its top-left corner is drawn at the canvas centre.
            int hypotenuse = Convert.ToInt32(Math.Ceiling(Math.Sqrt((bitmap.Width * bitmap.Width) + (bitmap.Height * bitmap.Height))) + 1);
            Bitmap rotatedImage = new Bitmap(2 * hypotenuse, 2 * hypotenuse);
            Graphics g = Graphics.FromImage(rotatedImage);
            // The canvas is filled white so uncovered corners become white, which the palette step
            // in WriteStampData later makes transparent.
            g.FillRectangle(new SolidBrush(Color.White), new Rectangle(0, 0, 2 * hypotenuse, 2 * hypotenuse));
            g.TranslateTransform((float)hypotenuse, (float)hypotenuse);
            // GDI+ angles turn clockwise on screen, so for 0 to 90 degrees the top edge goes
            // down-right and the left edge swings to the left of the centre.
            g.RotateTransform(angle);
            g.DrawImage(bitmap, new Point(0, 0));

            // Bounding box of the turned image: width = |w cos| + |h sin|, height = |w sin| + |h
            // cos|.
            double width1 = Math.Abs(bitmap.Width * Math.Cos(DegreeToRadian(angle)));
            double height1 = Math.Abs(bitmap.Width * Math.Sin(DegreeToRadian(angle)));
            double width2 = Math.Abs(bitmap.Height * Math.Sin(DegreeToRadian(angle)));
            double height2 = Math.Abs(bitmap.Height * Math.Cos(DegreeToRadian(angle)));

            // Example: 100x50 at 30 degrees gives hypotenuse ceil(111.8) + 1 = 113, crop origin
            // (113 - 25, 113) = (88, 113) and size 112x93, since Convert rounds 111.6 and 93.3.
            int cropWidth = hypotenuse - Convert.ToInt32(width2);
            int cropHeight = hypotenuse;
            short newWidth = Convert.ToInt16(width1 + width2);
            short newHeight = Convert.ToInt16(height1 + height2);
            Bitmap croppedImage = CropImage(rotatedImage, new Rectangle(cropWidth, cropHeight, newWidth, newHeight));
            // The input bitmap is disposed, so callers must replace their reference with the
            // returned one, as WriteStampData does.
            bitmap.Dispose();
            return croppedImage;
        }

        //converts degrees to radians
        private static double DegreeToRadian(double angle)
        {
            return Math.PI * angle / 180d;
        }

        private static Bitmap CropImage(Bitmap inImage, Rectangle cropArea)
        {
            try
            {
                // Clone copies the area into a new bitmap, leaving the large canvas behind.
                return inImage.Clone(cropArea, PixelFormat.Undefined);
            }
            catch (Exception ex)
            {
                // When cloning fails, the uncropped canvas is returned, so the result is larger
                // than the turned image but still usable.
                LogException(ex);
                return inImage;
            }
        }
    }
}
