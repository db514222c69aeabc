// Stand-in for FastReport's report objects (not FastReport's code), written from the sidecar's
// calls: text with [expressions], pictures from byte[] columns, and the shape and line types that
// templates may hold.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FastReport.Format;
using FastReport.Utils;

namespace FastReport;

public enum Duplicates
{
    Show
}

public enum ProcessAt
{
    Default
}

public class TextObject : ReportComponentBase
{
    private Font font = new("Arial", 10);

    public string Text { get; set; } = "";

    public Font Font
    {
        get => font;
        set => font = value ?? throw new ArgumentNullException(nameof(value));
    }

    public HorzAlign HorzAlign { get; set; }
    public VertAlign VertAlign { get; set; }
    public FormatBase Format { get; set; }
    public Duplicates Duplicates { get; set; }
    public ProcessAt ProcessAt { get; set; }

    public override string[] GetExpressions() =>
        base.GetExpressions().Concat(Brackets(Text).Select(b => Text.Substring(b.Start + 1, b.End - b.Start - 1))).ToArray();

    /// <summary>
    /// Replaces each [expression] the engine can resolve with its value, formatted by Format; any
    /// other bracket text stays as written.
    /// </summary>
    public override void GetData()
    {
        var report = Report;
        if (report is null) return;
        var text = new System.Text.StringBuilder();
        var last = 0;
        foreach (var (start, end) in Brackets(Text))
        {
            text.Append(Text, last, start - last);
            if (report.TryCalc(Text.Substring(start + 1, end - start - 1), out var value))
                text.Append(Format is null ? FormatBase.General(value) : Format.FormatValue(value));
            else text.Append(Text, start, end - start + 1);
            last = end + 1;
        }
        Text = text.Append(Text, last, Text.Length - last).ToString();
    }

    /// <summary>Outermost bracket pairs; nested brackets belong to the pair around them.</summary>
    internal static IEnumerable<(int Start, int End)> Brackets(string text)
    {
        var depth = 0;
        var start = -1;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '[' && depth++ == 0) start = i;
            else if (text[i] == ']' && depth > 0 && --depth == 0) yield return (start, i);
        }
    }

    /// <summary>The height the text needs at this width, in report units.</summary>
    internal float TextHeight(Graphics measure) =>
        measure.MeasureString(Text, Font, new SizeF(Width, float.MaxValue)).Height;

    public override void Draw(FRPaintEventArgs e)
    {
        base.Draw(e);
        if (Text.Length == 0) return;
        using var scaled = new Font(Font.FontFamily, Font.SizeInPoints * 96f / 72f * e.ScaleY, Font.Style, GraphicsUnit.Pixel);
        using var format = new StringFormat
        {
            Alignment = HorzAlign switch
            {
                HorzAlign.Center => StringAlignment.Center,
                HorzAlign.Right => StringAlignment.Far,
                _ => StringAlignment.Near
            },
            LineAlignment = VertAlign switch
            {
                VertAlign.Center => StringAlignment.Center,
                VertAlign.Bottom => StringAlignment.Far,
                _ => StringAlignment.Near
            }
        };
        e.Graphics.DrawString(Text, scaled, e.Cache.GetBrush(Color.Black), DrawRect(e), format);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) font.Dispose();
        base.Dispose(disposing);
    }
}

public class PictureObject : ReportComponentBase
{
    /// <summary>A Table.column that holds the picture's bytes.</summary>
    public string DataColumn { get; set; } = "";

    public PictureBoxSizeMode SizeMode { get; set; } = PictureBoxSizeMode.Zoom;

    /// <summary>The encoded picture (PNG, JPEG...) that GetData read from DataColumn.</summary>
    public byte[] ImageData { get; set; }

    public override string[] GetExpressions() =>
        string.IsNullOrEmpty(DataColumn) ? base.GetExpressions() : base.GetExpressions().Append(DataColumn).ToArray();

    public override void GetData()
    {
        if (!string.IsNullOrEmpty(DataColumn)) ImageData = Report.Calc(DataColumn) as byte[];
    }

    public override void Draw(FRPaintEventArgs e)
    {
        base.Draw(e);
        if (ImageData is null || ImageData.Length == 0) return;
        using var stream = new MemoryStream(ImageData);
        using var image = Image.FromStream(stream);
        var rect = DrawRect(e);
        if (SizeMode == PictureBoxSizeMode.Zoom)
        {
            // Largest size that keeps the picture's proportions, centred in the object.
            var scale = Math.Min(rect.Width / image.Width, rect.Height / image.Height);
            var size = new SizeF(image.Width * scale, image.Height * scale);
            rect = new RectangleF(rect.X + (rect.Width - size.Width) / 2, rect.Y + (rect.Height - size.Height) / 2, size.Width, size.Height);
        }
        e.Graphics.DrawImage(image, rect);
    }
}

public class ShapeObject : ReportComponentBase
{
}

public class LineObject : ReportComponentBase
{
}
