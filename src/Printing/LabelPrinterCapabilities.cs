/*
 * Takes a snapshot of a named printer's copy limit, default and offered paper source kinds and
 * duplex mode as raw values, for checking a template's eligibility for driver copies.
 */
using System.Drawing.Printing;

namespace NorraDex.Client.Sidecar.Printing;

internal sealed record LabelPrinterCapabilities(
    int MaximumCopies,
    int DefaultPaperSource,
    int[] PaperSources,
    Duplex Duplex)
{
    internal static LabelPrinterCapabilities Read(string printerName)
    {
        var printer = new PrinterSettings { PrinterName = printerName };
        return new LabelPrinterCapabilities(
            printer.MaximumCopies,
            printer.DefaultPageSettings.PaperSource.RawKind,
            printer.PaperSources.Cast<PaperSource>().Select(source => source.RawKind).ToArray(),
            printer.Duplex);
    }
}
