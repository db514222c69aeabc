/*
 * Runs the sidecar only when standard input is redirected, logs startup with the process id, then
 * runs a SidecarHost until it returns. The exit code is 2 for an unredirected console, 0 on normal
 * completion and 1 on any exception.
 */
using NorraDex.Client.Sidecar.Core;
using NorraDex.Client.Sidecar.Rpc;

namespace NorraDex.Client.Sidecar;

/// <summary>Entry point of the printing client sidecar (stdio JSON-RPC host).</summary>
internal static class Program
{
    internal static async Task<int> Main()
    {
        if (!Console.IsInputRedirected)
        {
            Console.Error.WriteLine(
                "NorraDex.Client.Sidecar must be launched by the NorraDex Electron host (stdio piped).");
            return 2;
        }

        SidecarLog.Info("starting", new { pid = Environment.ProcessId });

        try
        {
            // The using declaration disposes the host even when RunAsync throws, before the catch
            // logs the fatal error.
            using var host = new SidecarHost();
            await host.RunAsync().ConfigureAwait(false);
            SidecarLog.Info("exited");
            return 0;
        }
        catch (Exception ex)
        {
            SidecarLog.Error("fatal", new { error = ex.ToString() });
            return 1;
        }
    }
}
