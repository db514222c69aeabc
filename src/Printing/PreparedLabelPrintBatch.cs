/*
 * Turns label rows into fully prepared report objects before any printing starts, then submits
 * them in order. Prepare runs a series of checks on the template, the printer capabilities and a
 * trial pagination. When every check passes, it renders the jobs that LabelPrintPlanner splits
 * out, each using native printer copies. Otherwise it falls back to one expanded report. Strategy
 * records which path was taken, and the timing properties add up load, data and preparation time.
 * Print may be called only once. Dispose releases every prepared report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FastReport;

namespace NorraDex.Client.Sidecar.Printing;

internal sealed record PreparedLabelPrintJob(
    FastReport.Report Report,
    int PrinterCopies,
    int LabelCount);

internal sealed class PreparedLabelPrintBatch : IDisposable
{
    private readonly List<PreparedLabelPrintJob> jobs = [];
    private bool started;

    /// <summary>
    /// Names the path Prepare took. It stays "expanded" when there are no valid items.
    /// </summary>
    internal string Strategy { get; private set; } = "expanded";
    internal IReadOnlyList<PreparedLabelPrintJob> Jobs => jobs;
    internal int LabelCount { get; private init; }
    internal int SubmittedJobs { get; private set; }
    internal int SubmittedLabels { get; private set; }
    internal double PrepareMs { get; private set; }
    internal double LoadMs { get; private set; }
    internal double DataMs { get; private set; }
    internal double ReportPrepareMs { get; private set; }

    /// <summary>
    /// Loads the template once per native job and produces every prepared report
    /// before the first Print call.
    /// </summary>
    internal static PreparedLabelPrintBatch Prepare(
        string frxPath,
        string printerName,
        IReadOnlyList<LabelPrintItem> requestedItems,
        IReadOnlyCollection<long> priceBookIds,
        Func<LabelPrinterCapabilities>? readCapabilities = null)
    {
        ZxingBarcodeRuntime.Register();
        var items = LabelPrintPlanner.ValidItems(requestedItems);
        var batch = new PreparedLabelPrintBatch
        {
            LabelCount = items.Sum(item => item.Copies)
        };

        // Binds the rows to the report and runs report preparation. Data and preparation times are
        // added to the batch totals even when a step throws. A false result from Prepare is
        // treated as a cancellation.
        void PrepareReport(FastReport.Report report, IReadOnlyList<LabelPrintItem> rows)
        {
            var stopwatch = Stopwatch.StartNew();
            FastReportService.RegisterProductDataSource(
                report,
                FastReportService.ExpandLabelItems(rows),
                priceBookIds);
            batch.DataMs += stopwatch.Elapsed.TotalMilliseconds;
            stopwatch.Restart();
            try
            {
                if (!report.Prepare())
                    throw new InvalidOperationException("Label report preparation was cancelled.");
            }
            finally
            {
                batch.ReportPrepareMs += stopwatch.Elapsed.TotalMilliseconds;
            }
        }

        // With no valid items, returns an empty batch without reading the template.
        if (items.Length == 0) return batch;

        var prepareStopwatch = Stopwatch.StartNew();
        try
        {
            // The file is read once. Every LoadTemplate call builds a fresh Report from these
            // bytes, so each job owns an independent report.
            var templateBytes = File.ReadAllBytes(frxPath);
            FastReport.Report LoadTemplate()
            {
                var loadStopwatch = Stopwatch.StartNew();
                var template = new FastReport.Report();
                try
                {
                    using var stream = new MemoryStream(templateBytes, false);
                    template.Load(stream);
                    template.FileName = frxPath;
                    template.PrintSettings.Printer = printerName;
                    template.PrintSettings.ShowDialog = false;
                    ZxingBarcodeRuntime.Attach(template, tidyNativePage: true);
                    return template;
                }
                catch
                {
                    // A partly configured report is released before the exception propagates.
                    template.Dispose();
                    throw;
                }
                finally { batch.LoadMs += loadStopwatch.Elapsed.TotalMilliseconds; }
            }

            // Fallback that builds one report holding every item with a single native copy. Its
            // label count equals the batch total.
            PreparedLabelPrintBatch Expanded(string reason)
            {
                var report = LoadTemplate();
                try { PrepareReport(report, items); }
                catch { report.Dispose(); throw; }
                batch.jobs.Add(new PreparedLabelPrintJob(report, 1, batch.LabelCount));
                batch.Strategy = reason;
                return batch;
            }

            // This report is only inspected for eligibility. It is disposed when the block exits,
            // including after an Expanded return. The checks run in order, and the first one that
            // fails names the strategy.
            using (var original = LoadTemplate())
            {
                if (!LabelPrintPlanner.HasCopiesCandidate(items))
                    return Expanded("expanded-small-quantities");

                if (!LabelCopiesEligibility.CanRepeatTemplate(original))
                    return Expanded("expanded-template");
                if (original.PrintSettings.PrintToFile)
                    return Expanded("expanded-print-to-file");

                var capabilities = readCapabilities?.Invoke()
                    ?? LabelPrinterCapabilities.Read(printerName);
                if (capabilities.MaximumCopies <= 1)
                    return Expanded("expanded-driver");

                if (!LabelCopiesEligibility.HasUniformPaperSource(original, capabilities))
                    return Expanded("expanded-page-settings");

                // One probe report is reused and prepared with two copies of each product in turn.
                // If any product does not give one row per page, the whole batch falls back to
                // expansion.
                using (var probeTemplate = LoadTemplate())
                {
                    foreach (var item in items)
                    {
                        PrepareReport(
                            probeTemplate,
                            [new LabelPrintItem(item.Product, 2)]);
                        if (!LabelCopiesEligibility.HasOneRowPerPage(probeTemplate, 2))
                            return Expanded("expanded-pagination");
                    }
                }

                var printJobs = LabelPrintPlanner.Build(items, capabilities.MaximumCopies);
                foreach (var printJob in printJobs)
                {
                    var report = LoadTemplate();
                    try
                    {
                        PrepareReport(report, printJob.Items);
                        // Each split job is checked again with its own row count. On failure,
                        // every report prepared so far is disposed and removed, and then the
                        // expanded fallback adds its single job.
                        if (!LabelCopiesEligibility.HasOneRowPerPage(report, printJob.RowCount))
                        {
                            report.Dispose();
                            batch.Dispose();
                            batch.jobs.Clear();
                            return Expanded("expanded-pagination");
                        }
                        batch.jobs.Add(
                            new PreparedLabelPrintJob(
                                report,
                                printJob.PrinterCopies,
                                printJob.LabelCount));
                    }
                    catch
                    {
                        report.Dispose();
                        throw;
                    }
                }
                batch.Strategy = "printer-copies";
                return batch;
            }
        }
        catch
        {
            // Any exception releases the reports already added before rethrowing. PrepareMs is
            // still recorded by the finally block.
            batch.Dispose();
            throw;
        }
        finally
        {
            batch.PrepareMs = prepareStopwatch.Elapsed.TotalMilliseconds;
        }
    }

    /// <summary>
    /// The started flag is set before the first job, so a batch whose printing failed cannot be
    /// submitted again.
    /// </summary>
    internal void Print(Action<PreparedLabelPrintJob>? output = null)
    {
        if (started)
            throw new InvalidOperationException("Label print batch has already been submitted.");
        started = true;
        output ??= job => FastReportLabelPrinter.PrintPrepared(job.Report, job.PrinterCopies);
        for (var i = 0; i < Jobs.Count; i++)
        {
            try
            {
                output(Jobs[i]);
                // An aborted report is treated as a cancellation and is not counted as submitted.
                if (Jobs[i].Report.Aborted)
                    throw new OperationCanceledException("Label printing was cancelled.");
                SubmittedJobs++;
                SubmittedLabels += Jobs[i].LabelCount;
            }
            catch (Exception exception)
            {
                // The counters advance only after a job succeeds, so the message reports what
                // reached the printer. Example: a failure on the third of four jobs reads "job
                // 3/4" with 2 earlier jobs.
                throw new InvalidOperationException(
                    $"Label print job {i + 1}/{Jobs.Count} failed. {SubmittedJobs} earlier jobs ({SubmittedLabels} labels) were submitted; " +
                    "the failed job may have partially printed. " + exception.Message,
                    exception);
            }
        }
    }

    /// <summary>
    /// Disposes each report but keeps the list, so Jobs still holds the disposed reports
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (var job in Jobs)
            job.Report.Dispose();
    }
}
