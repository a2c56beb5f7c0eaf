/*
 * Talks to a local core service over named pipes. CoreClient sends HttpClient traffic through a
 * per-user pipe named with the caller's SID, so the host name in the base address is never
 * resolved. Request turns each response into a JsonElement or an IOException. EmergencyStop uses a
 * separate fixed pipe and exchanges one line of JSON. JsonValues reads fields leniently, returning
 * empty defaults instead of throwing on missing or mistyped values.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Belsatra;

public sealed class CoreClient : IDisposable
{
    private readonly HttpClient httpClient;
    private readonly string userSid;

    public CoreClient()
    {
        // The constructor fails when the current token has no user SID, since the pipe name needs
        // it.
        userSid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("Windows user identity is unavailable.");
        // The proxy is off because every connection goes through ConnectToCore rather than the
        // network.
        var handler = new SocketsHttpHandler { UseProxy = false, ConnectCallback = ConnectToCore };
        httpClient = new HttpClient(handler) { BaseAddress = new Uri("http://core/"), Timeout = TimeSpan.FromSeconds(95) };
    }

    private async ValueTask<Stream> ConnectToCore(SocketsHttpConnectionContext _, CancellationToken token)
    {
        // Identification level lets the server learn the client's identity without acting as it.
        var stream = new NamedPipeClientStream(".", @"Belsatra.Core.v1\" + userSid, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        // The connect waits up to 3000 ms; on timeout, cancellation or failure the pipe is
        // disposed before the exception is rethrown.
        try { await stream.ConnectAsync(3000, token); return stream; }
        catch { await stream.DisposeAsync(); throw; }
    }

    public async Task<JsonElement> Request(string method, string path, object body = null, CancellationToken cancellationToken = default, Dictionary<string, string> headers = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (headers != null) foreach (var x in headers) request.Headers.Add(x.Key, x.Value);
        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
        byte[] data = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // The limit is 2 MiB, checked only after the whole body has been read.
        if (data.Length > 2097152) throw new IOException("Core response was too large.");
        // A success with an empty body or the text "handled" yields a default JsonElement whose
        // ValueKind is Undefined.
        if (response.IsSuccessStatusCode && (data.Length == 0 || Encoding.UTF8.GetString(data).Trim() == "handled")) return default;
        var value = default(JsonElement);
        try { if (data.Length != 0) value = JsonDocument.Parse(data).RootElement.Clone(); }
        catch (JsonException) { if (response.IsSuccessStatusCode) throw new IOException("Core returned an unexpected response."); }
        if (!response.IsSuccessStatusCode)
        {
            string message = JsonValues.Text(value, "message");
            // For example, a failed response with body "busy" has no JSON message, so "busy" is
            // the text passed on.
            if (message.Length == 0) message = Encoding.UTF8.GetString(data).Trim();
            throw new IOException(Presentation.Error(message));
        }
        return value;
    }

    public async Task EmergencyStop()
    {
        using var stream = new NamedPipeClientStream(".", @"Belsatra.Emergency.v1\", PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await stream.ConnectAsync(3000, cancellation.Token);
        await stream.WriteAsync(Encoding.UTF8.GetBytes("{\"action\":\"stop\"}"), cancellation.Token);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string line = await reader.ReadLineAsync(cancellation.Token);
        // Only the first line of the reply is read; a stream that ends with no data, or a line
        // over 1048576 characters, fails.
        if (line == null || line.Length > 1048576) throw new IOException("Emergency stop response was invalid.");
        var value = JsonDocument.Parse(line).RootElement;
        // The call fails unless "handled" is JSON true and "error" is not true.
        if (!value.Flag("handled") || value.Flag("error")) throw new IOException(Presentation.Error(value.Text("message")));
    }

    public void Dispose() => httpClient.Dispose();
}

public static class JsonValues
{
    public static string Text(this JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";
    public static bool Flag(this JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.True;
    public static long Number(this JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.Number && x.TryGetInt64(out long y) ? y : 0;
    public static JsonElement Field(this JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var x) ? x : default;
    public static IEnumerable<JsonElement> Items(this JsonElement value) =>
        value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : Array.Empty<JsonElement>();
}
