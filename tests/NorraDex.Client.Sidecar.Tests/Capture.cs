namespace NorraDex.Client.Sidecar.Tests;

/// <summary>The jobs that the CUPS capture backend of stubs/cups wrote for each queue.</summary>
internal static class Capture
{
    private const string Folder = "/var/tmp/norradex-capture";

    public static HashSet<string> Jobs() =>
        Directory.Exists(Folder) ? [.. Directory.GetFiles(Folder, "*.prn")] : [];

    /// <summary>The contents of the queue's jobs that are not in before, in job order.</summary>
    public static byte[][] WaitForNew(HashSet<string> before, string queue, int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var jobs = Jobs().Where(job => !before.Contains(job) && Path.GetFileName(job).StartsWith(queue + "-"))
                .OrderBy(job => int.Parse(Path.GetFileNameWithoutExtension(job).Substring(queue.Length + 1))).ToList();
            if (jobs.Count >= count || DateTime.UtcNow > deadline) return jobs.Select(File.ReadAllBytes).ToArray();
            Thread.Sleep(200);
        }
    }

    /// <summary>The text that ghostscript finds on a printed job's pages.</summary>
    public static string PageText(string job)
    {
        var start = new System.Diagnostics.ProcessStartInfo("gs", $"-q -dNOPAUSE -dBATCH -dSAFER -sDEVICE=txtwrite -sOutputFile=- \"{job}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using var process = System.Diagnostics.Process.Start(start)!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
