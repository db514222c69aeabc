/*
 * Drives the sidecar's designer over JSON-RPC and xdotool. A test opens a session, finds the
 * designer window by its title, presses ctrl+s and then Escape, and checks the saved and closed
 * notifications that arrive on the Sidecar's queue, saved before closed. It then loads the written
 * file back. Each test instance starts its own sidecar process and gets its own temp folder, and
 * Dispose removes both.
 */
using System.Diagnostics;
using System.Text.Json;
using FastReport;

namespace NorraDex.Client.Sidecar.Tests;

/// <summary>The designer window on the Xvfb display, driven by xdotool.</summary>
public sealed class DesignerTests : IDisposable
{
    private readonly Sidecar sidecar = new();
    private readonly string folder = Path.Combine(Path.GetTempPath(), "norradex-designer-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        sidecar.Dispose();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private static string Xdotool(params string[] arguments)
    {
        // Each argument is wrapped in double quotes, so a window title with spaces stays one
        // xdotool argument.
        var start = new ProcessStartInfo("xdotool", string.Join(" ", arguments.Select(argument => "\"" + argument + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        // When DISPLAY is unset, :99 is used, the Xvfb display named in the class summary.
        start.EnvironmentVariables["DISPLAY"] = Environment.GetEnvironmentVariable("DISPLAY") ?? ":99";
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously before waiting, so a full pipe cannot block
        // xdotool from exiting.
        var output = process.StandardOutput.ReadToEndAsync();
        // A hung xdotool fails the test within 20 seconds, and the message names the command.
        Assert.True(process.WaitForExit(20000), "xdotool " + string.Join(" ", arguments));
        // Trimming drops the trailing newline, so a window id can be passed straight to the next
        // command.
        return output.Result.Trim();
    }

    private (string Method, JsonElement Params) Next()
    {
        // Blocks for up to 20 seconds waiting for the next queued notification, and fails the test
        // if none arrives.
        Assert.True(sidecar.Notifications.TryTake(out var notification, TimeSpan.FromSeconds(20)), "no notification");
        return notification;
    }

    [Fact]
    public async Task Designer_opens_a_new_template_saves_it_and_closes()
    {
        // Neither the folder nor the file exists yet, so the session starts from a new template.
        var frxPath = Path.Combine(folder, "new", "label.frx");
        var opened = await sidecar.Call("fastreport.designer.open", new { frxPath, language = "en", previewItems = new[] { new { product = new { name = "Cola" }, copies = 2 } } });
        var sessionId = opened.GetProperty("sessionId").GetString();
        // --sync waits until a window with this title exists. When several match, only the first
        // id is used.
        var window = Xdotool("search", "--sync", "--name", "Report Designer - label.frx").Split('\n')[0];
        // Later than the save debounce after the empty template was written.
        Thread.Sleep(1000);
        Xdotool("windowfocus", "--sync", window);
        // Taken before the keystroke, so savedAt must fall between this time and the file's last
        // write time.
        var pressed = DateTime.UtcNow;
        Xdotool("key", "ctrl+s");
        var saved = Next();
        Assert.Equal("fastreport.designer.saved", saved.Method);
        Assert.Equal(sessionId, saved.Params.GetProperty("sessionId").GetString());
        // RoundtripKind keeps the UTC kind, so the comparison with UTC times is like for like.
        var savedAt = DateTime.Parse(saved.Params.GetProperty("savedAt").GetString()!, null, System.Globalization.DateTimeStyles.RoundtripKind);
        Assert.InRange(savedAt, pressed, File.GetLastWriteTimeUtc(frxPath));

        // Escape ends the session; didSave is expected true because of the earlier ctrl+s.
        Xdotool("key", "Escape");
        var closed = Next();
        Assert.Equal("fastreport.designer.closed", closed.Method);
        Assert.Equal(sessionId, closed.Params.GetProperty("sessionId").GetString());
        Assert.True(closed.Params.GetProperty("didSave").GetBoolean());
        Assert.False(closed.Params.TryGetProperty("error", out _));
        using var report = new Report();
        report.Load(frxPath);
        // The file written by the designer must load and declare a Product source with a
        // barcodeOrSku column.
        Assert.Contains(report.GetDataSource("Product")!.Columns.Cast<FastReport.Data.Column>(), column => column.Name == "barcodeOrSku");
    }

    [Fact]
    public async Task Designer_open_errors()
    {
        // A request without frxPath is expected to fail with 20001.
        Assert.Equal(20001, (await sidecar.Error("fastreport.designer.open", new { language = "en" })).ErrorCode);
        Directory.CreateDirectory(folder);
        var frxPath = Path.Combine(folder, "corrupt.frx");
        // Truncated XML, which is expected to fail with 20004 instead.
        File.WriteAllText(frxPath, "<Report><ReportPage");
        Assert.Equal(20004, (await sidecar.Error("fastreport.designer.open", new { frxPath })).ErrorCode);
        // Neither failed open may send a notification; the queue is watched for one second.
        Assert.False(sidecar.Notifications.TryTake(out _, TimeSpan.FromSeconds(1)));
    }
}
