/*
 * Runs a Windows GDI print job for labels by hand. OnStartPrint builds a device context from the
 * printer's DEVMODE and starts the document. OnStartPage resets the DC only when the captured
 * LabelPageSettings differ from the last ones applied. OnEndPage and OnEndPrint then close the
 * page and end or abort the document. The DEVMODE, DC, Graphics and started flags are shared, so
 * calls must come as start print, paired start and end page, then end print, and Dispose releases
 * whatever is left.
 */
namespace NorraDex.Client.Sidecar.Printing;

using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

internal sealed class LabelPrintController(Func<Duplex> readDuplex) : PrintController, IDisposable
{
    private LabelPrinterNative.DeviceMode? mode;
    private LabelPrinterNative.DeviceContext? device;
    private Graphics? graphics;
    private LabelPageSettings? appliedSettings;
    private bool documentStarted;
    private bool pageStarted;
    private bool used;
    /// <summary>
    /// These count DC resets and started pages; for example, three pages with identical settings
    /// give 1 and 3.
    /// </summary>
    internal int SettingsApplied { get; private set; }
    internal int PagesStarted { get; private set; }

    public override void OnStartPrint(PrintDocument document, PrintEventArgs e)
    {
        if (used)
            throw new InvalidOperationException("Each label print job requires a new controller.");
        used = true;
        if (document.OriginAtMargins)
            throw new InvalidOperationException("Label margins are handled by the FastReport page renderer.");
        try
        {
            var page = document.DefaultPageSettings;
            // Reassigning each property to itself stores its current value in the page settings
            // before GetHdevmode builds the DEVMODE from them.
            page.Color = page.Color;
            page.PrinterResolution = page.PrinterResolution;
            page.PaperSource = page.PaperSource;
            base.OnStartPrint(document, e);
            mode = new LabelPrinterNative.DeviceMode(document.PrinterSettings.GetHdevmode(page));
            device = new LabelPrinterNative.DeviceContext(WithMode(pointer =>
                LabelPrinterNative.CreateDC("WINSPOOL", document.PrinterSettings.PrinterName, null, pointer)));
            if (device.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError());
            // With PrintToFile set, output goes to the named file, or to the FILE: port when no
            // name is given; null keeps the printer's own port.
            var info = new LabelPrinterNative.DocumentInfo
            {
                Size = Marshal.SizeOf<LabelPrinterNative.DocumentInfo>(),
                Name = document.DocumentName,
                Output = document.PrinterSettings.PrintToFile
                    ? string.IsNullOrEmpty(document.PrinterSettings.PrintFileName) ? "FILE:" : document.PrinterSettings.PrintFileName
                    : null
            };
            CheckResult(LabelPrinterNative.StartDoc(device, ref info));
            documentStarted = true;
        }
        catch
        {
            // Any failure releases the partial state and still runs the base end-print, so a
            // failed start leaves no open DC or document behind.
            Dispose();
            base.OnEndPrint(document, e);
            throw;
        }
    }

    public override Graphics OnStartPage(PrintDocument document, PrintPageEventArgs e)
    {
        if (!documentStarted || device is null || mode is null || pageStarted)
            throw new InvalidOperationException("Invalid label print page lifecycle.");
        var desired = LabelPageSettings.Capture(e.PageSettings, readDuplex());
        // Record equality compares all ten captured fields. Because appliedSettings starts as
        // null, the first page always applies its settings.
        if (appliedSettings != desired)
        {
            // The page's settings are written into the shared DEVMODE, and the DC is reset with it
            // before StartPage opens the page.
            e.PageSettings.CopyToHdevmode(mode.DangerousGetHandle());
            var result = WithMode(pointer => LabelPrinterNative.ResetDC(device, pointer));
            if (result == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastPInvokeError());
            device.UpdateAfterReset(result);
            appliedSettings = desired;
            SettingsApplied++;
        }
        CheckResult(LabelPrinterNative.StartPage(device));
        pageStarted = true;
        PagesStarted++;
        graphics = Graphics.FromHdc(device.DangerousGetHandle());
        return graphics;
    }

    public override void OnEndPage(PrintDocument document, PrintPageEventArgs e)
    {
        if (!pageStarted || device is null)
            throw new InvalidOperationException("No active label print page.");
        try
        {
            CheckResult(LabelPrinterNative.EndPage(device));
            // pageStarted is cleared only when EndPage succeeds, so a failed page makes OnEndPrint
            // abort the document.
            pageStarted = false;
        }
        finally
        {
            graphics?.Dispose();
            graphics = null;
        }
    }

    public override void OnEndPrint(PrintDocument document, PrintEventArgs e)
    {
        try
        {
            graphics?.Dispose();
            graphics = null;
            if (documentStarted && device is not null)
            {
                // A cancelled job, or one left with an open page, is aborted instead of ended.
                // Success clears documentStarted so Dispose does not abort again, while a failure
                // leaves it set for Dispose to retry the abort.
                var result = e.Cancel || pageStarted
                    ? LabelPrinterNative.AbortDoc(device)
                    : LabelPrinterNative.EndDoc(device);
                if (result > 0) documentStarted = false;
                CheckResult(result);
            }
        }
        finally
        {
            // The nested finally runs the base end-print even if releasing the handles throws.
            try { Dispose(); }
            finally { base.OnEndPrint(document, e); }
        }
    }

    public void Dispose()
    {
        graphics?.Dispose();
        graphics = null;
        // The abort result is ignored so Dispose always goes on to release the DC and the DEVMODE.
        if (documentStarted && device is { IsInvalid: false, IsClosed: false })
            _ = LabelPrinterNative.AbortDoc(device);
        documentStarted = false;
        pageStarted = false;
        device?.Dispose();
        device = null;
        mode?.Dispose();
        mode = null;
        appliedSettings = null;
    }

    /// <summary>
    /// Locks the DEVMODE memory to hand its pointer to a native call and unlocks it in every case;
    /// mode must already be set.
    /// </summary>
    private IntPtr WithMode(Func<IntPtr, IntPtr> action)
    {
        var pointer = LabelPrinterNative.GlobalLock(mode!);
        if (pointer == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastPInvokeError());
        try { return action(pointer); }
        finally { LabelPrinterNative.GlobalUnlock(mode!); }
    }

    private static void CheckResult(int result)
    {
        // Spooler calls return a positive value on success, so zero or below is raised as the last
        // P/Invoke error.
        if (result <= 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
    }
}

/// <summary>
/// Holds the page values that decide whether the DC needs a reset between pages.
/// </summary>
internal readonly record struct LabelPageSettings(
    int PaperKind,
    int Width,
    int Height,
    bool Landscape,
    int PaperSource,
    bool Color,
    PrinterResolutionKind ResolutionKind,
    int ResolutionX,
    int ResolutionY,
    Duplex Duplex)
{
    internal static LabelPageSettings Capture(PageSettings page, Duplex duplex)
    {
        var paper = page.PaperSize;
        var resolution = page.PrinterResolution;
        return new(
            paper.RawKind,
            paper.Width,
            paper.Height,
            page.Landscape,
            page.PaperSource.RawKind,
            page.Color,
            resolution.Kind,
            resolution.X,
            resolution.Y,
            duplex);
    }
}
