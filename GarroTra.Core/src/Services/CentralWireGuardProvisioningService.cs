/*
 * Sets up a management WireGuard tunnel between this router and a central router that is driven
 * through its CLI. ApplyAsync checks the options, connects (falling back to a second host), backs
 * up the central configuration and reads the server interface, tunnel subnet, listen port and used
 * addresses from that backup. It then picks a client interface and address, configures the local
 * interface and, optionally, a peer and routes on the central side, local routes and the firewall.
 * Each new object records its reverse command, either in the local undo list or in the central
 * connection's Undo list. Any exception rolls back both lists before it is rethrown.
 */
using System.Text.RegularExpressions;
using GarroTra.Core.Commands;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// The management WireGuard tunnel: a client WireguardN here (the router makes its keys when the
/// interface is created; a later run reuses it and its address) with a free address of the central
/// WireGuard subnet, this router as a peer of the central interface, LAN routes on both sides and the
/// firewall here. New objects are removed when a later part fails.
/// </summary>
public sealed class CentralWireGuardProvisioningService
{
    /// <summary>
    /// Stage name passed to every local command batch and to the central connection, so their log
    /// entries and errors are grouped under one step.
    /// </summary>
    private const string Stage = "Управляющий WireGuard";
    /// <summary>Ends the client interface's description, with the central host; the executor finds the tunnel by it.</summary>
    private const string Marker = "KQI management to central";
    private readonly RciClient _rci;
    private readonly SafeLog _log;
    private readonly CommandExecutionService _commands;

    public CentralWireGuardProvisioningService(RciClient rci, SafeLog log, CommandExecutionService commands)
    {
        _rci = rci;
        _log = log;
        _commands = commands;
    }

    /// <summary>
    /// Does nothing when disabled and otherwise throws ArgumentException on the first bad option.
    /// An empty CentralInterface means the server is found by its listen port. A blank or "auto"
    /// subnet skips the subnet and mask checks. The central LAN is checked only when routes are
    /// wanted.
    /// </summary>
    public static void Validate(WireGuardManagementOptions options)
    {
        if (!options.Enabled) return;
        if (!options.ClientInterfaceId.Equals("auto", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(options.ClientInterfaceId, @"^Wireguard\d+$"))
            throw new ArgumentException("Интерфейс WireGuard нового роутера: auto либо WireguardN.");
        if (options.CentralInterface.Length > 0 && !Regex.IsMatch(options.CentralInterface, @"^Wireguard\d+$"))
            throw new ArgumentException("Интерфейс центрального Quatano должен иметь вид WireguardN либо быть пустым.");
        if (options.CentralListenPort is < 1 or > 65535) throw new ArgumentException("Некорректный UDP-порт WireGuard центрального Quatano.");
        CentralCli.Validate(options.CentralHost, options.CentralPassword, options.CentralSshPort);
        if (!IsAuto(options.TunnelSubnet) && (!Util.IsValidIpv4(options.TunnelSubnet) || !Util.IsValidMask(options.TunnelMask)))
            throw new ArgumentException("WG-подсеть: auto либо адрес сети и маска.");
        if (options.ConfigureRoutes) CentralCli.ValidateLan(options.CentralLanNetwork, options.CentralLanMask);
    }

    public async Task<CentralWireGuardResult> ApplyAsync(WireGuardManagementOptions o, RouterInfo state, LanOptions lan, Action<string>? progress, CancellationToken ct)
    {
        Validate(o);
        // The password is registered with the log before any connection step can write an entry.
        _log.RegisterSecret(o.CentralPassword);
        var result = new CentralWireGuardResult();
        // The local LAN pair is only sent to the central side, so it stays empty when routes are
        // off.
        var (lanNetwork, lanMask) = o.ConfigureRoutes ? CentralCli.LocalLan(state, lan) : (string.Empty, string.Empty);
        progress?.Invoke("WireGuard: подключаюсь к центральному Quatano " + o.CentralHost + "…");
        using var central = await ConnectAsync(o, progress, ct);
        // The returned configuration text is the only source for the server interface, its
        // address, port and existing peers; only the backup path reaches the result.
        var (config, backup) = await central.BackupAsync(ct);
        result.CentralBackupPath = backup;

        // The named interface, else the one listening on the port; its address gives the tunnel subnet.
        var server = o.CentralInterface.Length > 0 ? o.CentralInterface
            : Regex.Matches(config, @"(?m)^interface (Wireguard\d+)\s*$").Cast<Match>().Select(m => m.Groups[1].Value)
                .FirstOrDefault(x => CentralCli.Block(config, "interface " + x)!.Contains("wireguard listen-port " + o.CentralListenPort)) ?? string.Empty;
        // The block's lines are joined into one string so the multiline regexes below can scan it.
        // A null block, including the case where no interface matched and server is empty, becomes
        // an error that names the interface or the port.
        var block = string.Join("\n", CentralCli.Block(config, "interface " + server)
            ?? throw new InvalidOperationException($"На центральном Quatano не найден WireGuard-сервер ({(server.Length > 0 ? server : "UDP-порт " + o.CentralListenPort)})."));
        // Group 1 is the central tunnel address and group 2 its mask; with "auto" both also define
        // the subnet.
        var address = Regex.Match(block, @"(?m)^ip address (\S+) (\S+)");
        if (!address.Success) throw new InvalidOperationException($"У {server} центрального Quatano нет IPv4-адреса туннельной подсети.");
        var (network, mask) = IsAuto(o.TunnelSubnet) ? (address.Groups[1].Value, address.Groups[2].Value) : (o.TunnelSubnet.Trim(), o.TunnelMask.Trim());
        var subnet = Ipv4Network.Network(network, mask);
        // The port written in the block wins; the option is used only when the block has no
        // listen-port line.
        var port = Regex.Match(block, @"(?m)^wireguard listen-port (\d+)") is { Success: true } p ? p.Groups[1].Value : o.CentralListenPort.ToString();
        // Every dotted quad in the block counts as taken: the server address, peers' allowed IPs
        // and any other address there.
        var used = new HashSet<string>(Regex.Matches(block, @"\d+\.\d+\.\d+\.\d+").Cast<Match>().Select(m => m.Value));
        result.CentralInterface = server;
        result.CentralTunnelIp = address.Groups[1].Value;
        // Host is the one actually reached, which is the fallback host when the first connection
        // failed.
        result.CentralEndpoint = central.Host + ":" + port;
        // "auto" reuses this central host's tunnel from an earlier run, with its address.
        var id = !o.ClientInterfaceId.Equals("auto", StringComparison.OrdinalIgnoreCase) ? o.ClientInterfaceId
            : ProvisioningExecutor.FindManagedWireGuardInterface(state, "auto", o.CentralHost) is { Length: > 0 } managed ? managed
            : Enumerable.Range(0, 100).Select(n => "Wireguard" + n).First(x => !state.Interfaces.Contains(x, StringComparer.OrdinalIgnoreCase));
        // Empty when the chosen interface does not exist yet.
        var current = state.InterfaceDetails.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.Address ?? string.Empty;
        // An existing address is kept only when it lies in the central subnet. Otherwise the first
        // host from UsableHosts that is not in used is taken, from at most 65534 candidates.
        result.ClientTunnelIp = Util.IsValidIpv4(current) && Ipv4Network.Network(current, mask) == subnet ? current
            : Ipv4Network.UsableHosts(subnet, mask, 65534).FirstOrDefault(x => !used.Contains(x))
                                ?? throw new InvalidOperationException($"В подсети {subnet} {mask} центрального WireGuard нет свободного адреса.");
        var centralKey = PublicKey(await central.RunAsync("show interface " + server, ct, 2000))
                         ?? throw new InvalidOperationException($"Центральный Quatano не показал открытый ключ {server}.");
        result.ClientInterface = id;
        var undo = new List<string>();
        // Only an interface created by this run is removed on failure; a reused interface stays.
        if (!state.Interfaces.Contains(id, StringComparer.OrdinalIgnoreCase)) undo.Add("no interface " + id);
        try
        {
            progress?.Invoke($"WireGuard: {id} с адресом {result.ClientTunnelIp}…");
            // Local peer commands are keyed by the central public key, so a rerun updates the same
            // peer.
            var peer = $"interface {id} wireguard peer {centralKey}";
            // TrimStart stops the description from starting with a space when the connection name
            // is blank.
            var commands = new List<string>
            {
                CommandBuilder.EnsureInterface(id),
                CommandBuilder.SetInterfaceDescription(id, (o.RemoteConnectionName.Trim() + " " + Marker + " " + o.CentralHost.Trim()).TrimStart()),
                $"interface {id} ip address {result.ClientTunnelIp} {mask}",
                $"interface {id} ip mtu {o.Mtu}",
                $"{peer} endpoint {result.CentralEndpoint}",
                $"{peer} keepalive-interval {o.PersistentKeepalive}",
                $"{peer} allow-ips {subnet} {mask}"
            };
            // Without routes, only the tunnel subnet is allowed through the peer.
            if (o.ConfigureRoutes) commands.Add($"{peer} allow-ips {o.CentralLanNetwork} {o.CentralLanMask}");
            commands.Add($"interface {id} up");
            // All interface settings go in one batch, and the interface is brought up last.
            await _commands.ExecuteAsync(Stage, commands, 1, ct);
            // The client key can only be read after the batch, because the router creates the keys
            // together with the interface.
            var clientKey = PublicKey(await _rci.GetAsync("show/interface/" + id, ct))
                            ?? throw new InvalidOperationException($"Роутер не показал открытый ключ {id}.");

            if (o.CreateCentralPeer)
            {
                progress?.Invoke($"WireGuard: peer на {server} центрального Quatano…");
                // The default name is "KQI-" plus the device name, or the model when the name is
                // empty, with runs of other characters turned into hyphens. For example, "My
                // Router 1" becomes "KQI-My-Router-1".
                result.CentralPeerName = "KQI-" + Regex.Replace(state.DeviceName.Length > 0 ? state.DeviceName : state.Model, "[^A-Za-z0-9-]+", "-");
                // Whitespace and "!" are replaced because the name is written after a "!" in the
                // peer command.
                if (o.CentralPeerName.Trim().Length > 0) result.CentralPeerName = Regex.Replace(o.CentralPeerName.Trim(), @"[\s!]+", "-");
                var centralPeer = $"interface {server} wireguard peer {clientKey}";
                // A later run updates this router's peer (same key) in place; only a new one is undone.
                if (!block.Contains(clientKey)) central.Undo.Add($"interface {server} no wireguard peer {clientKey}");
                await central.RunAsync($"{centralPeer} !{result.CentralPeerName}", ct);
                // On the central side the client is allowed only its own tunnel address, as a
                // single host.
                await central.RunAsync($"{centralPeer} allow-ips {result.ClientTunnelIp} 255.255.255.255", ct);
                if (o.ConfigureRoutes)
                {
                    await central.RunAsync($"{centralPeer} allow-ips {lanNetwork} {lanMask}", ct);
                    // The delete is registered before the route is added, so a failing add still
                    // gets a delete attempt during rollback.
                    central.Undo.Add(CommandBuilder.DeleteRoute(lanNetwork, lanMask, server));
                    await central.RunAsync(CommandBuilder.AddRoute(lanNetwork, lanMask, server, false, o.CentralRouteName), ct);
                    // This and the local "no isolate-private" add no undo entry.
                    if (o.AllowPrivateToPrivateRouting) await central.RunAsync("no isolate-private", ct);
                }
                // The central side is saved after all of its changes; nothing here saves the local
                // configuration.
                await central.RunAsync(CommandBuilder.Save, ct);
            }

            if (o.ConfigureRoutes)
            {
                // The delete is queued before the add, following the same order as on the central
                // side.
                undo.Add(CommandBuilder.DeleteRoute(o.CentralLanNetwork, o.CentralLanMask, id));
                await _commands.ExecuteAsync(Stage, [CommandBuilder.AddRoute(o.CentralLanNetwork, o.CentralLanMask, id, false)], 1, ct);
                if (o.AllowPrivateToPrivateRouting) await _commands.ExecuteAsync(Stage, ["no isolate-private"], 1, ct);
                result.RemoteLanNetwork = o.CentralLanNetwork;
                result.RemoteLanMask = o.CentralLanMask;
            }
            // The firewall step receives the undo list, so its new objects are rolled back with
            // the rest.
            if (o.ConfigureFirewall) await CentralCli.ApplyFirewallAsync(_rci, _commands, state, id, undo, ct);
            return result;
        }
        catch
        {
            progress?.Invoke("WireGuard: откатываю новые объекты…");
            // Local objects are rolled back before central ones, and the bare throw keeps the
            // original exception.
            await CentralCli.RollbackLocalAsync(_commands, undo, Stage);
            await central.RollbackAsync();
            throw;
        }
    }

    /// <summary>The central address, else the fallback address when one is given.</summary>
    private async Task<CentralCli> ConnectAsync(WireGuardManagementOptions o, Action<string>? progress, CancellationToken ct)
    {
        // Only an InvalidOperationException, and only when a fallback host is set, leads to the
        // second attempt; any other error propagates.
        try { return await CentralCli.ConnectAsync(o.CentralHost, o.CentralUser, o.CentralPassword, o.CentralSshPort, _log, Stage, ct); }
        catch (InvalidOperationException) when (o.CentralFallbackHost.Trim().Length > 0)
        {
            progress?.Invoke("WireGuard: подключаюсь к резервному адресу " + o.CentralFallbackHost + "…");
            return await CentralCli.ConnectAsync(o.CentralFallbackHost, o.CentralUser, o.CentralPassword, o.CentralSshPort, _log, Stage, ct);
        }
    }

    /// <summary>
    /// A blank value or "auto" (in any case) means the subnet is taken from the central interface's
    /// address.
    /// </summary>
    private static bool IsAuto(string subnet) => subnet.Trim().Length == 0 || subnet.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>The public key from show-interface output, as JSON or as CLI text.</summary>
    private static string? PublicKey(string text) =>
        Regex.Match(text, @"public-key""?\s*:\s*""?([A-Za-z0-9+/]{43}=)") is { Success: true } m ? m.Groups[1].Value : null;
}
