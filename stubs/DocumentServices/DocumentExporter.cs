// Stands in for Obnevio.DocumentServices.DocumentExporter (not shipped): writes pages of a document
// of the repository stand-in as images (System.Drawing), text, or PDF (served PDFsharp package),
// with the page's annotations drawn on the images (redactions blacked out when asked).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using Obnevio.Imaging;
using Obnevio.PdfServices;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Obnevio.DocumentServices
{
    public class DocumentExporter
    {
        public delegate void ChecksumMismatchEventHandler(object sender, ChecksumMismatchEventArgs e);

        private readonly List<Tuple<IEnumerable<LfRectangle>, LfColor>> m_highlights = new List<Tuple<IEnumerable<LfRectangle>, LfColor>>();
        private PdfCompressionEngine m_compression;

        public DocumentPageFormat PageFormat { get; set; } = DocumentPageFormat.Native;

        public bool IncludeAnnotations { get; set; }

        public bool BlackoutRedactions { get; set; }

        public AnnotationType[] ExcludedAnnotationTypes { get; set; }

        /// <summary>Colour depth of exported images: 1, 4, 8 (grey), 24, 32; 0 keeps the page's.</summary>
        public int BitsPerPixel { get; set; }

        /// <summary>JPEG quality in percent of JPEG images and of the images in a PDF (100: lossless in a PDF).</summary>
        public int CompressionQuality { get; set; } = 100;

        /// <summary>Size in hundredths of a percent (10000: as stored; 0 too).</summary>
        public int ScaleFactor { get; set; }

        /// <summary>Clockwise turn in hundredths of a degree.</summary>
        public int RotationAngle { get; set; }

        public bool AllowInterpolation { get; set; }

        /// <summary>Texts drawn over every exported page image.</summary>
        public List<WatermarkSpecification> Watermarks { get; set; } = new List<WatermarkSpecification>();

        public event EventHandler<PageExportedEventArgs> PageExported;

        public event ChecksumMismatchEventHandler ChecksumMismatched;

        /// <summary>Marks the given word rectangles of the next pages with the colour.</summary>
        public void AddSearchHitHighlights(IEnumerable<LfRectangle> hits, LfColor color)
        {
            m_highlights.Add(Tuple.Create(hits, color));
        }

        /// <summary>With a compression engine, PDF pages are stored as bilevel or JPEG images by their content.</summary>
        public void SetImageDecompositionHelper(PdfCompressionEngine engine)
        {
            m_compression = engine;
        }

        public void ExportPage(IDocumentContents contents, int pageNumber, string path)
        {
            using (FileStream file = File.Create(path))
            {
                ExportPage(contents, pageNumber, file);
            }
        }

        public void ExportPage(IDocumentContents contents, int pageNumber, Stream output)
        {
            ExportPages(contents, new PageSet(new List<int> { pageNumber }), output);
        }

        /// <summary>
        /// Writes the pages in PageFormat: text pages separated by form feeds, a multi-page TIFF (TIFF,
        /// TIFFJPEG, Native), a PDF, or one image with the pages one below the other.
        /// </summary>
        public void ExportPages(IDocumentContents contents, PageSet pages, Stream output)
        {
            List<PageInfo> infos = Pages(contents, pages);
            switch (PageFormat)
            {
                case DocumentPageFormat.Pdf:
                    ExportPdf(contents, pages, PdfExportOptions.None, output);
                    return;
                case DocumentPageFormat.XPS:
                    throw new NotSupportedException("XPS pages are not written.");
                case DocumentPageFormat.Text:
                case DocumentPageFormat.PlainText:
                    var text = new StringBuilder();
                    for (int i = 0; i < infos.Count; i++)
                    {
                        using (TextReader reader = infos[i].ReadTextPagePart())
                        {
                            text.Append(i > 0 ? "\f" : "").Append(reader.ReadToEnd());
                        }
                        Exported(i + 1, infos.Count);
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
                    output.Write(bytes, 0, bytes.Length);
                    return;
            }
            var bitmaps = new List<Bitmap>();
            try
            {
                for (int i = 0; i < infos.Count; i++)
                {
                    bitmaps.Add(Render(infos[i]));
                    Exported(i + 1, infos.Count);
                }
                WriteImages(bitmaps, output);
            }
            finally
            {
                bitmaps.ForEach(b => b.Dispose());
            }
        }

        /// <summary>A PDF with one page per page image; a document without pages throws "The document has no pages.".</summary>
        public void ExportPdf(IDocumentContents contents, PageSet pages, PdfExportOptions options, Stream output)
        {
            List<PageInfo> infos = Pages(contents, pages);
            if (infos.Count == 0)
            {
                throw new InvalidOperationException("The document has no pages.");
            }
            bool blackout = BlackoutRedactions;
            BlackoutRedactions |= (options & PdfExportOptions.ExcludeRedacted) != 0;
            try
            {
                WritePdf(contents, infos, options, output);
            }
            finally
            {
                BlackoutRedactions = blackout;
            }
        }

        private void WritePdf(IDocumentContents contents, List<PageInfo> infos, PdfExportOptions options, Stream output)
        {
            using (var pdf = new PdfDocument())
            {
                pdf.Info.Title = contents.GetLocalName();
                if ((options & (PdfExportOptions.PdfA | PdfExportOptions.PdfA1b)) != 0)
                {
                    pdf.SetPdfA();
                }
                for (int i = 0; i < infos.Count; i++)
                {
                    using (Bitmap bitmap = Render(infos[i]))
                    using (var encoded = new MemoryStream())
                    {
                        PdfCompressionEngine.Encode(bitmap, CompressionQuality, m_compression != null, encoded);
                        encoded.Position = 0;
                        XImage image = XImage.FromStream(encoded);
                        PdfPage page = pdf.AddPage();
                        page.Width = XUnit.FromPoint(bitmap.Width * 72.0 / bitmap.HorizontalResolution);
                        page.Height = XUnit.FromPoint(bitmap.Height * 72.0 / bitmap.VerticalResolution);
                        using (XGraphics g = XGraphics.FromPdfPage(page))
                        {
                            g.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                        }
                    }
                    Exported(i + 1, infos.Count);
                }
                pdf.Save(output, false);
            }
        }

        private static List<PageInfo> Pages(IDocumentContents contents, PageSet pages)
        {
            return contents.GetPageInfos(pages).ToList();
        }

        private void Exported(int done, int count)
        {
            PageExported?.Invoke(this, new PageExportedEventArgs(done, count));
        }

        private byte[] ReadImage(PageInfo page)
        {
            using (ObnevioReadStream stream = page.ReadPagePart(PagePart.Image, LocationDataFormat.Obnevio))
            {
                if (!string.IsNullOrEmpty(stream.StoredChecksum) && stream.StoredChecksum != stream.ComputedChecksum)
                {
                    ChecksumMismatched?.Invoke(this, new ChecksumMismatchEventArgs());
                }
                return stream.ToArray();
            }
        }

        /// <summary>The page image with highlights and watermarks, turned, scaled and at the asked colour depth.</summary>
        private Bitmap Render(PageInfo page)
        {
            Bitmap bitmap = GdiImaging.Decode(ReadImage(page));
            Bitmap drawn = GdiImaging.Copy(bitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            bitmap.Dispose();
            using (Graphics g = Graphics.FromImage(drawn))
            {
                foreach (var highlight in m_highlights)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(110, highlight.Item2.R, highlight.Item2.G, highlight.Item2.B)))
                    {
                        foreach (LfRectangle r in highlight.Item1)
                        {
                            g.FillRectangle(brush, Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
                        }
                    }
                }
                DrawAnnotations(g, page);
                DrawWatermarks(g, drawn.Size);
            }
            InterpolationMode mode = AllowInterpolation ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
            // The page's own rotation first (callers ask for RotationAngle relative to it).
            int turn = (page.ImageRotationAngle * 100 + RotationAngle) % 36000;
            if (turn != 0)
            {
                drawn = Replace(drawn, GdiImaging.Rotate(drawn, turn / 100.0, false, mode));
            }
            if (ScaleFactor > 0 && ScaleFactor != 10000)
            {
                drawn = Replace(drawn, GdiImaging.Resize(drawn, Math.Max(1, drawn.Width * ScaleFactor / 10000), Math.Max(1, drawn.Height * ScaleFactor / 10000), mode));
            }
            Depth? depth = BitsPerPixel == 1 ? Depth.BlackWhite : BitsPerPixel == 4 ? Depth.Gray4 : BitsPerPixel == 8 ? Depth.Gray8
                : BitsPerPixel == 24 ? Depth.Rgb24 : (Depth?)null;
            return depth.HasValue ? Replace(drawn, GdiImaging.Convert(drawn, depth.Value)) : drawn;
        }

        private static Bitmap Replace(Bitmap old, Bitmap result)
        {
            old.Dispose();
            return result;
        }

        /// <summary>
        /// Redactions become black boxes when BlackoutRedactions is set; the other annotations are
        /// drawn when IncludeAnnotations is set. Types in ExcludedAnnotationTypes are left out.
        /// </summary>
        private void DrawAnnotations(Graphics g, PageInfo page)
        {
            foreach (Annotation annotation in page.GetAnnotations())
            {
                AnnotationType type = annotation.AnnotationType;
                Rectangle bounds = annotation.A.Bounds;
                if ((ExcludedAnnotationTypes != null && ExcludedAnnotationTypes.Contains(type)) || (type == AnnotationType.Redaction ? !BlackoutRedactions : !IncludeAnnotations))
                {
                    continue;
                }
                switch (type)
                {
                    case AnnotationType.Redaction:
                        g.FillRectangle(Brushes.Black, bounds);
                        break;
                    case AnnotationType.Highlight:
                        using (var brush = new SolidBrush(Color.FromArgb(110, Color.Yellow))) g.FillRectangle(brush, bounds);
                        break;
                    case AnnotationType.Underline:
                        g.DrawLine(Pens.Blue, bounds.Left, bounds.Bottom, bounds.Right, bounds.Bottom);
                        break;
                    default:
                        g.FillRectangle(Brushes.LightYellow, bounds);
                        g.DrawRectangle(Pens.Goldenrod, bounds);
                        using (var font = new Font(FontFamily.GenericSansSerif, 12, GraphicsUnit.Pixel))
                        {
                            g.DrawString(annotation.Text ?? "", font, Brushes.Black, bounds);
                        }
                        break;
                }
            }
        }

        private void DrawWatermarks(Graphics g, Size size)
        {
            foreach (WatermarkSpecification mark in (Watermarks ?? new List<WatermarkSpecification>()).Where(w => w != null))
            {
                using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, size.Height / 40f), GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Color.FromArgb(90, Color.Gray)))
                {
                    var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    if (!string.IsNullOrEmpty(mark.HeaderText))
                    {
                        g.DrawString(mark.HeaderText, font, brush, new RectangleF(0, 0, size.Width, font.Height * 2), centre);
                    }
                    if (!string.IsNullOrEmpty(mark.Text))
                    {
                        g.DrawString(mark.Text, font, brush, new RectangleF(0, 0, size.Width, size.Height), centre);
                    }
                    if (!string.IsNullOrEmpty(mark.FooterText))
                    {
                        g.DrawString(mark.FooterText, font, brush, new RectangleF(0, size.Height - font.Height * 2, size.Width, font.Height * 2), centre);
                    }
                }
            }
        }

        /// <summary>TIFF or Native (several pages: one TIFF file), else the pages stitched one below the other.</summary>
        private void WriteImages(List<Bitmap> bitmaps, Stream output)
        {
            if (PageFormat == DocumentPageFormat.TIFFJPEG)
            {
                for (int i = 0; i < bitmaps.Count; i++)
                {
                    bitmaps[i] = Replace(bitmaps[i], PdfCompressionEngine.ThroughJpeg(bitmaps[i], CompressionQuality));
                }
            }
            if ((PageFormat == DocumentPageFormat.TIFF || PageFormat == DocumentPageFormat.TIFFJPEG || PageFormat == DocumentPageFormat.Native) && bitmaps.Count > 1)
            {
                TiffWriter.Write(bitmaps, output);
                return;
            }
            Bitmap single = bitmaps.Count == 1 ? bitmaps[0] : Stitch(bitmaps);
            try
            {
                GdiImaging.Encode(single, Container(), BitsPerPixel == 1 ? LfiBitmapCodec.TiffG4 : LfiBitmapCodec.TiffLzw, CompressionQuality, output);
            }
            finally
            {
                if (bitmaps.Count != 1)
                {
                    single.Dispose();
                }
            }
        }

        private LfiContainerFormat Container()
        {
            switch (PageFormat)
            {
                case DocumentPageFormat.BMP: return LfiContainerFormat.BMP;
                case DocumentPageFormat.JPEG: return LfiContainerFormat.JPEG;
                case DocumentPageFormat.TIFF:
                case DocumentPageFormat.Native:
                case DocumentPageFormat.TIFFJPEG: return LfiContainerFormat.TIFF;
                default: return LfiContainerFormat.PNG;
            }
        }

        private static Bitmap Stitch(List<Bitmap> bitmaps)
        {
            var result = new Bitmap(Math.Max(1, bitmaps.Max(b => b.Width)), Math.Max(1, bitmaps.Sum(b => b.Height)));
            using (Graphics g = Graphics.FromImage(result))
            {
                g.Clear(Color.White);
                int top = 0;
                foreach (Bitmap b in bitmaps)
                {
                    g.DrawImage(b, 0, top, b.Width, b.Height);
                    top += b.Height;
                }
            }
            return result;
        }
    }
}
