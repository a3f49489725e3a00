using Obnevio.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using Microsoft.Win32;
using Web.Util;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Util;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileConfig;
using Rectangle = System.Drawing.Rectangle;

namespace Obnevio.WebAccessMobileCommon.Imaging
{
    /// <summary>
    /// Utility class to provide the image processing functionality
    /// </summary>
    public class WAMBitmapProcessor : IDisposable
    {
        protected LfiBitmapSource m_image = null;
        
        private int m_imgheight = 0;
        private int m_imgwidth = 0;
        private int m_docId = 0;
        private int m_pageNum = 0; // zero based.
        private long m_pageId = 0;

        public WAMBitmapProcessor(int docId, int pageNumber, long pageId)
        {
            m_docId = docId;
            m_pageNum = pageNumber;
            m_pageId = pageId;
        }

        public int imgHeight
        {
            get
            {
                return m_imgheight;
            }
        }

        public int imgWidth
        {
            get
            {
                return m_imgwidth;
            }
        }


        #region IDisposable Members
        public void Dispose()
        {
            // m_image is only set after a load, so Dispose before a load does nothing.
            if (m_image != null)
            {
                m_image.Dispose();
            }
        }
        #endregion IDisposable Members

        public byte[] GetData()
        {
            MemoryStream mstream = new MemoryStream();
            bool bForce8BitTiles = false;
            // Check if the Force8BitTiles property is set
            try
            {
                // Server mode with cloud storage takes the flag from the cloud base configuration.
                // Every other mode uses the local configuration.
                if (OperationMode.Mode == Mode.Cloud)
                {
                    if (WebStorageUtil.GetWebStorageMode() == WebStorageMode.Cloud)
                    {
                        bForce8BitTiles = CloudConfigurationCache.Instance.GetBaseConfiguration().CloudForce8BitTiles;
                    }
                    else
                    {
                        bForce8BitTiles = Configuration.Instance.Force8BitTiles;
                    }
                }
                else
                {
                    bForce8BitTiles = Configuration.Instance.Force8BitTiles;
                }
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Service, "GetData/Force8BitTiles");
            }
            // The 8-bit conversion wraps the current m_image and replaces it, so later calls
            // encode the reduced image.
            if (bForce8BitTiles)
            {
                ConvertTo8Bit();
            }
            LfiBitmapFrame image = new LfiBitmapFrame(m_image);
            // Tiles are always encoded as JPEG, whatever the pixel format.
            LfiBitmapEncoder bitmapEncoder = new LfiBitmapEncoder(LfiContainerFormat.Jpeg);

            bitmapEncoder.Frames = new List<LfiBitmapFrame>() { image };
            bitmapEncoder.Save(mstream);
            byte[] data = mstream.ToArray();
            return data;
        }

        // On its own so that GetData, which names no WPF type then, runs where WPF is missing (Mono).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConvertTo8Bit()
        {
            m_image = new LfiFormatConvertedBitmap(m_image, System.Windows.Media.PixelFormats.Indexed8);
        }

        public void SetCropPadding(int padding)
        {
            // nothing to do.
        }

        public void Resize(int width, int height, bool bicubic)
        {
            // The image is resampled only when the size differs. The new bitmap is built before
            // the old one is disposed, because it wraps the old one as its source.
            if (m_image.PixelWidth != width || m_image.PixelHeight != height)
            {
                LfiBitmapSource resized = new LfiResizedBitmap(m_image, width, height, LfiResizeOptions.Fant);
                m_image.Dispose();
                m_image = resized;
            }
        }


        public void LoadBitmapRectFromPath(WAMRepository repo, string path, int documentID)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read))
            {
                // Reads only the BMP headers: the 14-byte file header, then the info header size,
                // then width and height. The whole image is then used as the crop rectangle, so
                // the file must be a BMP.
                BinaryReader sr = new BinaryReader(fs);
                sr.ReadBytes(14);
                sr.ReadInt32();
                m_imgwidth = sr.ReadInt32();
                m_imgheight = sr.ReadInt32();
                sr.Close();
            }

            Rectangle cropRect = new Rectangle(0, 0, m_imgwidth, m_imgheight);
            LoadBitmapRectFromPath(repo, path, documentID, ref cropRect);
        }

        // returns true if the crop rectangle was outside the bounds of actual image
        public bool LoadBitmapRectFromPath(WAMRepository repo, string filepath, int documentID, ref Rectangle cropRect)
        {
            bool bCropWasLimited = false;
            LfiBitmapSource imageToCrop = null;
            bool cacheHit = false;

            // check for cached versions first               
            imageToCrop = repo.DocumentImageCache.GetLfiBitmapSource(filepath, documentID, ref cacheHit);

            m_imgwidth = imageToCrop.PixelWidth;
            m_imgheight = imageToCrop.PixelHeight;

            // protect against asking for more pixels then are available in source
            // and reduce crop rect to suitable extents
            if (m_imgwidth < (cropRect.Right))
            {
                // Only the right and bottom edges are limited. For example, an image 1000 wide
                // with crop X 900 and width 200 has Right 1100, so the width drops by 100 to 100.
                // The caller sees the reduced rectangle through the ref parameter.
                cropRect.Width -= (((int)cropRect.Right) - m_imgwidth);

                bCropWasLimited = true;
            }

            if (m_imgheight < (cropRect.Bottom))
            {
                cropRect.Height -= (((cropRect.Bottom)) - m_imgheight);

                bCropWasLimited = true;
            }

            Int32Rect int32Rect = new Int32Rect(cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height);

            // The crop and the optional marking run while the cached source image is held by
            // LockWrapper, so the cropped bitmap is built from the source while no other user of
            // the cache entry holds that lock.
            using (LockWrapper locker = new LockWrapper(imageToCrop))
            {
                m_image = new LfiCroppedBitmap(imageToCrop, int32Rect);

                #region mark tiles
                if (markTilesForDebugging == -1)
                {
                    // The flag is set to 0 before the registry read so other threads that arrive
                    // during the read skip it and treat marking as off. The setting is read at
                    // most once per process, because the field is static and never returns to -1.
                    markTilesForDebugging = 0; // prevent race condition on this expensive read
                    try
                    {
                        using (RegistryKey softwareLF = Registry.LocalMachine.OpenSubKey("Software\\Obnevio\\WebAccess"))
                        {
                            if (softwareLF != null)
                            {
                                // A missing key leaves the flag at 0. A missing value reads as an
                                // empty string and falls back to false. Any exception also leaves
                                // marking off.
                                markTilesForDebugging = (StringUtil.GetBooleanValue(softwareLF.GetValue("MarkTiles", "").ToString(), false)) ? 1 : 0;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // don't care.
                    }
                }

                if (markTilesForDebugging == 1)
                {
                    // Interlocked gives each marked tile a distinct number across all processors
                    // and threads in the process. The number also drives the tint color in
                    // MarkTile.
                    int tileNum = Interlocked.Increment(ref g_nTileCount);
                    m_image = MarkTile(m_image, tileNum, "Tile " + tileNum + "\n" + "Page " + m_pageNum + "\n" + "PageId " + m_pageId + "\nCache Hit: " + (cacheHit ? "Yes" : "No"));
                }
                #endregion
            }

            return bCropWasLimited;
        }

        static int g_nTileCount = 0;
        static int markTilesForDebugging = -1;

        /// <summary>
        /// Tints the whole tile and blends a text label into its top-left corner, 2% in from each
        /// edge. When image is not an LfiWriteableBitmap, it is copied and then disposed, so the
        /// caller must replace its reference with the return value.
        /// </summary>
        private LfiBitmapSource MarkTile(LfiBitmapSource image, int nTile, string text)
        {
            double maxTextWidthPct = .9;
            double maxTextHeightPct = .9;
            int rotationDeg = 0;

            FlowDirection fd = FlowDirection.LeftToRight;
            Rect boundingBox = new Rect(0, 0, 0, 0);
            FormattedText fText = null;
            Typeface typeface = new Typeface("Arial");
            // Pick some arbitrary font size in RenderDipUnits, 
            //  because we'll be measuring the location of the formatted text.
            double fontSizeDiu = 10;

            fText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                fd,
                typeface,
                fontSizeDiu,
                Brushes.Black);

            // Obtain measurements of text at fontSizeDiu.
            boundingBox = new Rect(0, 0, fText.Width, fText.Height);

            // Convert measured results from RenderDipUnits to Pixels 
            double boundingWidthPixels = boundingBox.Width;
            double boundingHeightPixels = boundingBox.Height;
            boundingWidthPixels = DiuToPixels(boundingWidthPixels, image.DpiX);
            // Both axes are converted with DpiX. The bitmaps below also use DpiX for both
            // resolutions.
            boundingHeightPixels = DiuToPixels(boundingHeightPixels, image.DpiX);

            // Determine the maximum size of the bounding box based on maxTextWidthPct and maxTextHeightPct and the source bitmap.
            Rect boundingBoxMaximumPixels = new Rect(0, 0, boundingWidthPixels, boundingHeightPixels);

            // With angle 0 this returns the same size. For example, for a 256x256 tile and text
            // measuring 60x40 px, the ratio is min(256*0.9/60, 256*0.9/40) = min(3.84, 5.76) =
            // 3.84, which scales the 10 DIU font to 38.4.
            Rect boundingRectZeroRotation = GetBoundingBox(boundingBoxMaximumPixels, 0);
            double resizeRatio =
                Math.Min(((double)image.PixelWidth) * maxTextWidthPct / boundingRectZeroRotation.Width,
                            ((double)image.PixelHeight) * maxTextHeightPct / boundingRectZeroRotation.Height);

            // Calculate a scaled FontSize. Used later to maximize text size.
            double fontSizeDiuScaled = fontSizeDiu * resizeRatio;


            // measure size of new FormattedText
            fText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                fd,
                typeface,
                fontSizeDiuScaled,
                Brushes.Black);

            // We want to draw the tile on a transparent background, so we can place it on the image.
            // The easiest way to do that is to create a transparent bitmap that is exactly the same size of the formatted text,
            //  draw the text in it rotated by a given number of degrees.  Later, we will apply this to the tile we are displaying.
            // Also, we need the text to be as tightly wrapped to the text in the bitmap as we can.
            // While we can rotate the text more easily, we then can't draw a tightly wrapped bounding box.
            // By drawing with a scaling transform applied, we can get a less tightly wrapped bounding box and can get a tightly wrapped bounding box
            // a certain number of degrees of rotation.
            boundingBox = new Rect(0, 0, fText.Width, fText.Height);
            double finalBoundingWidth = Math.Ceiling(boundingBox.Width);
            double finalBoundingHeight = Math.Ceiling(boundingBox.Height);

            // Convert measured results from RenderDipUnits to Pixels 
            int boundingWidthPixelAllocation = (int)Math.Ceiling(DiuToPixels(finalBoundingWidth, image.DpiX));
            int boundingHeightPixelAllocation = (int)Math.Ceiling(DiuToPixels(finalBoundingHeight, image.DpiX));

            int highlightOpacity = 100;
            Brush highlightBrush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
            Brush highlightBrushWhite = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            // At opacity 100 each channel is 100*255/100 = 255.
            Brush maskBrush = new SolidColorBrush(Color.FromArgb(255, (byte)(highlightOpacity * 255 / 100), (byte)(highlightOpacity * 255 / 100), (byte)(highlightOpacity * 255 / 100)));
            RenderTargetBitmap destinationBmpText = new RenderTargetBitmap(
                boundingWidthPixelAllocation,
                boundingHeightPixelAllocation,
                image.DpiX,
                image.DpiX,
                PixelFormats.Pbgra32);
            RenderTargetBitmap destinationBmpMask = new RenderTargetBitmap(
                boundingWidthPixelAllocation,
                boundingHeightPixelAllocation,
                image.DpiX,
                image.DpiX,
                PixelFormats.Pbgra32);
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                // Both passes draw at the same offset so the text and mask bitmaps line up pixel
                // for pixel.
                drawingContext.DrawText(fText, new Point((finalBoundingWidth - boundingBox.Width) / 2, 0));
            }

            destinationBmpText.Render(drawingVisual);

            fText.SetForegroundBrush(maskBrush);


            // We will draw the text twice, once in black and once with the mask brush.  The second bitmap will
            // be the mask that will be applied to the tile.
            drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawText(fText, new Point((finalBoundingWidth - boundingBox.Width) / 2, 0));
            }

            destinationBmpMask.Render(drawingVisual);

            LfiBitmapSource imgMask = null;
            LfiBitmapSource imgText = null;
            try
            {
                FormatConvertedBitmap fcBmpText = new FormatConvertedBitmap();
                fcBmpText.BeginInit();
                fcBmpText.Source = destinationBmpText;
                // Both overlays are converted to the tile's pixel format before blending into it.
                fcBmpText.DestinationFormat = image.Format;
                fcBmpText.EndInit();

                FormatConvertedBitmap fcBmpMask = new FormatConvertedBitmap();
                fcBmpMask.BeginInit();
                fcBmpMask.Source = destinationBmpMask;
                fcBmpMask.DestinationFormat = image.Format;
                fcBmpMask.EndInit();

                imgMask = new LfiWriteableBitmap(fcBmpText);
                imgText = new LfiWriteableBitmap(fcBmpMask);
                if (rotationDeg != 0)
                {
                    imgMask = WAMBitmapProcessor.RotateImage(imgMask, rotationDeg);
                    imgText = WAMBitmapProcessor.RotateImage(imgText, rotationDeg);
                }

                Rect sourceRectMask = new Rect(0, 0, imgMask.PixelWidth, imgMask.PixelHeight);

                // base this on the size of the image, not the marker.
                int xOffset = image.PixelWidth * 2 / 100;
                // Integer percent of the tile, so a 512-px edge gives an offset of 10, and edges
                // under 50 px give 0.
                int yOffset = image.PixelHeight * 2 / 100;

                sourceRectMask.X = xOffset;
                sourceRectMask.Y = yOffset;

                LfiWriteableBitmap wb = null;
                if (image is LfiWriteableBitmap)
                {
                    wb = image as LfiWriteableBitmap;
                }
                else
                {
                    LfiWriteableBitmap newImageToCrop = new LfiWriteableBitmap(image);
                    image.Dispose();
                    wb = newImageToCrop;
                }

                byte r = 255;
                byte g = 255;
                byte b = 255;
                int DIFF = 10;

                // With DIFF 10, the color group changes every 26 tiles. For example, tile 3 gives
                // normal = 30/255 % 4 = 0, so red = 30.
                int normal = nTile * DIFF / 255 % 4;
                // The float-to-byte cast is done in an unchecked context, so values above 255 do
                // not throw.
                byte a = (byte)((float)DIFF * nTile);
                byte g0 = (byte)((float)DIFF * (1 - nTile));
                byte g1 = 0;

                switch (normal)
                {
                    case 0:
                        r = a;
                        g = g0;
                        b = g1;
                        break;
                    case 1:
                        r = g0;
                        g = g1;
                        b = a;
                        break;
                    case 2:
                        r = g1;
                        g = a;
                        b = g0;
                        break;
                    case 3:
                        r = g0;
                        g = a;
                        b = g1;
                        break;
                    default:
                        break;
                }

                wb.DrawHighlight(new Int32Rect(0, 0, wb.PixelWidth, wb.PixelHeight), Color.FromRgb(r, g, b));
                wb.BlendPixels(new Int32Rect(0, 0, imgMask.PixelWidth, imgMask.PixelHeight), imgMask, 0, 0,
               imgText, (int)sourceRectMask.X, (int)sourceRectMask.Y, new AlphaBlendOptions());

                return wb;
            }
            finally
            {
                // The overlay bitmaps are disposed on every path, including after an exception.
                // The returned wb is owned by the caller.
                if (imgMask != null)
                {
                    imgMask.Dispose();
                }
                if (imgText != null)
                {
                    imgText.Dispose();
                }
            }
        }


        /// <summary>
        /// Converts a measurement in pixels (pixels or points) to RenderDipUnits (WPF) where RenderDipUnits are 1/96 of an inch.
        /// </summary>
        /// <param name="pixels">The number of pixels</param>
        /// <param name="dpi">The resolution in pixels per inch</param>
        /// <returns>A number in RenderDipUnits</returns>
        /// <remarks>PixelsToRenderDipUnits converts a measurement in pixels (pixels or points) to RenderDipUnits (WPF) where RenderDipUnits are 1/96 of an inch.</remarks>
        public static double PixelsToDiu(double pixels, double dpi)
        {
            // 96 pixels at 192 dpi gives 48 DIU.
            return pixels * 1.0 / dpi * 96;
        }

        /// <summary>
        /// Converts a measurement in RenderDipUnits (WPF), where RenderDipUnits are 1/96 of an inch, to pixels.
        /// </summary>
        /// <param name="diu">The number of RenderDipUnits</param>
        /// <param name="dpi">The resolution in pixels per inch</param>
        /// <returns>A number in pixels</returns>
        public static double DiuToPixels(double diu, double dpi)
        {
            // 96 DIU at 192 dpi gives 192 pixels, which is one inch.
            double d = (diu * 1.0 / 96) * dpi;
            return d;
        }

        /// <summary>
        /// Returns the smallest bounding box containing the rectangle after rotation. This gives the (rough) size and shape of a possibly rotated image.
        /// </summary>
        /// <param name="startingRect">The bounding box before rotation</param>
        /// <param name="angle">The angle of rotation in degrees</param>
        /// <returns>The rotated bounding box</returns>
        private static Rect GetBoundingBox(Rect startingRect, double angle)
        {
            // Get the Markup rect
            double top = startingRect.Y;
            double left = startingRect.X;
            double bottom = top + startingRect.Height;
            double right = left + startingRect.Width;

            // Get the other points
            double centerX = left + (right - left) / 2;
            double centerY = top + (bottom - top) / 2;
            // Positive angles turn the corners about the rectangle's center. The result is the
            // axis-aligned box around the four turned corners.
            double radAngle = Math.PI * angle / 180;

            // initial path coordinates before rotation
            double blX1 = left;
            double blY1 = top;
            double tlX1 = right;
            double tlY1 = top;
            double trX1 = right;
            double trY1 = bottom;
            double brX1 = left;
            double brY1 = bottom;

            //rotated coordinates of path 1
            double blX2 = (centerX + (blX1 - centerX) * Math.Cos(radAngle) + (blY1 - centerY) * Math.Sin(radAngle));
            double blY2 = (centerY - (blX1 - centerX) * Math.Sin(radAngle) + (blY1 - centerY) * Math.Cos(radAngle));

            double tlX2 = (centerX + (tlX1 - centerX) * Math.Cos(radAngle) + (tlY1 - centerY) * Math.Sin(radAngle));
            double tlY2 = (centerY - (tlX1 - centerX) * Math.Sin(radAngle) + (tlY1 - centerY) * Math.Cos(radAngle));

            double trX2 = (centerX + (trX1 - centerX) * Math.Cos(radAngle) + (trY1 - centerY) * Math.Sin(radAngle));
            double trY2 = (centerY - (trX1 - centerX) * Math.Sin(radAngle) + (trY1 - centerY) * Math.Cos(radAngle));


            double brX2 = (centerX + (brX1 - centerX) * Math.Cos(radAngle) + (brY1 - centerY) * Math.Sin(radAngle));
            double brY2 = (centerY - (brX1 - centerX) * Math.Sin(radAngle) + (brY1 - centerY) * Math.Cos(radAngle));

            double newTop = Math.Min(blY2, Math.Min(tlY2, Math.Min(trY2, brY2)));
            double newLeft = Math.Min(blX2, Math.Min(tlX2, Math.Min(trX2, brX2)));
            double newHeight = Math.Max(blY2, Math.Max(tlY2, Math.Max(trY2, brY2))) - newTop;
            double newWidth = Math.Max(blX2, Math.Max(tlX2, Math.Max(trX2, brX2))) - newLeft;

            Rect newSizeRect = new Rect(newLeft, newTop, newWidth, newHeight);
            return newSizeRect;
        }

        /// <summary>
        /// Copies the image and returns the a copy of the image rotated by a specified angle.
        /// </summary>
        /// <param name="image">The source image</param>
        /// <param name="angle">The angle of clockwise rotation in degrees</param>
        /// <returns>A new bitmap rotated from the original</returns>
        public static LfiBitmapSource RotateImage(LfiBitmapSource image, double angle)
        {
            // The input is disposed after the rotated bitmap is built on it, so callers must not
            // use image after this call.
            LfiBitmapSource dest = new LfiRotatedBitmap(image, angle, LfiRotationOptions.Bicubic);
            image.Dispose();
            return dest;
        }
    }
}
