/*
 * Prints a report's already prepared pages, either through the report's own PrintPrepared or, when
 * its print settings are plain defaults, through a local PrintDocument that looks up paper sizes,
 * sources and hard margins through a LabelPrinterSettingsCache. On the second path,
 * QueryPageSettings loads the next prepared page into shared state and PrintPage draws and
 * disposes it, so the two handlers must alternate. FastReportPrintBridge wraps the print run in
 * the report's operation and progress hooks and draws each page. It reaches non-public instance
 * methods through delegates bound by reflection once per process.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using FastReport;
using FastReport.Utils;

namespace NorraDex.Client.Sidecar.Printing;

internal static class FastReportLabelPrinter
{
    /// <summary>
    /// True only with no dialog, default mode, all pages in forward order, one copy and no copy
    /// names. These are the cases the PrintDocument path below reproduces; any other setting falls
    /// back to the report's own printing.
    /// </summary>
    internal static bool CanUseSettingsCache(PrintSettings settings) =>
        !settings.ShowDialog && settings.PrintMode == PrintMode.Default &&
        settings.PageRange == PageRange.All && settings.PrintPages == PrintPages.All &&
        !settings.Reverse && settings.Copies == 1 &&
        (settings.CopyNames is null || settings.CopyNames.Length == 0);

    internal static void PrintPrepared(Report report, int printerCopies = 1)
    {
        // Copies are written to PrinterSettings.Copies, a short, so values above short.MaxValue
        // are rejected here rather than cut short by the cast below.
        if (printerCopies is < 1 or > short.MaxValue) throw new ArgumentOutOfRangeException(nameof(printerCopies));
        // Driver copies repeat the whole document, so they are allowed only for exactly one
        // prepared page on the default-settings path.
        if (printerCopies > 1 && (!CanUseSettingsCache(report.PrintSettings) || report.PreparedPages.Count != 1))
            throw new InvalidOperationException("Printer copies require a single prepared label page and default print settings.");

        if (!CanUseSettingsCache(report.PrintSettings))
        {
            report.PrintPrepared();
            return;
        }

        // With nothing prepared there is no print job; otherwise the first QueryPageSettings would
        // request page 0 of an empty set.
        if (report.PreparedPages.Count == 0)
            return;

        using var document = new PrintDocument();
        var settings = report.PrintSettings;
        document.PrinterSettings.PrinterName = settings.Printer;
        // The check applies only to more than one copy, so a single copy proceeds whatever maximum
        // the driver reports.
        if (printerCopies > 1 && printerCopies > document.PrinterSettings.MaximumCopies)
            throw new InvalidOperationException("Printer copies exceed the current driver limit.");

        document.PrinterSettings.Copies = (short)printerCopies;
        document.PrinterSettings.Collate = settings.Collate;
        if (settings.PrintToFile)
        {
            document.PrinterSettings.PrintFileName = settings.PrintToFileName;
            document.PrinterSettings.PrintToFile = true;
        }

        if (settings.Duplex != Duplex.Default)
            document.PrinterSettings.Duplex = settings.Duplex;

        document.DocumentName = string.IsNullOrEmpty(report.ReportInfo.Name) ? report.FileName : report.ReportInfo.Name;
        document.DefaultPageSettings.PaperSource = document.DefaultPageSettings.PaperSource;
        // The controller reads this captured local through its lambda; QueryPageSettings
        // overwrites it when a page asks for its own duplex mode, so later reads see the newer
        // value.
        var duplex = document.PrinterSettings.Duplex;
        using var controller = new LabelPrintController(() => duplex);
        document.PrintController = controller;

        // The lambdas let the cache query the paper sizes, paper sources and hard margins of this
        // document's printer when it needs them.
        var cache = new LabelPrinterSettingsCache(
            () => document.PrinterSettings.PaperSizes.Cast<PaperSize>().ToArray(),
            () => document.PrinterSettings.PaperSources.Cast<PaperSource>().ToArray(),
            pageSettings => new PointF(pageSettings.HardMarginX, pageSettings.HardMarginY));
        // Both handlers share this state: QueryPageSettings advances the index and loads the page,
        // and PrintPage draws it and clears it.
        var pageIndex = -1;
        ReportPage? page = null;

        document.QueryPageSettings += (_, e) =>
        {
            // Disposes a page still held from the previous call if PrintPage did not release it.
            page?.Dispose();
            var prepared = report.PreparedPages;
            page = prepared.GetPage(++pageIndex);
            // The paper size is matched in portrait terms: a landscape page with PaperWidth 100
            // and PaperHeight 50 asks the cache for width 50 and height 100, and Landscape is set
            // on its own.
            var width = page.Landscape ? page.PaperHeight : page.PaperWidth;
            var height = page.Landscape ? page.PaperWidth : page.PaperHeight;
            e.PageSettings.PaperSize = cache.GetPaperSize(width, height, page.RawPaperSize);
            e.PageSettings.Landscape = page.Landscape;

            var source = settings.PaperSource;
            // With automatic feed in the settings, the source depends on position: index 0 uses
            // FirstPageSource, the last index uses LastPageSource and the rest use
            // OtherPagesSource. A one-page report takes the first-page branch.
            if (source == (int)PaperSourceKind.AutomaticFeed)
                source = pageIndex == 0 ? page.FirstPageSource :
                    pageIndex == report.PreparedPages.Count - 1 ? page.LastPageSource :
                    page.OtherPagesSource;
            // If the source is still automatic feed or the cache resolves nothing, the printer's
            // default source stays in place.
            if (source != (int)PaperSourceKind.AutomaticFeed && cache.GetPaperSource(source) is { } paperSource)
                e.PageSettings.PaperSource = paperSource;

            if (page.Duplex != Duplex.Default)
            {
                e.PageSettings.PrinterSettings.Duplex = page.Duplex;
                duplex = page.Duplex;
            }
        };

        document.PrintPage += (_, e) =>
        {
            var graphics = e.Graphics ?? throw new InvalidOperationException("Printer graphics unavailable.");
            // Margins are in hundredths of an inch, so dividing by 100 and multiplying by the DPI
            // gives pixels. A margin of 25 at 300 DPI moves the origin by 75 pixels and anchors
            // drawing to the paper edge.
            var hardMargin = cache.GetHardMargins(e.PageSettings, duplex, graphics.DpiX, graphics.DpiY);
            graphics.PageUnit = GraphicsUnit.Pixel;
            graphics.TranslateTransform(
                -hardMargin.X / 100f * graphics.DpiX,
                -hardMargin.Y / 100f * graphics.DpiY);
            // The scale factors relate device DPI to 96-DPI units. The page number passed on is
            // 1-based for the progress message.
            FastReportPrintBridge.DrawPage(report, page!, new FRPaintEventArgs(
                graphics, graphics.DpiX / 96f, graphics.DpiY / 96f, report.GraphicCache), pageIndex + 1);
            page!.Dispose();
            page = null;
            e.Cancel = report.Aborted;
            // Printing continues while pages remain after the current index: with 3 pages, this
            // becomes false after index 2.
            e.HasMorePages = pageIndex + 1 < report.PreparedPages.Count;
        };

        try
        {
            // Runs the print through the bridge so the report is marked as printing and the
            // progress hooks fire around document.Print.
            FastReportPrintBridge.Run(report, document.Print);
        }
        finally
        {
            // Releases a page still held if Print threw between the two handlers.
            page?.Dispose();
        }
    }
}

internal static class FastReportPrintBridge
{
    /// <summary>
    /// Each delegate is bound once at type initialization. A missing method throws
    /// MissingMethodException, which surfaces as a type initialization failure on first use of the
    /// bridge.
    /// </summary>
    private static readonly Action<ReportPage, FRPaintEventArgs> PrintPage = Bind<Action<ReportPage, FRPaintEventArgs>>("Print");
    private static readonly Action<Report, ReportOperation> SetOperation = Bind<Action<Report, ReportOperation>>("SetOperation");
    private static readonly Action<ReportSettings, Report> StartProgress = Bind<Action<ReportSettings, Report>>("OnStartProgress");
    private static readonly Action<ReportSettings, Report> FinishProgress = Bind<Action<ReportSettings, Report>>("OnFinishProgress");
    private static readonly Action<ReportSettings, object> ReportPrinted = Bind<Action<ReportSettings, object>>("OnReportPrinted");
    private static readonly Action<ReportSettings, Report, string, int, int> Progress = Bind<Action<ReportSettings, Report, string, int, int>>("OnProgress");

    /// <summary>
    /// The operation is reset to None in the innermost finally, so it is restored even when the
    /// output or the finish hook throws. ReportPrinted fires only after the output returns
    /// normally.
    /// </summary>
    internal static void Run(Report report, Action output)
    {
        SetOperation(report, ReportOperation.Printing);
        try
        {
            StartProgress(Config.ReportSettings, report);
            output();
            ReportPrinted(Config.ReportSettings, report);
        }
        finally
        {
            try { FinishProgress(Config.ReportSettings, report); }
            finally { SetOperation(report, ReportOperation.None); }
        }
    }

    internal static void DrawPage(Report report, ReportPage page, FRPaintEventArgs args, int pageNumber)
    {
        Progress(Config.ReportSettings, report, string.Format(Res.Get("Messages,PrintingPage"), pageNumber), pageNumber, 0);
        PrintPage(page, args);
    }

    /// <summary>
    /// Parameter types come from T's Invoke: the first names the declaring type and serves as the
    /// instance, and the rest select the overload. For example, Action&lt;ReportSettings,
    /// Report&gt; with "OnStartProgress" binds ReportSettings.OnStartProgress(Report).
    /// </summary>
    private static T Bind<T>(string name) where T : Delegate
    {
        var types = typeof(T).GetMethod(nameof(Action.Invoke))!.GetParameters().Select(p => p.ParameterType).ToArray();
        var owner = types[0];
        return (owner.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, types[1..], null)
            ?? throw new MissingMethodException(owner.FullName, name)).CreateDelegate<T>();
    }
}
