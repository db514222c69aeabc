/*
 * Exposes JSON-RPC methods for opening a report designer session on a template file and for
 * fetching a default template as base64. Opening checks the request, then passes the session start
 * to DesignerSession with two callbacks. Those callbacks turn the session's save and close events
 * into client notifications. Notifications are sent without awaiting, and a failed send is only
 * logged.
 */
using NorraDex.Client.Sidecar.Core;
using NorraDex.Client.Sidecar.Printing;
using StreamJsonRpc;
namespace NorraDex.Client.Sidecar.Services;
internal sealed class FastReportDesignerService(JsonRpc rpc)
{
    [JsonRpcMethod("fastreport.designer.open")]
    public Task<DesignerOpenResult> OpenAsync(DesignerOpenParams req)
    {
        // Error code 20001 marks bad input, so a blank path is rejected before any session starts.
        if (string.IsNullOrWhiteSpace(req.FrxPath)) throw new LocalRpcException("frxPath is required") { ErrorCode = 20001 };
        // The document type is optional for the designer and is only checked when supplied.
        if (req.DocumentType is not null) DocumentReportFactory.ValidateType(req.DocumentType);
        return DesignerSession.StartAsync(req.FrxPath, (sessionId, savedAt) =>
        {
            NotifyFireAndForget("fastreport.designer.saved", new { sessionId, savedAt });
        }, (sessionId, didSave, error) =>
        {
            NotifyFireAndForget("fastreport.designer.closed", new { sessionId, didSave, error });
        }, req.DocumentType, req.PriceBookIds, req.PreviewItems, req.PrinterName, req.Language);
    }
    /// <summary>
    /// The notify task is not awaited, so session callbacks never block on the RPC channel. The
    /// continuation runs only when sending faults, and it logs the flattened exception message.
    /// </summary>
    private void NotifyFireAndForget(string method, object payload) => rpc.NotifyWithParameterObjectAsync(method, payload).ContinueWith(t =>
    {
        SidecarLog.Warn("notify failed", new { method, error = t.Exception?.Flatten().Message });
    }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    [JsonRpcMethod("fastreport.document.default-template")]
    public object GetDefaultTemplate(DocumentTemplateParams req)
    {
        // The report is saved into memory and base64 encoded, and both the report and the stream
        // are disposed when the method returns.
        using var report = DocumentReportFactory.CreateDefault(req.Type);
        using var ms = new MemoryStream();
        report.Save(ms);
        return new { frxBase64 = Convert.ToBase64String(ms.ToArray()) };
    }
    internal sealed record DocumentTemplateParams(string Type);
    internal sealed record DesignerOpenParams(string FrxPath, string? DocumentType = null, IReadOnlyList<long>? PriceBookIds = null, IReadOnlyList<LabelPrintItem>? PreviewItems = null, string? PrinterName = null, string? Language = null);
    internal sealed record DesignerOpenResult(string SessionId);
}
