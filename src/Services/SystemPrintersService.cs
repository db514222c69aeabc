/*
 * Lists installed printer names and marks as default the one whose name matches a freshly created
 * PrinterSettings' PrinterName.
 */
using System.Drawing.Printing;
using StreamJsonRpc;

namespace NorraDex.Client.Sidecar.Services;

/// <summary>
/// 读本机已安装的打印机列表。
///
/// 用 .NET 传统的 System.Drawing.Printing.PrinterSettings.InstalledPrinters，
/// 只回显打印机名字，并标出哪一台是默认打印机。
///
/// 调用频率极低（每打开设置页一次），InstalledPrinters 的轻量枚举足够。
/// </summary>
internal sealed class SystemPrintersService
{
    /// <summary>单个打印机条目。Name 永远是非空字符串；IsDefault 标识是否为 Windows 默认打印机。</summary>
    internal sealed record PrinterEntry(string Name, bool IsDefault);

    /// <summary>`system.printers.list` 的响应载荷。</summary>
    internal sealed record PrintersListResult(IReadOnlyList<PrinterEntry> Printers);

    [JsonRpcMethod("system.printers.list")]
    public PrintersListResult List()
    {
        // 默认打印机的名字：新建的 PrinterSettings 的 PrinterName 就是用户默认打印机，所以可以用它当判定。
        string? defaultName = null;
        // If reading the name fails, defaultName stays null and every entry is reported with
        // IsDefault false.
        try
        {
            defaultName = new PrinterSettings().PrinterName;
        }
        catch
        {
            // 读 PrinterName 抛异常时吞掉，让列表照常返回。
        }

        var list = new List<PrinterEntry>();
        foreach (var name in PrinterSettings.InstalledPrinters)
        {
            // Non-string or blank entries are skipped, so every returned Name has visible text.
            if (name is not string s || string.IsNullOrWhiteSpace(s)) continue;
            // The match is ordinal and case-sensitive, so a name that differs only in case is not
            // marked as default.
            bool isDefault = defaultName is not null
                             && string.Equals(s, defaultName, StringComparison.Ordinal);
            list.Add(new PrinterEntry(s, isDefault));
        }

        return new PrintersListResult(list);
    }
}
