/*
 * Builds byte frames for a serial pole display and writes them through the shared
 * SerialPortManager. Show clears the screen, sends a lamp command, writes the top line and
 * optionally the bottom line. ClearDisplay sends only the clear byte and a lamp command with value
 * 0. A blank port fails with code 20101 before any frame is built. Write failures become code
 * 20102, with the port name as error data.
 */
using System.Text;
using NorraDex.Client.Sidecar.Serial;
using StreamJsonRpc;

namespace NorraDex.Client.Sidecar.Services;

/// <summary>Customer-facing pole display over a serial port (ESC s lamp, ESC Q A/B lines).</summary>
internal sealed class CustomerDisplayService
{
    private const byte Clear = 0x0C;
    private const byte Cr = 0x0D;
    private const int PortRequiredError = 20101;
    private const int DisplayFailedError = 20102;
    private static readonly byte[] EscLamp = [0x1B, 0x73];
    private static readonly byte[] EscLineTop = [0x1B, 0x51, 0x41];
    private static readonly byte[] EscLineBottom = [0x1B, 0x51, 0x42];
    private static readonly Encoding DisplayEncoding = Encoding.Latin1;

    [JsonRpcMethod("customerDisplay.show")]
    public ShowResult Show(ShowParams req)
    {
        RequirePort(req.ComPort);
        var frame = BuildFrame(req.Lamp, req.Line1 ?? string.Empty, req.Line2);
        WriteOrThrow(req.ComPort!, req.BaudRate, frame);
        return new ShowResult(true);
    }

    [JsonRpcMethod("customerDisplay.clear")]
    public ShowResult ClearDisplay(ClearParams req)
    {
        RequirePort(req.ComPort);
        var frame = new List<byte> { Clear };
        AppendLamp(frame, 0);
        WriteOrThrow(req.ComPort!, req.BaudRate, frame.ToArray());
        return new ShowResult(true);
    }

    private static byte[] BuildFrame(int lamp, string line1, string? line2)
    {
        // Example: lamp 2, line1 "AB" and no line2 give 0C 1B 73 02 01 1B 51 41 41 42 0D.
        var frame = new List<byte> { Clear };
        AppendLamp(frame, lamp);
        AppendLine(frame, EscLineTop, line1);
        // A null or empty line2 omits the bottom-line command. Show turns a null line1 into an
        // empty string, so the top-line command is always sent.
        if (!string.IsNullOrEmpty(line2))
            AppendLine(frame, EscLineBottom, line2);
        return frame.ToArray();
    }

    private static void AppendLamp(List<byte> frame, int lamp)
    {
        frame.AddRange(EscLamp);
        // Lamp values are clamped to 0 to 5, so 9 is sent as 5 and -3 as 0. The 0x01 byte follows
        // every lamp value.
        frame.Add((byte)Math.Clamp(lamp, 0, 5));
        frame.Add(0x01);
    }

    private static void AppendLine(List<byte> frame, byte[] prefix, string text)
    {
        frame.AddRange(prefix);
        // Latin-1 encodes each character as exactly one byte. Characters outside its range are
        // handled by the encoder's fallback.
        frame.AddRange(DisplayEncoding.GetBytes(text));
        frame.Add(Cr);
    }

    private static void RequirePort(string? comPort)
    {
        if (string.IsNullOrWhiteSpace(comPort))
            throw new LocalRpcException("comPort is required") { ErrorCode = PortRequiredError };
    }

    private static void WriteOrThrow(string comPort, int baudRate, byte[] frame)
    {
        try
        {
            SerialPortManager.Shared.WriteBytes(comPort, baudRate, frame);
        }
        catch (Exception ex)
        {
            throw new LocalRpcException(ex.Message)
            {
                ErrorCode = DisplayFailedError,
                ErrorData = new { comPort },
            };
        }
    }

    internal sealed record ShowParams(string? ComPort, int BaudRate, int Lamp, string? Line1, string? Line2);

    internal sealed record ClearParams(string? ComPort, int BaudRate);

    internal sealed record ShowResult(bool Ok);
}
