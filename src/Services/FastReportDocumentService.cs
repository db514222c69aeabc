/*
 * Fills a report template with rows sent over JSON-RPC, then either prints it or exports it to
 * PDF. After validation, the work runs on a dedicated background STA thread, and a
 * TaskCompletionSource carries its result or error back to the caller. On that thread the template
 * is loaded and its own connections are removed. A dataset shaped like the factory's sample data
 * for the document type is filled from the request rows and registered before the report is
 * prepared. ConvertValue maps each JSON value to its column's CLR type.
 */
using System.Text.Json;
using NorraDex.Client.Sidecar.Printing;
using FastReport.Export.Pdf;
using FastReport.Utils;
using StreamJsonRpc;
namespace NorraDex.Client.Sidecar.Services;
internal sealed class FastReportDocumentService
{
    [JsonRpcMethod("fastreport.document.output")]
    public Task<OutputResult> OutputAsync(OutputParams req)
    {
        DocumentReportFactory.ValidateType(req.DocumentType);
        // The equality test demands exactly one output target: if PrinterName and PdfPath are both
        // blank, or both set, the two sides match and the request fails.
        if (string.IsNullOrWhiteSpace(req.FrxPath) || !File.Exists(req.FrxPath) ||
            string.IsNullOrWhiteSpace(req.PrinterName) == string.IsNullOrWhiteSpace(req.PdfPath))
            throw new LocalRpcException("A template and exactly one output target are required.")
            { ErrorCode = 20001 };
        // RunContinuationsAsynchronously stops awaiting code from running inline on the report
        // thread when the result is set.
        var completion = new TaskCompletionSource<OutputResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                Config.ReportSettings.ShowProgress = false;
                ZxingBarcodeRuntime.Register();
                using var report = new global::FastReport.Report();
                report.Load(req.FrxPath);
                ZxingBarcodeRuntime.Attach(report, !string.IsNullOrWhiteSpace(req.PrinterName), null);
                // With the template's connections cleared, the report sees only the dataset
                // registered below.
                report.Dictionary.Connections.Clear();
                using var sample = DocumentReportFactory.CreateSampleData(req.DocumentType, 2);
                // The clone keeps the sample's tables and column types but none of its rows, so
                // the sample only supplies the schema.
                using var data = sample.Clone();
                foreach (System.Data.DataTable table in data.Tables)
                {
                    // Every schema table needs a key in Data, and extra keys are ignored. An empty
                    // list yields an empty table.
                    if (!req.Data.TryGetValue(table.TableName, out var items))
                        throw new ArgumentException("Missing data source: " + table.TableName);
                    foreach (var item in items)
                    {
                        var row = table.NewRow();
                        // Column names are looked up as exact dictionary keys. Columns missing
                        // from an item become DBNull, and item keys with no matching column are
                        // dropped.
                        foreach (System.Data.DataColumn column in table.Columns)
                            row[column] = item.TryGetValue(column.ColumnName, out var value)
                                ? ConvertValue(value, column.DataType)
                                : DBNull.Value;
                        table.Rows.Add(row);
                    }
                }
                DocumentReportFactory.RegisterData(report, data);
                if (!string.IsNullOrWhiteSpace(req.PrinterName))
                {
                    // The printer name is checked before Prepare, so a missing printer fails
                    // without rendering the report.
                    var candidate = new System.Drawing.Printing.PrinterSettings
                    { PrinterName = req.PrinterName };
                    if (!candidate.IsValid) throw new InvalidOperationException(
                        "Printer not found: " + req.PrinterName);
                    report.PrintSettings.Printer = req.PrinterName;
                    report.PrintSettings.ShowDialog = false;
                    report.PrintSettings.Copies = 1;
                }
                if (!report.Prepare()) throw new InvalidOperationException(
                    "Document preparation failed.");
                if (!string.IsNullOrWhiteSpace(req.PdfPath))
                    using (var pdf = new PDFExport { ShowProgress = false, EmbeddingFonts = true })
                        report.Export(pdf, req.PdfPath);
                else report.PrintPrepared();
                // The page count is taken from the prepared pages, for both printing and PDF
                // export.
                completion.SetResult(new OutputResult(true, report.PreparedPages.Count));
            }
            catch (Exception ex)
            {
                // Every failure on this thread, including missing tables and unsupported column
                // types, reaches the caller as error 20003, with the full exception text in
                // ErrorData.
                completion.SetException(new LocalRpcException(ex.Message)
                { ErrorCode = 20003, ErrorData = ex.ToString() });
            }
        })
        { IsBackground = true, Name = "FastReport-DocumentOutput" };
        // The apartment state must be set before Start, because it cannot be changed once the
        // thread runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
    /// <summary>
    /// JSON null or a missing value becomes DBNull for any column type. When the JSON kind does not
    /// fit the column, the JsonElement getter throws, for example a number sent to a string column.
    /// For a DateTime column, RoundtripKind makes a trailing Z yield a UTC value.
    /// </summary>
    private static object ConvertValue(JsonElement value, Type type)
    {
        if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined)
            return DBNull.Value;
        if (type == typeof(string)) return value.GetString() ?? "";
        if (type == typeof(decimal)) return value.GetDecimal();
        if (type == typeof(int)) return value.GetInt32();
        if (type == typeof(bool)) return value.GetBoolean();
        if (type == typeof(DateTime))
            return DateTime.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind);
        if (type == typeof(byte[])) return value.GetBytesFromBase64();
        // Any other column type is rejected, such as long or double.
        throw new ArgumentException("Unsupported data type: " + type.Name);
    }
    internal sealed record OutputParams(string FrxPath, string DocumentType,
        Dictionary<string, List<Dictionary<string, JsonElement>>> Data,
        string? PrinterName = null, string? PdfPath = null);
    internal sealed record OutputResult(bool Ok, int Pages);
}
