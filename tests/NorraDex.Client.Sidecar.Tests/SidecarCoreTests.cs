/*
 * Checks the sidecar process itself: its ping reply and its refusal to run without piped standard
 * input.
 */
using System.Diagnostics;

namespace NorraDex.Client.Sidecar.Tests;

public sealed class SidecarCoreTests
{
    [Fact]
    public async Task Ping_answers_pong_with_its_pid_and_framework()
    {
        using var sidecar = new Sidecar();
        var result = await sidecar.Call("sidecar.ping");
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal("pong", result.GetProperty("message").GetString());
        Assert.True(result.GetProperty("pid").GetInt32() > 0);
        // The framework string shows the sidecar runs on Mono.
        Assert.Contains("Mono", result.GetProperty("framework").GetString());
    }

    [Fact]
    public void Without_piped_stdin_it_exits_with_2()
    {
        // script gives the sidecar a terminal for its stdin.
        var start = new ProcessStartInfo("script", $"-qec \"bash {Path.Combine(Sidecar.Repository, "stubs", "sidecar.sh")}\" /dev/null")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        // script -qec runs the stub under a pseudo-terminal, passing its exit code back and
        // writing its typescript to /dev/null; NORRADEX_SIDECAR_DIR points the stub at
        // Sidecar.Output.
        start.EnvironmentVariables["NORRADEX_SIDECAR_DIR"] = Sidecar.Output;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Exit code 2 and a message mentioning piped stdio are the refusal.
        Assert.Equal(2, process.ExitCode);
        Assert.Contains("stdio piped", output);
    }
}
