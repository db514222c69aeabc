/*
 * Drives the sidecar's serial devices over linked port pairs and listens at the far end of each:
 * the port list, customer display frames and cash drawer kicks. PeerPort keeps one background
 * reader per far end in a static map for the whole test run. Tests call Clear before a request and
 * Take after it, so only the bytes that request wrote are compared.
 */
using System.Collections.Concurrent;

namespace NorraDex.Client.Sidecar.Tests;

/// <summary>Serial ports, the customer display and the cash drawer on the socat stand-in ports.</summary>
public sealed class SerialDeviceTests : IDisposable
{
    private const string Port = "/dev/ttyUSB2";
    private readonly Sidecar sidecar = new();
    private readonly PeerPort peer = PeerPort.Of(Port);

    public void Dispose() => sidecar.Dispose();

    [Fact]
    public async Task Ports_list_holds_the_stand_in_ports_sorted_by_number()
    {
        var ports = (await sidecar.Call("system.serial-ports.list")).GetProperty("ports").EnumerateArray()
            .Select(port => port.GetProperty("portName").GetString()).ToList();
        Assert.Contains("/dev/ttyUSB2", ports);
        Assert.Contains("/dev/ttyUSB10", ports);
        // Ports sort by number: plain string order would put ttyUSB10 before ttyUSB2.
        Assert.True(ports.IndexOf("/dev/ttyUSB2") < ports.IndexOf("/dev/ttyUSB10"));
    }

    [Fact]
    public async Task Customer_display_writes_its_frames()
    {
        peer.Clear();
        // The é reaches the port as the single byte 0xE9 while € becomes '?'.
        await sidecar.Call("customerDisplay.show", new { comPort = Port, baudRate = 9600, lamp = 9, line1 = "Total é€", line2 = "12.00" });
        Assert.Equal(
            [0x0C, 0x1B, 0x73, 5, 0x01, 0x1B, 0x51, 0x41, .."Total "u8, 0xE9, (byte)'?', 0x0D, 0x1B, 0x51, 0x42, .."12.00"u8, 0x0D],
            peer.Take(23));

        await sidecar.Call("customerDisplay.show", new { comPort = Port, baudRate = 9600, lamp = -2, line1 = "Hi", line2 = "" });
        // An empty line2 sends no second-line frame.
        Assert.Equal([0x0C, 0x1B, 0x73, 0, 0x01, 0x1B, 0x51, 0x41, .."Hi"u8, 0x0D], peer.Take(11));

        // Another baud rate reopens the port.
        await sidecar.Call("customerDisplay.clear", new { comPort = Port, baudRate = 19200 });
        Assert.Equal([0x0C, 0x1B, 0x73, 0, 0x01], peer.Take(5));
    }

    [Fact]
    public async Task Customer_display_errors()
    {
        // No comPort gives 20101; a port that does not exist gives 20102 with that port echoed in
        // the data.
        Assert.Equal(20101, (await sidecar.Error("customerDisplay.show", new { baudRate = 9600, line1 = "x" })).ErrorCode);
        var error = await sidecar.Error("customerDisplay.clear", new { comPort = "/dev/ttyUSB99", baudRate = 9600 });
        Assert.Equal(20102, error.ErrorCode);
        Assert.Equal("/dev/ttyUSB99", Sidecar.Data(error).GetProperty("comPort").GetString());
    }

    [Fact]
    public async Task Cash_drawer_kicks_over_the_serial_port()
    {
        peer.Clear();
        var result = await sidecar.Call("cashDrawer.open", new { mode = "serial", comPort = Port, baudRate = 9600, kickBytes = new[] { 27, 112, 0, 25, 256, -1 } });
        Assert.Equal("serial", result.GetProperty("message").GetString());
        // Each kick value keeps only its low byte: 256 becomes 0x00 and -1 becomes 0xFF.
        Assert.Equal([0x1B, 0x70, 0x00, 0x19, 0x00, 0xFF], peer.Take(6));
    }

    [Fact]
    public async Task Cash_drawer_serial_errors()
    {
        // An empty kickBytes array or a missing comPort gives 20103; a port that does not exist
        // gives 20104.
        Assert.Equal(20103, (await sidecar.Error("cashDrawer.open", new { mode = "serial", comPort = Port, baudRate = 9600, kickBytes = Array.Empty<int>() })).ErrorCode);
        Assert.Equal(20103, (await sidecar.Error("cashDrawer.open", new { mode = "serial", baudRate = 9600, kickBytes = new[] { 27 } })).ErrorCode);
        Assert.Equal(20104, (await sidecar.Error("cashDrawer.open", new { mode = "serial", comPort = "/dev/ttyUSB99", baudRate = 9600, kickBytes = new[] { 27 } })).ErrorCode);
    }
}

/// <summary>The far end of a serial stand-in port: what the sidecar writes to the port arrives here.</summary>
internal sealed class PeerPort
{
    /// <summary>
    /// Keyed by port name, so test classes that ask for the same port share one reader; the
    /// reader's path is /tmp/ plus the port's file name and .peer, e.g. /tmp/ttyUSB2.peer.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PeerPort> Peers = new();
    private readonly List<byte> received = [];

    private PeerPort(string path)
    {
        // A buffer size of 1 turns off FileStream buffering, so each read is handed on at once;
        // the thread ends only when Read returns 0.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        new Thread(() =>
        {
            var buffer = new byte[256];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (received)
                {
                    received.AddRange(buffer.Take(count));
                    // Wakes any Take waiting for more bytes.
                    Monitor.PulseAll(received);
                }
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>One reader per port for the whole run, so that no two readers share its bytes.</summary>
    public static PeerPort Of(string port) => Peers.GetOrAdd(port, _ => new PeerPort("/tmp/" + Path.GetFileName(port) + ".peer"));

    public void Clear()
    {
        // Lets late bytes from an earlier request arrive before they are discarded.
        Thread.Sleep(200);
        lock (received) received.Clear();
    }

    /// <summary>Waits for count bytes and a little longer for any beyond them, and takes them all.</summary>
    public byte[] Take(int count)
    {
        // Waits up to 10 seconds in 100 ms slices; on timeout it returns whatever arrived, so the
        // test's byte comparison fails.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        lock (received)
        {
            while (received.Count < count && DateTime.UtcNow < deadline) Monitor.Wait(received, TimeSpan.FromMilliseconds(100));
        }
        // The extra 200 ms collects bytes beyond count, so an overlong write fails the comparison
        // instead of spilling into the next test.
        Thread.Sleep(200);
        lock (received)
        {
            var bytes = received.ToArray();
            received.Clear();
            return bytes;
        }
    }
}
