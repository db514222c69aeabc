/*
 * Exercises label printing through FastReport: the JSON request path to the sidecar, the batch
 * that prepares a saved .frx template and splits it into print jobs, the planner behind that
 * split, the checks that decide whether printer copies may repeat one prepared label, and the
 * ZXing barcode object. Most tests build the same 50 × 30 mm template with Label, write it with
 * Save and hand the path to PreparedLabelPrintBatch.Prepare, whose last argument supplies the
 * printer capabilities. The prepared jobs are then inspected, drawn to a bitmap or passed to Print
 * with a callback that records each job.
 */
using System.Drawing;
using System.Drawing.Printing;
using FastReport;
using FastReport.Utils;
using NorraDex.Client.Sidecar.Printing;
using ZXing;

namespace NorraDex.Client.Sidecar.Tests;

/// <summary>FastReport label printing, its planning and eligibility rules, and the ZXing barcode object.</summary>
public sealed class LabelPrintTests : IDisposable
{
    /// <summary>
    /// FastReport's report units per millimetre, so 30 * Mm is 30 mm in the units that Bounds,
    /// Height, Left and Top take.
    /// </summary>
    private const float Mm = Units.Millimeters;
    private static readonly ProductPayload Cola = new() { Name = "Cola", BarcodeOrSku = "C-12345" };
    /// <summary>
    /// Capabilities shared by most tests: at most 10 printer copies, paper source 7 as the only
    /// listed tray, and simplex; tests derive variants with a with-expression.
    /// </summary>
    private static readonly LabelPrinterCapabilities TenCopies = new(10, 7, [7], Duplex.Simplex);
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own uniquely named temp
    /// folder, which Dispose deletes with every .frx written into it.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norradex-labels-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A 50 × 30 mm label: one data band on Product with the name and its barcode.</summary>
    private static Report Label()
    {
        var report = new Report();
        // Turns off FastReport's print dialog.
        report.PrintSettings.ShowDialog = false;
        // The Product source has to exist, here with no rows, before the band below can look it up
        // by name.
        FastReportService.RegisterProductDataSource(report, [], []);
        // With every margin zero the 30 mm band fills the 30 mm page exactly, so each product row
        // prepares as one page; a test below halves the band to break this.
        var page = new ReportPage { PaperWidth = 50, PaperHeight = 30, LeftMargin = 0, RightMargin = 0, TopMargin = 0, BottomMargin = 0 };
        report.Pages.Add(page);
        var band = new DataBand { Name = "LabelRows", Height = 30 * Mm, DataSource = report.GetDataSource("Product") };
        page.Bands.Add(band);
        band.Objects.Add(new TextObject { Name = "ProductName", Bounds = new RectangleF(Mm, Mm, 48 * Mm, 7 * Mm), Text = "[Product.name]" });
        // The barcode encodes the same row's barcodeOrSku inside a 46 × 15 mm area, the size the
        // layout test also uses.
        band.Objects.Add(new ZxingBarcodeObject { Name = "Barcode", Expression = "[Product.barcodeOrSku]", Left = 2 * Mm, Top = 10 * Mm, Width = 46 * Mm, Height = 15 * Mm });
        return report;
    }

    /// <summary>
    /// Writes the report to a fresh .frx under the test folder and disposes it, so callers keep
    /// only the returned path and must not touch the report afterwards.
    /// </summary>
    private string Save(Report report)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".frx");
        using (report) report.Save(path);
        return path;
    }

    [Fact]
    public async Task Label_print_requests_are_validated_and_end_at_the_native_print_step()
    {
        using var sidecar = new Sidecar();
        var frxPath = Save(Label());
        var items = new[] { new { product = new { name = "Cola", barcodeOrSku = "C-12345" }, copies = 2 } };
        // The checks run in the order shown: no frxPath gives 20001, a path to no file gives 20002
        // with that path echoed in the error data, then a missing printerName or an empty items
        // array gives 20001 again.
        Assert.Equal(20001, (await sidecar.Error("fastreport.label.print", new { printerName = "LabelPrinter", items })).ErrorCode);
        var missing = await sidecar.Error("fastreport.label.print", new { frxPath = frxPath + ".gone", printerName = "LabelPrinter", items });
        Assert.Equal(20002, missing.ErrorCode);
        Assert.Equal(frxPath + ".gone", Sidecar.Data(missing).GetProperty("frxPath").GetString());
        Assert.Equal(20001, (await sidecar.Error("fastreport.label.print", new { frxPath, items })).ErrorCode);
        Assert.Equal(20001, (await sidecar.Error("fastreport.label.print", new { frxPath, printerName = "LabelPrinter", items = Array.Empty<object>() })).ErrorCode);
        // Mono has no PrinterSettings.GetHdevmode, which the native print job needs.
        var print = await sidecar.Error("fastreport.label.print", new { frxPath, printerName = "LabelPrinter", items });
        // Only a request that passes every check reaches printing, whose failure comes back as
        // 20003 with the exception name and the failing frame in its data string.
        Assert.Equal(20003, print.ErrorCode);
        Assert.Contains("NotImplementedException", Sidecar.Data(print).GetString());
        Assert.Contains("LabelPrintController.OnStartPrint", Sidecar.Data(print).GetString());
    }

    [Fact]
    public void Printer_copies_repeat_one_prepared_label_and_print_counts_the_jobs()
    {
        // Thirty copies of one item with a 10-copy driver plan as three jobs of one prepared label
        // each, sent with 10 printer copies apiece: 10 + 10 + 10 = 30.
        using var batch = PreparedLabelPrintBatch.Prepare(Save(Label()), "LabelPrinter", [new LabelPrintItem(Cola, 30)], [], () => TenCopies);
        Assert.Equal("printer-copies", batch.Strategy);
        Assert.Equal([10, 10, 10], batch.Jobs.Select(job => job.PrinterCopies));
        Assert.All(batch.Jobs, job => Assert.Equal(1, job.Report.PreparedPages.Count));
        // The prepared page holds the row's values, not the bracketed expressions of the template.
        using (var page = batch.Jobs[0].Report.PreparedPages.GetPage(0))
        {
            Assert.Contains(page.AllObjects.OfType<TextObject>(), text => text.Text == "Cola");
            Assert.Equal("C-12345", Assert.Single(page.AllObjects.OfType<ZxingBarcodeObject>()).PreparedText);
        }
        var printed = new List<PreparedLabelPrintJob>();
        // Print hands each job to the callback in turn and counts a job only once the callback
        // returns, so the counters end at 3 jobs and 30 labels.
        batch.Print(printed.Add);
        Assert.Equal(3, printed.Count);
        Assert.Equal((3, 30), (batch.SubmittedJobs, batch.SubmittedLabels));
        // A batch prints once; a second Print throws instead of sending the labels again.
        Assert.Throws<InvalidOperationException>(() => batch.Print(printed.Add));

        using var failing = PreparedLabelPrintBatch.Prepare(Save(Label()), "LabelPrinter", [new LabelPrintItem(Cola, 30)], [], () => TenCopies);
        // The callback throws on the second job, seen as SubmittedJobs == 1 because the first was
        // already counted; the error names job 2/3, reports the 10 labels already sent and ends
        // with the callback's message.
        var error = Assert.Throws<InvalidOperationException>(() => failing.Print(job =>
        {
            if (failing.SubmittedJobs == 1) throw new IOException("paper out");
        }));
        Assert.StartsWith("Label print job 2/3 failed. 1 earlier jobs (10 labels) were submitted;", error.Message);
        Assert.EndsWith("paper out", error.Message);
    }

    [Theory]
    [InlineData("expanded-driver")]
    [InlineData("expanded-template")]
    [InlineData("expanded-small-quantities")]
    public void A_failed_check_expands_every_copy_into_one_report(string strategy)
    {
        var label = Label();
        // Each case trips one fallback: a DoublePass template, quantities of 3 and 4, or a driver
        // limited to one copy.
        if (strategy == "expanded-template") label.DoublePass = true;
        LabelPrintItem[] items = strategy == "expanded-small-quantities" ? [new(Cola, 3), new(Cola, 4)] : [new(Cola, 30)];
        var capabilities = strategy == "expanded-driver" ? TenCopies with { MaximumCopies = 1 } : TenCopies;
        using var batch = PreparedLabelPrintBatch.Prepare(Save(label), "LabelPrinter", items, [], () => capabilities);
        Assert.Equal(strategy, batch.Strategy);
        var job = Assert.Single(batch.Jobs);
        // Whatever the cause, the batch becomes one job printed once with one prepared page per
        // label, e.g. 30 pages for 30 labels.
        Assert.Equal((1, batch.LabelCount), (job.PrinterCopies, job.LabelCount));
        Assert.Equal(batch.LabelCount, job.Report.PreparedPages.Count);
    }

    [Fact]
    public void Product_rows_keep_the_price_book_columns_that_the_template_binds()
    {
        using var report = Label();
        // The cast reaches the template's table so that a price-book column can be added which the
        // registration call below does not request by id.
        var template = (FastReport.Data.TableDataSource)report.GetDataSource("Product")!;
        template.Columns.Add(new FastReport.Data.Column { Name = "pb_9_price", DataType = typeof(decimal) });
        var product = new ProductPayload { Name = "Cola", PriceBookPrices = new() { [9] = 1.25m, [4] = 2m } };
        // Copies 2 and 0 expand to two rows, the zero-copy item adding none; price book 4 is
        // requested by id while book 9 is known only from the template's column.
        FastReportService.RegisterProductDataSource(report, FastReportService.ExpandLabelItems([new(product, 2), new(product, 0)]), [4]);
        Assert.Equal(2, template.Table!.Rows.Count);
        // Both columns are filled from the product's PriceBookPrices: 2m for book 4 and 1.25m for
        // book 9.
        Assert.Equal((2m, 1.25m), ((decimal)template.Table.Rows[0]["pb_4_price"], (decimal)template.Table.Rows[0]["pb_9_price"]));
        // Registering retypes the template's column to decimal? and leaves the source enabled.
        Assert.Equal(typeof(decimal?), template.Columns.FindByName("pb_9_price")!.DataType);
        Assert.True(template.Enabled);
    }

    [Fact]
    public void Planner_splits_large_quantities_into_printer_copies_in_input_order()
    {
        LabelPrintItem small = new(Cola, 3), large = new(Cola, 45), other = new(Cola, 2);
        // With up to 20 copies, 3 and 2 stay one-copy jobs of 3 and 2 rows, while 45 becomes one
        // row printed 20, 20 and 5 times; jobs keep the input order.
        var jobs = LabelPrintPlanner.Build([small, large, other], 20);
        Assert.Equal([(3, 1), (1, 20), (1, 20), (1, 5), (2, 1)], jobs.Select(job => (job.RowCount, job.PrinterCopies)));
        Assert.Equal([small], jobs[0].Items);
        // Even a driver with no limit gets at most 32767 copies a job, so 40000 becomes 32767 +
        // 7233.
        Assert.Equal([(1, 32767), (1, 7233)], LabelPrintPlanner.Build([new LabelPrintItem(Cola, 40000)], int.MaxValue).Select(job => (job.RowCount, job.PrinterCopies)));
        // With no large quantity between them, 3 and 2 merge into one 5-row job; in the first case
        // 45 sat between them and kept them apart.
        Assert.Equal([(5, 1)], LabelPrintPlanner.Build([small, other], 20).Select(job => (job.RowCount, job.PrinterCopies)));
        // A one-copy driver leaves nothing to repeat, so all 45 rows print once.
        Assert.Equal([(45, 1)], LabelPrintPlanner.Build([large], 1).Select(job => (job.RowCount, job.PrinterCopies)));
    }

    [Theory]
    [InlineData("copies")]
    [InlineData("double pass")]
    [InlineData("second band")]
    [InlineData("header")]
    [InlineData("other source")]
    [InlineData("filter")]
    [InlineData("row number")]
    [InlineData("script")]
    [InlineData("watermark")]
    [InlineData("duplex")]
    public void Eligibility_refuses_templates_whose_rows_may_differ(string change)
    {
        using var report = Label();
        var page = (ReportPage)report.Pages[0];
        var band = (DataBand)page.Bands[0];
        // The untouched label must pass first, so each case shows that its one change alone causes
        // the refusal.
        Assert.True(LabelCopiesEligibility.CanRepeatTemplate(report));
        switch (change)
        {
            case "copies": report.PrintSettings.Copies = 2; break;
            case "double pass": report.DoublePass = true; break;
            case "second band": page.Bands.Add(new DataBand { DataSource = band.DataSource }); break;
            case "header": band.Header = new DataHeaderBand(); break;
            case "other source": report.RegisterData(new System.Data.DataTable(), "Other"); band.DataSource = report.GetDataSource("Other"); break;
            case "filter": band.Filter = "[Product.active]"; break;
            case "row number": ((TextObject)band.Objects[0]).Text = "[Row#]"; break;
            case "script": report.ScriptText = "class ReportScript { }"; break;
            case "watermark": page.Watermark.Text = "[Product.name]"; break;
            case "duplex": page.Duplex = Duplex.Vertical; break;
        }
        Assert.False(LabelCopiesEligibility.CanRepeatTemplate(report));
    }

    [Fact]
    public void Eligibility_refuses_mixed_trays_duplex_drivers_and_several_rows_a_page()
    {
        using var report = Label();
        var page = (ReportPage)report.Pages[0];
        // A simplex driver with the template's default trays counts as one paper source.
        Assert.True(LabelCopiesEligibility.HasUniformPaperSource(report, TenCopies));
        // A duplex driver is refused even though the template is unchanged.
        Assert.False(LabelCopiesEligibility.HasUniformPaperSource(report, TenCopies with { Duplex = Duplex.Vertical }));
        page.FirstPageSource = 1;
        page.OtherPagesSource = 2;
        // Here trays 1 and 2 are both listed, so the first and later pages would feed from
        // different trays.
        Assert.False(LabelCopiesEligibility.HasUniformPaperSource(report, TenCopies with { PaperSources = [1, 2, 7] }));
        // A tray the driver does not list falls back to the current one.
        Assert.True(LabelCopiesEligibility.HasUniformPaperSource(report, TenCopies));

        // A 15 mm band on the 30 mm page lets two rows share a page, which HasOneRowPerPage
        // detects after two Cola rows are prepared.
        page.Bands[0].Height = 15 * Mm;
        FastReportService.RegisterProductDataSource(report, [Cola, Cola], []);
        Assert.True(report.Prepare());
        Assert.False(LabelCopiesEligibility.HasOneRowPerPage(report, 2));
    }

    [Fact]
    public void A_prepared_label_page_draws_a_barcode_that_zxing_reads_back()
    {
        using var batch = PreparedLabelPrintBatch.Prepare(Save(Label()), "LabelPrinter", [new LabelPrintItem(Cola, 1)], [], () => TenCopies);
        var report = batch.Jobs[0].Report;
        using var page = report.PreparedPages.GetPage(0);
        // The 50 × 30 mm label at 203 dpi, as the printer path draws it.
        using var bitmap = new Bitmap(400, 240);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            graphics.PageUnit = GraphicsUnit.Pixel;
            // The 203 / 96 scale maps FastReport's 96-per-inch units to printer dots: 50 mm is 50
            // / 25.4 × 203 ≈ 400 dots and 30 mm ≈ 240, the bitmap's size.
            FastReportPrintBridge.DrawPage(report, page, new FRPaintEventArgs(graphics, 203 / 96f, 203 / 96f, report.GraphicCache), 1);
        }
        // Decoding the bitmap shows that the drawn bars survive the scaling, not just that
        // PreparedText was set.
        Assert.Equal("C-12345", new BarcodeReader().Decode(bitmap)?.Text);
    }

    [Fact]
    public void Barcode_layout_refuses_what_cannot_print()
    {
        // Layout works in printer dots, here 203 per inch both ways.
        var dpi = new ZxingBarcodeRuntime.Resolution(203, 203, false);
        var barcode = new ZxingBarcodeObject { Name = "Barcode", Width = 46 * Mm, Height = 15 * Mm, BarcodeType = ZxingBarcodeType.EAN13 };
        // Twelve digits are refused for EAN13.
        Assert.Contains("EAN13 requires 13 digits", Assert.Throws<InvalidOperationException>(() => barcode.Layout("400638133393", dpi)).Message);
        barcode.ModuleWidthMode = ZxingModuleWidthMode.Fixed;
        barcode.ModuleWidthDots = 4;
        // An EAN-13 symbol is 95 modules wide, so 4-dot modules need 380 dots, more than the ≈ 367
        // dots of 46 mm at 203 dpi; 2-dot modules need 190 and fit.
        Assert.Contains("does not fit", Assert.Throws<InvalidOperationException>(() => barcode.Layout("4006381333931", dpi)).Message);
        barcode.ModuleWidthDots = 2;
        Assert.Equal(2, barcode.Layout("4006381333931", dpi).ModuleDots);
        barcode.Height = 2 * Mm;
        // Two millimetres give only about 16 dots of bar height, which the layout refuses.
        Assert.Contains("Not enough barcode height", Assert.Throws<InvalidOperationException>(() => barcode.Layout("4006381333931", dpi)).Message);
    }
}
