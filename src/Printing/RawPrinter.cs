/*
 * Sends a caller's bytes to a named printer as one spooler job of data type RAW, which the spooler
 * hands to the printer without rendering it through the driver. SendBytes opens the printer,
 * starts a document and a page, writes every byte, and ends the page and the document, in that
 * order. Each failing call is turned into a Win32Exception carrying that call's error code. Nested
 * try blocks make sure that a started document is always ended and that an opened printer is
 * always closed, whatever fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>Sends bytes to a Windows printer as one RAW document through the spooler.</summary>
internal static class RawPrinter
{
    /// <summary>Throws when a spooler call fails or not every byte was written.</summary>
    public static void SendBytes(string printerName, byte[] bytes, string documentName)
    {
        // The check comes before the try because a failed open gives no handle that could be
        // closed.
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) throw Failure(nameof(OpenPrinter), printerName);
        try
        {
            var info = new DocInfo1 { DocName = documentName, DataType = "RAW" };
            // The 1 is the level of DOC_INFO_1; the call gives a job identifier, or 0 on failure.
            if (StartDocPrinter(printer, 1, ref info) == 0) throw Failure(nameof(StartDocPrinter), printerName);
            try
            {
                if (!StartPagePrinter(printer)) throw Failure(nameof(StartPagePrinter), printerName);
                // WritePrinter can report success and still write fewer bytes than asked, so the
                // count is checked next.
                if (!WritePrinter(printer, bytes, bytes.Length, out var written)) throw Failure(nameof(WritePrinter), printerName);
                if (written != bytes.Length)
                    throw new IOException($"Only {written} of {bytes.Length} bytes were written to printer '{printerName}'.");
                if (!EndPagePrinter(printer)) throw Failure(nameof(EndPagePrinter), printerName);
            }
            catch
            {
                // The document is ended after a failure too, so the spooler does not keep it open.
                EndDocPrinter(printer);
                // The rethrow keeps the first exception. Its error code was read before
                // EndDocPrinter ran, so EndDocPrinter cannot change it.
                throw;
            }
            // On the success path the document is ended outside the catch, so a failure here is
            // reported and not hidden.
            if (!EndDocPrinter(printer)) throw Failure(nameof(EndDocPrinter), printerName);
        }
        finally
        {
            // Runs once OpenPrinter has succeeded, whether the job finished or failed.
            ClosePrinter(printer);
        }
    }

    /// <summary>
    /// Reads the error set by the failing call, which all declare SetLastError, so it must run
    /// before any other P/Invoke. On net48 it maps to GetLastWin32Error.
    /// </summary>
    private static Win32Exception Failure(string call, string printerName) =>
        new(Marshal.GetLastPInvokeError(), $"{call} failed for printer '{printerName}'.");

    /// <summary>
    /// The field order must match DOC_INFO_1W, because the struct is marshalled in sequence.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        /// <summary>
        /// Null prints to the printer's port and not to a file.
        /// </summary>
        public string? OutputFile;
        public string DataType;
    }

    /// <summary>
    /// A zero defaults pointer opens the printer with its default data type, device mode and
    /// access.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 info);

    [DllImport("winspool.drv", ExactSpelling = true, SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", ExactSpelling = true, SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", ExactSpelling = true, SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", ExactSpelling = true, SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", ExactSpelling = true, SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);
}
