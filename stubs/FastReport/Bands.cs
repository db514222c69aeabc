// Stand-in for FastReport's pages and bands (not FastReport's code), written from the sidecar's
// calls. A template page holds its data bands in Bands and its other bands in their own
// properties; a prepared page holds every band it printed in Bands, in print order.
using System.Drawing.Printing;
using FastReport.Data;
using FastReport.Utils;

namespace FastReport;

public class BandBase : ReportComponentBase
{
    public BandBase() => Objects = new FRCollection<ReportComponentBase>(this);

    public FRCollection<ReportComponentBase> Objects { get; }

    public bool CanBreak { get; set; }

    internal override IEnumerable<Base> ChildObjects => Objects;

    internal override void AddChild(Base child)
    {
        if (child is ReportComponentBase component and not BandBase) Objects.Add(component);
        else base.AddChild(child);
    }
}

public class ReportTitleBand : BandBase
{
}

public class ReportSummaryBand : BandBase
{
}

public class PageFooterBand : BandBase
{
}

public class DataHeaderBand : BandBase
{
    public bool RepeatOnEveryPage { get; set; }
}

public class PageColumns
{
    public int Count { get; set; } = 1;
}

public class DataBand : BandBase
{
    private DataHeaderBand header;

    /// <summary>Saved by name and bound again to the report's data source of that name.</summary>
    public DataSourceBase DataSource { get; set; }

    public DataHeaderBand Header
    {
        get => header;
        set
        {
            header = value;
            if (value is not null) value.Parent = this;
        }
    }

    public PageColumns Columns { get; set; } = new();
    public List<string> Sort { get; } = [];
    public string Filter { get; set; } = "";
    public int MaxRows { get; set; }
    public string IdColumn { get; set; } = "";
    public string ParentIdColumn { get; set; } = "";

    internal override IEnumerable<Base> ChildObjects => Header is null ? base.ChildObjects : base.ChildObjects.Append(Header);

    internal override void AddChild(Base child)
    {
        if (child is DataHeaderBand band) Header = band;
        else base.AddChild(child);
    }

    public override void Serialize(FRWriter writer)
    {
        base.Serialize(writer);
        if (DataSource is not null) writer.WriteStr("DataSource", DataSource.Name);
    }
}

public abstract class PageBase : Base
{
}

public class Watermark
{
    public string Text { get; set; } = "";
}

public class ReportPage : PageBase
{
    private ReportTitleBand reportTitle;
    private ReportSummaryBand reportSummary;
    private PageFooterBand pageFooter;

    public ReportPage() => Bands = new FRCollection<BandBase>(this);

    /// <summary>Paper size and margins in millimetres.</summary>
    public float PaperWidth { get; set; } = 210;
    public float PaperHeight { get; set; } = 297;
    public float LeftMargin { get; set; } = 10;
    public float RightMargin { get; set; } = 10;
    public float TopMargin { get; set; } = 10;
    public float BottomMargin { get; set; } = 10;
    public bool Landscape { get; set; }
    public int RawPaperSize { get; set; }
    public int FirstPageSource { get; set; } = (int)PaperSourceKind.AutomaticFeed;
    public int OtherPagesSource { get; set; } = (int)PaperSourceKind.AutomaticFeed;
    public int LastPageSource { get; set; } = (int)PaperSourceKind.AutomaticFeed;
    public Duplex Duplex { get; set; } = Duplex.Default;
    public bool UnlimitedWidth { get; set; }
    public bool UnlimitedHeight { get; set; }
    public PageColumns Columns { get; set; } = new();
    public Watermark Watermark { get; set; } = new();

    public FRCollection<BandBase> Bands { get; }

    public ReportTitleBand ReportTitle { get => reportTitle; set => reportTitle = Own(value); }
    public ReportSummaryBand ReportSummary { get => reportSummary; set => reportSummary = Own(value); }
    public PageFooterBand PageFooter { get => pageFooter; set => pageFooter = Own(value); }

    /// <summary>Set on the pages that PreparedPages hands out.</summary>
    internal bool Prepared { get; set; }

    private T Own<T>(T band) where T : BandBase
    {
        if (band is not null) band.Parent = this;
        return band;
    }

    internal override IEnumerable<Base> ChildObjects =>
        new Base[] { ReportTitle }.Concat(Bands).Concat(new Base[] { ReportSummary, PageFooter }).Where(band => band is not null);

    /// <summary>
    /// Only data, title, summary and footer bands are taken here. Any other band falls through to
    /// Base.AddChild and throws in this stub, unlike FastReport's ReportPage, which also holds page
    /// headers and column bands in their own properties.
    /// </summary>
    internal override void AddChild(Base child)
    {
        switch (child)
        {
            case BandBase band when Prepared: Bands.Add(band); break;
            case DataBand band: Bands.Add(band); break;
            case ReportTitleBand band: ReportTitle = band; break;
            case ReportSummaryBand band: ReportSummary = band; break;
            case PageFooterBand band: PageFooter = band; break;
            default: base.AddChild(child); break;
        }
    }

    /// <summary>Draws a prepared page: each band, then the objects on it.</summary>
    internal void Print(FRPaintEventArgs e)
    {
        foreach (var band in Bands)
        {
            band.Draw(e);
            foreach (var component in band.Objects) component.Draw(e);
        }
    }
}
