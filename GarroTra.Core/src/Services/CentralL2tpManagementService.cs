/*
 * Sets up a management L2TP/IPsec tunnel from this router and, optionally, its account on a
 * central router reached over SSH. The central side runs first because it fills in the server,
 * login, password and PSK that the local interface is then built from. Each change queues an undo
 * line, in a local list or in the central session's Undo, before it runs. On any failure the local
 * undo runs first, then the central rollback, and the exception is rethrown; the SSH session is
 * disposed either way.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using GarroTra.Core.Commands;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// The management L2TP/IPsec tunnel: the client interface here and, when asked, this router's account
/// on the central Quatano's existing L2TP/IPsec server (static tunnel address, route to this LAN);
/// the server and its PSK stay as they are. New objects are removed when a later part fails.
/// </summary>
public sealed class CentralL2tpManagementService
{
    /// <summary>
    /// Label passed with every local command and with the central connection.
    /// </summary>
    private const string Stage = "Управляющий L2TP/IPsec";
    private readonly RciClient _rci;
    private readonly SafeLog _log;
    private readonly CommandExecutionService _commands;

    public CentralL2tpManagementService(RciClient rci, SafeLog log, CommandExecutionService commands)
    {
        _rci = rci;
        _log = log;
        _commands = commands;
    }

    /// <summary>The central part and its management routes; the client interface is checked by L2tpIpsecService.</summary>
    public static void Validate(L2tpOptions options)
    {
        // Nothing to check when the tunnel or its central part is off.
        if (!options.Enabled || !options.ProvisionOnCentral) return;
        if (options.ConfigureManagementRoutes) CentralCli.ValidateLan(options.CentralLanNetwork, options.CentralLanMask);
        CentralCli.Validate(options.CentralHost, options.CentralPassword, options.CentralSshPort);
        // Empty is allowed; an address is then taken from the server's range.
        if (options.CentralStaticIp.Length > 0 && !Util.IsValidIpv4(options.CentralStaticIp))
            throw new ArgumentException("Статический адрес L2TP на центральном Quatano должен быть IPv4-адресом либо пустым.");
        if (options.CentralCryptoMap.Any(char.IsWhiteSpace))
            throw new ArgumentException("Имя crypto map центрального Quatano не должно содержать пробелы.");
    }

    /// <summary>
    /// On the central router an empty server, login, password or PSK is filled in (central address,
    /// kqi-&lt;device&gt;, a random password, the server's PSK) and written back into the options.
    /// </summary>
    public async Task<L2tpManagementResult> ApplyAsync(L2tpOptions o, RouterInfo state, LanOptions lan, Action<string>? progress, CancellationToken ct)
    {
        Validate(o);
        // The central and client secrets are given to the log before anything is sent; a PSK or
        // password filled in later is registered where it is created.
        foreach (var secret in new[] { o.CentralPassword, o.Password, o.Psk }) _log.RegisterSecret(secret);
        var result = new L2tpManagementResult { ClientInterface = o.InterfaceId };
        var undo = new List<string>();
        // Only an interface that is new is queued for removal; an existing one stays after a
        // failure.
        if (!state.Interfaces.Contains(o.InterfaceId, StringComparer.OrdinalIgnoreCase)) undo.Add("no interface " + o.InterfaceId);
        // Stays null unless the central part connects, so the catch rolls back the central router
        // only after a session exists.
        CentralCli? central = null;
        try
        {
            if (o.ProvisionOnCentral)
            {
                progress?.Invoke("L2TP/IPsec: подключаюсь к центральному Quatano " + o.CentralHost + "…");
                central = await CentralCli.ConnectAsync(o.CentralHost, o.CentralUser, o.CentralPassword, o.CentralSshPort, _log, Stage, ct);
                // Must run before ConfigureL2tp, which receives the same options object, now
                // holding the filled-in values.
                await ProvisionCentralAsync(central, o, state, lan, result, progress, ct);
            }
            progress?.Invoke("L2TP/IPsec: настраиваю " + o.InterfaceId + "…");
            await _commands.ExecuteAsync(Stage, CommandBuilder.ConfigureL2tp(o), 1, ct);
            if (o.ProvisionOnCentral && o.ConfigureManagementRoutes)
            {
                // The undo line is queued before the add, so a failure during the add still
                // removes the route.
                undo.Add(CommandBuilder.DeleteRoute(o.CentralLanNetwork, o.CentralLanMask, o.InterfaceId));
                await _commands.ExecuteAsync(Stage, [CommandBuilder.AddRoute(o.CentralLanNetwork, o.CentralLanMask, o.InterfaceId, false)], 1, ct);
                result.RemoteLanNetwork = o.CentralLanNetwork;
                result.RemoteLanMask = o.CentralLanMask;
            }
            if (o.ProvisionOnCentral && o.ConfigureManagementFirewall) await CentralCli.ApplyFirewallAsync(_rci, _commands, state, o.InterfaceId, undo, ct);
            return result;
        }
        catch
        {
            progress?.Invoke("L2TP/IPsec: откатываю новые объекты…");
            // Local objects are undone first, then the central session's queued lines.
            await CentralCli.RollbackLocalAsync(_commands, undo, Stage);
            if (central is not null) await central.RollbackAsync();
            throw;
        }
        finally { central?.Dispose(); }
    }

    /// <summary>
    /// Backup first; then this router's user, its static address on the server and the route to this
    /// LAN through it, each with its undo line.
    /// </summary>
    private async Task ProvisionCentralAsync(CentralCli central, L2tpOptions o, RouterInfo state, LanOptions lan, L2tpManagementResult result, Action<string>? progress, CancellationToken ct)
    {
        // Gives the config text, which every later lookup uses, and the path of the saved backup.
        var (config, backup) = await central.BackupAsync(ct);
        result.CentralBackupPath = backup;
        result.CentralHost = o.CentralHost.Trim();
        // Without a given name, the first line that is exactly "crypto map NAME" is taken.
        var map = o.CentralCryptoMap.Length > 0 ? o.CentralCryptoMap.Trim() : Regex.Match(config, @"(?m)^crypto map (\S+)\s*$").Groups[1].Value;
        // Lines of that map's block; the run stops here if the block is missing.
        var server = CentralCli.Block(config, "crypto map " + map)
                     ?? throw new InvalidOperationException($"На центральном Quatano не найден L2TP/IPsec сервер (crypto map {map}).");
        if (o.Psk.Length == 0)
        {
            o.Psk = Regex.Match(config, $@"(?m)^crypto ike key {Regex.Escape(map)} (\S+)").Groups[1].Value;
            if (o.Psk.Length == 0) throw new InvalidOperationException($"Не найден общий ключ IPsec сервера {map} на центральном Quatano.");
            _log.RegisterSecret(o.Psk);
        }
        if (o.Server.Length == 0) o.Server = result.CentralHost;
        if (o.Username.Length == 0) o.Username = "kqi-" + Regex.Replace((state.DeviceName.Length > 0 ? state.DeviceName : state.Model).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (o.Password.Length == 0)
        {
            // 12 bytes encode to exactly 16 Base64 characters with no padding.
            var bytes = new byte[12];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            o.Password = Convert.ToBase64String(bytes);
            _log.RegisterSecret(o.Password);
        }

        // First and last address of the server's pool, taken from the map block.
        var range = Regex.Match(string.Join("\n", server), @"(?m)^virtual-ip range (\S+) (\S+)");
        // The last word of every static-ip binding is an address already handed out.
        var bound = server.Where(x => x.StartsWith("l2tp-server static-ip ", StringComparison.Ordinal)).Select(x => x.Split(' ').Last());
        var own = server.FirstOrDefault(x => x.StartsWith($"l2tp-server static-ip {o.Username} ", StringComparison.Ordinal))?.Split(' ').Last();
        // Order of choice: the given address, this user's existing binding, the first free pool
        // address; otherwise the run fails.
        result.ClientTunnelIp = o.CentralStaticIp.Length > 0 ? o.CentralStaticIp.Trim()
            : own is not null ? own
            : range.Success ? FreeInRange(range.Groups[1].Value, range.Groups[2].Value, bound)
            : throw new InvalidOperationException($"Сервер {map} не задаёт virtual-ip range: укажите статический адрес вручную.");

        progress?.Invoke($"L2TP/IPsec: учётная запись {o.Username} и адрес {result.ClientTunnelIp} на центральном Quatano…");
        // Only a user missing from the config is queued for deletion, so an existing user survives
        // a rollback; its password is set in both cases.
        if (CentralCli.Block(config, "user " + o.Username) is null)
        {
            central.Undo.Add("no user " + o.Username);
            result.CentralUserCreated = true;
        }
        await central.RunAsync("user " + o.Username, ct);
        await central.RunAsync(CommandBuilder.SetUserPassword(o.Username, o.Password), ct);
        await central.RunAsync($"user {o.Username} tag vpn", ct);
        central.Undo.Add($"crypto map {map} no l2tp-server static-ip {o.Username}");
        await central.RunAsync($"crypto map {map} l2tp-server static-ip {o.Username} {result.ClientTunnelIp}", ct);
        if (o.ConfigureManagementRoutes)
        {
            // This router's LAN is routed to the client's tunnel address as the gateway.
            var (lanNetwork, lanMask) = CentralCli.LocalLan(state, lan);
            central.Undo.Add(CommandBuilder.DeleteRoute(lanNetwork, lanMask, result.ClientTunnelIp));
            await central.RunAsync(CommandBuilder.AddRoute(lanNetwork, lanMask, result.ClientTunnelIp, false), ct);
            if (o.AllowPrivateToPrivateRouting) await central.RunAsync("no isolate-private", ct);
        }
        // Saved only after every central command above has run.
        await central.RunAsync(CommandBuilder.Save, ct);
    }

    private static string FreeInRange(string first, string last, IEnumerable<string> used)
    {
        var taken = new HashSet<string>(used);
        for (var ip = Ipv4Network.ToUInt(first); ip <= Ipv4Network.ToUInt(last); ip++)
            if (!taken.Contains(Ipv4Network.FromUInt(ip))) return Ipv4Network.FromUInt(ip);
        throw new InvalidOperationException("В virtual-ip range центрального L2TP/IPsec сервера нет свободного адреса.");
    }
}
