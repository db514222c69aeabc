// Stand-in for FastReport's exports (not FastReport's code), written from the sidecar's calls. The
// PDF export draws each prepared page to a picture and writes a PDF file with one page per
// prepared page, at that page's paper size.
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using FastReport.Utils;

namespace FastReport.Export
{
    public abstract class ExportBase : IDisposable
    {
        /// <summary>
        /// Nothing in this stub reads ShowProgress; in FastReport it shows a progress window while
        /// the export runs.
        /// </summary>
        public bool ShowProgress { get; set; } = true;

        internal abstract void Export(Report report, string fileName);

        public void Dispose()
        {
        }
    }
}

namespace FastReport.Export.Pdf
{
    public class PDFExport : ExportBase
    {
        private const float Dpi = 200;

        /// <summary>Kept for callers: the text is drawn into each page's picture, fonts and all.</summary>
        public bool EmbeddingFonts { get; set; } = true;

        /// <summary>
        /// Unlike FastReport's PDF export, which writes text objects as PDF text, this one draws
        /// each page into a 200-dpi JPEG and places that picture as the page's only content, so the
        /// text in the PDF cannot be selected or searched.
        /// </summary>
        internal override void Export(Report report, string fileName)
        {
            var pages = new List<(byte[] Jpeg, int Width, int Height, float PointsWide, float PointsHigh)>();
            for (var index = 0; index < report.PreparedPages.Count; index++)
            {
                using var page = report.PreparedPages.GetPage(index);
                var width = (int)Math.Ceiling(page.PaperWidth / 25.4f * Dpi);
                var height = (int)Math.Ceiling(page.PaperHeight / 25.4f * Dpi);
                using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                bitmap.SetResolution(Dpi, Dpi);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.PageUnit = GraphicsUnit.Pixel;
                    page.Print(new FRPaintEventArgs(graphics, Dpi / 96f, Dpi / 96f, report.GraphicCache));
                }
                using var jpeg = new MemoryStream();
                bitmap.Save(jpeg, ImageFormat.Jpeg);
                pages.Add((jpeg.ToArray(), width, height, page.PaperWidth / 25.4f * 72, page.PaperHeight / 25.4f * 72));
            }
            using var file = File.Create(fileName);
            Write(file, pages);
        }

        /// <summary>
        /// Objects 1 and 2 are the catalog and the page tree; each page then takes three objects:
        /// the page, its content stream and its picture.
        /// </summary>
        private static void Write(Stream output, List<(byte[] Jpeg, int Width, int Height, float PointsWide, float PointsHigh)> pages)
        {
            var offsets = new List<long>();
            void Text(string text)
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                output.Write(bytes, 0, bytes.Length);
            }
            void Begin() => offsets.Add(output.Position);
            string N(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

            Text("%PDF-1.4\n");
            Begin();
            Text("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            Begin();
            var kids = string.Join(" ", pages.Select((_, index) => $"{3 + index * 3} 0 R"));
            Text($"2 0 obj\n<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>\nendobj\n");
            for (var index = 0; index < pages.Count; index++)
            {
                var (jpeg, width, height, wide, high) = pages[index];
                var number = 3 + index * 3;
                Begin();
                Text($"{number} 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(wide)} {N(high)}] " +
                     $"/Resources << /XObject << /Page {number + 2} 0 R >> >> /Contents {number + 1} 0 R >>\nendobj\n");
                var content = $"q {N(wide)} 0 0 {N(high)} 0 0 cm /Page Do Q";
                Begin();
                Text($"{number + 1} 0 obj\n<< /Length {content.Length} >>\nstream\n{content}\nendstream\nendobj\n");
                Begin();
                Text($"{number + 2} 0 obj\n<< /Type /XObject /Subtype /Image /Width {width} /Height {height} " +
                     $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
                output.Write(jpeg, 0, jpeg.Length);
                Text("\nendstream\nendobj\n");
            }
            var xref = output.Position;
            Text($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets) Text($"{offset:0000000000} 00000 n \n");
            Text($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        }
    }
}
