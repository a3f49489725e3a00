using Obnevio.Imaging;
using Obnevio.Imaging.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace Obnevio.WebAccessMobileImaging.Common
{
    /// <summary>
    /// Manipulation class that uses the LeadTools library.
    /// </summary>
    public class LeadToolsImage : IDisposable
    {
        #region Member Variabled
        private int m_cropX;
        private int m_cropY;
        private int m_cropWidth;
        private int m_cropHeight;
        private bool m_doCrop;
        /// <summary>
        /// Kept only so it can be disposed with the image; the bitmap is built from the byte array
        /// directly.
        /// </summary>
        private MemoryStream m_imgMemoryStream;

        protected LfiBitmapSource m_image;
        protected LfiBitmapCodec m_codecs;
        #endregion

        #region Class Functions
        private int ImageHeight
        {
            get
            {
                return m_image == null ? 0 : m_image.PixelHeight;
            }
        }
        private int ImageWidth
        {
            get
            {
                return m_image == null ? 0 : m_image.PixelWidth;
            }
        }
        /// <summary>
        /// Target pixel format applied in GetData; the ConvertTo methods only set it, so no
        /// conversion happens until GetData.
        /// </summary>
        private PixelFormat ImageBPP
        {
            get;
            set;
        }
        #endregion

        #region Constructors/Deconstructors
        public LeadToolsImage(byte[] imgData)
            : base()
        {
            m_image = null;
            m_codecs = LfiBitmapCodec.Default;
            m_doCrop = false;

            LoadMem(imgData);
        }
        #endregion

        #region Image Actions

        /// <summary>
        /// Rotate an image by the given amount.
        /// </summary>
        /// <param name="rotationAmt">The amount to rotate the image by, in hundredths of degrees.</param>
        public void Rotate(int rotationAmt)
        {
            if (rotationAmt != 0)
            {
                // Integer division runs before the cast, so hundredths are truncated to whole
                // degrees: 9050 becomes 90, and values under 100 become 0.
                m_image = new LfiRotatedBitmap(m_image, (double)(rotationAmt / 100), LfiRotationOptions.Resize);
            }
        }


        /// <summary>
        /// Rotate a given image by a given orientation amount.
        /// Converts given input image path and writes output to given output image path.
        /// </summary>
        /// <param name="inputImagePath">The path to the image to rotate.</param>
        /// <param name="outputImagePath">The path to write the rotated image to.</param>
        /// <param name="orientation">The orientation to rotate the image to.</param>
        public static void RotateImage(string inputImagePath, string outputImagePath, ImageOrientation orientation)
        {
            byte[] imgData = File.ReadAllBytes(inputImagePath);
            int rotationAmount;

            // Mirrored orientations get the same rotation as unmirrored ones; no flip is applied.
            switch (orientation)
            {
                case ImageOrientation.UP:
                default:
                    rotationAmount = 0;
                    break;
                case ImageOrientation.DOWN:
                    rotationAmount = 180;
                    break;
                case ImageOrientation.LEFT:
                    rotationAmount = 270;
                    break;
                case ImageOrientation.RIGHT:
                    rotationAmount = 90;
                    break;
                case ImageOrientation.UP_MIRRORED:
                    rotationAmount = 0;
                    break;
                case ImageOrientation.DOWN_MIRRORED:
                    rotationAmount = 180;
                    break;
                case ImageOrientation.LEFT_MIRRORED:
                    rotationAmount = 270;
                    break;
                case ImageOrientation.RIGHT_MIRRORED:
                    rotationAmount = 90;
                    break;
            }

            byte[] rotatedImgData;
            using (LeadToolsImage ltImage = new LeadToolsImage(imgData))
            {
                // Degrees are multiplied by 100 because Rotate takes hundredths of a degree.
                ltImage.Rotate(rotationAmount * 100);
                rotatedImgData = ltImage.GetData(LfiContainerFormat.JPEG);
            }

            using (FileStream fs = File.Create(outputImagePath))
            {
                fs.Write(rotatedImgData, 0, rotatedImgData.Length);
            }
        }

        /// <summary>
        /// Resizes the current image to the width and height specified.
        /// Any rounding of the size of the image because of this actions
        /// is intentional.
        /// </summary>
        /// <param name="width">The width to make the image.</param>
        /// <param name="height">The height to make the image.</param>
        /// <param name="bicubic">Whether or not to use the Bicubic algorithm or use Lanczos.</param>
        public void Resize(int width, int height, Boolean bicubic)
        {
            // save some performance if the width and height
            // are the same
            if (width == ImageWidth && height == ImageHeight)
            {
                return;
            }
            // The bicubic flag is not consulted; bicubic resizing is always used.
            m_image = new LfiBitmapSource(new LfResizedBitmap(m_image.CoreBitmap, width, height, LfiResizeOptions.Bicubic));
        }

        /// <summary>
        /// Converts the image to 8 bits per pixel.
        /// </summary>
        public void ConvertTo8bpp()
        {
            ImageBPP = PixelFormats.Indexed8;
        }

        /// <summary>
        /// Converts the image to 4 bits per pixel.
        /// </summary>
        public void ConvertTo4bpp()
        {
            ImageBPP = PixelFormats.Indexed4;
        }

        /// <summary>
        /// Converts the image to 1 bit per pixel.
        /// </summary>
        public void ConvertTo1bpp()
        {
            ImageBPP = PixelFormats.Indexed1;
        }

        /// <summary>
        /// Sets the propertoes such that we can crop the current image.
        /// Changes are made for most functions once GetData(...) is called.
        /// </summary>
        /// <param name="xpos">The x position of the upper left corner of the box to
        /// crop the image by.</param>
        /// <param name="ypos">The y position of the upper left corner of the box to
        /// crop the image by.</param>
        /// <param name="width">The width of the box to crop the image by.</param>
        /// <param name="height">The height of the box to crop the image by.</param>
        public void Crop(int xpos, int ypos, int width, int height)
        {
            // save some performance if the crop values
            // are all zero. 
            if (xpos == 0 && ypos == 0 && width == ImageWidth && height == ImageHeight)
            {
                m_doCrop = false;
                return;
            }

            m_doCrop = true;
            // Crop start is clamped to the last pixel row and column so the origin stays inside
            // the image.
            m_cropX = Math.Min(xpos, ImageWidth - 1);
            m_cropY = Math.Min(ypos, ImageHeight - 1);
            // When the box overruns, width is cut to end one pixel short of the edge, e.g. image
            // width 100, x 90, width 20 gives 9.
            m_cropWidth = (m_cropX + width) > (ImageWidth - 1) ? ImageWidth - m_cropX - 1 : width; // we can't crop outside the bounds
            m_cropHeight = (m_cropY + height) > (ImageHeight - 1) ? ImageHeight - m_cropY - 1 : height;
        }

        /// <summary>
        /// Gets the data for the image once all the changes have bene made to it.
        /// </summary>
        /// <param name="format">The format to output the image data as.</param>
        /// <returns>The image as a byte array.</returns>
        public byte[] GetData(LfiContainerFormat format)
        {
            if (m_doCrop)
            {
                // Cropping happens here rather than in Crop, so it uses the image as rotated or
                // resized before GetData is called.
                m_image = new LfiBitmapSource(new LfCroppedBitmap(m_image.CoreBitmap, new System.Windows.Int32Rect(m_cropX, m_cropY, m_cropWidth, m_cropHeight)));
            }
            PixelFormat targetFormat = ImageBPP;

            // JPEG always gets 24-bit RGB and BMP always gets 8-bit indexed, overriding any
            // ConvertTo call.
            if (format == LfiContainerFormat.JPEG)
            {
                targetFormat = PixelFormats.Rgb24;
            }
            else if (format == LfiContainerFormat.BMP)
            {
                targetFormat = PixelFormats.Indexed8;
            }

            MemoryStream outImg = new MemoryStream(); // references internal byte[] that should be exposed
            m_image = new LfiBitmapSource(new LfFormatConvertedBitmap(m_image.CoreBitmap, targetFormat));

            // The frame is built from the image after the format conversion above, so
            // the encoded output is format-converted.
            LfiBitmapFrame singleFrame = new LfiBitmapFrame(m_image);

            LfiBitmapEncoder singleFrameEncoder = new LfiBitmapEncoder(format);
            singleFrameEncoder.Frames = new List<LfiBitmapFrame>() { singleFrame };
            singleFrameEncoder.Save(outImg);

            // ToArray returns only the encoded data, without the unused tail of the internal
            // buffer.
            return outImg.ToArray();
        }


        #endregion

        #region IO Functions
        /// <summary>
        /// Loads an image to memory.
        /// </summary>
        /// <param name="imgData">Byte representation of an image.</param>
        private void LoadMem(byte[] imgData)
        {
            m_imgMemoryStream = new MemoryStream(imgData);
            LfBitmapSource input = new LfWriteableBitmap(imgData);
            m_image = new LfiBitmapSource(input);
            // The source pixel format is the default target, so GetData keeps the original depth
            // unless changed.
            ImageBPP = input.Format;
        }
        #endregion

        public void Dispose()
        {
            // Dispose assumes LoadMem ran; both fields are set in the constructor.
            m_image.Dispose();
            m_imgMemoryStream.Dispose();
        }
    }
}
