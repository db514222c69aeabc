using System.Runtime.InteropServices;
using StreamJsonRpc;

namespace NorraDex.Client.Sidecar.Services;

/// <summary>
/// Sidecar 内核服务：运行时探测、版本自报这类与外设无关的活。
///
/// 方法名通过 <see cref="JsonRpcMethodAttribute"/> 显式指定成"点分小写"，
/// 这样 wire 方法名本身就是 <c>sidecar.ping</c>，而不依赖运行时对方法名的隐式转换。
/// </summary>
internal sealed class SidecarCoreService
{
    /// <summary>
    /// `sidecar.ping` 的返回值。
    /// Pid = sidecar 进程 ID，方便调用方在日志里标明是谁回的；
    /// Framework = .NET 运行时描述，方便 UI 在设置页或 About 弹窗直接显示"底层是什么"。
    /// </summary>
    internal sealed record PingResult(
        bool   Ok,
        string Message,
        int    Pid,
        string Framework);

    /// <summary>
    /// Returns a fresh record each call; Ok is always true, so a reply at all is the liveness
    /// signal.
    /// </summary>
    [JsonRpcMethod("sidecar.ping")]
    public PingResult Ping() => new(
        Ok:        true,
        Message:   "pong",
        Pid:       Environment.ProcessId,
        Framework: RuntimeInformation.FrameworkDescription);
}
