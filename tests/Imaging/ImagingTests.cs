/*
 * Checks the image conversions and the OCR call on pictures the tests draw themselves. Each test
 * gets its own temporary folder: the constructor creates it and Dispose deletes it. xUnit makes a
 * new instance for every test and disposes it afterwards. SaveImage draws a text on a white
 * 640×160 bitmap and saves it in the format asked for. The tests pass that file to
 * LeadToolsConversion or LfOCRFacade, then read the output back with System.Drawing or File.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using LfOCRLibNET;
using Obnevio.WebAccessMobileImaging.Common;
using Xunit;

namespace Obnevio.Tests.Imaging
{
    /// <summary>
    /// The 004 conversions and OCR that the image import job calls. LeadToolsImage itself cannot
    /// load on Mono (it keeps a WPF PixelFormat field), so it has no test here.
    /// </summary>
    public class ImagingTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) gives every test instance a folder no
        /// other test shares.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "img-" + Guid.NewGuid().ToString("N"));

        public ImagingTests()
        {
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes every output file a test left in the folder.
            Directory.Delete(m_dir, true);
        }

        private string SaveImage(string name, string text, ImageFormat format)
        {
            string path = Path.Combine(m_dir, name);
            using (var bmp = new Bitmap(640, 160))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 48))
            {
                g.Clear(Color.White);
                // The steel-blue band spans the full width from y 140 to 160, so the picture holds
                // a colour besides black and white.
                g.FillRectangle(Brushes.SteelBlue, 0, 140, 640, 20);
                g.DrawString(text, font, Brushes.Black, 20, 30);
                bmp.Save(path, format);
            }
            return path;
        }

        [Fact]
        public void ColorImageBecomesTiffOfTheSameSize()
        {
            string input = SaveImage("page.png", "PAGE", ImageFormat.Png);
            string output = Path.Combine(m_dir, "page.tif");

            Assert.True(LeadToolsConversion.ConvertColorImageToTifJpeg(input, output, 75));

            using (var tiff = new Bitmap(output))
            {
                // Comparing RawFormat GUIDs checks that the bytes really are TIFF, not just that
                // the file is named .tif.
                Assert.Equal(ImageFormat.Tiff.Guid, tiff.RawFormat.Guid);
                // The conversion keeps the pixel size: 640×160 in, 640×160 out.
                Assert.Equal(new Size(640, 160), tiff.Size);
            }
        }

        [Fact]
        public void PathWithAnEmptySegmentIsRefusedBeforeAnyRead()
        {
            // The C# literal is uploads\\page.jpg, with an empty segment between the two
            // backslashes. No such file exists, so the expected message shows the path was refused
            // before any read. Assert.Throws passes only for exactly Exception, not for a
            // subclass.
            var e = Assert.Throws<Exception>(() => LeadToolsConversion.ConvertToPng("uploads\\\\page.jpg", Path.Combine(m_dir, "out.png")));
            Assert.Equal("Invalid file path component", e.Message);
        }

        [Fact]
        public void PathWithAParentDirectoryStepIsRefused_APlainOneIsConverted()
        {
            string input = SaveImage("page.png", "PAGE", ImageFormat.Png);
            string output = Path.Combine(m_dir, "out.png");
            // Gives m_dir/../<folder name>/page.png: the same file as input, reached through a
            // ".." step.
            string roundabout = Path.Combine(m_dir, "..", Path.GetFileName(m_dir), "page.png");

            var e = Assert.Throws<Exception>(() => LeadToolsConversion.ConvertToPng(roundabout, output));
            Assert.Equal("Invalid file path component", e.Message);
            // The refused call created no output.
            Assert.False(File.Exists(output));

            // The same file, named without "..", converts.
            LeadToolsConversion.ConvertToPng(input, output);
            using (var png = new Bitmap(output))
            {
                Assert.Equal(ImageFormat.Png.Guid, png.RawFormat.Guid);
            }
        }

        [Fact]
        public void OcrWritesTheTextOfTheImageAsUtf16()
        {
            string input = SaveImage("scan.jpg", "HELLO WORLD", ImageFormat.Jpeg);
            string text = Path.Combine(m_dir, "scan.txt"), loc = Path.Combine(m_dir, "scan.loc");

            Assert.True(LfOCRFacade.OCRImage(input, text, loc, m_dir, "eng", new LfOCRService()));

            // Encoding.Unicode is UTF-16 little-endian, the encoding the OCR text file is expected
            // in.
            Assert.Contains("HELLO WORLD", File.ReadAllText(text, Encoding.Unicode));
            Assert.True(new FileInfo(loc).Length > 0);
            // No file named after the input with ".png" appended is left beside it.
            Assert.False(File.Exists(input + ".png"));
        }
    }
}
