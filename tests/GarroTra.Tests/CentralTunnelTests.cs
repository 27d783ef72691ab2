using GarroTra.Core;
using GarroTra.Core.Models;
using GarroTra.Core.Services;
using GarroTra.Stubs.Router;

namespace GarroTra.Tests;

public class CentralTunnelTests
{
    private const string CentralPassword = "Central#2026";

    private static string Lan(RouterStandIn router) => Ipv4Network.Network(router.Address, "255.255.255.0");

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
        var state = await new RouterDiscoveryService(rci).ReadAsync(requireDetails: true);
        var service = new CentralL2tpManagementService(rci, log, new CommandExecutionService(rci, log));

        await service.ApplyAsync(new L2tpOptions { Enabled = true, InterfaceId = "L2TP1", Server = central.Address, Username = "branch", Password = "Branch#1", Psk = "Psk#2024" },
            state, new LanOptions(), null, CancellationToken.None);
        Assert.Contains($"interface L2TP1\n    peer {central.Address}\n    authentication identity branch", router.RunningConfig);

        var options = new L2tpOptions
        {
            Enabled = true, InterfaceId = "L2TP0", ProvisionOnCentral = true, CentralHost = central.Address, CentralPassword = CentralPassword,
            CentralSshPort = central.SshPort, CentralLanNetwork = Lan(central), CentralLanMask = "255.255.255.0",
            ConfigureManagementRoutes = true, ConfigureManagementFirewall = true, AllowPrivateToPrivateRouting = true
        };
        var result = await service.ApplyAsync(options, state, new LanOptions(), null, CancellationToken.None);
        try
        {
            Assert.True(result.CentralUserCreated);
            Assert.Equal(("172.16.2.2", "kqi-quatano-test", "CentralPsk2024"), (result.ClientTunnelIp, options.Username, options.Psk));
            Assert.Contains("crypto map VirtualIPServer", File.ReadAllText(result.CentralBackupPath));
            foreach (var line in new[] { "user kqi-quatano-test", "    tag vpn", "    l2tp-server static-ip kqi-quatano-test 172.16.2.2", $"ip route {Lan(router)} 255.255.255.0 172.16.2.2 auto" })
                Assert.Contains(line, central.SavedConfig);
            Assert.DoesNotContain("isolate-private", central.RunningConfig);
            Assert.Contains("crypto ike key VirtualIPServer CentralPsk2024 any", central.RunningConfig);
            var after = await new RouterDiscoveryService(rci).ReadAsync(requireDetails: true);
            var l2tp = Assert.Single(after.L2tpInterfaces, x => x.Id == "L2TP0");
            Assert.Equal((central.Address, "kqi-quatano-test"), (l2tp.Server, l2tp.Username));
            Assert.Single(after.Routes, x => x.Network == Lan(central) && x.Target == "L2TP0" && x.Auto);
            Assert.Contains(after.AclBindings, x => x is { InterfaceId: "L2TP0", Acl: "KQI_L2TP0_IN", Direction: "in" });
            Assert.True(FirewallService.HasManagedSetInOrder(after.FirewallRules, "KQI_L2TP0_IN"));
            Assert.DoesNotContain(options.Password, File.ReadAllText(log.FilePath));
        }
        finally { File.Delete(result.CentralBackupPath); }
    }

    [Fact]
    public async Task L2tpRollsBackCentralObjectsWhenTheClientFails()
    {
        using var central = Harness.StartRouter(CentralPassword, config: "central-config.txt");
        using var router = Harness.StartRouter("Secret123", requireLegalAcceptance: true);
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");
        var state = await new RouterDiscoveryService(rci).ReadAsync(requireDetails: true);
        var before = central.RunningConfig;

        await Assert.ThrowsAsync<InvalidOperationException>(() => new CentralL2tpManagementService(rci, log, new CommandExecutionService(rci, log)).ApplyAsync(
            new L2tpOptions { Enabled = true, ProvisionOnCentral = true, CentralHost = central.Address, CentralPassword = CentralPassword, CentralSshPort = central.SshPort,
                CentralLanNetwork = Lan(central), CentralLanMask = "255.255.255.0", ConfigureManagementRoutes = true }, state, new LanOptions(), null, CancellationToken.None));
        Assert.Equal(before, central.RunningConfig);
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
        var commands = new CommandExecutionService(rci, log);
        await commands.ExecuteAsync("test", ["interface Wireguard0"]);
        var state = await new RouterDiscoveryService(rci).ReadAsync(requireDetails: true);

        var result = await new CentralWireGuardProvisioningService(rci, log, commands).ApplyAsync(new WireGuardManagementOptions
        {
            Enabled = true, CentralHost = central.Address, CentralPassword = CentralPassword, CentralSshPort = central.SshPort,
            CentralLanNetwork = Lan(central), CentralLanMask = "255.255.255.0", ConfigureRoutes = true, ConfigureFirewall = true, AllowPrivateToPrivateRouting = true
        }, state, new LanOptions { Enabled = true, NewIp = "127.99.0.1", NewMask = "255.255.0.0" }, null, CancellationToken.None);
        try
        {
            // Wireguard0 is taken here; 10.8.0.1 is the server's and 10.8.0.2 the existing peer's.
            Assert.Equal(("Wireguard1", "Wireguard0", "10.8.0.3", $"{central.Address}:51820"), (result.ClientInterface, result.CentralInterface, result.ClientTunnelIp, result.CentralEndpoint));
            Assert.True(File.Exists(result.CentralBackupPath));
            var after = await new RouterDiscoveryService(rci).ReadAsync(requireDetails: true);
            Assert.StartsWith("KQI management to central", after.InterfaceDetails.Single(x => x.Id == "Wireguard1").Description);
            Assert.Single(after.Routes, x => x.Network == Lan(central) && x.Target == "Wireguard1" && x.Auto);
            Assert.Contains(after.AclBindings, x => x is { InterfaceId: "Wireguard1", Acl: "KQI_Wireguard1_IN", Direction: "in" });
            Assert.True(FirewallService.HasManagedSetInOrder(after.FirewallRules, "KQI_Wireguard1_IN"));
            foreach (var line in new[] { "    ip address 10.8.0.3 255.255.255.0", $"        endpoint {central.Address}:51820", "        allow-ips 10.8.0.0 255.255.255.0", $"        allow-ips {Lan(central)} 255.255.255.0" })
                Assert.Contains(line, router.RunningConfig);
            Assert.DoesNotContain("isolate-private", router.RunningConfig);
            var clientKey = System.Text.RegularExpressions.Regex.Match(await rci.GetAsync("show/interface/Wireguard1"), "\"public-key\":\"([^\"]+)\"").Groups[1].Value;
            Assert.Contains($"    wireguard peer {clientKey} !KQI-Quatano-Test\n        allow-ips 10.8.0.3 255.255.255.255\n        allow-ips 127.99.0.0 255.255.0.0", central.SavedConfig);
            Assert.Contains("ip route 127.99.0.0 255.255.0.0 Wireguard0 auto", central.SavedConfig);
            Assert.DoesNotContain("isolate-private", central.SavedConfig);
        }
        finally { File.Delete(result.CentralBackupPath); }
    }

    [Fact]
    public async Task AcceptsLegalDocumentsOverCliWhenRciRefuses()
    {
        // CommandExecutionService reaches the CLI on the fixed ports 22 and 23, so these stand-ins
        // listen there on their own loopback address (root, as on CI).
        foreach (var (password, transport) in new[] { ("Secret123", "SSH"), ("", "Telnet") })
        {
            using var router = Start(password, true, ["eula accept", "dpn accept"], 22, 23);
            using var log = Harness.Log();
            using var rci = Harness.Client(router, password);
            var commands = new CommandExecutionService(rci, log) { EulaAcceptanceRequested = (_, _) => Task.FromResult(true) };

            await commands.ExecuteAsync("test", ["ntp sync-period 720"]);
            Assert.True(router.LegalDocumentsAccepted);
            Assert.Contains("ntp sync-period 720", router.RunningConfig);
            Assert.Contains("Fallback: " + transport, File.ReadAllText(log.FilePath));
        }
    }

    [Fact]
    public async Task SetsAdminPasswordOverCliWhenRciRefuses()
    {
        using var router = Start("Secret123", false, ["user", "password"]);
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");

        await new AdminPasswordService(rci, new CommandExecutionService(rci, log), log)
            .ApplyAndVerifyAsync(new AdminPasswordOptions { Enabled = true, Username = "admin", NewPassword = "NewPass#2026" }, CancellationToken.None);
        Assert.Equal("NewPass#2026", router.AdminPassword);
        Assert.Equal("NewPass#2026", rci.Password);
        Assert.Contains("NDM CLI SSH", File.ReadAllText(log.FilePath));
    }
}
