/*
 * Turns option objects and plain values into NDM command-line strings, and builds nested
 * dictionary payloads for DNS-over-HTTPS and firewall access lists. Each interface name, user
 * name, password or other single CLI word goes through Token, which throws ArgumentException when
 * the text is empty or contains whitespace after Util.SingleLine. The multi-command builders are
 * iterators, so their commands come out in a fixed order. Their validation exceptions appear only
 * when a caller enumerates them, not when the method is called. Out-of-range MTUs are skipped
 * silently, while bad ports or NTP periods throw ArgumentOutOfRangeException.
 */
using GarroTra.Core.Models;

namespace GarroTra.Core.Commands;

/// <summary>Строит дословные NDM-команды из уже проверенных пользовательских значений.</summary>
public static class CommandBuilder
{
    /// <summary>
    /// Fixed commands with no arguments, sent exactly as written.
    /// </summary>
    public const string Save = "system configuration save";
    public const string AcceptDpn = "dpn accept";
    public const string AcceptEula = "eula accept";
    public const string ShowDnsServers = "show ip name-server";
    public const string ClearNtpServers = "no ntp server";
    /// <summary>
    /// Both user-password builders pass the user name and password through Token, so a password
    /// containing a space throws instead of splitting the command; this one emits the plain keyword
    /// and the next one omits it.
    /// </summary>
    public static string SetUserPassword(string username, string password) => "user " + Token(username) + " password plain " + Token(password);
    public static string SetUserPasswordLegacy(string username, string password) => "user " + Token(username) + " password " + Token(password);
    /// <summary>
    /// Only the interface id is checked by Token; ip and mask are interpolated as given.
    /// </summary>
    public static string SetLanAddress(string interfaceId, string ip, string mask) => $"interface {Token(interfaceId)} ip address {ip} {mask}";

    /// <summary>
    /// Builds the supported LAN Internet profiles: this starts with a physical
    /// WAN interface and, for PPPoE, then creates an IP interface that points
    /// to that physical port via <c>connect via</c>.
    /// </summary>
    public static IEnumerable<string> ConfigureInternet(InternetAccessOptions options)
    {
        // Resolved once and reused on every line; because this is an iterator, a bad interface
        // name throws on the first MoveNext, not at the call.
        var physical = Token(options.PhysicalInterface);
        // The IPv6 and MAC lines are emitted in every mode, either as the setting or as its "no"
        // form.
        yield return options.Ipv6Mode == InternetIpv6Mode.Automatic
            ? "interface " + physical + " ipv6 address auto"
            : "interface " + physical + " no ipv6 address auto";
        if (options.MacAddressMode == MacAddressMode.Manual)
            yield return "interface " + physical + " mac address " + Token(options.MacAddress);
        else
            yield return "interface " + physical + " no mac address";
        // Physical MTU is sent only for 576..1500 inclusive: 1500 gives "ip mtu 1500", while 0 or
        // 9000 emit nothing and raise no error.
        if (options.PhysicalMtu is >= 576 and <= 1500)
            yield return $"interface {physical} ip mtu {options.PhysicalMtu}";

        // The DHCP and static branches each end with yield break; any Mode other than Dhcp or
        // Static, including an undefined enum value, falls through to the PPPoE block.
        if (options.Mode == InternetConnectionMode.Dhcp)
        {
            yield return "interface " + physical + " ip address dhcp";
            if (!string.IsNullOrWhiteSpace(options.DhcpHostname))
                yield return "interface " + physical + " ip dhcp client hostname " + Token(options.DhcpHostname);
            // UseForInternet chooses between "ip global auto" and "no ip global"; the static and
            // PPPoE branches use the same pair on their own interface.
            yield return options.UseForInternet ? "interface " + physical + " ip global auto" : "interface " + physical + " no ip global";
            if (options.BringUp) yield return "interface " + physical + " up";
            if (!string.IsNullOrWhiteSpace(options.Description))
                yield return SetInterfaceDescription(physical, options.Description!);
            yield break;
        }

        if (options.Mode == InternetConnectionMode.Static)
        {
            // Статический режим заменяет DHCP-источник адреса.
            yield return "interface " + physical + " no ip address dhcp";
            // Static address and mask are interpolated without Token, unlike the interface name.
            yield return $"interface {physical} ip address {options.StaticIp} {options.StaticMask}";
            yield return options.UseForInternet ? "interface " + physical + " ip global auto" : "interface " + physical + " no ip global";
            if (!string.IsNullOrWhiteSpace(options.StaticGateway))
                yield return $"ip route default {options.StaticGateway} {physical} auto";
            if (options.BringUp) yield return "interface " + physical + " up";
            if (!string.IsNullOrWhiteSpace(options.Description))
                yield return SetInterfaceDescription(physical, options.Description!);
            yield break;
        }

        // PPPoE создаётся как отдельный интерфейс, указывающий на физический порт.
        var pppoe = Token(options.PppoeInterfaceId);
        // EnsureInterface emits the bare "interface <id>" line before any of the PPPoE settings.
        yield return EnsureInterface(pppoe);
        // Each credential is optional, and a blank value omits its line. The service name goes
        // through Util.Quote rather than Token, so it is not subject to Token's whitespace
        // rejection.
        if (!string.IsNullOrWhiteSpace(options.PppoeUsername))
            yield return "interface " + pppoe + " authentication identity " + Token(options.PppoeUsername);
        if (!string.IsNullOrWhiteSpace(options.PppoePassword))
            yield return "interface " + pppoe + " authentication password " + Token(options.PppoePassword);
        if (!string.IsNullOrWhiteSpace(options.PppoeService))
            yield return "interface " + pppoe + " pppoe service " + Util.Quote(options.PppoeService!);
        // Uses options.Mtu for the PPPoE interface, which is separate from the PhysicalMtu already
        // applied to the port; the same 576..1500 range applies.
        if (options.Mtu is >= 576 and <= 1500)
            yield return $"interface {pppoe} ip mtu {options.Mtu}";
        // Binding to the physical port follows the credentials and MTU and precedes the global and
        // up lines.
        yield return "interface " + pppoe + " connect via " + physical;
        yield return options.UseForInternet ? "interface " + pppoe + " ip global auto" : "interface " + pppoe + " no ip global";
        // BringUp emits both "up" and "connect" here; when it is false, both lines are left out.
        if (options.BringUp)
        {
            yield return "interface " + pppoe + " up";
            yield return "interface " + pppoe + " connect";
        }
        if (!string.IsNullOrWhiteSpace(options.Description))
            yield return SetInterfaceDescription(pppoe, options.Description!);
    }

    /// <summary>Указывает внутренний storage NDM для будущих opkg-установок.</summary>
    public static string ConfigureOpkgDisk(string storage, string? installerUrl = null)
    {
        // The storage must be a single token. A non-blank installer URL is appended as a second
        // token, so a URL containing whitespace throws.
        var path = Token(storage);
        return string.IsNullOrWhiteSpace(installerUrl) ? "opkg disk " + path : "opkg disk " + path + " " + Token(installerUrl);
    }

    public static string EnsureInterface(string interfaceId) => "interface " + Token(interfaceId);

    /// <summary>
    /// Generates an L2TP/IPsec client creation/update block ending with
    /// <c>up</c> and <c>connect</c> or <c>no connect</c>.
    /// </summary>
    public static IEnumerable<string> ConfigureL2tpCore(L2tpOptions options)
    {
        var id = Token(options.InterfaceId);
        // The block always opens with the interface declaration and always ends with "up" followed
        // by "connect" or "no connect". Peer, credentials, MTU and pre-shared key are each skipped
        // when blank or out of range.
        yield return EnsureInterface(id);
        if (!string.IsNullOrWhiteSpace(options.Server)) yield return "interface " + id + " peer " + Token(options.Server);
        if (!string.IsNullOrWhiteSpace(options.Username)) yield return "interface " + id + " authentication identity " + Token(options.Username);
        if (!string.IsNullOrWhiteSpace(options.Password)) yield return "interface " + id + " authentication password " + Token(options.Password);
        // L2TP accepts MTU 128..1500, a lower bound below the 576 used for Internet profiles: 1400
        // emits "ip mtu 1400", while 100 emits nothing.
        if (options.Mtu is >= 128 and <= 1500) yield return $"interface {id} ip mtu {options.Mtu}";
        if (!string.IsNullOrWhiteSpace(options.Psk)) yield return "interface " + id + " ipsec preshared-key " + Token(options.Psk);
        // Unlike the "auto" used by the Internet profiles, the L2TP interface gets the fixed value
        // 1000 when UseForInternet is set.
        yield return options.UseForInternet ? "interface " + id + " ip global 1000" : "interface " + id + " no ip global";
        yield return "interface " + id + " up";
        yield return options.AutoConnect ? "interface " + id + " connect" : "interface " + id + " no connect";
    }

    /// <summary>Adds/replaces a user-visible interface description.</summary>
    public static string SetInterfaceDescription(string interfaceId, string description) => "interface " + Token(interfaceId) + " description " + Util.Quote(description);

    /// <summary>
    /// Блок L2TP/IPsec с необязательным описанием интерфейса в конце.
    /// </summary>
    public static IEnumerable<string> ConfigureL2tp(L2tpOptions options)
    {
        // Replays the core block unchanged, then appends the description; the raw InterfaceId is
        // passed because SetInterfaceDescription applies Token itself.
        foreach (var command in ConfigureL2tpCore(options)) yield return command;
        if (!string.IsNullOrWhiteSpace(options.Description))
            yield return SetInterfaceDescription(options.InterfaceId, options.Description!);
    }

    /// <summary>Controls whether an access provider's DNS settings are used.</summary>
    public static string ProviderDns(string interfaceId, bool ignore) => ignore ? "interface " + Token(interfaceId) + " no ip name-servers" : "interface " + Token(interfaceId) + " ip name-servers";
    /// <summary>Add a router-wide static DNS server.</summary>
    public static string AddStaticDns(string address)
    {
        // Checked with Util.IsValidIpv4 instead of Token, so any value that fails that check
        // throws ArgumentException before a command is built; RemoveStaticDns does the same for
        // its "no" form.
        if (!Util.IsValidIpv4(address)) throw new ArgumentException("Некорректный IPv4-адрес DNS-сервера.", nameof(address));
        return "ip name-server " + address;
    }
    /// <summary>Remove a router-wide static DNS server.</summary>
    public static string RemoveStaticDns(string address)
    {
        if (!Util.IsValidIpv4(address)) throw new ArgumentException("Некорректный IPv4-адрес DNS-сервера.", nameof(address));
        return "no ip name-server " + address;
    }
    public static string AddNtpServer(string host) => "ntp server " + Token(host);
    /// <summary>
    /// Accepts 60..40320 minutes inclusive: 1440 returns "ntp sync-period 1440", while 59 or 40321
    /// throw ArgumentOutOfRangeException.
    /// </summary>
    public static string SetNtpSyncPeriod(int minutes) { if (minutes < 60 || minutes > 40320) throw new ArgumentOutOfRangeException(nameof(minutes)); return $"ntp sync-period {minutes}"; }
    public static string SetLocalSntpServer(bool enabled) => enabled ? "ntp master" : "no ntp master";

    /// <summary>
    /// <c>reject</c> is appended only when an exclusive route is requested.
    /// </summary>
    public static string AddRoute(string network, string mask, string target, bool exclusive, string? description = null)
    {
        var result = $"ip route {network} {mask} {Token(target)} auto";
        if (exclusive) result += " reject";
        // A non-blank description is appended after " !" once it has passed Util.SingleLine and
        // had every "!" removed, so "a!b" is appended as " !ab".
        return string.IsNullOrWhiteSpace(description) ? result : result + " !" + Util.SingleLine(description).Replace("!", string.Empty, StringComparison.Ordinal);
    }
    /// <summary>
    /// Deletion names only network, mask and target, without the auto, reject or description parts
    /// that AddRoute may add.
    /// </summary>
    public static string DeleteRoute(string network, string mask, string target) => $"no ip route {network} {mask} {Token(target)}";
    /// <summary>
    /// Binding and unbinding both use the inbound direction and pass both names through Token.
    /// </summary>
    public static string BindAcl(string interfaceId, string acl) => $"interface {Token(interfaceId)} ip access-group {Token(acl)} in";
    public static string UnbindAcl(string interfaceId, string acl) => $"interface {Token(interfaceId)} no ip access-group {Token(acl)} in";

    /// <summary>
    /// Enables the HTTP, Telnet and SSH services with the given ports and
    /// access levels.
    /// </summary>
    public static IEnumerable<string> RemoteManagement(RemoteManagementOptions options)
    {
        // All three services are enabled every time. Each port goes through Port, which throws for
        // values outside 1..65535 only when that line is enumerated.
        yield return "service http";
        yield return $"ip http port {Port(options.HttpPort)}";
        yield return "ip http ssl enable";
        yield return $"ip http ssl port {Port(options.HttpsPort)}";
        // Disabled maps to "private" and HttpsOnly to "public ssl"; HttpAndHttps, like any other
        // value, falls to the default arm, "public".
        yield return options.WebAccess switch
        {
            RemoteWebAccessMode.Disabled => "ip http security-level private",
            RemoteWebAccessMode.HttpsOnly => "ip http security-level public ssl",
            _ => "ip http security-level public"
        };
        yield return "service telnet";
        yield return $"ip telnet port {Port(options.TelnetPort)}";
        // Telnet and SSH each get "public" when their from-Internet flag is true and "private"
        // otherwise.
        yield return "ip telnet security-level " + (options.TelnetFromInternet ? "public" : "private");
        yield return "service ssh";
        yield return $"ip ssh port {Port(options.SshPort)}";
        yield return "ip ssh security-level " + (options.SshFromInternet ? "public" : "private");
    }

    public static object BuildDohPayload(IEnumerable<string> urls)
    {
        // The HTTPS list starts with a {"no": true} entry, so with no URLs it holds only that
        // entry. URLs that differ only in letter case are dropped, keeping the first spelling, and
        // each URL gets empty hash, domain and interface fields.
        var upstreams = new List<object> { new Dictionary<string, object?> { ["no"] = true } };
        foreach (var url in urls.Distinct(StringComparer.OrdinalIgnoreCase))
            upstreams.Add(new Dictionary<string, object?> { ["url"] = url, ["hash"] = "", ["domain"] = "", ["interface"] = "" });
        // The first element clears the TLS upstreams with a single "no" item, and the second sets
        // the HTTPS upstream list.
        return new object[]
        {
            new Dictionary<string, object?> { ["dns-proxy"] = new Dictionary<string, object?> { ["tls"] = new Dictionary<string, object?> { ["upstream"] = new object[] { new Dictionary<string, object?> { ["no"] = true } } } } },
            new Dictionary<string, object?> { ["dns-proxy"] = new Dictionary<string, object?> { ["https"] = new Dictionary<string, object?> { ["upstream"] = upstreams } } }
        };
    }

    public static object AddFirewallRule(string acl, string protocol) => new object[] { new Dictionary<string, object?> { ["access-list"] = new Dictionary<string, object?> {
        ["acl"] = acl, ["permit"] = new Dictionary<string, object?> {
        ["protocol"] = protocol, ["source"] = "0.0.0.0", ["source-mask"] = "0.0.0.0", ["destination"] = "0.0.0.0", ["destination-mask"] = "0.0.0.0" } } } };

    public static object DeleteFirewallRule(FirewallRuleInfo rule)
    {
        var entry = new Dictionary<string, object?> {
            ["index"] = rule.Index, ["protocol"] = rule.Protocol, ["source"] = string.IsNullOrWhiteSpace(rule.Source) ? "0.0.0.0" : rule.Source,
            ["source-mask"] = string.IsNullOrWhiteSpace(rule.SourceMask) ? "0.0.0.0" : rule.SourceMask,
            ["destination"] = string.IsNullOrWhiteSpace(rule.Destination) ? "0.0.0.0" : rule.Destination,
            ["destination-mask"] = string.IsNullOrWhiteSpace(rule.DestinationMask) ? "0.0.0.0" : rule.DestinationMask, ["no"] = true };
        // The port key is added only when the rule has a port.
        if (!string.IsNullOrWhiteSpace(rule.Port))
            entry["port"] = rule.Port;
        // rule.Action itself becomes the key under "access-list", so the entry sits under the
        // action the rule carries.
        return new object[] { new Dictionary<string, object?> { ["access-list"] = new Dictionary<string, object?> {
            ["acl"] = rule.Acl, [rule.Action] = entry } } };
    }

    /// <summary>
    /// Token: with 'ISP' the result is 'ISP', while 'my user' throws ArgumentException because it
    /// contains a space.
    /// </summary>
    private static string Token(string value) { var text = Util.SingleLine(value); if (text.Length == 0 || text.Any(char.IsWhiteSpace)) throw new ArgumentException("Некорректный CLI-токен."); return text; }
    /// <summary>
    /// Port: values from 1 to 65535 pass unchanged, while 0 or 65536 throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static int Port(int port) => port is >= 1 and <= 65535 ? port : throw new ArgumentOutOfRangeException(nameof(port));
}
