using System.IO;
using NorraDex.Client.Sidecar.Core;
using NorraDex.Client.Sidecar.Services;
using FastReport;
using StreamJsonRpc;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>
/// 一次 Report Designer 会话：
///   1. sidecar 子线程（STA）加载目标 .frx 构造一个 FastReport.Report 实例；
///   2. 同一条线程上同步调 Report.Design() —— 该调用会弹出 FastReport 自带的 Report Designer
///      模态窗口，阻塞直到用户关闭；
///   3. 关闭后比较 .frx 的 LastWriteTimeUtc 跟打开时是否不一样，判断是否保存过，
///      通过 onClosed 回调报告给 FastReportDesignerService。
///
/// 保存实时性：
///   FastReport 的 Designer 保存时会写 .frx，FileSystemWatcher 会在窗口关闭前
///   就已经发出 Changed 事件。这里订 Changed，用 300ms 防抖把 onSaved 推给调用方。
///   最终正确性靠关闭时的 mtime 比较兜底（即便 watcher 漏掉事件，关闭一次必对账）。
/// </summary>
internal sealed class DesignerSession
{
    private readonly string _frxPath;
    private readonly string? _documentType;
    private readonly IReadOnlyCollection<long>? _priceBookIds;
    private readonly IReadOnlyList<LabelPrintItem>? _previewItems;
    private readonly string? _printerName;
    private readonly Action<string, string> _onSaved;
    private readonly Action<string, bool, string?> _onClosed;

    /// <summary>防抖窗口。FastReport.Designer 保存一次通常会触发多次 Changed，压成一次回调。</summary>
    private const int SaveDebounceMs = 300;

    /// <summary>
    /// 唯一 id。FastReportDesignerService 用它把 JSON-RPC 请求和回调派发给正确的会话。
    /// hex-no-dash 的 guid，比较短、日志里读起来也友好。
    /// </summary>
    public string Id { get; }

    private DesignerSession(
        string                     frxPath,
        Action<string, string>     onSaved,
        Action<string, bool, string?> onClosed,
        string?                    documentType,
        IReadOnlyCollection<long>? priceBookIds,
        IReadOnlyList<LabelPrintItem>? previewItems,
        string?                    printerName)
    {
        // The "N" format gives 32 hex digits with no dashes; the thread name uses the first 8.
        Id = Guid.NewGuid().ToString("N");
        _frxPath       = frxPath;
        _documentType  = documentType;
        _priceBookIds  = priceBookIds;
        _previewItems  = previewItems;
        _printerName   = printerName;
        _onSaved       = onSaved;
        _onClosed      = onClosed;
    }

    /// <summary>
    /// 启动一个后台 STA 线程预载报表；预载完成后尽早返回 Id 给调用方。
    /// 报表加载阶段（文件读取 / 解析）失败时返回的 Task 以异常结束，
    /// 让调用方知道"打开失败"而不是"打开中"。
    /// </summary>
    public static Task<FastReportDesignerService.DesignerOpenResult> StartAsync(
        string frxPath,
        Action<string, string> onSaved,
        Action<string, bool, string?> onClosed,
        string? documentType = null,
        IReadOnlyCollection<long>? priceBookIds = null,
        IReadOnlyList<LabelPrintItem>? previewItems = null,
        string? printerName = null,
        string? language = null)
    {
        var session = new DesignerSession(
            frxPath, onSaved, onClosed, documentType, priceBookIds, previewItems, printerName);
        // Continuations run asynchronously so completing the task from the STA thread does not run
        // caller code on it before Design() starts.
        var readyTcs = new TaskCompletionSource<FastReportDesignerService.DesignerOpenResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() =>
        {
            // 用户选的语言要设到这条线程的 CurrentUICulture 上 ——
            // 后续窗体创建时 ResourceManager 会按这个 culture 查字符串资源。
            if (language is not null)
            {
                // Any language starting with "zh" maps to zh-CN; every other value, including an
                // empty string, maps to en. A null language leaves the thread culture as it is.
                System.Globalization.CultureInfo.CurrentUICulture =
                    System.Globalization.CultureInfo.GetCultureInfo(
                        language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en");
            }
            session.Run(readyTcs);
        })
        {
            // Background thread, so an open designer does not keep the process alive after the RPC
            // connection ends.
            IsBackground = true,
            // Designer 窗体内所有 UI 操作必须在 STA（Windows Forms 的要求）
            Name = $"FastReport-Designer-{session.Id[..8]}",
        };
        // Apartment state must be set before Start; Windows Forms needs STA for the designer
        // window.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return readyTcs.Task;
    }

    private void Run(TaskCompletionSource<FastReportDesignerService.DesignerOpenResult> readyTcs)
    {
        // ---- 预载阶段：在调 Design() 之前整个把报表加载过来 ----
        // 这样如果文件读取 / FRX 解析这种异常发生，调用方立刻能感知成
        // "打开失败"，而不用等到窗口弹出来才发现坏文件。
        FastReport.Report report;
        DateTime          initialMtime;
        try
        {
            // Loading happens before any window or watcher exists, so a bad file completes the
            // task with an error and onClosed is never called.
            report      = FastReportService.LoadForDesign(
                _frxPath, _documentType, _priceBookIds, _previewItems, _printerName);
            // The baseline mtime is read after loading, so only later writes count as saves.
            initialMtime= File.GetLastWriteTimeUtc(_frxPath);
        }
        catch (Exception ex)
        {
            // 此处的异常属于"无法启动 Designer"（解析/预载失败），不走 onClosed。
            SidecarLog.Error("designer preflight failed", new { id = Id, exception = ex.ToString() });
            // 把异常挂到返回的 Task 上，由 JSON-RPC 层作为错误响应回给调用方
            readyTcs.TrySetException(new LocalRpcException(ex.Message)
            {
                ErrorCode = 20004,
                ErrorData = ex.ToString(),
            });
            return;
        }

        try
        {
            // The report and watcher are disposed after Design() returns, and only after onClosed
            // is called, so the watcher is still alive for late Changed events during the call.
            using (report)
            using (var saveWatcher = CreateSaveWatcher(initialMtime))
            {
                // ---- 报表就绪：启动"前台窗口守护" ----
                //
                // sidecar 没有用户输入上下文，Designer 窗口弹出后常常停在"可见但未激活"，
                // 看上去像没弹、实际在原前台窗口的后面。
                // 所以这里用一个后台任务等新窗口出现并把它拉到前台，
                // 窗口关闭后通过 focusCts 让守护提前退出。
                using var focusCts = new CancellationTokenSource();
                _ = Task.Run(() => NativeWindowActivator.ForceForegroundNewWindowAsync(
                    TimeSpan.FromSeconds(5),
                    focusCts.Token));

                // 报表已就绪，通知调用方打开成功
                readyTcs.TrySetResult(new FastReportDesignerService.DesignerOpenResult(Id));

                // Designer 阻塞调用。用户关窗口 → 回到下面
                bool   wasSaved = false;
                string? errorMessage = null;
                try
                {
                    report.Design();

                    // 退出 Design() 后和打开时比 mtime，即便 watcher 已经报告过也做最终校验。
                    wasSaved = File.GetLastWriteTimeUtc(_frxPath) != initialMtime;
                }
                catch (Exception ex)
                {
                    SidecarLog.Error("designer session crashed",
                        new { id = Id, exception = ex.ToString() });
                    errorMessage = ex.Message;
                }
                finally
                {
                    // 无论成功失败设计器窗口已经关了，把守护退出
                    focusCts.Cancel();
                }

                // onClosed runs exactly once on this path, even after a crash, with errorMessage
                // set only when Design() threw.
                _onClosed(Id, wasSaved, errorMessage);
            }
        }
        catch (Exception outerEx)
        {
            // 外层 using 也可能抛（不常见），兜底 ready/close 都各发一次，由上层自行容错
            SidecarLog.Error("designer session setup failed", new { id = Id, exception = outerEx.ToString() });
            // TrySetException does nothing if the task already succeeded, but onClosed still
            // fires, so the caller may see success followed by a close with an error.
            readyTcs.TrySetException(new LocalRpcException(outerEx.Message)
            {
                ErrorCode = 20004,
                ErrorData = outerEx.ToString(),
            });
            _onClosed(Id, false, outerEx.Message);
        }
    }

    /// <summary>
    /// 给设计中的 .frx 挂一个 FileSystemWatcher；Changed 事件 debounce 成单次 onSaved。
    /// Watcher 生命周期为 Report.Design() 整个调用期间。
    /// </summary>
    private FileSystemWatcher CreateSaveWatcher(DateTime initialMtime)
    {
        var dir  = Path.GetDirectoryName(_frxPath) ?? ".";
        var file = Path.GetFileName(_frxPath);

        var watcher = new FileSystemWatcher(dir, file)
        {
            // 只关心大小和 mtime 变化：ACL、属性 change 不用报
            NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
        };

        // 记录"最后一次已上报的 mtime"，用于判断是否真改了
        var lastEmitted = initialMtime;
        // 多个 Changed 事件可能并发进来，用 lock 保证比较和更新是原子的。
        var gate = new object();

        // Events fire on thread-pool threads, not the STA thread, so onSaved is called
        // concurrently with the designer.
        watcher.Changed += (_, _) =>
        {
            try
            {
                var current = File.GetLastWriteTimeUtc(_frxPath);
                lock (gate)
                {
                    if (current == lastEmitted) return;
                    // A write less than 300ms after the last reported mtime is dropped rather than
                    // delayed, so a second real save inside that window is only seen by the close
                    // check.
                    if ((current - lastEmitted).TotalMilliseconds < SaveDebounceMs) return;
                    lastEmitted = current;
                }
                // Called outside the lock, so a slow callback does not block other events; the
                // timestamp is ISO 8601 round-trip format in UTC.
                _onSaved(Id, current.ToString("O"));
            }
            catch (Exception ex)
            {
                // stat/I/O 失败只记一条 warn：这次 onSaved 会丢，
                // 最终由关闭时的 onClosed 对账。
                SidecarLog.Warn("save watcher failed", new { id = Id, error = ex.Message });
            }
        };

        // Events start only after the handler is attached, so no early change is lost to a missing
        // handler.
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

}
