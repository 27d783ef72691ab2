/*
 * Creates one AmneziaWG client on a remote VPS over SSH, where the server runs inside a Docker
 * container. CreateClient validates the options and reads the server config and the live peer
 * list. It then picks a free /32 and has the container generate keys. The peer is added to the
 * running interface first and then appended to the config file. A backup of that file is taken
 * beforehand, and its path goes into the result. RollbackClientAsync uses that path and the client
 * public key to remove the peer and restore the file.
 */
using System.Text;
using System.Text.RegularExpressions;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;
using Renci.SshNet;

namespace GarroTra.Core.Services;

/// <summary>Опциональная автоматизация AWG 2.0 на VPS через SSH.</summary>
public sealed class Awg2VpsProvisioningService
{
    private readonly SafeLog _log;
    public Awg2VpsProvisioningService(SafeLog log) => _log = log;

    /// <summary>
    /// Does nothing unless both Enabled and ProvisionAwg2OnVps are set. Otherwise it requires SSH
    /// credentials, a port in 1..65535 and the container, interface and config path. The subnet
    /// must be "auto" or a valid IPv4 address plus mask. The endpoint must be "auto" or contain a
    /// colon.
    /// </summary>
    public static void Validate(WireGuardManagementOptions o)
    {
        if (!o.Enabled || !o.ProvisionAwg2OnVps) return;
        if (string.IsNullOrWhiteSpace(o.VpsHost) || string.IsNullOrWhiteSpace(o.VpsUsername) || string.IsNullOrEmpty(o.VpsPassword)) throw new ArgumentException("Для автоматического AWG 2.0 заполните VPS: адрес, пользователь и пароль SSH.");
        if (o.VpsSshPort is < 1 or > 65535) throw new ArgumentException("Некорректный SSH-порт VPS.");
        if (string.IsNullOrWhiteSpace(o.VpsContainer) || string.IsNullOrWhiteSpace(o.VpsInterface) || string.IsNullOrWhiteSpace(o.VpsServerConfigPath)) throw new ArgumentException("Для AWG 2.0 заполните container/interface/config path VPS.");
        if (!string.Equals(o.VpsVpnSubnet, "auto", StringComparison.OrdinalIgnoreCase) && (!Util.IsValidIpv4(o.VpsVpnSubnet) || !Util.IsValidMask(o.VpsVpnMask))) throw new ArgumentException("AWG 2.0 подсеть VPS должна быть IPv4/маской либо auto.");
        if (string.IsNullOrWhiteSpace(o.VpsEndpoint) || (!string.Equals(o.VpsEndpoint, "auto", StringComparison.OrdinalIgnoreCase) && !o.VpsEndpoint.Contains(':'))) throw new ArgumentException("Endpoint AWG 2.0 должен иметь вид host:port либо auto.");
    }

    /// <summary>
    /// Runs the blocking SSH work on the thread pool; the token is checked only between steps, not
    /// inside a running remote command.
    /// </summary>
    public Task<Awg2VpsProvisioningResult> CreateClientAsync(WireGuardManagementOptions o, string suggestedName, Action<string>? progress = null, CancellationToken cancellationToken = default) => Task.Run(() => CreateClient(o, suggestedName, progress, cancellationToken), cancellationToken);

    private Awg2VpsProvisioningResult CreateClient(WireGuardManagementOptions o, string suggestedName, Action<string>? progress, CancellationToken ct)
    {
        Validate(o);
        var info = new ConnectionInfo(o.VpsHost.Trim(), o.VpsSshPort, o.VpsUsername.Trim(), new PasswordAuthenticationMethod(o.VpsUsername.Trim(), o.VpsPassword)) { Timeout = TimeSpan.FromSeconds(15) };
        using var ssh = SshHostKeys.Checked(new SshClient(info));
        ssh.Connect(); ct.ThrowIfCancellationRequested();
        progress?.Invoke("AWG 2.0: подключился к VPS, проверяю контейнер и конфигурацию…");
        // ExecOk throws on a non-zero exit status, so a missing container stops the run before any
        // file is touched.
        ExecOk(ssh, "docker inspect " + Sh(o.VpsContainer) + " >/dev/null 2>&1", "Docker-контейнер AWG 2.0 не найден");
        var serverConfig = ExecOk(ssh, "cat " + Sh(o.VpsServerConfigPath), "Не удалось прочитать конфигурацию AWG 2.0 на VPS");
        // Exec is used here, so a failing command does not throw; its stdout plus stderr is only
        // scanned for addresses below.
        var runtime = Exec(ssh, $"docker exec {Sh(o.VpsContainer)} awg show {Sh(o.VpsInterface)} allowed-ips");
        var (vpnNetwork, vpnMask) = ResolveVpnNetwork(o, serverConfig);
        var endpoint = ResolveEndpoint(ssh, o);
        progress?.Invoke($"AWG 2.0: сервер {o.VpsInterface}, сеть {vpnNetwork}/{PrefixLength(vpnMask)}, endpoint {endpoint}.");
        var occupied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every dotted quad in the config text and the live allowed-ips output counts as taken,
        // including ones from non-peer lines. This can only make the search more conservative.
        foreach (Match m in Regex.Matches(serverConfig + "\n" + runtime, @"\b(\d+\.\d+\.\d+\.\d+)(?:/32)?\b")) occupied.Add(m.Groups[1].Value);
        // The first address UsableHosts yields is skipped, so it is never handed to a client; the
        // first remaining one not in the occupied set wins.
        var ip = Ipv4Network.UsableHosts(vpnNetwork, vpnMask, 4096).Skip(1).FirstOrDefault(x => !occupied.Contains(x)) ?? throw new InvalidOperationException("В AWG 2.0 подсети VPS не найден свободный клиентский IP.");
        // The private key never leaves the container except through this command's stdout. The
        // script exits 2 or 3 if genkey or pubkey fails, which ExecOk turns into an exception.
        // Only lines shaped like a 32-byte Base64 key are kept, in order private then public.
        var keyLines = CleanLines(ExecOk(ssh, "docker exec " + Sh(o.VpsContainer) + " sh -lc 'umask 077; p=$(awg genkey) || exit 2; u=$(printf \"%s\" \"$p\" | awg pubkey) || exit 3; printf \"%s\\n%s\\n\" \"$p\" \"$u\"'", "Не удалось сгенерировать ключи AWG 2.0")).Where(IsKey).ToList();
        if (keyLines.Count < 2) throw new InvalidOperationException("VPS не вернул корректную пару private/public key AWG.");
        var clientPrivate = keyLines[0]; var clientPublic = keyLines[1];
        // A failed genpsk is not fatal: psk becomes empty and the peer is created without a
        // preshared key.
        var psk = CleanLines(Exec(ssh, "docker exec " + Sh(o.VpsContainer) + " awg genpsk")).FirstOrDefault(IsKey) ?? string.Empty;
        var serverPublic = CleanLines(ExecOk(ssh, $"docker exec {Sh(o.VpsContainer)} awg show {Sh(o.VpsInterface)} public-key", "Не удалось прочитать public key AWG-сервера")).FirstOrDefault(IsKey) ?? throw new InvalidOperationException("Не удалось распознать public key AWG-сервера.");
        // Registered with the log so later log output can treat these values as secrets.
        _log.RegisterSecret(clientPrivate); _log.RegisterSecret(clientPublic); _log.RegisterSecret(psk); _log.RegisterSecret(serverPublic);
        // UTC timestamp to the second; RollbackClientAsync copies this file back over the config.
        var backup = o.VpsServerConfigPath + ".kqi." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak";
        ExecOk(ssh, "cp -p " + Sh(o.VpsServerConfigPath) + " " + Sh(backup), "Не удалось создать резервную копию server config AWG");
        var pskArg = string.IsNullOrWhiteSpace(psk) ? string.Empty : "preshared-key /tmp/kqi-awg2.psk ";
        if (!string.IsNullOrWhiteSpace(psk))
        {
            // The PSK travels Base64-encoded so no quoting of its characters is needed; it is
            // decoded on the host and piped into a file inside the container with umask 077.
            var pskB64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(psk + "\n"));
            ExecOk(ssh, $"printf %s {Sh(pskB64)} | base64 -d | docker exec -i {Sh(o.VpsContainer)} sh -c 'umask 077; cat > /tmp/kqi-awg2.psk'", "Не удалось подготовить PSK на VPS");
        }
        // The finally block deletes the temporary PSK file whether or not awg set succeeds.
        try
        {
            progress?.Invoke($"AWG 2.0: добавляю peer {ip}/32 в {o.VpsInterface}…");
            ExecOk(ssh, $"docker exec {Sh(o.VpsContainer)} awg set {Sh(o.VpsInterface)} peer {Sh(clientPublic)} {pskArg}allowed-ips {Sh(ip + "/32")}", "Не удалось добавить AWG 2.0 peer в работающий интерфейс");
        }
        finally { if (!string.IsNullOrWhiteSpace(psk)) Exec(ssh, "docker exec " + Sh(o.VpsContainer) + " rm -f /tmp/kqi-awg2.psk"); }
        var name = SanitizeName((string.IsNullOrWhiteSpace(suggestedName) ? o.Awg2TunnelName : suggestedName) + "-" + ip.Replace('.', '-'));
        var peerBlock = new StringBuilder().AppendLine().AppendLine($"# KQI {DateTime.UtcNow:O} {name}").AppendLine("[Peer]").AppendLine("PublicKey = " + clientPublic);
        if (!string.IsNullOrWhiteSpace(psk)) peerBlock.AppendLine("PresharedKey = " + psk);
        peerBlock.AppendLine("AllowedIPs = " + ip + "/32");
        var peerB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(peerBlock.ToString()));
        // The block is appended, not merged, to the server config. If writing fails, the peer just
        // added to the live interface is removed so the running state matches the file, and the
        // error is rethrown.
        try { ExecOk(ssh, "printf %s " + Sh(peerB64) + " | base64 -d >> " + Sh(o.VpsServerConfigPath), "Не удалось сохранить peer в AWG server config"); }
        catch { Exec(ssh, $"docker exec {Sh(o.VpsContainer)} awg set {Sh(o.VpsInterface)} peer {Sh(clientPublic)} remove"); throw; }
        var clientConfig = BuildClientConfig(serverConfig, ip, clientPrivate, serverPublic, psk, endpoint);
        _log.RegisterSecret(clientConfig);
        return new Awg2VpsProvisioningResult { TunnelName = name, ClientIp = ip, ClientConfig = clientConfig, ClientPublicKey = clientPublic, ServerBackupPath = backup };
    }

    /// <summary>
    /// Does nothing when no client public key was recorded. Peer removal uses Exec, so a peer
    /// already gone does not stop the config restore, which throws on failure.
    /// </summary>
    public Task RollbackClientAsync(WireGuardManagementOptions o, Awg2VpsProvisioningResult created, Action<string>? progress = null, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        if (string.IsNullOrWhiteSpace(created.ClientPublicKey)) return;
        var info = new ConnectionInfo(o.VpsHost.Trim(), o.VpsSshPort, o.VpsUsername.Trim(), new PasswordAuthenticationMethod(o.VpsUsername.Trim(), o.VpsPassword)) { Timeout = TimeSpan.FromSeconds(15) };
        using var ssh = SshHostKeys.Checked(new SshClient(info)); ssh.Connect(); cancellationToken.ThrowIfCancellationRequested();
        progress?.Invoke("AWG 2.0: откатываю peer " + created.ClientIp + " на VPS…");
        Exec(ssh, $"docker exec {Sh(o.VpsContainer)} awg set {Sh(o.VpsInterface)} peer {Sh(created.ClientPublicKey)} remove");
        if (!string.IsNullOrWhiteSpace(created.ServerBackupPath)) ExecOk(ssh, "cp -p " + Sh(created.ServerBackupPath) + " " + Sh(o.VpsServerConfigPath), "Не удалось восстановить AWG server config из резервной копии");
    }, cancellationToken);

    private static (string Network, string Mask) ResolveVpnNetwork(WireGuardManagementOptions o, string serverConfig)
    {
        if (!string.Equals(o.VpsVpnSubnet, "auto", StringComparison.OrdinalIgnoreCase)) return (Ipv4Network.Network(o.VpsVpnSubnet, o.VpsVpnMask), o.VpsVpnMask);
        if (!ParseInterfaceFields(serverConfig).TryGetValue("Address", out var address)) throw new InvalidOperationException("AWG 2.0: в server config не найден Address; укажите подсеть вручную.");
        var candidate = address.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).FirstOrDefault(x => Regex.IsMatch(x, @"^\d+\.\d+\.\d+\.\d+/\d{1,2}$")) ?? throw new InvalidOperationException("AWG 2.0: Address не содержит IPv4/prefix; укажите подсеть вручную.");
        var parts = candidate.Split('/');
        if (!int.TryParse(parts[1], out var prefix) || prefix is < 1 or > 30) throw new InvalidOperationException("AWG 2.0: некорректный IPv4 prefix в Address.");
        var mask = Ipv4Network.MaskFromPrefix(prefix); return (Ipv4Network.Network(parts[0], mask), mask);
    }
    /// <summary>
    /// In "auto" mode the host is the SSH host and the port is the first 1–5 digit number in the
    /// listen-port output, which must fall within 1..65535.
    /// </summary>
    private static string ResolveEndpoint(SshClient ssh, WireGuardManagementOptions o)
    {
        if (!string.Equals(o.VpsEndpoint, "auto", StringComparison.OrdinalIgnoreCase)) return o.VpsEndpoint.Trim();
        var text = ExecOk(ssh, $"docker exec {Sh(o.VpsContainer)} awg show {Sh(o.VpsInterface)} listen-port", "Не удалось определить listen-port AWG 2.0");
        if (!int.TryParse(CleanLines(text).Select(x => Regex.Match(x, @"\b(\d{1,5})\b")).FirstOrDefault(x => x.Success)?.Groups[1].Value, out var port) || port is < 1 or > 65535) throw new InvalidOperationException("AWG 2.0: не удалось распознать listen-port; укажите Endpoint вручную.");
        return o.VpsHost.Trim() + ":" + port;
    }
    /// <summary>
    /// Counts consecutive one bits from bit 31 down and stops at the first zero, so 0xFFFFFF00
    /// yields 24; bits after a gap are ignored.
    /// </summary>
    private static int PrefixLength(string mask) { var n = Ipv4Network.ToUInt(mask); var len = 0; for (var i = 31; i >= 0; i--) { if ((n & (1u << i)) == 0) break; len++; } return len; }
    private static string BuildClientConfig(string serverConfig, string ip, string privateKey, string serverPublic, string psk, string endpoint)
    {
        var fields = ParseInterfaceFields(serverConfig);
        var sb = new StringBuilder(); sb.AppendLine("[Interface]"); sb.AppendLine("PrivateKey = " + privateKey); sb.AppendLine("Address = " + ip + "/32");
        if (fields.TryGetValue("MTU", out var mtu)) sb.AppendLine("MTU = " + mtu); else sb.AppendLine("MTU = 1420");
        foreach (var key in new[] { "Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4", "H1", "H2", "H3", "H4", "I1", "I2", "I3", "I4", "I5" }) if (fields.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)) sb.AppendLine(key + " = " + v);
        sb.AppendLine(); sb.AppendLine("[Peer]"); sb.AppendLine("PublicKey = " + serverPublic); if (!string.IsNullOrWhiteSpace(psk)) sb.AppendLine("PresharedKey = " + psk);
        sb.AppendLine("AllowedIPs = 0.0.0.0/0"); sb.AppendLine("Endpoint = " + endpoint.Trim()); sb.AppendLine("PersistentKeepalive = 25"); return sb.ToString();
    }
    /// <summary>
    /// Only lines inside [Interface] are read. Parsing stops at the next section header, comments
    /// and lines without '=' are skipped, and a key seen twice keeps its last value; the match on
    /// key names ignores case.
    /// </summary>
    private static Dictionary<string, string> ParseInterfaceFields(string config)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var inside = false;
        foreach (var raw in config.Replace("\r", string.Empty).Split('\n')) { var line = raw.Trim(); if (line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase)) { inside = true; continue; } if (line.StartsWith("[", StringComparison.Ordinal) && !line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase)) { if (inside) break; continue; } if (!inside || line.StartsWith("#") || !line.Contains('=')) continue; var p = line.Split('=', 2); dict[p[0].Trim()] = p[1].Trim(); }
        return dict;
    }
    private static IEnumerable<string> CleanLines(string? text) => (text ?? string.Empty).Replace("\r", string.Empty).Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0);
    /// <summary>
    /// 43 Base64 characters plus one '=' is exactly the encoding of a 32-byte key.
    /// </summary>
    private static bool IsKey(string value) => Regex.IsMatch(value, @"^[A-Za-z0-9+/]{43}=$");
    /// <summary>
    /// Characters other than letters, digits, '-', '.' and '_' become '-'. Leading and trailing
    /// dashes are trimmed, the result is cut to 48 characters, and an empty result becomes
    /// "KQI-AWG2".
    /// </summary>
    private static string SanitizeName(string value) { var n = new string((value ?? "KQI-AWG2").Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '-').ToArray()).Trim('-'); return n.Length == 0 ? "KQI-AWG2" : n[..Math.Min(n.Length, 48)]; }
    /// <summary>
    /// Never checks the exit status; stderr, when present, is appended after a newline to the
    /// returned stdout.
    /// </summary>
    private static string Exec(SshClient ssh, string command) { using var cmd = ssh.CreateCommand(command); return cmd.Execute() + (string.IsNullOrWhiteSpace(cmd.Error) ? string.Empty : "\n" + cmd.Error); }
    /// <summary>
    /// Returns stdout only; on a non-zero exit the message is combined with stderr collapsed by
    /// Util.SingleLine.
    /// </summary>
    private static string ExecOk(SshClient ssh, string command, string message) { using var cmd = ssh.CreateCommand(command); var output = cmd.Execute(); if (cmd.ExitStatus != 0) throw new InvalidOperationException(message + ": " + Util.SingleLine(cmd.Error)); return output; }
    /// <summary>
    /// Wraps in single quotes and turns each embedded quote into '"'"', so O'Brien becomes
    /// 'O'"'"'Brien' and reaches the remote shell as one literal word.
    /// </summary>
    private static string Sh(string value) => "'" + (value ?? string.Empty).Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
}
