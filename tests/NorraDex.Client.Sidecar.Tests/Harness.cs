using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorraDex.Client.Sidecar.Tests;

/// <summary>
/// The built sidecar started by the README's start command with piped stdio, and a JSON-RPC
/// client with SidecarHost's framing and formatter options.
/// </summary>
public sealed class Sidecar : IDisposable
{
    public static readonly string Repository = FindRepository();
    /// <summary>The build output beside the tests, which holds the sidecar and its stand-ins.</summary>
    public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

    private readonly Process process;
    private readonly ClientRpc rpc;

    public Sidecar()
    {
        var start = new ProcessStartInfo("bash", Path.Combine(Repository, "stubs", "sidecar.sh"))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.EnvironmentVariables["NORRADEX_SIDECAR_DIR"] = Output;
        process = Process.Start(start)!;
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Log.Enqueue(e.Data); };
        process.BeginErrorReadLine();
        var formatter = new SystemTextJsonFormatter
        {
            JsonSerializerOptions =
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            }
        };
        rpc = new ClientRpc(new HeaderDelimitedMessageHandler(process.StandardInput.BaseStream, process.StandardOutput.BaseStream, formatter));
        rpc.AddLocalRpcTarget(new NotificationSink(Notifications));
        rpc.StartListening();
    }

    /// <summary>The sidecar's stderr lines.</summary>
    public ConcurrentQueue<string> Log { get; } = new();

    /// <summary>Notifications from the sidecar: method name and params.</summary>
    public BlockingCollection<(string Method, JsonElement Params)> Notifications { get; } = new();

    /// <summary>A request whose params array holds the request object, if any.</summary>
    public Task<JsonElement> Call(string method, params object[] request) =>
        rpc.InvokeWithCancellationAsync<JsonElement>(method, request, new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

    /// <summary>The error a call ends with; fails when it succeeds.</summary>
    public async Task<RemoteInvocationException> Error(string method, params object[] request) =>
        await Assert.ThrowsAsync<RemoteInvocationException>(() => Call(method, request));

    /// <summary>An error's data as it came over the wire.</summary>
    public static JsonElement Data(RemoteInvocationException error) => (JsonElement)error.DeserializedErrorData!;

    public void Dispose()
    {
        rpc.Dispose();
        if (!process.WaitForExit(10000)) process.Kill();
        process.Dispose();
    }

    private static string FindRepository()
    {
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "sidecar.sh"))) directory = directory.Parent!;
        return directory.FullName;
    }

    /// <summary>Reads error data as the JSON it is, not as exception details.</summary>
    private sealed class ClientRpc(IJsonRpcMessageHandler handler) : JsonRpc(handler)
    {
        protected override Type GetErrorDetailsDataType(JsonRpcError error) => typeof(JsonElement);
    }

    private sealed class NotificationSink(BlockingCollection<(string, JsonElement)> notifications)
    {
        [JsonRpcMethod("fastreport.designer.saved", UseSingleObjectParameterDeserialization = true)]
        public void Saved(JsonElement payload) => notifications.Add(("fastreport.designer.saved", payload));

        [JsonRpcMethod("fastreport.designer.closed", UseSingleObjectParameterDeserialization = true)]
        public void Closed(JsonElement payload) => notifications.Add(("fastreport.designer.closed", payload));
    }
}
