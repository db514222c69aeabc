// Stand-in for FastReport's report engine (not FastReport's code), written from the sidecar's
// calls. For each page: the report title, each data band once per row of its data source (its
// header before the first row), the report summary, and the page footer on every page; a band
// that no longer fits the paper height starts a new page. Prepared pages are kept as .frx XML.
using System.Drawing;
using System.Xml.Linq;
using FastReport.Utils;

namespace FastReport;

public class ReportSettings
{
    public bool ShowProgress { get; set; } = true;

    // The print path reports its progress through these. This stand-in has no progress window, so
    // there is nothing for them to show.
    private void OnStartProgress(Report report)
    {
    }

    private void OnProgress(Report report, string message, int pageNumber, int totalPages)
    {
    }

    private void OnFinishProgress(Report report)
    {
    }

    private void OnReportPrinted(object sender)
    {
    }
}

public class PreparedPages
{
    private readonly Report report;
    private List<XElement> pages = [];

    internal PreparedPages(Report owner) => report = owner;

    public int Count => pages.Count;

    internal void Set(List<XElement> prepared) => pages = prepared;

    /// <summary>A new copy of the page each time; the caller disposes it.</summary>
    public ReportPage GetPage(int index)
    {
        var page = new ReportPage { Prepared = true, Parent = report };
        ReportSerializer.ReadInto(page, pages[index], report);
        return page;
    }
}

internal sealed class ReportEngine(Report report)
{
    private readonly List<XElement> pages = [];
    private Graphics measure;
    private ReportPage template;
    private ReportPage page;
    private float top;
    private float bottom;

    internal List<XElement> Run()
    {
        using var bitmap = new Bitmap(1, 1);
        bitmap.SetResolution(96, 96);
        using var graphics = Graphics.FromImage(bitmap);
        measure = graphics;
        report.TotalPages = 0;
        // The first of two passes only counts the pages.
        for (var pass = report.DoublePass ? 2 : 1; pass > 0; pass--)
        {
            pages.Clear();
            foreach (var reportPage in report.Pages.OfType<ReportPage>()) RunPage(reportPage);
            report.TotalPages = pages.Count;
        }
        return [.. pages];
    }

    private void RunPage(ReportPage reportPage)
    {
        template = reportPage;
        StartPage();
        if (template.ReportTitle is not null) Place(template.ReportTitle);
        foreach (var band in template.Bands.OfType<DataBand>()) RunDataBand(band);
        if (template.ReportSummary is not null) Place(template.ReportSummary);
        FinishPage();
    }

    private void RunDataBand(DataBand band)
    {
        var source = band.DataSource;
        var rows = source?.RowCount ?? 1;
        for (var row = 0; row < rows; row++)
        {
            if (source is not null) source.CurrentRowNo = row;
            report.RowNo = row + 1;
            if (row == 0 && band.Header is not null) Place(band.Header);
            Place(band, band.Header is { RepeatOnEveryPage: true } ? band.Header : null);
        }
    }

    private void Place(BandBase bandTemplate, DataHeaderBand repeatedHeader = null)
    {
        var band = Build(bandTemplate);
        // A band taller than a whole page still goes on the page it starts, rather than on none.
        if (top > 0 && top + band.Height > bottom + 0.01f)
        {
            band.Dispose();
            FinishPage();
            StartPage();
            if (repeatedHeader is not null) Add(Build(repeatedHeader));
            band = Build(bandTemplate);
        }
        Add(band);
    }

    private void Add(BandBase band)
    {
        band.Top = top;
        page.Bands.Add(band);
        top += band.Height;
    }

    /// <summary>A copy of the band whose objects have run GetData on the current row.</summary>
    private BandBase Build(BandBase bandTemplate)
    {
        var band = (BandBase)Activator.CreateInstance(bandTemplate.GetType());
        band.Assign(bandTemplate);
        band.Parent = page;
        band.Width = (template.PaperWidth - template.LeftMargin - template.RightMargin) * Units.Millimeters;
        foreach (var source in bandTemplate.Objects)
        {
            var copy = (ReportComponentBase)Activator.CreateInstance(source.GetType());
            copy.Assign(source);
            band.Objects.Add(copy);
            copy.GetData();
            if (copy is TextObject { CanGrow: true } text) text.Height = Math.Max(text.Height, text.TextHeight(measure));
        }
        if (band.CanGrow) band.Height = band.Objects.Select(component => component.Top + component.Height).Append(band.Height).Max();
        foreach (var component in band.Objects.Where(component => component.GrowToBottom))
            component.Height = band.Height - component.Top;
        return band;
    }

    private void StartPage()
    {
        page = new ReportPage { Prepared = true, Parent = report };
        page.Assign(template);
        report.PageNo = pages.Count + 1;
        top = 0;
        bottom = template.UnlimitedHeight
            ? float.MaxValue
            : (template.PaperHeight - template.TopMargin - template.BottomMargin) * Units.Millimeters - (template.PageFooter?.Height ?? 0);
    }

    private void FinishPage()
    {
        if (template.PageFooter is not null)
        {
            var footer = Build(template.PageFooter);
            footer.Top = template.UnlimitedHeight ? top : bottom;
            page.Bands.Add(footer);
            top = Math.Max(top, footer.Top + footer.Height);
        }
        // A page of unlimited height is as tall as what it holds.
        if (template.UnlimitedHeight) page.PaperHeight = template.TopMargin + template.BottomMargin + top / Units.Millimeters;
        pages.Add(ReportSerializer.Write(page, SerializeTo.Preview));
        page.Dispose();
    }
}
