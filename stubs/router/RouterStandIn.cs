// Stand-in for a Quatano router (QuatanoOS): the device's state, its NDM command handler and its
// show data, served over Web/RCI, Telnet and SSH on one loopback address (see Servers.cs).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GarroTra.Stubs.Router;

public sealed class RouterStandInOptions
{
    public string Address { get; set; } = "127.0.0.2";
    public int HttpPort { get; set; } = 80;
    public int TelnetPort { get; set; } = 23;
    public int SshPort { get; set; } = 22;
    /// <summary>Where `system configuration save` writes startup-config.txt; a temp folder when null.</summary>
    public string? DataFolder { get; set; }
    /// <summary>Starting config: a file path, or "default"/"central" for the built-in ones; null = default.</summary>
    public string? ConfigFile { get; set; }
    public string AdminUser { get; set; } = "admin";
    public string AdminPassword { get; set; } = "";
    public bool RequireLegalAcceptance { get; set; }
    /// <summary>Command lines (by their start) that Web/RCI refuses while the CLI still runs them.</summary>
    public string[] RciRefuses { get; set; } = [];
    public string Model { get; set; } = "QT-Standin";
    public string Release { get; set; } = "4.2.3";
    public string Architecture { get; set; } = "aarch64";
    public string DeviceName { get; set; } = "Quatano-Test";
}

/// <summary>An NDM command error: code and message as the router reports them.</summary>
internal sealed class CliError(string code, string message) : Exception(message) { public string Code = code; }

/// <summary>Outcome of one command line; Data holds show output.</summary>
internal sealed record Reply(bool Ok, string Code, string Message, JsonNode? Data = null, bool Close = false, bool Shell = false);

/// <summary>Command context (interface, user, access-list …): per RCI batch and per CLI session.</summary>
internal sealed class Ctx
{
    public List<Node> Path = [];
    public string Prompt => Path.Count == 0 ? "(config)" : "(config-" + Path[^1].Words[0] switch { "interface" => "if", "access-list" => "acl", var w => w } + ")";
}

public sealed partial class RouterStandIn : IDisposable
{
    public const string Realm = "Quatano Test";
    const string NoSuchCode = "7405600", EulaCode = "1179653";
    static readonly string[] TopVerbs = ["interface", "access-list", "user", "dns-proxy", "crypto", "ip", "service", "ntp",
        "isolate-private", "opkg", "system", "no"];
    static readonly (string P, int N)[] TopOpeners = [("interface", 2), ("access-list", 2), ("user", 2), ("dns-proxy", 1), ("crypto map", 3)];
    static readonly (string P, int N)[] IfOpeners = [("wireguard peer", 3)];

    readonly RouterStandInOptions _o;
    readonly object _gate = new();
    readonly List<Node> _config;
    readonly string _lanIf;
    readonly List<(DateTime Time, string Message)> _log = [];
    bool _eula, _dpn;
    string? _saved;

    public string DataFolder { get; }
    public string AdminUser => _o.AdminUser;
    public string AdminPassword { get; private set; }
    public bool LegalDocumentsAccepted { get { lock (_gate) return _eula && _dpn; } }
    public string RunningConfig { get { lock (_gate) return string.Join("\n", ConfigLines()); } }
    public string SavedConfig { get { lock (_gate) return _saved ?? ""; } }
    public event Action<string>? Logged;

    RouterStandIn(RouterStandInOptions o)
    {
        _o = o;
        if (!IsLoopback(o.Address)) throw new ArgumentException("The router stand-in only uses 127.0.0.0/8 addresses.");
        Address = o.Address; HttpPort = o.HttpPort; TelnetPort = o.TelnetPort; SshPort = o.SshPort;
        AdminPassword = o.AdminPassword;
        _eula = _dpn = !o.RequireLegalAcceptance;
        DataFolder = o.DataFolder ?? Path.Combine(Path.GetTempPath(), $"quatano-router-{o.Address}-{o.HttpPort}");
        Directory.CreateDirectory(DataFolder);
        var text = LoadConfigText(o.ConfigFile).Replace("{ADDRESS}", o.Address).Replace("{HTTP_PORT}", o.HttpPort.ToString())
            .Replace("{TELNET_PORT}", o.TelnetPort.ToString()).Replace("{SSH_PORT}", o.SshPort.ToString());
        _config = Cfg.Parse(text);
        _lanIf = Interfaces().FirstOrDefault(b => IfAddress(b)?.Addr == o.Address)?.Words[1] ?? "Bridge0";
        var admin = Block(_config, ["user", o.AdminUser]);
        if (admin == null) { admin = new Node("user " + o.AdminUser, true); admin.Children!.AddRange([new("tag cli"), new("tag http")]); _config.Add(admin); }
        SetUserPassword(admin, o.AdminPassword);
        Log($"System started: {o.Model}, QuatanoOS {o.Release}.");
    }

    static string LoadConfigText(string? file)
    {
        if (file != null && File.Exists(file)) return File.ReadAllText(file);
        var name = (file ?? "default") + "-config.txt";
        using var s = typeof(RouterStandIn).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("No config " + file);
        return new StreamReader(s).ReadToEnd();
    }

    public void Log(string message)
    {
        lock (_gate) { _log.Add((DateTime.Now, message)); if (_log.Count > 200) _log.RemoveAt(0); }
        Logged?.Invoke(message);
    }

    internal static bool IsLoopback(string a) => IPAddress.TryParse(a, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.GetAddressBytes()[0] == 127;
    internal static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
    /// <summary>The admin, or another user with a password and `tag cli` (made by `user … password …`, `user … tag cli`).</summary>
    internal bool CheckLogin(string user, string password)
    {
        lock (_gate)
            return user == _o.AdminUser ? password == AdminPassword
                : Block(_config, ["user", user]) is { } u && Line(u, "password", "md5") is [_, _, var md5] && md5 == Md5(password) && u.Children!.Any(c => c.Text == "tag cli");
    }

    List<string> ConfigLines()
    {
        var lines = new List<string> { "! $$$ Model: " + _o.Model, "! $$$ Version: " + _o.Release };
        Cfg.Render(_config, lines);
        return lines;
    }

    static Node? Block(List<Node> list, IReadOnlyList<string> header) =>
        list.FirstOrDefault(n => n.Children != null && Cfg.StartsWith(n.Words, header) && n.Words.Count(w => !w.StartsWith('!')) == header.Count);
    IEnumerable<Node> Interfaces() => _config.Where(n => n.Children != null && n.Words[0] == "interface");
    static List<string>? Line(Node block, params string[] prefix) => block.Children!.Select(c => c.Words).FirstOrDefault(w => Cfg.StartsWith(w, prefix));
    static (string Addr, string Mask)? IfAddress(Node b) => Line(b, "ip", "address") is { Count: >= 4 } w && w[2] != "dhcp" ? (w[2], w[3]) : null;
    string? TopValue(params string[] prefix) => _config.Where(n => n.Children == null).Select(n => n.Words).FirstOrDefault(w => Cfg.StartsWith(w, prefix) && w.Count > prefix.Length)?[prefix.Length];

    void SetUserPassword(Node user, string password)
    {
        user.Children!.RemoveAll(c => c.Words[0] == "password");
        if (password.Length > 0) user.Children.Insert(0, new Node("password md5 " + Md5(password)));
        if (user.Words[1] == _o.AdminUser) AdminPassword = password;
    }

    /// <summary>Runs one NDM command line in the given context.</summary>
    internal Reply Execute(Ctx ctx, string line)
    {
        lock (_gate)
        {
            try { return Run(ctx, Cfg.Split(line.Trim())); }
            catch (CliError e) { return new Reply(false, e.Code, e.Message); }
        }
    }

    static Reply Ok(string message = "") => new(true, "0", message);
    static CliError NoSuch(IEnumerable<string> w) => new(NoSuchCode, "no such command: " + string.Join(' ', w));
    void RequireLegal() { if (!_eula || !_dpn) throw new CliError(EulaCode, "EULA not accepted"); }

    Reply Run(Ctx ctx, List<string> w)
    {
        if (w.Count == 0) return Ok();
        if (w[0] == "show") return new Reply(true, "0", "", Show(w.Skip(1).ToList()));
        if (w[0] == "exit")
        {
            if (ctx.Path.Count == 0) return new Reply(true, "0", "", Close: true);
            ctx.Path.RemoveAt(ctx.Path.Count - 1);
            return Ok();
        }
        switch (string.Join(' ', w))
        {
            case "eula accept": var e = _eula; _eula = true; return Ok(e ? "EULA already accepted." : "EULA accepted.");
            case "dpn accept": var d = _dpn; _dpn = true; return Ok(d ? "DPN already accepted." : "DPN accepted.");
            case "system configuration save":
                _saved = string.Join("\n", ConfigLines()) + "\n";
                File.WriteAllText(Path.Combine(DataFolder, "startup-config.txt"), _saved);
                Log("Core::ConfigurationSaver: saving configuration.");
                return Ok("Core::ConfigurationSaver: saving configuration...");
        }
        RequireLegal();
        if (w is ["exec", "sh"]) return new Reply(true, "0", "", Shell: true);
        if (w[0] == "exec") throw new CliError(NoSuchCode, "exec " + string.Join(' ', w.Skip(1)) + ": not available");
        if (w is ["opkg", "disk", _] or ["opkg", "disk", _, _]) OpkgDisk(w[2], w.Count > 3 ? w[3] : null);
        if (ctx.Path.Count > 0 && w[0] is not ("interface" or "access-list" or "user" or "dns-proxy" or "crypto" or "service" or "ntp" or "system" or "opkg"))
            return Apply([.. ctx.Path], w, ctx);
        ctx.Path.Clear();
        if (!TopVerbs.Contains(w[0])) throw NoSuch(w);
        return Apply([], w, ctx);
    }

    /// <summary>Applies a setting (or its `no` form) inside the block chain; openers create/enter blocks.</summary>
    Reply Apply(List<Node> chain, List<string> w, Ctx? ctx)
    {
        var block = chain.LastOrDefault();
        var list = block?.Children ?? _config;
        var no = w[0] == "no";
        var a = no ? w.Skip(1).ToList() : w;
        if (a.Count == 0) throw NoSuch(w);
        var openers = block == null ? TopOpeners : block.Words[0] == "interface" ? IfOpeners : [];
        var n = openers.Where(o => Cfg.StartsWith(a, o.P.Split(' ')) && a.Count >= o.N).Select(o => o.N).FirstOrDefault();
        if (n > 0)
        {
            var header = a.Take(n).ToList();
            var rest = a.Skip(n).ToList();
            var node = Block(list, header);
            if (no && rest.Count == 0) { if (node != null) list.Remove(node); return Ok(); }
            if (node == null)
            {
                if (no) return Ok();
                Cfg.Insert(list, node = new Node(string.Join(' ', header), true));
                // A new WireGuard interface gets its own key pair; `show interface` gives the public key.
                if (header is ["interface", var wg] && wg.StartsWith("Wireguard"))
                    node.Children!.Add(new Node("wireguard private-key " + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
            }
            if (rest is [var note] && note.StartsWith('!')) { node.Text = string.Join(' ', header) + " " + note; return Ok(); }
            chain = [.. chain, node];
            if (rest.Count == 0) { if (ctx != null) ctx.Path = chain; return Ok(); }
            return Apply(chain, no ? ["no", .. rest] : rest, ctx);
        }
        if (block?.Words[0] is "user" && a[0] is not ("password" or "tag") || block?.Words[0] is "access-list" && a[0] is not ("permit" or "deny"))
            throw NoSuch(w);
        if (block != null && block.Words[0] == "user" && a[0] == "password" && (no || a.Count is 2 or 3 && (a.Count == 2 || a[1] == "plain")))
        {
            SetUserPassword(block, no ? "" : Cfg.Unquote(a[^1]));
            return Ok("Password set.");
        }
        if (block != null && block.Words[0] == "interface")
        {
            if (a.Count == 1 && a[0] is "up" or "down")
            {
                var up = (a[0] == "up") != no;
                list.RemoveAll(c => c.Text is "up" or "down");
                Cfg.Insert(list, new Node(up ? "up" : "down"));
                return Ok(up ? "Interface enabled." : "Interface disabled.");
            }
            // Ignoring the provider's DNS shows as a `no ip name-servers` line.
            if (a.Count == 2 && Cfg.StartsWith(a, ["ip", "name-servers"]))
            {
                list.RemoveAll(c => c.Text is "ip name-servers" or "no ip name-servers");
                if (no) Cfg.Insert(list, new Node("no ip name-servers"));
                return Ok("Settings applied.");
            }
            if (!no && block.Words[1] == _lanIf && Cfg.StartsWith(a, ["ip", "address"]) && (a.Count < 4 || !IsLoopback(a[2])))
                throw new CliError("7405601", "the stand-in's LAN address must stay in 127.0.0.0/8");
        }
        if (block == null && a.Count == 4 && Cfg.StartsWith(a, ["ip"]) && a[2] == "port" && !no && !(int.TryParse(a[3], out var port) && port is > 0 and < 65536))
            throw new CliError("7405601", "invalid port: " + a[3]);
        if (no) Cfg.Remove(list, a, block == null); else Cfg.Set(list, a, block == null);
        return Ok("Settings applied.");
    }

    // ---- Structured RCI objects ----

    internal Reply Structured(string key, JsonNode? value)
    {
        lock (_gate)
        {
            try
            {
                RequireLegal();
                switch (key)
                {
                    case "dns-proxy": DnsProxy(value as JsonObject ?? []); return Ok("Dns::Proxy: settings applied.");
                    case "access-list": return AccessList(value as JsonObject ?? []);
                    default: throw NoSuch([key]);
                }
            }
            catch (CliError e) { return new Reply(false, e.Code, e.Message); }
        }
    }

    void DnsProxy(JsonObject o)
    {
        var block = Block(_config, ["dns-proxy"]) ?? new Node("dns-proxy", true);
        if (!_config.Contains(block)) Cfg.Insert(_config, block);
        var lines = block.Children!;
        foreach (var proto in new[] { "tls", "https" })
            foreach (var up in (o[proto]?["upstream"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var value = (up["url"] ?? up["address"])?.ToString() ?? "";
                var no = up["no"]?.GetValue<bool>() == true;
                var line = proto + " upstream " + value;
                if (no) { lines.RemoveAll(c => value.Length == 0 ? c.Text.StartsWith(proto + " upstream ") : c.Text == line); continue; }
                if (value.Length == 0 || lines.Any(c => c.Text == line)) continue;
                if (lines.Count(c => c.Text.StartsWith(proto + " upstream ")) >= 8)
                    throw new CliError("7405602", $"Dns::Proxy: too many {proto} upstream servers (maximum 8)");
                lines.Add(new Node(line));
            }
    }

    Reply AccessList(JsonObject o)
    {
        var name = o["acl"]?.ToString() ?? throw new CliError(NoSuchCode, "access-list: acl name expected");
        var action = o.ContainsKey("deny") ? "deny" : "permit";
        var rule = o[action] as JsonObject ?? throw new CliError(NoSuchCode, "access-list: rule expected");
        string F(string k, string d = "0.0.0.0") => rule[k]?.ToString() is { Length: > 0 } v ? v : d;
        var port = F("port", "");
        var line = $"{action} {F("protocol", "ip")} {F("source")} {F("source-mask")} {F("destination")} {F("destination-mask")}" + (port.Length > 0 ? " port " + port : "");
        var block = Block(_config, ["access-list", name]);
        if (rule["no"]?.GetValue<bool>() == true)
        {
            var rules = block?.Children!.Where(c => c.Words[0] is "permit" or "deny").ToList() ?? [];
            var i = rule["index"]?.GetValue<int>() ?? -1;
            var target = i >= 0 && i < rules.Count && rules[i].Text == line ? rules[i] : rules.FirstOrDefault(r => r.Text == line);
            if (target == null) throw new CliError("7405603", $"access-list {name}: rule not found");
            block!.Children!.Remove(target);
            return Ok($"Network::Acl: rule removed from \"{name}\".");
        }
        if (block == null) Cfg.Insert(_config, block = new Node("access-list " + name, true));
        block.Children!.Add(new Node(line));
        return Ok($"Network::Acl: rule added to \"{name}\".");
    }

    // ---- Show data ----

    internal JsonNode Show(List<string> w)
    {
        lock (_gate)
        {
            var what = string.Join(' ', w);
            return what switch
            {
                "version" => new JsonObject { ["release"] = _o.Release, ["arch"] = _o.Architecture, ["model"] = _o.Model, ["device"] = _o.DeviceName, ["title"] = _o.Release, ["hw_id"] = _o.Model },
                "system" => new JsonObject { ["hostname"] = _o.DeviceName },
                "interface" => ShowInterfaces(),
                "running-config" => new JsonObject { ["message"] = new JsonArray([.. ConfigLines().Select(l => (JsonNode)l)]) },
                "ip route" => ShowRoutes(),
                "ip name-server" => new JsonObject
                {
                    ["server"] = new JsonArray([.. _config.Where(n => n.Children == null && Cfg.StartsWith(n.Words, ["ip", "name-server"]) && n.Words.Count > 2)
                        .Select(n => (JsonNode)new JsonObject { ["address"] = n.Words[2], ["port"] = "53" })])
                },
                "clock date" => new JsonObject { ["local"] = DateTime.Now.ToString("s"), ["utc"] = DateTime.UtcNow.ToString("s") + "Z" },
                "log" => new JsonObject { ["log"] = new JsonObject(_log.Select((m, i) => KeyValuePair.Create((i + 1).ToString(), (JsonNode?)new JsonObject { ["timestamp"] = m.Time.ToString("s"), ["message"] = m.Message }))) },
                _ when w.Count == 2 && w[0] == "interface" => ShowInterfaces()[w[1]]?.DeepClone() ?? throw new CliError("7405604", "unable to find " + w[1]),
                _ => throw NoSuch(["show", .. w]),
            };
        }
    }

    static readonly string[] Tunnels = ["PPPoE", "L2TP"];

    JsonObject ShowInterfaces()
    {
        var result = new JsonObject();
        foreach (var b in Interfaces())
        {
            var id = b.Words[1];
            var type = Regex.Match(id, @"^(.*?)\d*$").Groups[1].Value;
            var up = Line(b, "down") == null;
            // A PPPoE session needs its port up (`connect via PORT`).
            var via = Line(b, "connect", "via") is { Count: 3 } v ? Block(_config, ["interface", v[2]]) : null;
            var state = up && (!Tunnels.Contains(type) || b.Children!.Any(c => c.Text == "connect")) && (via == null || Line(via, "down") == null);
            var (addr, mask) = IfAddress(b) ?? (Line(b, "ip", "address") is [_, _, "dhcp", ..] && up ? ("100.64.0.10", "255.255.255.0")
                : Tunnels.Contains(type) && state ? ("100.64.1.2", "255.255.255.255") : ("", ""));
            var global = Line(b, "ip", "global") != null;
            JsonArray roles = type == "Bridge" ? ["lan"] : global ? ["inet"] : [];
            var mtu = Line(b, "ip", "mtu") is { Count: 3 } m ? int.Parse(m[2]) : type switch { "PPPoE" => 1492, "L2TP" => 1400, "Wireguard" => 1420, _ => 1500 };
            result[id] = new JsonObject
            {
                ["id"] = id, ["description"] = Cfg.Unquote(string.Join(' ', Line(b, "description")?.Skip(1) ?? [])),
                ["connected"] = state ? "yes" : "no", ["state"] = state ? "up" : "down",
                ["address"] = addr, ["mask"] = mask, ["mtu"] = mtu, ["role"] = roles, ["global"] = global,
            };
            // Stand-in key derivation (not X25519): the public key is the SHA-256 of the private one.
            if (Line(b, "wireguard", "private-key") is [_, _, var key])
                result[id]!["wireguard"] = new JsonObject { ["public-key"] = Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(key))) };
        }
        return result;
    }

    static int Prefix(string mask) => IPAddress.TryParse(mask, out var m) ? m.GetAddressBytes().Sum(b => System.Numerics.BitOperations.PopCount(b)) : 32;
    static string Network(string addr, string mask) =>
        new IPAddress(IPAddress.Parse(addr).GetAddressBytes().Zip(IPAddress.Parse(mask).GetAddressBytes(), (x, y) => (byte)(x & y)).ToArray()).ToString();

    JsonArray ShowRoutes()
    {
        var routes = new JsonArray();
        JsonObject R(string dest, string gw, string iface, bool auto) => new() { ["destination"] = dest, ["gateway"] = gw, ["interface"] = iface, ["metric"] = 0, ["auto"] = auto };
        foreach (var (id, i) in ShowInterfaces())
        {
            var (addr, mask) = (i!["address"]!.ToString(), i["mask"]!.ToString());
            if (addr.Length == 0 || i["state"]!.ToString() != "up") continue;
            routes.Add(R(Network(addr, mask) + "/" + Prefix(mask), "0.0.0.0", id, false));
            if (addr == "100.64.0.10" && i["global"]!.GetValue<bool>()) routes.Add(R("0.0.0.0/0", "100.64.0.1", id, true));
        }
        foreach (var w in _config.Where(n => n.Children == null && n.Text.StartsWith("ip route ")).Select(n => n.Words))
        {
            var dflt = w[2] == "default";
            var rest = w.Skip(dflt ? 3 : 4).TakeWhile(x => !x.StartsWith('!')).ToList();
            if (rest.Count == 0 || (!dflt && w.Count < 4)) continue;
            var gw = IPAddress.TryParse(rest[0], out _);
            var iface = gw ? (rest.Count > 1 && rest[1] is not ("auto" or "reject") ? rest[1] : "") : rest[0];
            routes.Add(R(dflt ? "0.0.0.0/0" : w[2] + "/" + Prefix(w[3]), gw ? rest[0] : "0.0.0.0", iface, rest.Contains("auto")));
        }
        return routes;
    }

    internal JsonArray AccessLists()
    {
        lock (_gate)
            return new JsonArray([.. _config.Where(n => n.Children != null && n.Words[0] == "access-list").Select(b => (JsonNode)new JsonObject
            {
                ["acl"] = b.Words[1],
                ["rule"] = new JsonArray([.. b.Children!.Select(c => c.Words).Where(x => x[0] is "permit" or "deny" && x.Count >= 6).Select((x, i) => (JsonNode)new JsonObject
                {
                    ["index"] = i, ["action"] = x[0], ["protocol"] = x[1], ["source"] = x[2], ["source-mask"] = x[3],
                    ["destination"] = x[4], ["destination-mask"] = x[5], ["port"] = x.Count > 6 ? x[^1] : "",
                })]),
            })]);
    }

    /// <summary>The address and ports the config now asks for (LAN interface address, ip http/telnet/ssh port).</summary>
    internal (string Address, int Http, int Telnet, int Ssh) Wanted()
    {
        lock (_gate)
        {
            int P(string svc, int cur) => int.TryParse(TopValue("ip", svc, "port"), out var p) ? p : cur;
            var lan = Block(_config, ["interface", _lanIf]) is { } b && IfAddress(b) is { } x && IsLoopback(x.Addr) ? x.Addr : Address;
            return (lan, P("http", HttpPort), P("telnet", TelnetPort), P("ssh", SshPort));
        }
    }
}
