// Stand-in for the Belsatra core service, not the real one (see Program.cs): the state behind the
// client's calls, kept in memory. Every method, path, field and value comes from the client's own
// StringTable, so both sides read the same names.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using static App.Resources.StringTable;

namespace BelsatraCore;

public sealed class CoreService
{
    // Methods, paths and query names. A table value such as "a/b?name=" gives the path "a/b" and
    // the query name "name".
    static readonly string Get = StringResource275(), Post = StringResource285(), Delete = StringResource363();
    static readonly string StatusPath = StringResource308(), ConnectPath = StringResource325(), StopPath = StringResource337(),
        ProtectionPath = PathOf(StringResource382()), ChannelQuery = QueryOf(StringResource326()), EnabledQuery = QueryOf(StringResource382());
    static readonly string AccountPath = StringResource276(), DetailsPath = StringResource281(), RefreshPath = StringResource338(),
        DeletePath = StringResource358(), DevicesPrefix = StringResource364(), EmailPath = StringResource366(),
        ImportPath = StringResource369(), RegisterPath = StringResource371();
    static readonly string LinkPath = StringResource286(), LinkStatusPath = PathOf(StringResource296()), IdQuery = QueryOf(StringResource296()),
        LookupPath = StringResource373(), ApprovePath = StringResource381(), SecretHeader = StringResource297();
    static readonly string UpdatePath = StringResource352(), CheckPath = StringResource240(), AcceptPath = StringResource353(),
        RestartPath = StringResource354(), AutomaticPath = StringResource355();
    static readonly string ExportPath = PathOf(StringResource388()), FileQuery = QueryOf(StringResource388()), ResetPath = StringResource392(),
        SupportPath = StringResource215();

    // Field names.
    static readonly string Running = StringResource111(), Connected = StringResource112(), Locked = StringResource36(),
        CanConnect = StringResource119(), ChannelsOn = StringResource324(), Channels = StringResource328(), Active = StringResource18(),
        Protection = StringResource129(), Text = StringResource327(), Connections = StringResource329(), Download = StringResource331(),
        Upload = StringResource332(), Extra = StringResource333();
    static readonly string SignedIn = StringResource109(), AccountId = StringResource110(), Expires = StringResource17(),
        Revision = StringResource304(), Imported = StringResource65(), Subscription = StringResource16(), Plan = StringResource28(),
        DeviceLimit = StringResource34(), Note = StringResource30(), Devices = StringResource31(), Plans = StringResource15(),
        Name = StringResource39(), Id = StringResource46(), Current = StringResource35(), Price = StringResource48(), Days = StringResource49();
    static readonly string Email = "email", Folder = "folder", Code = StringResource289(), Challenge = StringResource367(),
        Secret = StringResource288(), Lifetime = StringResource293(), Status = StringResource298(), State = StringResource299(),
        Pin = "pin", Token = StringResource375(), Description = StringResource377(), Platform = "platform";
    static readonly string Phase = StringResource238(), Version = StringResource224(), InstalledVersion = StringResource260(),
        Build = StringResource234(), InstalledBuild = StringResource235(), Progress = StringResource242(), Automatic = StringResource136(),
        Notes = StringResource257(), Error = StringResource244(), Paused = StringResource239(), Important = StringResource248(),
        Expected = "expected", Enabled = "enabled";
    static readonly string Messages = StringResource216(), Body = StringResource217(), Own = StringResource218(), Time = StringResource219();

    // Values: update phases, link states, the preferred plan and the error codes that Presentation.Error maps.
    static readonly string Idle = StringResource246(), Offer = StringResource245(), UpToDate = StringResource35(),
        Restart = StringResource237(), Installing = StringResource236();
    static readonly string Pending = StringResource374(), Approved = StringResource300();
    static readonly string NotSignedIn = StringResource183(), InvalidCode = StringResource184(), CodeExpired = StringResource187(),
        InvalidEmail = StringResource182(), InvalidPin = StringResource185(), DeviceLimitReached = StringResource190(),
        Conflict = StringResource191(), NotFound = StringResource192(), Forbidden = StringResource193();

    // What this stand-in holds: the client's installed build and a newer one to offer.
    const long InstalledBuildNumber = 100, OfferedBuildNumber = 101;
    const string InstalledVersionText = "1.0.0", OfferedVersionText = "1.0.1";
    static readonly string[] ChannelNames = ["Европа", "Азия", "Америка"];

    sealed class Device { public string Id, Name; public bool Current; }
    sealed class Link { public string Id, Secret, Code, Name, Platform, Token; public DateTimeOffset Created; public bool Approved; }
    sealed record SignIn(string Email, string Code, DateTimeOffset Until);
    sealed record Message(string Body, bool Own, long Time);

    /// <summary>Everything that reset returns to its starting value.</summary>
    sealed class Data
    {
        public bool Running, Protection;
        public int Channel;
        public DateTimeOffset Started;
        public bool SignedIn, Imported;
        public string AccountId = "", Email = "";
        public long Expires, Revision;
        public readonly List<Device> Devices = [];
        public readonly Dictionary<string, SignIn> Challenges = [];
        public readonly List<Link> Links = [];
        public string Phase = Idle;
        public long Build = InstalledBuildNumber;
        public bool Automatic;
        public DateTimeOffset Accepted;
        public readonly List<Message> Messages = [];
    }

    class Failure(string code, int status = 400) : Exception(code) { public int Status => status; }

    readonly object gate = new();
    readonly List<string> log = [];
    Data data = new();

    public void Log(string line)
    {
        line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line;
        lock (log) log.Add(line);
        Console.WriteLine(line);
    }

    static string PathOf(string template) => template.Split('?')[0];
    static string QueryOf(string template) => template.Split('?')[1].TrimEnd('=');
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    static string Digits() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    static string Field(JsonElement body, string key) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() : "";

    /// <summary>Answers one request (target: path and query as sent): the status code and the JSON body, or null for an empty one.</summary>
    public (int, JsonNode) Handle(string method, string target, IReadOnlyDictionary<string, string> headers, byte[] content)
    {
        // The target arrives escaped; it is split first, so an escaped '&' or '=' stays in its value.
        string path = Uri.UnescapeDataString(target.Split('?')[0]);
        var query = new Dictionary<string, string>();
        foreach (string pair in target.Contains('?') ? target[(target.IndexOf('?') + 1)..].Split('&') : [])
            query[Uri.UnescapeDataString(pair.Split('=')[0])] = pair.Contains('=') ? Uri.UnescapeDataString(pair[(pair.IndexOf('=') + 1)..]) : "";
        JsonElement body = content.Length > 0 ? JsonDocument.Parse(content).RootElement : default;
        try
        {
            JsonNode answer;
            lock (gate) answer = Route(method, path, query, headers, body);
            // The client polls its state every second, so only changes are logged.
            if (method != Get) Log($"{method} {target} 200");
            return (200, answer);
        }
        catch (Failure failure)
        {
            Log($"{method} {target} {failure.Status} {failure.Message}");
            return (failure.Status, new JsonObject { ["message"] = failure.Message });
        }
    }

    JsonNode Route(string method, string path, Dictionary<string, string> query, IReadOnlyDictionary<string, string> headers, JsonElement body)
    {
        if (method == Get && path == StatusPath) return TunnelStatus();
        if (method == Get && path == AccountPath) return AccountState();
        if (method == Get && path == DetailsPath) return Details();
        if (method == Get && path == LinkStatusPath) return LinkStatus(query.GetValueOrDefault(IdQuery, ""), headers.GetValueOrDefault(SecretHeader, ""));
        if (method == Get && path == UpdatePath) return UpdateState();
        if (method == Get && path == SupportPath) return Conversation();
        if (method == Delete && path.StartsWith(DevicesPrefix)) return RemoveDevice(path[DevicesPrefix.Length..]);
        if (method != Post) throw new Failure(NotFound, 404);
        if (path == ConnectPath) return Connect(query.TryGetValue(ChannelQuery, out var channel) ? int.Parse(channel) : data.Channel);
        if (path == StopPath) { data.Running = false; return TunnelStatus(); }
        if (path == ProtectionPath) { data.Protection = query.GetValueOrDefault(EnabledQuery) == StringResource383(); return TunnelStatus(); }
        if (path == RefreshPath) return AccountState();
        if (path == EmailPath) return StartEmail(Field(body, Email).Trim().ToLowerInvariant());
        if (path == RegisterPath) return Register(Field(body, Challenge), Field(body, Code), Field(body, Name));
        if (path == ImportPath) return Import(Field(body, Folder));
        if (path == DeletePath) return DeleteAccount();
        if (path == LinkPath) return StartLink(Field(body, Name), Field(body, Platform));
        if (path == LookupPath) return Lookup(Field(body, Pin));
        if (path == ApprovePath) return Approve(Field(body, Pin), Field(body, Token));
        if (path == CheckPath) return Check();
        if (path == AcceptPath) return Accept(body.ValueKind == JsonValueKind.Object && body.TryGetProperty(Expected, out var x) ? x.GetInt64() : 0);
        if (path == RestartPath) return RestartForUpdate();
        if (path == AutomaticPath) { data.Automatic = body.ValueKind == JsonValueKind.Object && body.TryGetProperty(Enabled, out var y) && y.GetBoolean(); return UpdateState(); }
        if (path == ExportPath) return Export(query.GetValueOrDefault(FileQuery, ""));
        if (path == ResetPath) { data = new(); Log("reset to the starting state"); return null; }
        if (path == SupportPath) return Send(Field(body, Body), Field(body, Version));
        throw new Failure(NotFound, 404);
    }

    /// <summary>The emergency pipe's one command: stop the tunnel.</summary>
    public string Emergency(JsonElement request)
    {
        if (Field(request, "action") != "stop") return "{\"handled\":false,\"error\":true,\"message\":\"" + NotFound + "\"}";
        lock (gate) data.Running = false;
        Log("emergency stop");
        return "{\"handled\":true}";
    }

    bool SubscriptionActive => data.SignedIn && data.Expires > Now;

    JsonObject TunnelStatus()
    {
        // No traffic flows here: "connected" follows two seconds after the start and the third
        // condition a second later, and the figures are made up from the time since the start.
        double seconds = data.Running ? (DateTimeOffset.UtcNow - data.Started).TotalSeconds : 0;
        bool connected = data.Running && seconds >= 2, locked = data.Running && seconds >= 3;
        long tick = (long)seconds;
        return new JsonObject
        {
            [Running] = data.Running,
            [Connected] = connected,
            [Locked] = locked,
            [CanConnect] = SubscriptionActive,
            [ChannelsOn] = true,
            [Channels] = new JsonArray(ChannelNames.Select(name => (JsonNode)name).ToArray()),
            [Active] = data.Channel,
            [Protection] = data.Protection,
            [Text] = connected ? "Канал: " + ChannelNames[data.Channel] : "",
            [Connections] = connected ? 1 + tick % 4 : 0,
            [Download] = connected ? 1_500_000 + tick * 7919 % 4_000_000 : 0,
            [Upload] = connected ? 300_000 + tick * 4001 % 900_000 : 0,
            [Extra] = connected && tick % 10 < 3 ? 50_000 + tick * 211 % 100_000 : 0,
        };
    }

    JsonObject Connect(int channel)
    {
        if (!data.SignedIn) throw new Failure(NotSignedIn, 401);
        if (!SubscriptionActive) throw new Failure(Forbidden, 403);
        if (channel < 0 || channel >= ChannelNames.Length) throw new Failure(NotFound, 404);
        data.Channel = channel;
        data.Running = true;
        data.Started = DateTimeOffset.UtcNow;
        return TunnelStatus();
    }

    JsonObject AccountState() => new()
    {
        [SignedIn] = data.SignedIn,
        [AccountId] = data.AccountId,
        [Active] = SubscriptionActive,
        [Expires] = data.SignedIn ? data.Expires : null,
        [Revision] = data.Revision,
        [Imported] = data.Imported,
    };

    void RequireSignedIn()
    {
        if (!data.SignedIn) throw new Failure(NotSignedIn, 401);
    }

    JsonObject Details()
    {
        RequireSignedIn();
        // Each plan: id, name, price in minor units, period in days and device count.
        (string id, string name, long price, long days, long devices)[] plans =
            [("week", "Неделя", 9900, 7, 1), (StringResource271(), "Месяц", 29900, 30, 3), ("year", "Год", 249900, 365, 5)];
        return new JsonObject
        {
            [Subscription] = new JsonObject
            {
                [Active] = SubscriptionActive,
                [Expires] = data.Expires,
                [Plan] = StringResource271(),
                [DeviceLimit] = 3,
                [Note] = "Оформлена на " + data.Email,
            },
            [Devices] = new JsonArray(data.Devices.Select(device => (JsonNode)new JsonObject
            {
                [Name] = device.Name,
                [Id] = device.Id,
                [Current] = device.Current,
                [Locked] = false,
            }).ToArray()),
            [Plans] = new JsonArray(plans.Select(plan => (JsonNode)new JsonObject
            {
                [Id] = plan.id,
                [Name] = plan.name,
                [Price] = plan.price,
                [Days] = plan.days,
                [DeviceLimit] = plan.devices,
            }).ToArray()),
        };
    }

    JsonObject StartEmail(string email)
    {
        int at = email.IndexOf('@');
        if (at <= 0 || at == email.Length - 1) throw new Failure(InvalidEmail);
        string challenge = Random(16), code = Digits();
        data.Challenges[challenge] = new SignIn(email, code, DateTimeOffset.UtcNow.AddMinutes(10));
        // The real core has the code mailed; here it is shown to whoever runs the stand-in.
        Log($"sign-in code for {email}: {code}");
        return new JsonObject { [Challenge] = challenge };
    }

    JsonObject Register(string challenge, string code, string deviceName)
    {
        if (!data.Challenges.TryGetValue(challenge, out var pending) || pending.Until < DateTimeOffset.UtcNow) throw new Failure(CodeExpired);
        if (pending.Code != code) throw new Failure(InvalidCode);
        data.Challenges.Remove(challenge);
        data.SignedIn = true;
        data.Email = pending.Email;
        data.AccountId = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(pending.Email)))[..16].ToLowerInvariant();
        data.Expires = Now + 30 * 86400;
        data.Devices.Clear();
        data.Devices.Add(new Device { Id = Random(8), Name = deviceName, Current = true });
        data.Revision++;
        return AccountState();
    }

    JsonNode DeleteAccount()
    {
        RequireSignedIn();
        data.Running = data.SignedIn = data.Imported = false;
        data.AccountId = data.Email = "";
        data.Expires = 0;
        data.Devices.Clear();
        data.Revision++;
        return null;
    }

    JsonObject RemoveDevice(string id)
    {
        RequireSignedIn();
        if (data.Devices.RemoveAll(device => device.Id == id && !device.Current) == 0) throw new Failure(NotFound, 404);
        data.Revision++;
        return AccountState();
    }

    JsonObject Import(string folder)
    {
        if (!Directory.Exists(folder)) throw new Failure(NotFound, 404);
        data.Imported = true;
        data.Revision++;
        return AccountState();
    }

    JsonObject StartLink(string name, string platform)
    {
        var link = new Link { Id = Random(8), Secret = Random(16), Code = Digits(), Name = name, Platform = platform, Created = DateTimeOffset.UtcNow };
        data.Links.Add(link);
        Log($"device link {link.Id} for {name}: code {link.Code}");
        return new JsonObject { [Id] = link.Id, [Secret] = link.Secret, [Code] = link.Code, [Lifetime] = 300 };
    }

    bool Live(Link link) => !link.Approved && link.Created.AddSeconds(300) > DateTimeOffset.UtcNow;

    JsonObject LinkStatus(string id, string secret)
    {
        var link = data.Links.FirstOrDefault(item => item.Id == id) ?? throw new Failure(NotFound, 404);
        if (link.Secret != secret) throw new Failure(Forbidden, 403);
        return new JsonObject { [Status] = link.Approved ? Approved : Pending };
    }

    JsonObject Lookup(string pin)
    {
        RequireSignedIn();
        var link = data.Links.FirstOrDefault(item => item.Code == pin && Live(item)) ?? throw new Failure(InvalidPin);
        link.Token = Random(16);
        return new JsonObject
        {
            [State] = Pending,
            [Token] = link.Token,
            [Name] = link.Name,
            [Description] = $"{link.Platform}, запрос от {link.Created.ToLocalTime():HH:mm}",
        };
    }

    JsonNode Approve(string pin, string token)
    {
        RequireSignedIn();
        var link = data.Links.FirstOrDefault(item => item.Code == pin && item.Token == token && token.Length > 0 && Live(item))
            ?? throw new Failure(InvalidPin);
        if (data.Devices.Count >= 3) throw new Failure(DeviceLimitReached);
        link.Approved = true;
        data.Devices.Add(new Device { Id = Random(8), Name = link.Name });
        data.Revision++;
        return null;
    }

    JsonObject UpdateState()
    {
        // The download of an accepted update is simulated: a quarter a second.
        long progress = data.Phase == Restart || data.Phase == Installing
            ? Math.Min(100, (long)((DateTimeOffset.UtcNow - data.Accepted).TotalSeconds * 25)) : 0;
        return new JsonObject
        {
            [Phase] = data.Phase,
            [Version] = data.Build > InstalledBuildNumber ? OfferedVersionText : InstalledVersionText,
            [InstalledVersion] = InstalledVersionText,
            [Build] = data.Build,
            [InstalledBuild] = InstalledBuildNumber,
            [Progress] = progress,
            [Automatic] = data.Automatic,
            [Notes] = data.Build > InstalledBuildNumber ? "Исправления ошибок и улучшения стабильности." : "",
            [Error] = "",
            [Paused] = false,
            [Important] = false,
        };
    }

    JsonObject Check()
    {
        if (data.Phase == Restart || data.Phase == Installing) throw new Failure(Conflict, 409);
        data.Build = OfferedBuildNumber;
        data.Phase = data.Build > InstalledBuildNumber ? Offer : UpToDate;
        return UpdateState();
    }

    JsonObject Accept(long expected)
    {
        if (data.Phase != Offer || expected != data.Build) throw new Failure(Conflict, 409);
        data.Phase = Restart;
        data.Accepted = DateTimeOffset.UtcNow;
        return UpdateState();
    }

    JsonObject RestartForUpdate()
    {
        if (data.Phase != Restart) throw new Failure(Conflict, 409);
        data.Phase = Installing;
        return UpdateState();
    }

    JsonNode Export(string file)
    {
        try
        {
            lock (log) File.WriteAllLines(file, log);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new Failure(NotFound, 404);
        }
        return null;
    }

    JsonObject Conversation() => new()
    {
        [Messages] = new JsonArray(data.Messages.Select(message => (JsonNode)new JsonObject
        {
            [Body] = message.Body,
            [Own] = message.Own,
            [Time] = message.Time,
        }).ToArray()),
    };

    JsonNode Send(string text, string version)
    {
        if (text.Trim().Length == 0) throw new Failure(Conflict);
        data.Messages.Add(new Message(text, true, Now));
        Log($"support message from client {version}: {text}");
        return null;
    }
}
