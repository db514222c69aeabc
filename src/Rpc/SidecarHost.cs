using System.Text.Json;
using System.Text.Json.Serialization;
using NorraDex.Client.Sidecar.Core;
using NorraDex.Client.Sidecar.Services;
using StreamJsonRpc;

namespace NorraDex.Client.Sidecar.Rpc;

/// <summary>
/// 把 StreamJsonRpc 接到 stdin / stdout 上，并登记所有对外暴露的服务。
///
/// 线上协议：
/// - 帧：<c>Content-Length: N\r\n\r\n</c> + UTF-8 JSON body（JSON-RPC 2.0）；
/// - 方法名：点分小写（<c>sidecar.ping</c>），靠各 Service 类里的 <c>[JsonRpcMethod]</c> 显式指定；
///   我们宁愿把 wire 方法名当作"稳定契约"固化进代码里，而不是赌运行时转换；
/// - 错误对象标准：<c>{ code, message, data? }</c>，code 是 int。
/// </summary>
internal sealed class SidecarHost : IDisposable
{
    private readonly JsonRpc _rpc;

    public SidecarHost()
    {
        // These options govern every service's payloads, so record properties such as PortName go
        // out as portName.
        var formatter = new SystemTextJsonFormatter
        {
            JsonSerializerOptions =
            {
                // 输出的属性名统一用 camelCase
                PropertyNamingPolicy       = JsonNamingPolicy.CamelCase,
                // 读入时属性名不区分大小写
                PropertyNameCaseInsensitive = true,
                // 值为 null 的属性不输出
                DefaultIgnoreCondition     = JsonIgnoreCondition.WhenWritingNull
            }
        };

        Stream stdout = Console.OpenStandardOutput();
        Stream stdin  = Console.OpenStandardInput();
        // Writes to stdout and reads from stdin, so nothing else in the process may write to
        // standard output or it corrupts the framing.
        var handler = new HeaderDelimitedMessageHandler(stdout, stdin, formatter);

        _rpc = new JsonRpc(handler);

        _rpc.AddLocalRpcTarget(new SidecarCoreService());
        _rpc.AddLocalRpcTarget(new SystemPrintersService());
        _rpc.AddLocalRpcTarget(new SerialPortsService());
        _rpc.AddLocalRpcTarget(new CustomerDisplayService());
        _rpc.AddLocalRpcTarget(new CashDrawerService());
        _rpc.AddLocalRpcTarget(new FastReportLabelPrintService());
        _rpc.AddLocalRpcTarget(new RawLabelPrintService(null));
        _rpc.AddLocalRpcTarget(new FastReportDocumentService());
        // The designer service gets the JsonRpc instance so it can send notifications back to the
        // caller.
        _rpc.AddLocalRpcTarget(new FastReportDesignerService(_rpc));
    }

    /// 开始从 stdin 读取请求，记一条 ready 日志，返回的 Task 在连接结束时完成。
    public Task RunAsync()
    {
        // Targets are all added in the constructor, before listening starts, so every method is
        // available from the first request.
        _rpc.StartListening();
        SidecarLog.Info("ready");
        // Completes when stdin closes or the connection fails; the host is expected to exit after
        // that.
        return _rpc.Completion;
    }

    public void Dispose() => _rpc.Dispose();
}
