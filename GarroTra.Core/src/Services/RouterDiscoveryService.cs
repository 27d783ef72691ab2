/*
 * Builds a RouterInfo from the router's RCI JSON in a fixed order: identity first, then optional
 * show reads, then running-config, then routes. The identity read has no fallback, so its errors
 * reach the caller. Every other show read goes through TryReadAsync, which turns RCI and parse
 * errors into discovery warnings. running-config is parsed after the live interfaces are known,
 * because its interface blocks extend those lists. Routes come last because they fill gateways of
 * connections built from the blocks. The helpers at the end make missing or odd JSON fields read
 * as empty values.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// Reads the router's state over Web/RCI: live facts from the show reads (version, system,
/// interfaces, name servers, clock) and the settings from running-config.
/// </summary>
public sealed class RouterDiscoveryService
{
    private readonly RciClient _rci;

    public RouterDiscoveryService(RciClient rci) => _rci = rci;

    /// <summary>
    /// Doesn't require running-config, so failing to read it only adds a warning.
    /// </summary>
    public Task<RouterInfo> ReadAsync(CancellationToken cancellationToken = default) => ReadAsync(false, cancellationToken);

    /// <summary>
    /// With requireDetails a running-config that can't be read throws; otherwise it becomes a
    /// discovery warning and the settings taken from it stay empty.
    /// </summary>
    public async Task<RouterInfo> ReadAsync(bool requireDetails, CancellationToken cancellationToken = default)
    {
        var info = new RouterInfo();
        using (var version = JsonDocument.Parse(await _rci.GetAsync("show/version", cancellationToken)))
        {
            var v = version.RootElement;
            // The model falls back to hw_id and the OS version to title when the first field is
            // missing or empty.
            info.Model = Str(v, "model") is { Length: > 0 } model ? model : Str(v, "hw_id");
            info.QuatanoOsVersion = Str(v, "release") is { Length: > 0 } release ? release : Str(v, "title");
            info.Architecture = Str(v, "arch");
            info.DeviceName = Str(v, "device");
        }
        // A non-empty hostname replaces the device name taken from show/version.
        await TryReadAsync(info, "show/system", s => { if (Str(s, "hostname") is { Length: > 0 } name) info.DeviceName = name; }, cancellationToken);
        await TryReadAsync(info, "show/interface", s => ReadInterfaces(info, s), cancellationToken);
        // Empty addresses are dropped and repeats kept once, in first-seen order.
        await TryReadAsync(info, "show/ip/name-server", s =>
            info.DnsServers = Items(s, "server").Select(x => Str(x, "address")).Where(x => x.Length > 0).Distinct().ToList(), cancellationToken);
        await TryReadAsync(info, "show/clock/date", s => info.TimeSync.CurrentTime = Str(s, "local"), cancellationToken);

        var lines = await ReadRunningConfigAsync(info, requireDetails, cancellationToken);
        // Stored as the raw lines joined by newlines; an unread config leaves it empty.
        info.RunningConfig = string.Join("\n", lines);
        ApplyRunningConfig(info, lines);
        // Has to follow ApplyRunningConfig, because it sets gateways on InternetConnections that
        // exist only after the interface blocks are parsed.
        await TryReadAsync(info, "show/ip/route", s => ReadDefaultRoutes(info, s), cancellationToken);
        return info;
    }

    private async Task<List<string>> ReadRunningConfigAsync(RouterInfo info, bool requireDetails, CancellationToken cancellationToken)
    {
        var errors = new List<string>();
        // The REST read is tried first. An RCI or JSON error from it is recorded and the command
        // form is tried next; other exception types propagate.
        try
        {
            using var doc = JsonDocument.Parse(await _rci.GetAsync("show/running-config", cancellationToken));
            info.RunningConfigReadMethod = "GET /rci/show/running-config";
            return Messages(doc.RootElement);
        }
        catch (Exception ex) when (ex is RciException or JsonException) { errors.Add("GET: " + ex.Message); }

        var (success, raw) = await _rci.ExecuteCommandAsync("show running-config", cancellationToken: cancellationToken);
        if (success)
        {
            using var doc = JsonDocument.Parse(raw);
            info.RunningConfigReadMethod = "parse show running-config";
            info.RunningConfigDiagnostics = string.Join("; ", errors);
            // The command's answer is an array whose first element holds the config under parse.
            // The diagnostics then record why the REST read failed.
            return Messages(doc.RootElement[0].GetProperty("parse"));
        }
        errors.Add("parse: " + Util.SingleLine(raw));
        info.RunningConfigDiagnostics = string.Join("; ", errors);
        // With requireDetails, both failures end discovery. Otherwise the caller gets no lines and
        // a warning.
        if (requireDetails) throw new InvalidOperationException("Не удалось прочитать running-config: " + info.RunningConfigDiagnostics);
        info.DiscoveryWarnings.Add("running-config не прочитан");
        return [];
    }

    private async Task TryReadAsync(RouterInfo info, string path, Action<JsonElement> read, CancellationToken cancellationToken)
    {
        // InvalidOperationException is also caught because reading a JsonElement of the wrong kind
        // throws it. Cancellation is not caught and stops the whole read.
        try
        {
            using var doc = JsonDocument.Parse(await _rci.GetAsync(path, cancellationToken));
            read(doc.RootElement);
        }
        catch (Exception ex) when (ex is RciException or JsonException or InvalidOperationException)
        {
            info.DiscoveryWarnings.Add(path + ": " + ex.Message);
        }
    }

    private void ReadInterfaces(RouterInfo info, JsonElement root)
    {
        // The interface whose address equals the RCI client's host becomes the LAN.
        var host = new Uri(_rci.BaseUrl).Host;
        // show/interface can be an object keyed by name or an array. Any other kind makes
        // EnumerateArray throw, and TryReadAsync turns that into a warning.
        var entries = root.ValueKind == JsonValueKind.Object ? root.EnumerateObject().Select(p => p.Value) : root.EnumerateArray();
        foreach (var e in entries)
        {
            // An interface counts as up when its state is up or it reports connected yes.
            var detail = new InterfaceDetail
            {
                Id = Str(e, "id"),
                Description = Str(e, "description"),
                Address = Str(e, "address"),
                Mask = Str(e, "mask"),
                Mtu = Int(Str(e, "mtu")),
                IsUp = Str(e, "state") == "up" || Str(e, "connected") == "yes"
            };
            // Entries without an id are skipped, so they end up in no list.
            if (detail.Id.Length == 0) continue;
            info.InterfaceDetails.Add(detail);
            info.Interfaces.Add(detail.Id);
            var roles = Items(e, "role").Select(x => x.ToString()).ToList();
            if (roles.Contains("inet")) info.WanInterfaces.Add(detail.Id);
            // Read as address match OR (no LAN yet AND lan role). An address match always replaces
            // the LAN, while the first lan-role interface is used only until one is set.
            if (detail.Address == host || info.Lan.InterfaceId.Length == 0 && roles.Contains("lan"))
                info.Lan = new LanInfo { InterfaceId = detail.Id, IpAddress = detail.Address, Mask = detail.Mask };
        }
    }

    /// <summary>
    /// Gateways from the routing table: each interface's default route, and the router's first one.
    /// </summary>
    private static void ReadDefaultRoutes(RouterInfo info, JsonElement root)
    {
        // Default routes keep the router's order, so the first one gives the overall default
        // gateway. A root that isn't an array throws and becomes a warning.
        var defaults = root.EnumerateArray().Where(r => Str(r, "destination") == "0.0.0.0/0").ToList();
        // Gives the interface's first default gateway, matched ignoring case, or an empty string
        // when it has no default route.
        string Via(string id) => defaults.Where(r => Str(r, "interface").Equals(id, StringComparison.OrdinalIgnoreCase)).Select(r => Str(r, "gateway")).FirstOrDefault() ?? string.Empty;
        foreach (var detail in info.InterfaceDetails) detail.Gateway = Via(detail.Id);
        foreach (var connection in info.InternetConnections) connection.Gateway = Via(connection.InterfaceId);
        info.DefaultGateway = defaults.Select(r => Str(r, "gateway")).FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Settings from running-config: interface blocks, routes, services and ports, NTP, DoH and
    /// access lists.
    /// </summary>
    private static void ApplyRunningConfig(RouterInfo info, List<string> lines)
    {
        var blocks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        List<string>? current = null;
        var rm = info.RemoteManagement;
        var ts = info.TimeSync;
        foreach (var raw in lines)
        {
            // A ! line closes the current block. Indented lines after a block header belong to
            // that block and are stored trimmed.
            if (raw.TrimEnd() == "!") { current = null; continue; }
            if (raw.StartsWith(" ") && current is not null) { current.Add(raw.Trim()); continue; }
            var line = raw.Trim();
            // Blocks are keyed by the whole header line, ignoring case. A repeated header starts a
            // fresh list that replaces the earlier one.
            if (Regex.IsMatch(line, @"^(interface|access-list|dns-proxy|user)\b")) { blocks[line] = current = []; continue; }
            // Any other unindented line ends the current block and is then read as a single
            // setting.
            current = null;
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            // Only route lines of at least five words are parsed, so ParseRoute can read the third
            // and fourth words unchecked.
            if (line.StartsWith("ip route ") && w.Length >= 5) info.Routes.Add(ParseRoute(line));
            else if (line == "service http") rm.HttpServiceEnabled = true;
            else if (line == "service telnet") rm.TelnetServiceEnabled = true;
            else if (line == "service ssh") rm.SshServiceEnabled = true;
            else if (line == "ip http ssl enable") rm.HttpsEnabled = true;
            else if (line.StartsWith("ip http ssl port ")) rm.HttpsPort = Int(w[4]);
            else if (line.StartsWith("ip http port ")) rm.HttpPort = Int(w[3]);
            else if (line.StartsWith("ip telnet port ")) rm.TelnetPort = Int(w[3]);
            else if (line.StartsWith("ip ssh port ")) rm.SshPort = Int(w[3]);
            else if (line.StartsWith("ip http security-level ")) rm.WebSecurityLevel = Rest(w, 3);
            else if (line.StartsWith("ip telnet security-level ")) rm.TelnetSecurityLevel = Rest(w, 3);
            else if (line.StartsWith("ip ssh security-level ")) rm.SshSecurityLevel = Rest(w, 3);
            else if (line.StartsWith("ntp server ")) ts.NtpServers.Add(w[2]);
            else if (line.StartsWith("ntp sync-period ")) ts.SyncPeriodMinutes = Int(w[2]);
            else if (line == "ntp master") ts.LocalSntpServerEnabled = true;
            else if (line.StartsWith("system clock timezone ")) ts.TimeZone = w[3];
        }

        // Blocks are handled only after all lines are read, so their order in the config doesn't
        // matter.
        foreach (var pair in blocks)
        {
            var head = pair.Key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Takes the third word of each "https upstream" line in a dns-proxy block.
            if (head[0] == "dns-proxy")
                info.DohServers.AddRange(pair.Value.Where(x => x.StartsWith("https upstream ")).Select(x => x.Split(' ')[2]));
            else if (head[0] == "access-list" && head.Length > 1)
                info.FirewallRules.AddRange(ParseRules(head[1], pair.Value));
            else if (head[0] == "interface" && head.Length > 1)
                ApplyInterfaceBlock(info, head[1], pair.Value);
        }
    }

    private static void ApplyInterfaceBlock(RouterInfo info, string id, List<string> settings)
    {
        // Returns the trimmed text after the first line starting with the key and a space, or an
        // empty string. For "ip address dhcp", Setting("ip address") gives dhcp.
        string Setting(string key) => settings.FirstOrDefault(x => x.StartsWith(key + " "))?.Substring(key.Length + 1).Trim() ?? string.Empty;
        var detail = info.InterfaceDetails.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        // Interfaces known only from running-config are added here without a live address or
        // state.
        if (detail is null)
        {
            detail = new InterfaceDetail { Id = id };
            info.InterfaceDetails.Add(detail);
            info.Interfaces.Add(id);
        }
        // A live description wins over the configured one, which is unquoted.
        if (detail.Description.Length == 0) detail.Description = Unquote(Setting("description"));
        if (settings.Contains("no ip name-servers")) info.ProviderDnsIgnoredInterfaces.Add(id);
        foreach (var m in settings.Select(x => Regex.Match(x, @"^ip access-group (\S+) (in|out)$")).Where(m => m.Success))
            info.AclBindings.Add(new AclBinding { InterfaceId = id, Acl = m.Groups[1].Value, Direction = m.Groups[2].Value });

        var isGlobal = settings.Any(x => x.StartsWith("ip global"));
        // L2TP interfaces are recorded only as L2TP entries and never become internet connections.
        if (id.StartsWith("L2TP", StringComparison.OrdinalIgnoreCase))
        {
            info.L2tpInterfaces.Add(new L2tpInterfaceInfo
            {
                Id = id, Server = Setting("peer"), Username = Setting("authentication identity"),
                Description = detail.Description, IsUp = detail.IsUp, AssignedIp = detail.Address
            });
            return;
        }

        var via = Setting("connect via");
        var address = Setting("ip address");
        // Only interfaces with ip global, a connect via line or the inet role become internet
        // connections; all others stop here.
        if (!isGlobal && via.Length == 0 && !info.WanInterfaces.Contains(id, StringComparer.OrdinalIgnoreCase)) return;
        // ip global adds an interface to WanInterfaces, except Wireguard ones, which still get a
        // connection entry below.
        if (isGlobal && !info.WanInterfaces.Contains(id, StringComparer.OrdinalIgnoreCase) && !id.StartsWith("Wireguard", StringComparison.OrdinalIgnoreCase))
            info.WanInterfaces.Add(id);
        // connect via means PPPoE, the address dhcp means DHCP, and anything else, even no address
        // at all, counts as Static.
        var mode = via.Length > 0 ? InternetConnectionMode.Pppoe : address == "dhcp" ? InternetConnectionMode.Dhcp : InternetConnectionMode.Static;
        // For "ip address A M" the parts are A and M, giving static address A and mask M. A lone
        // address keeps the live mask.
        var parts = address.Split(' ');
        // PPPoE runs over the interface named in connect via; otherwise the interface is its own
        // physical one. PhysicalMtu is 0 when that interface has no entry.
        var physical = via.Length > 0 ? via : id;
        // Static connections take address and mask from the config, other modes take them from the
        // live interface. The connection is up when the block has a bare up line or the interface
        // is live.
        info.InternetConnections.Add(new InternetConnectionInfo
        {
            InterfaceId = id, PhysicalInterface = physical, Mode = mode, Description = detail.Description,
            DhcpHostname = Setting("ip dhcp client hostname"),
            Ipv6Mode = settings.Contains("ipv6 address auto") ? InternetIpv6Mode.Automatic : InternetIpv6Mode.Disabled,
            MacAddress = Setting("mac address"), Mtu = Int(Setting("ip mtu")),
            PhysicalMtu = info.InterfaceDetails.FirstOrDefault(x => x.Id.Equals(physical, StringComparison.OrdinalIgnoreCase))?.Mtu ?? 0,
            Address = mode == InternetConnectionMode.Static ? parts[0] : detail.Address,
            Mask = mode == InternetConnectionMode.Static && parts.Length > 1 ? parts[1] : detail.Mask,
            Username = Setting("authentication identity"), ServiceName = Unquote(Setting("pppoe service")),
            IsGlobal = isGlobal, IsUp = settings.Contains("up") || detail.IsUp
        });
    }

    /// <summary>
    /// "ip route NET MASK TARGET [auto] [reject] [!description]"; "ip route default GW IFACE"
    /// keeps the gateway as target and the interface as description.
    /// </summary>
    private static RouteInfo ParseRoute(string line)
    {
        // Text after the first space followed by ! is the description; only the part before it is
        // split into words.
        var bang = line.IndexOf(" !", StringComparison.Ordinal);
        var w = (bang < 0 ? line : line[..bang]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var route = new RouteInfo { Description = bang < 0 ? string.Empty : line[(bang + 2)..].Trim(), Auto = w.Contains("auto"), Reject = w.Contains("reject") };
        // For "ip route default GW IFACE", GW becomes Target and IFACE the Description, unless
        // that word is auto. IFACE also replaces any ! description.
        if (w[2] == "default")
        {
            route.Network = route.Mask = "0.0.0.0";
            route.Target = w[3];
            if (w.Length > 4 && w[4] != "auto") route.Description = w[4];
            return route;
        }
        // slash > 0 requires a network before the slash. For NET/24 the mask comes from prefix 24
        // and the next word is the target.
        var slash = w[2].IndexOf('/');
        if (slash > 0)
        {
            route.Network = w[2][..slash];
            route.Mask = Ipv4Network.MaskFromPrefix(Int(w[2][(slash + 1)..]));
            route.Target = w[3];
            return route;
        }
        // Otherwise the form is NET MASK TARGET, with an empty target when the words stop after
        // the mask.
        route.Network = w[2];
        route.Mask = w[3];
        route.Target = w.Length > 4 ? w[4] : string.Empty;
        return route;
    }

    /// <summary>
    /// Yields lazily, so the rules are produced when AddRange in ApplyRunningConfig enumerates
    /// them.
    /// </summary>
    private static IEnumerable<FirewallRuleInfo> ParseRules(string acl, List<string> settings)
    {
        // Index counts only permit and deny lines, so it is the rule's position among them,
        // starting at 0.
        var index = 0;
        foreach (var rule in settings)
        {
            var w = rule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length < 2 || w[0] is not ("permit" or "deny")) continue;
            // Missing fields become empty. A port is read only when the seventh word is port, so
            // "permit tcp S SM D DM port 443" gives Port 443.
            yield return new FirewallRuleInfo
            {
                Acl = acl, Index = index++, Action = w[0], Protocol = w[1],
                Source = w.ElementAtOrDefault(2) ?? string.Empty, SourceMask = w.ElementAtOrDefault(3) ?? string.Empty,
                Destination = w.ElementAtOrDefault(4) ?? string.Empty, DestinationMask = w.ElementAtOrDefault(5) ?? string.Empty,
                Port = w.Length > 7 && w[6] == "port" ? w[7] : string.Empty
            };
        }
    }

    /// <summary>
    /// Each message item is split into lines with carriage returns removed, so one message holding
    /// several config lines yields several entries.
    /// </summary>
    private static List<string> Messages(JsonElement root) =>
        Items(root, "message").Select(x => x.ToString()).SelectMany(x => x.Replace("\r", string.Empty).Split('\n')).ToList();

    /// <summary>
    /// Gives the array's elements, the object's values, or the single value under the name. A
    /// missing property or a non-object element gives an empty sequence.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : v.ValueKind == JsonValueKind.Object ? v.EnumerateObject().Select(p => p.Value) : [v]
            : [];

    /// <summary>
    /// Scalars become their text: numbers and booleans as written, strings without quotes. Null,
    /// objects, arrays and missing properties give an empty string.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Object or JsonValueKind.Array) ? v.ToString() : string.Empty;

    private static string Rest(string[] words, int from) => string.Join(" ", words.Skip(from));
    /// <summary>
    /// Strips one pair of enclosing quotes and turns escaped quotes and backslashes back into plain
    /// ones; other text is returned unchanged.
    /// </summary>
    private static string Unquote(string value) => value.Length > 1 && value[0] == '"' && value[^1] == '"' ? value[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\") : value;
    /// <summary>
    /// Anything that doesn't parse as an int, including empty text, reads as 0.
    /// </summary>
    private static int Int(string value) => int.TryParse(value, out var n) ? n : 0;
}
