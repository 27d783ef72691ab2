// Stand-in for a Quatano router (QuatanoOS): its Web/RCI HTTP server (challenge login, /rci/) and
// its NDM command line over Telnet and SSH, all on the router's loopback address.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Events;

namespace GarroTra.Stubs.Router;

/// <summary>A TCP listener that can move to another address or port; moving drops its connections.</summary>
internal sealed class Listener(Func<TcpClient, Task> serve) : IDisposable
{
    TcpListener? _listener;
    ConcurrentDictionary<TcpClient, byte> _clients = new();

    public void Bind(string address, int port)
    {
        var l = new TcpListener(IPAddress.Parse(address), port);
        l.Start();
        Dispose();
        var clients = _clients = new();
        _listener = l;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(); } catch { return; }
                c.NoDelay = true;
                clients[c] = 0;
                _ = Task.Run(async () => { try { await serve(c); } catch { } finally { clients.TryRemove(c, out _); c.Dispose(); } });
            }
        });
    }

    public void Dispose()
    {
        _listener?.Stop();
        foreach (var c in _clients.Keys) c.Dispose();
    }
}

/// <summary>Buffered byte reader; for Telnet it drops IAC negotiation sequences.</summary>
internal sealed class ByteReader(Stream s, bool telnet)
{
    readonly byte[] _buf = new byte[8192];
    int _pos, _len;
    public bool SkipLf;
    public bool Buffered => _pos < _len;

    async Task<int> Raw()
    {
        if (_pos == _len) { _pos = 0; _len = Math.Max(0, await s.ReadAsync(_buf)); if (_len == 0) return -1; }
        return _buf[_pos++];
    }

    public async Task<int> ReadByte()
    {
        while (true)
        {
            var b = await Raw();
            if (!telnet || b != 255) return b;
            var cmd = await Raw();
            if (cmd is 255 or < 0) return cmd;
            if (cmd is >= 251 and <= 254) await Raw();
            else if (cmd == 250) for (int x = 0, prev = 0; x >= 0 && !(prev == 255 && x == 240); prev = x) x = await Raw();
        }
    }

    public async Task<string?> ReadLine()
    {
        var line = new List<byte>();
        for (int b; (b = await ReadByte()) != '\n';)
        {
            if (b < 0) return line.Count == 0 ? null : throw new IOException("connection closed");
            line.Add((byte)b);
        }
        return Encoding.UTF8.GetString([.. line]).TrimEnd('\r');
    }

    public async Task<byte[]> Read(int n)
    {
        var result = new byte[n];
        for (var i = 0; i < n; i++) result[i] = (byte)(await Raw() is >= 0 and var b ? b : throw new IOException("connection closed"));
        return result;
    }
}

public sealed partial class RouterStandIn
{
    static readonly System.Text.Json.JsonSerializerOptions JsonOut = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly object _hostKeyGate = new();
    IKeyPair? _hostKey;
    readonly object _moveGate = new();
    readonly HashSet<string> _sids = [];
    readonly List<string> _challenges = [];
    Listener? _http, _telnet, _ssh;

    /// <summary>Current LAN (loopback) address and ports; they follow LAN-address and port changes.</summary>
    public string Address { get; private set; }
    public int HttpPort { get; private set; }
    public int TelnetPort { get; private set; }
    public int SshPort { get; private set; }

    /// <summary>Binds the HTTP, Telnet and SSH listeners; returns when they accept connections.</summary>
    public static RouterStandIn Start(RouterStandInOptions options)
    {
        var r = new RouterStandIn(options);
        try
        {
            (r._http = new Listener(r.ServeHttp)).Bind(r.Address, r.HttpPort);
            (r._telnet = new Listener(c => r.Cli(c.GetStream(), true))).Bind(r.Address, r.TelnetPort);
            (r._ssh = new Listener(r.ServeSsh)).Bind(r.Address, r.SshPort);
        }
        catch { r.Dispose(); throw; }
        return r;
    }

    public void Dispose() { _http?.Dispose(); _telnet?.Dispose(); _ssh?.Dispose(); StopLinux(); }

    /// <summary>Called after each reply is sent: moves listeners to the address and ports the config now names.</summary>
    internal void ApplyPendingMoves()
    {
        lock (_moveGate)
        {
            var (address, http, telnet, ssh) = Wanted();
            var moved = address != Address;
            void Move(Listener l, int port, int current, Action<int> set, string what)
            {
                if (!moved && port == current) return;
                try { l.Bind(address, port); set(port); Log($"{what} now listens on {address}:{port}."); }
                catch (Exception e) { Log($"{what} cannot listen on {address}:{port}: {e.Message}"); }
            }
            Move(_http!, http, HttpPort, p => HttpPort = p, "Http::Manager");
            Move(_telnet!, telnet, TelnetPort, p => TelnetPort = p, "Telnet::Server");
            Move(_ssh!, ssh, SshPort, p => SshPort = p, "Ssh::Server");
            Address = address;
        }
    }

    // ---- Web/RCI ----

    async Task ServeHttp(TcpClient c)
    {
        var s = c.GetStream();
        var r = new ByteReader(s, false);
        while (await r.ReadLine() is { } first)
        {
            var parts = first.Split(' ');
            if (parts.Length < 3) return;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string? h; (h = await r.ReadLine()) is { Length: > 0 };)
                if (h.IndexOf(':') is > 0 and var i) headers[h[..i].Trim()] = h[(i + 1)..].Trim();
            var body = new MemoryStream();
            if (int.TryParse(headers.GetValueOrDefault("Content-Length"), out var length)) body.Write(await r.Read(length));
            var (code, json, extra) = Http(parts[0], parts[1], headers.GetValueOrDefault("Cookie", ""), Encoding.UTF8.GetString(body.ToArray()));
            var payload = Encoding.UTF8.GetBytes(json);
            var close = parts[2] == "HTTP/1.0" || headers.GetValueOrDefault("Connection", "").Equals("close", StringComparison.OrdinalIgnoreCase);
            var reason = code switch { 200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", _ => "Not Found" };
            var head = $"HTTP/1.1 {code} {reason}\r\nContent-Type: application/json\r\nContent-Length: {payload.Length}\r\n{extra}Connection: {(close ? "close" : "keep-alive")}\r\n\r\n";
            await s.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(payload).ToArray());
            await s.FlushAsync();
            ApplyPendingMoves();
            if (close) return;
        }
    }

    static string Hex(byte[] b) => Convert.ToHexStringLower(b);
    static string ErrorJson(string code, string message) => new JsonObject { ["error"] = code, ["message"] = message }.ToJsonString(JsonOut);

    (int Code, string Json, string Headers) Challenge()
    {
        var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (_challenges) { _challenges.Add(challenge); if (_challenges.Count > 64) _challenges.RemoveAt(0); }
        return (401, ErrorJson("401", "authorization required"), $"X-NDM-Realm: {Realm}\r\nX-NDM-Challenge: {challenge}\r\n");
    }

    bool ChallengeOk(string login, string hash)
    {
        var secret = Md5($"{login}:{Realm}:{AdminPassword}");
        lock (_challenges) return _challenges.Any(c => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(c + secret))) == hash.ToLowerInvariant());
    }

    (int, string, string) Http(string method, string target, string cookie, string body)
    {
        var path = target.Split('?')[0].TrimEnd('/');
        var sid = cookie.Split(';').Select(x => x.Trim()).FirstOrDefault(x => x.StartsWith("sid="))?[4..];
        bool authed;
        lock (_sids) authed = AdminPassword.Length == 0 || (sid != null && _sids.Contains(sid));
        if (path == "/auth" && method == "POST")
        {
            string login = "", hash = "";
            try { var o = JsonNode.Parse(body); login = o?["login"]?.ToString() ?? ""; hash = o?["password"]?.ToString() ?? ""; } catch (System.Text.Json.JsonException) { }
            if (AdminPassword.Length > 0 && (login != AdminUser || !ChallengeOk(login, hash))) return Challenge();
            var newSid = Hex(RandomNumberGenerator.GetBytes(16));
            lock (_sids) _sids.Add(newSid);
            return (200, "{}", $"Set-Cookie: sid={newSid}; Path=/\r\n");
        }
        if (path == "/auth") return authed ? (200, "{}", "") : Challenge();
        if (path != "/rci" && !path.StartsWith("/rci/")) return (404, ErrorJson("404", "not found: " + path), "");
        if (!authed) return Challenge();
        try
        {
            if (method == "POST" && path == "/rci") return (200, Rci(body), "");
            if (method == "GET" && path.StartsWith("/rci/show/")) return (200, Show([.. path[10..].Split('/').Select(Uri.UnescapeDataString)]).ToJsonString(JsonOut), "");
            if (method == "GET" && path == "/rci/access-list") return (200, AccessLists().ToJsonString(JsonOut), "");
        }
        catch (CliError e) { return (404, ErrorJson(e.Code, e.Message), ""); }
        catch (System.Text.Json.JsonException e) { return (400, ErrorJson("400", e.Message), ""); }
        return (404, ErrorJson("404", "not found: " + path), "");
    }

    static JsonArray Status(Reply r) => [new JsonObject
    {
        ["status"] = r.Ok ? "message" : "error", ["code"] = r.Code, ["ident"] = "Command::Base", ["message"] = r.Message,
    }];

    /// <summary>POST /rci/: an object or an array of objects, run in order with one context.</summary>
    string Rci(string body)
    {
        var request = JsonNode.Parse(body);
        var ctx = new Ctx();
        JsonObject One(JsonNode? n)
        {
            var result = new JsonObject();
            foreach (var (key, value) in n as JsonObject ?? [])
            {
                if (key != "parse") { result[key] = new JsonObject { ["status"] = Status(Structured(key, value)) }; continue; }
                var line = value?.ToString() ?? "";
                var r = _o.RciRefuses.Any(p => line.TrimStart().StartsWith(p, StringComparison.Ordinal))
                    ? new Reply(false, NoSuchCode, "command is not available over Web/RCI") : Execute(ctx, line);
                var p = new JsonObject { ["prompt"] = ctx.Prompt, ["status"] = Status(r) };
                if (r.Data is JsonObject d) foreach (var (k, v) in d) p[k] = v?.DeepClone();
                else if (r.Data != null) p[Cfg.Split(line)[^1]] = r.Data.DeepClone();
                result[key] = p;
            }
            return result;
        }
        return request is JsonArray a ? new JsonArray([.. a.Select(x => (JsonNode)One(x))]).ToJsonString(JsonOut) : One(request).ToJsonString(JsonOut);
    }

    // ---- NDM command line (Telnet and SSH) ----

    async Task Cli(Stream s, bool telnet)
    {
        var r = new ByteReader(s, telnet);
        async Task W(string t) { await s.WriteAsync(Encoding.UTF8.GetBytes(t)); await s.FlushAsync(); }
        if (telnet)
        {
            await s.WriteAsync(new byte[] { 255, 251, 1, 255, 251, 3 }); // WILL ECHO, WILL SUPPRESS-GO-AHEAD
            while (AdminPassword.Length > 0)
            {
                await W("Login: ");
                if (await ReadInput(r, s, true) is not { } user) return;
                await W("Password: ");
                if (await ReadInput(r, s, false) is not { } password) return;
                if (CheckLogin(user, password)) break;
                await Task.Delay(200);
                await W("Login incorrect\r\n");
            }
        }
        await W($"\r\n\r\nQuatanoOS {_o.Release} ({_o.Model}) command line.\r\n\r\n(config)> ");
        var ctx = new Ctx();
        while (await ReadInput(r, s, true) is { } line)
        {
            var rep = Execute(ctx, line);
            if (rep.Close) return;
            if (rep.Shell) { await LinuxShell(s, r); await W(ctx.Prompt + "> "); continue; }
            var text = CliText(rep);
            await W((text.Length > 0 ? text.Replace("\n", "\r\n") + "\r\n" : "") + ctx.Prompt + "> ");
            ApplyPendingMoves();
        }
    }

    /// <summary>Reads one typed line (CR, LF or CR LF), echoing it when asked; null at end of stream.</summary>
    static async Task<string?> ReadInput(ByteReader r, Stream s, bool echo)
    {
        var line = new List<byte>();
        var pending = new List<byte>();
        while (true)
        {
            if (pending.Count > 0 && !r.Buffered) { await s.WriteAsync(pending.ToArray()); await s.FlushAsync(); pending.Clear(); }
            var b = await r.ReadByte();
            if (b < 0) return null;
            if (r.SkipLf && b is '\n' or 0) { r.SkipLf = false; continue; }
            r.SkipLf = b == '\r';
            if (b is '\r' or '\n')
            {
                pending.AddRange("\r\n"u8.ToArray());
                await s.WriteAsync(pending.ToArray());
                await s.FlushAsync();
                return Encoding.UTF8.GetString([.. line]);
            }
            if (b is 8 or 127) { if (line.Count > 0) { line.RemoveAt(line.Count - 1); if (echo) pending.AddRange("\b \b"u8.ToArray()); } continue; }
            if (b < 32 && b != '\t') continue;
            line.Add((byte)b);
            if (echo) pending.Add((byte)b);
        }
    }

    static string CliText(Reply r) => !r.Ok ? $"Command::Base error[{r.Code}]: {r.Message}" : r.Data != null ? ToText(r.Data) : r.Message;

    /// <summary>Show data as CLI text: "name: value" lines, nested blocks indented.</summary>
    static string ToText(JsonNode data)
    {
        if (data is JsonObject { Count: 1 } o && o["message"] is JsonArray lines) return string.Join("\n", lines);
        var sb = new StringBuilder();
        void Walk(JsonNode? n, string pad, string? name)
        {
            switch (n)
            {
                case JsonObject obj:
                    if (name != null) sb.Append(pad).Append(name).Append(":\n");
                    foreach (var (k, v) in obj) Walk(v, name != null ? pad + "    " : pad, k);
                    if (name == null) sb.Append('\n');
                    break;
                case JsonArray arr: foreach (var x in arr) Walk(x, pad, name); break;
                default: sb.Append(pad).Append(name == null ? "" : name + ": ").Append(n?.ToString()).Append('\n'); break;
            }
        }
        Walk(data, "", null);
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>The SSH host key, kept in the data folder as a router keeps its key across restarts.</summary>
    IKeyPair HostKey()
    {
        lock (_hostKeyGate)
        {
            if (_hostKey != null) return _hostKey;
            var path = Path.Combine(DataFolder, "ssh-host-key.p8");
            using var ec = System.Security.Cryptography.ECDsa.Create(ECCurve.NamedCurves.nistP256);
            if (File.Exists(path)) ec.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _); else File.WriteAllBytes(path, ec.ExportPkcs8PrivateKey());
            var key = new Microsoft.DevTunnels.Ssh.Algorithms.ECDsa.KeyPair();
            key.ImportParameters(ec.ExportParameters(true));
            return _hostKey = key;
        }
    }

    async Task ServeSsh(TcpClient c)
    {
        using var session = new SshServerSession(SshSessionConfiguration.Default, new TraceSource("router-ssh"));
        session.Credentials = new SshServerCredentials(HostKey());
        session.Authenticating += (_, e) =>
        {
            if (e.AuthenticationType == SshAuthenticationType.ClientPassword && CheckLogin(e.Username ?? "", e.Password ?? ""))
                e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new ClaimsPrincipal(new ClaimsIdentity("password")));
        };
        session.ChannelOpening += (_, e) => e.Channel.Request += (_, q) =>
        {
            if (q.RequestType is "pty-req" or "env" or "window-change") q.IsAuthorized = true;
            if (q.RequestType != "shell") return;
            q.IsAuthorized = true;
            q.ResponseContinuation = m => { _ = Task.Run(() => SshShell(e.Channel)); return Task.CompletedTask; };
        };
        var closed = new TaskCompletionSource();
        session.Closed += (_, _) => closed.TrySetResult();
        await session.ConnectAsync(c.GetStream());
        await closed.Task;
    }

    /// <summary>An SSH shell runs the CLI.</summary>
    async Task SshShell(SshChannel channel)
    {
        try { await Cli(new SshStream(channel), false); } catch { }
        try { await channel.CloseAsync(0u); } catch { }
    }
}
