/*
 * Exposes one JSON-RPC method that sends caller-supplied kick bytes to a cash drawer. The bytes go
 * either to a serial port through the shared SerialPortManager or to a named printer through
 * RawPrinter. Missing or empty parameters fail with code 20103. Any other failure during sending
 * is rewrapped as code 20104, with the full exception text as error data.
 */
using NorraDex.Client.Sidecar.Printing;
using NorraDex.Client.Sidecar.Serial;
using StreamJsonRpc;

namespace NorraDex.Client.Sidecar.Services;

/// <summary>Cash drawer kick over printer (raw) or serial port.</summary>
internal sealed class CashDrawerService
{
    private const int InvalidParamsError = 20103;
    private const int OpenFailedError = 20104;

    [JsonRpcMethod("cashDrawer.open")]
    public OpenResult Open(OpenParams req)
    {
        // A null list counts as empty. Each int keeps only its low 8 bits, so 256 becomes 0x00 and
        // -1 becomes 0xFF.
        var bytes = (req.KickBytes ?? [])
            .Select(b => (byte)(b & 0xFF))
            .ToArray();
        if (bytes.Length == 0)
            throw new LocalRpcException("kickBytes is required and must be non-empty") { ErrorCode = InvalidParamsError };

        // Any mode other than "serial" in any letter case, including null, falls through to
        // printer mode.
        var isSerial = string.Equals(req.Mode, "serial", StringComparison.OrdinalIgnoreCase);

        try
        {
            if (isSerial)
            {
                if (string.IsNullOrWhiteSpace(req.ComPort))
                    throw new LocalRpcException("comPort is required for serial mode") { ErrorCode = InvalidParamsError };
                SerialPortManager.Shared.WriteBytes(req.ComPort!, req.BaudRate, bytes);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(req.PrinterName))
                    throw new LocalRpcException("printerName is required for printer mode") { ErrorCode = InvalidParamsError };
                RawPrinter.SendBytes(req.PrinterName!, bytes, "NorraDex Cash Drawer");
            }
        }
        catch (LocalRpcException)
        {
            // Rethrowing here keeps the parameter error codes from being rewrapped as
            // OpenFailedError by the general catch below.
            throw;
        }
        catch (Exception ex)
        {
            throw new LocalRpcException(ex.Message)
            {
                ErrorCode = OpenFailedError,
                ErrorData = ex.ToString(),
            };
        }

        return new OpenResult(true, isSerial ? "serial" : "printer");
    }

    internal sealed record OpenParams(
        string Mode,
        string? PrinterName,
        string? ComPort,
        int BaudRate,
        IReadOnlyList<int> KickBytes);

    internal sealed record OpenResult(bool Ok, string Message);
}
