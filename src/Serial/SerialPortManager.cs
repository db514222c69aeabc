/*
 * Keeps one open SerialPort per port name in a single process-wide shared instance, so repeated
 * writes reuse the same handle. Every access to the dictionary happens under one lock: WriteBytes
 * takes it, GetOrOpen reuses or reopens the cached port inside it, and Close drops the port from
 * the map after a failed write.
 */
using System.Collections.Concurrent;
using System.IO.Ports;

namespace NorraDex.Client.Sidecar.Serial;

/// <summary>
/// 管理本进程打开过的串口，避免客显 / 钱箱 / 称重每次操作都独占-释放导致互相抢占。
///
/// 方法调用可能并发进来，用 <see cref="_ports"/> + lock 保证"同一个 COM 口同一时间只有一个串口流"。
///
/// 这个类只负责"打开 + 写"，不负责解析回包。
/// </summary>
internal sealed class SerialPortManager : IDisposable
{
    public static readonly SerialPortManager Shared = new();

    private readonly object _gate = new();
    /// <summary>
    /// Port names compare case-insensitively, so "com3" and "COM3" share one entry.
    /// </summary>
    private readonly Dictionary<string, SerialPort> _ports = new(StringComparer.OrdinalIgnoreCase);

    /// 向指定串口写字节。COM 口首次访问会懒创建；波特率变化或端口已关闭会重开。
    public void WriteBytes(string portName, int baudRate, byte[] data)
    {
        if (string.IsNullOrWhiteSpace(portName)) throw new ArgumentException("portName is required", nameof(portName));
        // An empty payload returns before any port is opened.
        if (data.Length == 0) return;

        lock (_gate)
        {
            var port = GetOrOpen(portName, baudRate);
            try
            {
                port.Write(data, 0, data.Length);
            }
            catch
            {
                // 写失败就关掉，下次调用会重新打开：USB-Serial 热插拔很常见。
                Close(portName);
                throw;
            }
        }
    }

    private SerialPort GetOrOpen(string portName, int baudRate)
    {
        if (_ports.TryGetValue(portName, out var existing))
        {
            // A port cached at a different baud rate, for example 9600 when 115200 is asked for,
            // is disposed and opened again.
            if (existing.IsOpen && existing.BaudRate == baudRate) return existing;
            Close(portName);
        }

        var port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            // 极短超时：驱动层一卡死就放弃，别阻塞 POS 收银线程。
            WriteTimeout = 500,
            ReadTimeout  = 500
        };
        port.Open();
        _ports[portName] = port;
        return port;
    }

    private void Close(string portName)
    {
        // Removing before disposing leaves no stale entry even when Dispose throws.
        if (_ports.Remove(portName, out var port))
        {
            try { port.Dispose(); } catch { /* 已经 Close 过就不再管 */ }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var port in _ports.Values)
                try { port.Dispose(); } catch { }
            _ports.Clear();
        }
    }
}
