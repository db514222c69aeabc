using System.Drawing.Printing;
using System.Runtime.CompilerServices;
using FastReport;
using FastReport.Utils;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>
/// Connects ZxingBarcodeObject to the report engine and tells it the dot resolution that barcodes
/// are laid out for.
/// </summary>
internal static class ZxingBarcodeRuntime
{
    internal sealed record Resolution(float X, float Y, bool Estimated);

    private sealed record Attachment(bool Printing, string? PrinterName, bool TidyNativePage);

    private static readonly ConditionalWeakTable<Report, Attachment> Attachments = new();

    /// <summary>Used where no printer can be read: 203 × 203 dpi, marked estimated.</summary>
    internal static Resolution PreviewResolution { get; } = new(203, 203, true);

    /// <summary>Makes ZxingBarcodeObject known to the engine, so that templates holding one load.</summary>
    internal static void Register() => RegisteredObjects.Add(typeof(ZxingBarcodeObject));

    /// <summary>
    /// Records how the report is output. printing: it goes to a printer, the default one when it
    /// selects none. printerName: the printer to read instead of the one the report selects.
    /// tidyNativePage: its pages are printed natively at the device's resolution, so barcodes are
    /// placed on whole device dots.
    /// </summary>
    internal static void Attach(Report report, bool printing = false, string? printerName = null, bool tidyNativePage = false)
    {
        Attachments.Remove(report);
        Attachments.Add(report, new Attachment(printing, printerName, tidyNativePage));
    }

    internal static bool TidiesNativePage(Report? report) =>
        report is not null && Attachments.TryGetValue(report, out var attachment) && attachment.TidyNativePage;

    /// <summary>The selected printer's resolution where it can be read, else PreviewResolution.</summary>
    internal static Resolution GetResolution(Report? report)
    {
        Attachment? attachment = null;
        if (report is not null) Attachments.TryGetValue(report, out attachment);
        var printerName = attachment?.PrinterName ?? report?.PrintSettings.Printer;
        if (string.IsNullOrWhiteSpace(printerName) && attachment?.Printing != true) return PreviewResolution;
        var printer = new PrinterSettings();
        if (!string.IsNullOrWhiteSpace(printerName)) printer.PrinterName = printerName;
        if (!printer.IsValid) return PreviewResolution;
        var resolution = printer.DefaultPageSettings.PrinterResolution;
        return resolution.X > 0 && resolution.Y > 0 ? new Resolution(resolution.X, resolution.Y, false) : PreviewResolution;
    }
}
