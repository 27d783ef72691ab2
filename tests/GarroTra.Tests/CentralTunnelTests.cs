/*
 * Exercises central-tunnel provisioning end to end against two routers started through Harness: a
 * central router loaded from central-config.txt and a branch reached over RCI. Each tunnel test
 * applies a plan, reads the result back through RouterDiscoveryService and the routers'
 * RunningConfig and SavedConfig text, then applies the same plan again to prove nothing changes.
 * The service reaches the central router over SSH as its admin or as a CLI user, so the password
 * used to start it must match the one placed in the options. The last two tests make the RCI
 * refuse commands and check the CLI fallback and its host-key check.
 */
using System.Text.RegularExpressions;
using GarroTra.Core;
using GarroTra.Core.Models;
using GarroTra.Core.Services;
using GarroTra.Core.Transport;
using GarroTra.Stubs.Router;

namespace GarroTra.Tests;

public class CentralTunnelTests
{
    /// <summary>
    /// Admin password of the central router; it both starts that router and goes into the options
    /// as CentralPassword, so the service can log in there over SSH.
    /// </summary>
    private const string CentralPassword = "Central#2026";

    private static string Lan(RouterStandIn router) => Ipv4Network.Network(router.Address, "255.255.255.0");

    /// <summary>
    /// Starts a router on a fresh address with the given legal-acceptance requirement and the list
    /// of commands its RCI refuses; an ssh or telnet value of 0 picks a free port on that address,
    /// and any other value pins that port.
    /// </summary>
    private static RouterStandIn Start(string password, bool legal, string[] refuses, int ssh = 0, int telnet = 0)
    {
        var address = Harness.NewAddress();
        return RouterStandIn.Start(new RouterStandInOptions
        {
            Address = address, HttpPort = Harness.FreePort(address), DataFolder = Harness.TempFolder(), AdminPassword = password,
            SshPort = ssh > 0 ? ssh : Harness.FreePort(address), TelnetPort = telnet > 0 ? telnet : Harness.FreePort(address),
            RequireLegalAcceptance = legal, RciRefuses = refuses
        });
    }

    [Fact]
    public async Task L2tpClientOnlyAndProvisionedOnCentral()
    {
        using var central = Harness.StartRouter(CentralPassword, config: "central-config.txt");
        using var router = Harness.StartRouter("Secret123");
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");

        // Client only: the central-only boxes stay ticked, as the window leaves them, with no central LAN.
        var options = new L2tpOptions { Enabled = true, InterfaceId = "L2TP1", Server = central.Address, Username = "branch", Password = "Branch#1", Psk = "Psk#2024",
            ConfigureManagementRoutes = true, ConfigureManagementFirewall = true, AllowPrivateToPrivateRouting = true };
        await Harness.Apply(router, rci, log, new ProvisioningOptions { L2tp = options });
        // The peer and identity lines are matched as one joined string, so they must directly
        // follow the interface line in this order.
        Assert.Contains($"interface L2TP1\n    peer {central.Address}\n    authentication identity branch", router.SavedConfig);
        // No route line at all, even though ConfigureManagementRoutes is set.
        Assert.DoesNotContain("ip route", router.SavedConfig);

        // The second plan gives no Server, Username or Psk: with ProvisionOnCentral the service
        // logs in to the central router on its SSH port and sets up the account there.
        options = new L2tpOptions
        {
            Enabled = true, InterfaceId = "L2TP0", Password = "Branch#2", ProvisionOnCentral = true, CentralHost = central.Address, CentralPassword = CentralPassword,
            CentralSshPort = central.SshPort, CentralLanNetwork = Lan(central), CentralLanMask = "255.255.255.0",
            ConfigureManagementRoutes = true, ConfigureManagementFirewall = true, AllowPrivateToPrivateRouting = true
        };
        await Harness.Apply(router, rci, log, new ProvisioningOptions { L2tp = options });
        // The apply writes the user name and PSK back into this same options object, and the later
        // re-apply runs with those values.
        Assert.Equal(("kqi-quatano-test", "CentralPsk2024"), (options.Username, options.Psk));
        // On the central router: the account with the vpn tag, a fixed tunnel address for it, and
        // an auto route to the branch LAN through that address.
        foreach (var line in new[] { "user kqi-quatano-test", "    tag vpn", "    l2tp-server static-ip kqi-quatano-test 172.16.2.2", $"ip route {Lan(router)} 255.255.255.0 172.16.2.2 auto" })
            Assert.Contains(line, central.SavedConfig);
        // With AllowPrivateToPrivateRouting set, isolate-private must not appear on the central
        // router.
        Assert.DoesNotContain("isolate-private", central.RunningConfig);
        Assert.Contains("crypto ike key VirtualIPServer CentralPsk2024 any", central.RunningConfig);
        // Read back from the branch: the client interface with server and user, an auto route to
        // the central LAN through it, the inbound ACL bound to it and the managed firewall rules
        // in their expected order.
        var after = await new RouterDiscoveryService(rci).ReadAsync(requireDetails: true);
        var l2tp = Assert.Single(after.L2tpInterfaces, x => x.Id == "L2TP0");
        Assert.Equal((central.Address, "kqi-quatano-test"), (l2tp.Server, l2tp.Username));
        Assert.Single(after.Routes, x => x.Network == Lan(central) && x.Target == "L2TP0" && x.Auto);
        Assert.Contains(after.AclBindings, x => x is { InterfaceId: "L2TP0", Acl: "KQI_L2TP0_IN", Direction: "in" });
        Assert.True(FirewallService.HasManagedSetInOrder(after.FirewallRules, "KQI_L2TP0_IN"));
        // The L2TP password from the options must not appear in the log file.
        Assert.DoesNotContain(options.Password, File.ReadAllText(log.FilePath));

        // The same plan again changes nothing on either router.
        var (centralBefore, routerBefore) = (central.RunningConfig, router.RunningConfig);
        await Harness.Apply(router, rci, log, new ProvisioningOptions { L2tp = options });
        // The central config must match exactly: no account, route or key is added a second time.
        Assert.Equal(centralBefore, central.RunningConfig);
        // The stand-in moves a repeated `up` to the end of its block: lines are compared, not their order.
        Assert.Equal(routerBefore.Split('\n').Order(), router.RunningConfig.Split('\n').Order());
    }

    [Fact]
    public async Task L2tpRollsBackCentralObjectsWhenTheClientFails()
    {
        using var central = Harness.StartRouter(CentralPassword, config: "central-config.txt");
        using var router = Harness.StartRouter("Secret123", requireLegalAcceptance: true);
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");
        // State is read first because ApplyAsync takes it as input; the router demands legal
        // acceptance and this CommandExecutionService has no EulaAcceptanceRequested handler, so
        // the client side fails.
        var state = await new RouterDiscoveryService(rci).ReadAsync(requireDetails: true);
        // Snapshot of the central running config; after the failure it must match exactly, so
        // every central object the call created has to be removed again.
        var before = central.RunningConfig;

        await Assert.ThrowsAsync<InvalidOperationException>(() => new CentralL2tpManagementService(rci, log, new CommandExecutionService(rci, log)).ApplyAsync(
            new L2tpOptions { Enabled = true, ProvisionOnCentral = true, CentralHost = central.Address, CentralPassword = CentralPassword, CentralSshPort = central.SshPort,
                CentralLanNetwork = Lan(central), CentralLanMask = "255.255.255.0", ConfigureManagementRoutes = true }, state, new LanOptions(), null, CancellationToken.None));
        Assert.Equal(before, central.RunningConfig);
        // No object with the kqi- prefix may stay in the central's saved config, and the branch
        // gets no L2TP0 interface.
        Assert.DoesNotContain("kqi-", central.SavedConfig);
        Assert.DoesNotContain("L2TP0", router.RunningConfig);
    }

    [Fact]
    public async Task WireGuardToCentralRouter()
    {
        using var central = Harness.StartRouter(CentralPassword, config: "central-config.txt");
        using var router = Harness.StartRouter("Secret123");
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");
        // Adds a separate CLI user on the central router, so the WireGuard step logs in there as
        // ops rather than as admin.
        using (var centralRci = Harness.Client(central, CentralPassword))
            await new CommandExecutionService(centralRci, log).ExecuteAsync("test", ["user ops password Ops#2026", "user ops tag cli"]);
        await new CommandExecutionService(rci, log).ExecuteAsync("test", ["interface Wireguard0"]);
        // The tunnel subnet is a /25, and the branch's tunnel address must come from it while
        // skipping the addresses already in use.
        var wg = new WireGuardManagementOptions
        {
            Enabled = true, CentralHost = central.Address, CentralUser = "ops", CentralPassword = "Ops#2026", CentralSshPort = central.SshPort,
            Mtu = 1380, PersistentKeepalive = 30, RemoteConnectionName = "To-HQ", CentralPeerName = "branch-7", CentralRouteName = "branch-7-lan",
            TunnelSubnet = "10.8.0.0", TunnelMask = "255.255.255.128",
            CentralLanNetwork = Lan(central), CentralLanMask = "255.255.255.0", ConfigureRoutes = true, ConfigureFirewall = true, AllowPrivateToPrivateRouting = true
        };
        await Harness.Apply(router, rci, log, new ProvisioningOptions { WireGuardManagement = wg });

        // Wireguard0 is taken here; 10.8.0.1 is the server's and 10.8.0.2 the existing peer's.
        var after = await new RouterDiscoveryService(rci).ReadAsync(requireDetails: true);
        // The description joins RemoteConnectionName, a fixed text and the central host.
        Assert.Equal($"To-HQ KQI management to central {central.Address}", after.InterfaceDetails.Single(x => x.Id == "Wireguard1").Description);
        Assert.Single(after.Routes, x => x.Network == Lan(central) && x.Target == "Wireguard1" && x.Auto);
        Assert.Contains(after.AclBindings, x => x is { InterfaceId: "Wireguard1", Acl: "KQI_Wireguard1_IN", Direction: "in" });
        Assert.True(FirewallService.HasManagedSetInOrder(after.FirewallRules, "KQI_Wireguard1_IN"));
        // Lines expected in the branch's saved WireGuard block, indented as the router writes
        // them: address, MTU, endpoint, keepalive, and allowed tunnel subnet and central LAN.
        foreach (var line in new[] { "    ip address 10.8.0.3 255.255.255.128", "    ip mtu 1380", $"        endpoint {central.Address}:51820", "        keepalive-interval 30",
                     "        allow-ips 10.8.0.0 255.255.255.128", $"        allow-ips {Lan(central)} 255.255.255.0" })
            Assert.Contains(line, router.SavedConfig);
        Assert.DoesNotContain("isolate-private", router.RunningConfig);
        // The branch's public key is pulled from the interface's JSON over RCI to find the
        // matching peer block on the central router.
        var clientKey = Regex.Match(await rci.GetAsync("show/interface/Wireguard1"), "\"public-key\":\"([^\"]+)\"").Groups[1].Value;
        // The central peer is named by CentralPeerName and allows only the branch's single tunnel
        // address and its LAN.
        Assert.Contains($"    wireguard peer {clientKey} !branch-7\n        allow-ips 10.8.0.3 255.255.255.255\n        allow-ips {Lan(router)} 255.255.255.0", central.SavedConfig);
        // The central's route to the branch LAN goes out through its own Wireguard0 and carries
        // CentralRouteName as its comment.
        Assert.Contains($"ip route {Lan(router)} 255.255.255.0 Wireguard0 auto !branch-7-lan", central.SavedConfig);
        Assert.DoesNotContain("isolate-private", central.SavedConfig);

        // The same plan again: the tunnel, its peer and its routes are reused, nothing is added.
        var (centralBefore, routerBefore) = (central.RunningConfig, router.RunningConfig);
        await Harness.Apply(router, rci, log, new ProvisioningOptions { WireGuardManagement = wg });
        Assert.Equal(centralBefore, central.RunningConfig);
        Assert.Equal(routerBefore, router.RunningConfig);

        // Without «create peer», through the fallback address: only this router changes.
        var closed = Harness.NewAddress();
        // A different client interface id, so this apply writes a new block under interface
        // Wireguard5.
        wg.ClientInterfaceId = "Wireguard5";
        (wg.CreateCentralPeer, wg.CentralHost, wg.CentralFallbackHost) = (false, closed, central.Address);
        await Harness.Apply(router, rci, log, new ProvisioningOptions { WireGuardManagement = wg });
        // CreateCentralPeer is false, so the central router stays as it was after the first run.
        Assert.Equal(centralBefore, central.RunningConfig);
        // The text after the Wireguard5 header must carry the fallback address as its endpoint.
        Assert.Contains($"        endpoint {central.Address}:51820", router.SavedConfig.Split("interface Wireguard5")[1]);
    }

    [Fact]
    public async Task AcceptsLegalDocumentsOverCliWhenRciRefuses()
    {
        // CommandExecutionService reaches the CLI on the fixed ports 22 and 23, so these stand-ins
        // listen there on their own loopback address (root, as on CI).
        foreach (var (password, transport) in new[] { ("Secret123", "SSH"), ("", "Telnet") })
        {
            // Both accept commands are refused over RCI, so acceptance has to go through the CLI;
            // each pass expects the transport named in its tuple.
            using var router = Start(password, true, ["eula accept", "dpn accept"], 22, 23);
            using var log = Harness.Log();
            using var rci = Harness.Client(router, password);
            // The handler approves at once, so the acceptance runs without any prompt.
            var commands = new CommandExecutionService(rci, log) { EulaAcceptanceRequested = (_, _) => Task.FromResult(true) };

            await commands.ExecuteAsync("test", ["ntp sync-period 720"]);
            Assert.True(router.LegalDocumentsAccepted);
            Assert.Contains("ntp sync-period 720", router.RunningConfig);
            // The log names the transport the fallback used.
            Assert.Contains("Fallback: " + transport, File.ReadAllText(log.FilePath));
        }
    }

    [Fact]
    public async Task SetsAdminPasswordOverCliWhenRciRefuses()
    {
        // The RCI refuses the user and password commands, so the password change has to go over
        // the CLI.
        using var router = Start("Secret123", false, ["user", "password"]);
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");

        await new AdminPasswordService(rci, new CommandExecutionService(rci, log), log)
            .ApplyAndVerifyAsync(new AdminPasswordOptions { Enabled = true, Username = "admin", NewPassword = "NewPass#2026" }, CancellationToken.None);
        Assert.Equal("NewPass#2026", router.AdminPassword);
        // The client adopts the new password, so later RCI calls still authenticate.
        Assert.Equal("NewPass#2026", rci.Password);
        Assert.Contains("NDM CLI SSH", File.ReadAllText(log.FilePath));

        // Another key than the one first seen at the router's SSH address refuses the console.
        Harness.ChangeKnownHostKey(router.Address, router.SshPort);
        using var ssh = new NdmSsh(router.Address, "admin", "NewPass#2026", router.SshPort);
        // Connect must throw and leave the session unconnected when the host key differs from the
        // known one.
        Assert.ThrowsAny<Exception>(ssh.Connect);
        Assert.False(ssh.Connected);
    }
}
