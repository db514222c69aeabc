using System.IO.Ports;
using StreamJsonRpc;

namespace NorraDex.Client.Sidecar.Services;

/// <summary>
/// 读当前机器上的 COM / 串口列表。
///
/// 走 <see cref="SerialPort.GetPortNames" />，它会查 Windows 注册表里所有挂到 SERIALCOMM 下的端口名。
/// NorraDex 的调用频率（设置页一次问一次）足够低，每次都直接查。
///
/// 已知限制：
/// - GetPortNames 不会返回 Win11 上的 "USB Serial Device (COM9)" 之类 friendly name，只给端口名。
/// - GetPortNames 返回的顺序不是按端口号来的，"COM10" 可能排在 "COM2" 前面，前端容易看晕。
///   这里做个简单的“按数字后缀升序”排序，让 UI 上显示的顺序和 Windows 设备管理器一致。
/// </summary>
internal sealed class SerialPortsService
{
    /// <summary>单个端口条目。当前只有 PortName 一个字段。</summary>
    internal sealed record SerialPortEntry(string PortName);

    /// <summary>`system.serial-ports.list` 响应载荷。</summary>
    internal sealed record SerialPortsListResult(
        IReadOnlyList<SerialPortEntry> Ports);

    /// <summary>
    /// Wire name is fixed here so the method is exposed as system.serial-ports.list regardless of
    /// how the C# method is named.
    /// </summary>
    [JsonRpcMethod("system.serial-ports.list")]
    public SerialPortsListResult List()
    {
        // Blank names are dropped and case-insensitive duplicates collapsed before sorting; ties
        // on the number fall back to a name order, so the result is stable.
        List<SerialPortEntry> ports = SerialPort.GetPortNames()
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ExtractPortNumber)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(p => new SerialPortEntry(p))
            .ToList();

        return new SerialPortsListResult(ports);
    }

    /// <summary>
    /// 从端口名里摘出数字部分，用于“按端口号升序”排序。
    /// "COM1"  → 1
    /// "COM10" → 10
    /// "/dev/ttyUSB2" → 2（Linux / macOS）
    /// 摘不到数字就返回 int.MaxValue，让这种条目沉底。
    /// </summary>
    private static int ExtractPortNumber(string portName)
    {
        // All digits anywhere in the name are concatenated, so "COM1A2" sorts as 12; a digit run
        // too long for int fails TryParse and sinks like a name with no digits.
        string digits = new(portName.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out int n) ? n : int.MaxValue;
    }
}
