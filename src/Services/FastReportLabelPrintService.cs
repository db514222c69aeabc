using NorraDex.Client.Sidecar.Printing;
using StreamJsonRpc;

namespace NorraDex.Client.Sidecar.Services;

/// <summary>
/// FastReport .frx 라벨 인쇄 JSON-RPC 서비스.
///
///   - 별도 STA 스레드에서 FastReport 인쇄 파이프라인 실행.
///   - JSON-RPC 메서드 핸들러는 비동기 (TaskCompletionSource로 STA 스레드 → 메인 async 브릿지).
///
/// JSON-RPC 메서드:
///   fastreport.label.print(params) → Task&lt;LabelPrintResult&gt;
///
///   params 객체: frxPath, printerName, items, priceBookIds
///
///   응답 객체: ok, printerName, pagesPrinted
/// </summary>
internal sealed class FastReportLabelPrintService
{
    /// <summary>라벨 인쇄 JSON-RPC 요청 DTO.</summary>
    internal sealed record LabelPrintParams(
        string FrxPath,
        string PrinterName,
        IReadOnlyList<LabelPrintItem> Items,
        IReadOnlyList<long>? PriceBookIds);

    /// <summary>인쇄 결과 DTO. 성공 시 페이지 수와 대상 프린터 이름을 반환한다.</summary>
    internal sealed record LabelPrintResult(
        bool Ok,
        string PrinterName,
        int PagesPrinted);

    /// <summary>
    /// JSON-RPC 메서드: fastreport.label.print
    /// STA 별개 스레드에서 FastReportService.PrintLabelToPrinter() 실행 후 결과 반환.
    /// </summary>
    [JsonRpcMethod("fastreport.label.print")]
    public Task<LabelPrintResult> PrintAsync(LabelPrintParams req)
    {
        // ----- 입력 검증 -----
        if (string.IsNullOrWhiteSpace(req.FrxPath))
            throw new LocalRpcException("frxPath is required") { ErrorCode = 20001 };
        // Checked up front so a missing template reports 20002 rather than surfacing later as a
        // print failure.
        if (!File.Exists(req.FrxPath))
            throw new LocalRpcException($"FRX template not found: {req.FrxPath}") { ErrorCode = 20002, ErrorData = new { frxPath = req.FrxPath } };
        if (string.IsNullOrWhiteSpace(req.PrinterName))
            throw new LocalRpcException("printerName is required") { ErrorCode = 20001 };
        // A null or empty list is rejected before any thread is started.
        if (req.Items is null || req.Items.Count == 0)
            throw new LocalRpcException("items is required and must be non-empty") { ErrorCode = 20001 };

        // Continuations run asynchronously so awaiting code never resumes on the STA thread, which
        // ends as soon as the result is set.
        TaskCompletionSource<LabelPrintResult> tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        // FastReport 렌더 + 인쇄는 STA 별도 스레드에서 수행.
        Thread staThread = new(() =>
        {
            // Every path must complete the task exactly once; an exception escaping here would
            // leave the RPC caller waiting forever.
            try
            {
                int pages = FastReportService.PrintLabelToPrinter(req.FrxPath, req.PrinterName, req.Items, req.PriceBookIds ?? []);
                tcs.SetResult(new LabelPrintResult(
                    Ok: true,
                    PrinterName: req.PrinterName,
                    PagesPrinted: pages));
            }
            catch (Exception ex)
            {
                // Any render or print failure is returned as error 20003, with the full exception
                // text in ErrorData for diagnosis.
                tcs.SetException(new LocalRpcException(ex.Message) { ErrorCode = 20003, ErrorData = ex.ToString() });
            }
        })
        { IsBackground = true, Name = "FastReport-LabelPrint" };

        // Apartment state must be set before Start, since FastReport's printing runs on this
        // dedicated STA thread.
        staThread.SetApartmentState(ApartmentState.STA);
        staThread.Start();

        // RPC 호출자 입장에서는 일반 비동기 응답. STA 스레드 ↔ 메인 스레드 브릿지.
        return tcs.Task;
    }
}
