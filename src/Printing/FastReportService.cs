/*
 * Loads FRX templates for the designer and sends label batches to a printer, with product rows
 * feeding both paths. For design, a missing template is first saved as an empty report and then
 * loaded. It then registers either product data, from preview items expanded per label, or
 * document design data. For printing, PreparedLabelPrintBatch prepares and submits the work, and
 * the timing is logged whether or not printing succeeds.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using NorraDex.Client.Sidecar.Core;
using FastReport;
using FastReport.Data;
using FastReport.Utils;

namespace NorraDex.Client.Sidecar.Printing;

internal static class FastReportService
{

    public static FastReport.Report LoadForDesign(
        string frxPath,
        string? documentType = null,
        IReadOnlyCollection<long>? priceBookIds = null,
        IReadOnlyList<LabelPrintItem>? previewItems = null,
        string? printerName = null)
    {
        if (string.IsNullOrWhiteSpace(frxPath)) throw new ArgumentException("frxPath is required.", nameof(frxPath));

        ZxingBarcodeRuntime.Register();
        var dir = Path.GetDirectoryName(frxPath);
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        // A missing file is replaced by a newly saved empty report so the designer always gets a
        // loadable template; the directory created just above makes that save possible.
        if (!File.Exists(frxPath))
        {
            using var initial = new FastReport.Report();
            initial.Save(frxPath);
        }
        var report = new FastReport.Report();
        try
        {
            report.Load(frxPath);
        }
        catch
        {
            report.Dispose();
            throw;
        }
        if (!string.IsNullOrWhiteSpace(printerName)) report.PrintSettings.Printer = printerName;
        ZxingBarcodeRuntime.Attach(report);

        // A null documentType selects label mode with product rows; any other value uses the
        // document design data.
        if (documentType is null)
            RegisterProductDataSource(
                report,
                ExpandLabelItems(previewItems ?? Array.Empty<LabelPrintItem>()),
                priceBookIds ?? Array.Empty<long>());
        else DocumentReportFactory.RegisterDesignData(report, documentType, 2);
        return report;
    }

    public static int PrintLabelToPrinter(
        string frxPath,
        string printerName,
        IReadOnlyList<LabelPrintItem> items,
        IReadOnlyCollection<long> priceBookIds)
    {
        if (string.IsNullOrWhiteSpace(frxPath)) throw new ArgumentException("frxPath is required.", nameof(frxPath));
        if (string.IsNullOrWhiteSpace(printerName)) throw new ArgumentException("printerName is required.", nameof(printerName));
        if (!File.Exists(frxPath)) throw new FileNotFoundException("FRX template not found: " + frxPath, frxPath);

        // Turns off the global progress display before printing; the setting stays changed after
        // this call.
        Config.ReportSettings.ShowProgress = false;
        using var batch = PreparedLabelPrintBatch.Prepare(
            frxPath, printerName, items, priceBookIds, null);
        var stopwatch = Stopwatch.StartNew();
        // completed stays false if Print throws. The finally block still logs timing, and the
        // exception then propagates.
        var completed = false;
        try
        {
            batch.Print(null);
            completed = true;
        }
        finally
        {
            SidecarLog.Info(
                "Label print timing",
                new
                {
                    printerName,
                    batch.LabelCount,
                    batch.Strategy,
                    batch.PrepareMs,
                    batch.LoadMs,
                    batch.DataMs,
                    batch.ReportPrepareMs,
                    Jobs = batch.Jobs.Count,
                    batch.SubmittedJobs,
                    batch.SubmittedLabels,
                    PreparedPages = batch.Jobs.Sum(job => job.Report.PreparedPages.Count),
                    completed,
                    ElapsedMs = stopwatch.Elapsed.TotalMilliseconds
                });
        }
        // Returns the batch's label count, not its job or page count.
        return batch.LabelCount;
    }


    /// <summary>
    /// Expands the normalized (Product, quantity) items into one Product row per printable
    /// label, so the report's sequential per-row bands render each product quantity-many
    /// times in order.
    /// </summary>
    internal static List<ProductPayload> ExpandLabelItems(IReadOnlyList<LabelPrintItem> items)
    {
        // Rows with a null product or a non-positive quantity are skipped: (A,2), (B,0), (C,1)
        // gives A, A, C.
        var rows = new List<ProductPayload>();
        foreach (var (product, quantity) in items)
        {
            if (product is null || quantity <= 0) continue;
            for (var i = 0; i < quantity; i++) rows.Add(product);
        }
        return rows;
    }


    internal static void RegisterProductDataSource(
        Report report,
        IEnumerable<ProductPayload> rows,
        IReadOnlyCollection<long> priceBookIds)
    {
        // The SortedSet drops duplicate ids and keeps them ascending, so the table's price columns
        // follow id order.
        var resolvedIds = new SortedSet<long>(priceBookIds);
        if (report.GetDataSource("Product") is TableDataSource template)
        {
            foreach (Column column in template.Columns)
            {
                // Only names such as pb_12_price match; [1-9] excludes zero and leading zeros, so
                // pb_012_price is ignored. NumberStyles.None rejects signs, and digits too large
                // for long fail TryParse and are skipped.
                var match = Regex.Match(
                    column.Name,
                    @"^pb_([1-9][0-9]*)_price$");
                if (match.Success && long.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id))
                    resolvedIds.Add(id);
            }
        }

        var table = ProductPayload.BuildProductDataTable(rows, resolvedIds);
        report.RegisterData(table, "Product");
        // The source is looked up again after RegisterData rather than reusing the template
        // reference, so the refresh and type changes apply to whatever is now registered as
        // Product.
        if (report.GetDataSource("Product") is TableDataSource dataSource)
        {
            dataSource.RefreshTable();
            foreach (var id in resolvedIds)
            {
                // After the refresh, every resolved price-book column and both promotion price
                // columns are typed as decimal?, so the report sees them as nullable numbers.
                dataSource.Columns.FindByName(ProductPayload.PriceBookColumnName(id)).DataType =
                    typeof(decimal?);
            }
            dataSource.Columns.FindByName("promotionPrice").DataType = typeof(decimal?);
            dataSource.Columns.FindByName("promotionTaxIncludedPrice").DataType = typeof(decimal?);
            dataSource.Enabled = true;
        }
    }
}
