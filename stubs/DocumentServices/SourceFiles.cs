// Stands in for the file readers of Obnevio.DocumentServices (not shipped): the pages of an image
// file (each TIFF frame a page), of a PDF (its text through the served PdfPig package, and as image
// its largest picture, else its words drawn where they stand), and the text of electronic files.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Obnevio.Imaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Obnevio.DocumentServices
{
    internal static class SourceFiles
    {
        /// <summary>Lines of text on one page where the source has no pages of its own.</summary>
        internal const int LinesPerPage = 60;

        private const int Dpi = 100;

        internal static bool IsPdf(byte[] data)
        {
            return data.Length > 4 && Encoding.ASCII.GetString(data, 0, 4) == "%PDF";
        }

        /// <summary>The page images of an image file: the file itself for one frame, PNG per frame otherwise.</summary>
        internal static IEnumerable<byte[]> ImagePages(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var image = new Bitmap(ms))
            {
                int frames = image.FrameDimensionsList.Contains(FrameDimension.Page.Guid) ? image.GetFrameCount(FrameDimension.Page) : 1;
                if (frames <= 1)
                {
                    yield return data;
                    yield break;
                }
                for (int i = 0; i < frames; i++)
                {
                    using (var frame = GdiImaging.Frame(image, ms, i))
                    using (var png = new MemoryStream())
                    {
                        frame.Save(png, ImageFormat.Png);
                        yield return png.ToArray();
                    }
                }
            }
        }

        internal static PdfDocument OpenPdf(byte[] data, string password)
        {
            return PdfDocument.Open(data, new ParsingOptions { Password = password });
        }

        internal static string PageText(Page page)
        {
            return string.Join("\n", page.GetWords().GroupBy(w => Math.Round(w.BoundingBox.Bottom))
                .OrderByDescending(line => line.Key)
                .Select(line => string.Join(" ", line.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))));
        }

        /// <summary>The page as PNG or JPEG: its largest picture (a scan), else its words drawn at their places at 100 dpi.</summary>
        internal static byte[] PageImage(Page page)
        {
            foreach (IPdfImage picture in page.GetImages().OrderByDescending(i => i.WidthInSamples * i.HeightInSamples))
            {
                byte[] png;
                if (picture.TryGetPng(out png))
                {
                    return png;
                }
                byte[] raw = picture.RawBytes.ToArray();
                if (raw.Length > 2 && raw[0] == 0xFF && raw[1] == 0xD8)
                {
                    return raw;
                }
            }
            double scale = Dpi / 72.0;
            using (var bmp = new Bitmap(Math.Max(1, (int)(page.Width * scale)), Math.Max(1, (int)(page.Height * scale))))
            using (var g = Graphics.FromImage(bmp))
            using (var png = new MemoryStream())
            {
                bmp.SetResolution(Dpi, Dpi);
                g.Clear(Color.White);
                foreach (Word word in page.GetWords())
                {
                    float size = (float)Math.Max(4, word.BoundingBox.Height * scale);
                    using (var font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel))
                    {
                        g.DrawString(word.Text, font, Brushes.Black, (float)(word.BoundingBox.Left * scale), (float)((page.Height - word.BoundingBox.Top) * scale));
                    }
                }
                bmp.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>Whether TextPages reads files of that extension.</summary>
        internal static bool IsTextExtension(string extension)
        {
            return new[] { "pdf", "txt", "text", "csv", "log", "xml", "htm", "html", "json", "md", "docx" }
                .Contains((extension ?? "").TrimStart('.').ToLowerInvariant());
        }

        /// <summary>The text of an electronic file, page by page (PDF pages; otherwise LinesPerPage lines a page).</summary>
        internal static List<string> TextPages(byte[] data, string extension)
        {
            string ext = (extension ?? "").TrimStart('.').ToLowerInvariant();
            if (ext == "pdf" || IsPdf(data))
            {
                using (PdfDocument pdf = OpenPdf(data, null))
                {
                    return pdf.GetPages().Select(PageText).ToList();
                }
            }
            string text;
            if (ext == "docx")
            {
                using (var zip = new ZipArchive(new MemoryStream(data)))
                using (Stream body = zip.GetEntry("word/document.xml").Open())
                {
                    XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                    text = string.Join("\n", XDocument.Load(body).Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
                }
            }
            else
            {
                using (var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8, true))
                {
                    text = reader.ReadToEnd();
                }
                if (ext == "htm" || ext == "html" || ext == "xml")
                {
                    text = System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " "));
                }
            }
            return SplitLines(text, LinesPerPage);
        }

        internal static List<string> SplitLines(string text, int linesPerPage)
        {
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var pages = new List<string>();
            for (int i = 0; i < lines.Length; i += Math.Min(Math.Max(1, linesPerPage), lines.Length))
            {
                pages.Add(string.Join("\n", lines.Skip(i).Take(linesPerPage)));
            }
            return pages;
        }
    }
}
