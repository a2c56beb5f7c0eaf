// Stand-in for the Belsatra core service, not the real one. The real core runs the tunnel engine
// and talks to the account server; neither is here. This program answers the client's calls over
// the same named pipes with real, in-memory state: the tunnel is only simulated (no traffic is
// routed, the figures are made up while "connected"), sign-in codes are printed on this console
// instead of being mailed, and updates install nothing.
//
// Start: BelsatraCore [pipe suffix]. On Windows the suffix is the user's SID, as CoreClient takes
// it; elsewhere, where there is no Windows identity, the first argument gives it.
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using BelsatraCore;

string suffix = OperatingSystem.IsWindows() && args.Length == 0
    ? WindowsIdentity.GetCurrent().User?.Value ?? ""
    : args.FirstOrDefault() ?? "";
if (suffix.Length == 0)
{
    Console.Error.WriteLine("usage: BelsatraCore <pipe suffix>");
    return 2;
}

var core = new CoreService();
core.Log("core pipe Belsatra.Core.v1\\" + suffix);
await Task.WhenAll(
    Serve(@"Belsatra.Core.v1\" + suffix, ServeHttp),
    Serve(@"Belsatra.Emergency.v1\", ServeEmergency));
return 0;

// Each connection gets its own pipe instance, so several clients are served at once.
static async Task Serve(string name, Func<NamedPipeServerStream, Task> handle)
{
    while (true)
    {
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync();
        _ = Task.Run(async () =>
        {
            await using (pipe)
            {
                try { await handle(pipe); }
                catch (IOException) { }
            }
        });
    }
}

// HTTP/1.1 with keep-alive: requests are read one after another until the client closes.
async Task ServeHttp(NamedPipeServerStream pipe)
{
    var stream = new BufferedStream(pipe);
    while (true)
    {
        string requestLine = await ReadLine(stream);
        if (string.IsNullOrEmpty(requestLine)) return;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (string line; (line = await ReadLine(stream)) is { Length: > 0 };)
        {
            int colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        byte[] body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
        await stream.ReadExactlyAsync(body);
        string[] parts = requestLine.Split(' ');
        var (status, answer) = core.Handle(parts[0], parts[1].TrimStart('/'), headers, body);
        byte[] content = answer is null ? [] : Encoding.UTF8.GetBytes(answer.ToJsonString());
        string head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(content);
        await stream.FlushAsync();
    }
}

static async Task<string> ReadLine(Stream stream)
{
    var line = new List<byte>();
    var one = new byte[1];
    while (await stream.ReadAsync(one) == 1)
    {
        if (one[0] == '\n') return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
        line.Add(one[0]);
    }
    return line.Count == 0 ? null : Encoding.ASCII.GetString(line.ToArray());
}

// The client writes one JSON object with no newline after it and waits for one line.
async Task ServeEmergency(NamedPipeServerStream pipe)
{
    var received = new List<byte>();
    var buffer = new byte[4096];
    JsonDocument request = null;
    while (request is null && received.Count < 65536)
    {
        int count = await pipe.ReadAsync(buffer);
        if (count == 0) return;
        received.AddRange(buffer.AsSpan(0, count));
        try { request = JsonDocument.Parse(received.ToArray()); }
        catch (JsonException) { }
    }
    if (request is null) return;
    string answer = core.Emergency(request.RootElement) + "\n";
    await pipe.WriteAsync(Encoding.UTF8.GetBytes(answer));
    await pipe.FlushAsync();
}
