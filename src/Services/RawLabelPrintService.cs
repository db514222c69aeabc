/*
 * Exposes JSON-RPC methods to check and print RAW label documents. PrintAsync compiles the
 * document and items into jobs on the thread pool and passes each job's bytes to the send
 * delegate, counting jobs and copies.
 */
using NorraDex.Client.Sidecar.Printing;
using StreamJsonRpc;

namespace NorraDex.Client.Sidecar.Services;

/// <summary>Native RAW 라벨 print/validate RPC.</summary>
internal sealed class RawLabelPrintService
{
    internal sealed record ValidateParams(string DocumentJson);
    internal sealed record PrintParams(string DocumentJson, string PrinterName, IReadOnlyList<LabelPrintItem> Items, IReadOnlyList<long>? PriceBookIds);
    internal sealed record PrintResult(bool Ok, string PrinterName, int SubmittedJobs, int SubmittedLabels);

    private readonly Action<string, byte[], string> send;

    /// <summary>
    /// A null send falls back to RawPrinter.SendBytes, which takes the printer name, the bytes and
    /// a job name.
    /// </summary>
    public RawLabelPrintService(Action<string, byte[], string>? send = null) => this.send = send ?? RawPrinter.SendBytes;

    [JsonRpcMethod("raw.label.validate")]
    public object Validate(ValidateParams req)
    {
        try { RawLabelCompiler.Validate(req.DocumentJson); return new { ok = true }; }
        catch (Exception ex) { throw new LocalRpcException(ex.Message) { ErrorCode = -32060 }; }
    }

    [JsonRpcMethod("raw.label.print")]
    public Task<PrintResult> PrintAsync(PrintParams req) => Task.Run(() =>
    {
        int submittedJobs = 0;
        int submittedLabels = 0;
        bool dispatchStarted = false;
        try
        {
            if (string.IsNullOrWhiteSpace(req.PrinterName)) throw new ArgumentException("printerName is required.");
            foreach (RawLabelCompiler.Job job in RawLabelCompiler.CompileBatch(req.DocumentJson, req.Items, req.PriceBookIds ?? []))
            {
                // The flag is true only while send runs, so an error with it set came from sending
                // an uncounted job, not from compiling.
                dispatchStarted = true;
                send(req.PrinterName, job.Bytes, "NORRADEX RAW Label");
                dispatchStarted = false;
                submittedJobs++;
                submittedLabels += job.Copies;
            }
            return new PrintResult(true, req.PrinterName, submittedJobs, submittedLabels);
        }
        catch (Exception ex)
        {
            // The counts cover only jobs sent before the failure, e.g. two 3-copy jobs sent and
            // then a failing third give 2 jobs and 6 labels.
            throw new LocalRpcException(ex.Message) { ErrorCode = -32061, ErrorData = new { submittedJobs, submittedLabels, dispatchStarted } };
        }
    });
}
