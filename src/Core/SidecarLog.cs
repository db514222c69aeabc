using System.Text.Json;

namespace NorraDex.Client.Sidecar.Core;

/// <summary>
/// Log entries go to stderr, one JSON line each, because stdout carries the JSON-RPC frames.
/// </summary>
internal static class SidecarLog
{
    private static readonly object Gate = new();

    public static void Info(string message, object? data = null) => Write("info", message, data);

    public static void Warn(string message, object? data = null) => Write("warn", message, data);

    public static void Error(string message, object? data = null) => Write("error", message, data);

    private static void Write(string level, string message, object? data)
    {
        var line = JsonSerializer.Serialize(new { time = DateTime.UtcNow.ToString("O"), level, message, data });
        lock (Gate) Console.Error.WriteLine(line);
    }
}
