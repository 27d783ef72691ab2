/*
 * Covers the network services against a router from Harness: internet access modes, route import
 * from a batch file beside a single L2TP route, the managed firewall set and remote management
 * ports. Without a router, it also covers the report writer, the DoH list rules and the route-file
 * parser and diff. Router tests share one Session that owns the router, log, RCI client and
 * command service. They reread the full state after each apply, so the checks rest on what the
 * router reports.
 */
using System.Text.Json;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Parsing;
using GarroTra.Core.Services;
using GarroTra.Core.Transport;
using GarroTra.Stubs.Router;

namespace GarroTra.Tests;

public class NetworkTests
{
    /// <summary>
    /// Shorthand for the token that every call here passes.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Field initializers run before the constructor body, so Router exists when the client is
    /// made; Dispose releases client, log and router in the reverse order of their creation.
    /// </summary>
    private sealed class Session : IDisposable
    {
        public RouterStandIn Router = Harness.StartRouter("Secret123");
        public SafeLog Log = Harness.Log();
        public RciClient Rci;
        public CommandExecutionService Commands;
        public Session() { Rci = Harness.Client(Router, "Secret123"); Commands = new CommandExecutionService(Rci, Log); }
        /// <summary>
        /// Reads full details, which routes, ACL bindings and connections need.
        /// </summary>
        public Task<RouterInfo> ReadAsync() => new RouterDiscoveryService(Rci).ReadAsync(requireDetails: true, None);
        public void Dispose() { Rci.Dispose(); Log.Dispose(); Router.Dispose(); }
    }

    [Fact]
    public async Task AppliesDhcpStaticAndPppoeAndReportsAnUnconnectedPppoe()
    {
        using var s = new Session();
        var service = new InternetAccessService(s.Commands);
        var dhcp = new InternetAccessOptions { Enabled = true, Mode = InternetConnectionMode.Dhcp, PhysicalInterface = "GigabitEthernet1", DhcpHostname = "office-gw" };
        var stat = new InternetAccessOptions { Enabled = true, Mode = InternetConnectionMode.Static, PhysicalInterface = "GigabitEthernet1", StaticIp = "203.0.113.10", StaticMask = "255.255.255.0", StaticGateway = "203.0.113.1", PhysicalMtu = 1400 };
        var pppoe = new InternetAccessOptions { Enabled = true, Mode = InternetConnectionMode.Pppoe, PhysicalInterface = "GigabitEthernet1", PppoeUsername = "user1", PppoePassword = "Pa55word", ContinueIfUnavailable = true };
        // Discovery's gateway comes from the routing table (the DHCP lease, the static route); the port's MTU from the router.
        foreach (var (options, id, gateway, mtu) in new[] { (dhcp, "GigabitEthernet1", "100.64.0.1", 1500), (stat, "GigabitEthernet1", "203.0.113.1", 1400),
                     (dhcp, "GigabitEthernet1", "100.64.0.1", 1400), (pppoe, "PPPoE0", "", 1400) })
        {
            // Each apply starts from freshly read state and must give no warnings; Verify returns
            // an empty string when the router matches the options.
            Assert.Empty((await service.ApplyAsync(options, await s.ReadAsync(), None)).Warnings);
            var state = await s.ReadAsync();
            Assert.Equal("", InternetAccessService.Verify(options, state));
            var connection = state.InternetConnections.Single(x => x.InterfaceId == id);
            // The second DHCP pass still finds MTU 1400 left by the static pass, so an MTU set
            // earlier stays; PPPoE reports its own PPPoE0 connection with an empty gateway.
            Assert.Equal((gateway, mtu), (connection.Gateway, connection.PhysicalMtu));
        }
        // No mode writes a default route line, and the PPPoE interface is tied to the physical
        // port.
        Assert.DoesNotContain("ip route default", s.Router.RunningConfig);
        Assert.Contains("connect via GigabitEthernet1", s.Router.RunningConfig);

        // The WAN cable is out: the settings stay, the session does not come up.
        await s.Commands.ExecuteAsync("test", ["interface GigabitEthernet1 down"]);
        // With ContinueIfUnavailable set the apply still returns no warnings; only Verify reports
        // the problem.
        Assert.Empty((await service.ApplyAsync(pppoe, await s.ReadAsync(), None)).Warnings);
        Assert.Equal("PPPoE-сессия не установлена", InternetAccessService.Verify(pppoe, await s.ReadAsync()));
    }

    [Fact]
    public async Task ImportsBatRoutesOntoTargetWithTheSingleRouteBesideThemInOnePlan()
    {
        using var s = new Session();
        await s.Commands.ExecuteAsync("test", ["interface L2TP0", "ip route 10.0.0.0 255.0.0.0 L2TP0 auto reject", "ip route 192.0.2.0 255.255.255.0 L2TP0 auto"]);
        var file = Path.Combine(Harness.TempFolder(), "routes.bat");
        // The echo line is skipped, and the -p flag and the metric are accepted.
        File.WriteAllLines(file, ["@echo off", "route add 10.0.0.0 mask 255.0.0.0 192.168.1.1", "route -p add 172.16.0.0 mask 255.240.0.0 192.168.1.1 metric 5"]);
        // DeleteOldOnTarget removes routes on the target that are not in the file.
        var options = new ProvisioningOptions
        {
            Routes = new() { Enabled = true, SourceFile = file, TargetInterface = "L2TP0", DeleteOldOnTarget = true, BatchSize = 2 },
            L2tpRoute = new() { Enabled = true, Network = "198.51.100.0", Mask = "255.255.255.0", L2tpInterface = "L2TP0", Description = "branch net" },
        };

        // The single route on the import's target counts as planned; a second run's import deletes it and its step adds it back once.
        for (var run = 0; run < 2; run++) await Harness.Apply(s.Router, s.Rci, s.Log, options);

        var routes = (await s.ReadAsync()).Routes.Where(x => x.Target == "L2TP0").Select(x => $"{x.Network} {x.Mask} {x.Auto} {x.Reject}");
        Assert.Equal(["10.0.0.0 255.0.0.0 True False", "172.16.0.0 255.240.0.0 True False", "198.51.100.0 255.255.255.0 True False"], routes.Order());
        // The single route's description is saved as a comment after the exclamation mark.
        Assert.Contains("ip route 198.51.100.0 255.255.255.0 L2TP0 auto !branch net", s.Router.SavedConfig);
    }

    [Fact]
    public async Task CreatesManagedFirewallSetOnceAndRemovesIt()
    {
        using var s = new Session();
        // Creates L2TP0 with a peer, so the firewall step has an interface to protect.
        await s.Commands.ExecuteAsync("test", ["interface L2TP0", "interface L2TP0 peer 127.0.0.9"]);
        var firewall = new FirewallService(s.Rci, s.Commands);
        var options = new FirewallOptions { Enabled = true, L2tpInterface = "L2TP0" };

        // Applied twice to show that the set is created only once.
        await firewall.ApplyAsync(options, await s.ReadAsync(), None);
        await firewall.ApplyAsync(options, await s.ReadAsync(), None);

        var state = await s.ReadAsync();
        var rules = await firewall.FetchIndexedRulesAsync(None);
        // Exactly three managed rules in this order; a duplicate from the second apply would break
        // the equality.
        Assert.Equal(["tcp", "udp", "icmp"], rules.Where(x => x.Acl == "KQI_L2TP0_IN").Select(x => x.Protocol));
        Assert.Contains(state.AclBindings, x => x is { InterfaceId: "L2TP0", Acl: "KQI_L2TP0_IN", Direction: "in" });

        // RemoveManagedSet deletes the permits and unbinds the ACL, working from state read after
        // the set was made.
        options.RemoveManagedSet = true;
        await firewall.ApplyAsync(options, state, None);
        state = await s.ReadAsync();
        Assert.DoesNotContain(await firewall.FetchIndexedRulesAsync(None), x => FirewallService.IsManagedPermit(x, "KQI_L2TP0_IN"));
        Assert.DoesNotContain(state.AclBindings, x => x.InterfaceId == "L2TP0");
    }

    [Fact]
    public async Task AppliesRemoteManagementAndFollowsTheWebPort()
    {
        using var s = new Session();
        var options = new RemoteManagementOptions
        {
            Enabled = true, HttpPort = Harness.FreePort(s.Router.Address), HttpsPort = 8443, TelnetPort = Harness.FreePort(s.Router.Address),
            SshPort = Harness.FreePort(s.Router.Address), WebAccess = RemoteWebAccessMode.HttpsOnly, SshFromInternet = true
        };

        // Passes the scheme and port the client uses now, so the service knows which web port the
        // session is on.
        var result = await new RemoteManagementService(s.Rci, s.Commands).ApplyAsync(options, "http", s.Router.HttpPort, null, None);

        Assert.False(result.HasWarning, result.Warning);
        Assert.Equal(options.HttpPort, result.ActiveWebPort);
        Assert.Equal(options.HttpPort, s.Router.HttpPort);
        // The client's base URL follows the new HTTP port, so later calls still reach the router.
        Assert.Equal($"http://{s.Router.Address}:{options.HttpPort}", s.Rci.BaseUrl);
        var rm = (await s.ReadAsync()).RemoteManagement;
        Assert.Equal((options.TelnetPort, options.SshPort, 8443), (rm.TelnetPort, rm.SshPort, rm.HttpsPort));
        // HttpsOnly leaves the web interface public over SSL, Telnet stays private, and
        // SshFromInternet makes SSH public.
        Assert.Equal(("public ssl", "private", "public"), (rm.WebSecurityLevel, rm.TelnetSecurityLevel, rm.SshSecurityLevel));
    }

    [Fact]
    public void WritesTextAndJsonReport()
    {
        // A hand-built result with one step and one error, so no router is needed.
        var result = new ProvisioningResult
        {
            StartedUtc = DateTime.UtcNow.AddMinutes(-2), FinishedUtc = DateTime.UtcNow, Errors = ["Firewall: ACL не подтверждена"],
            FinalState = new RouterInfo { Model = "QT-Standin", DeviceName = "Office" },
            Steps = [new PlanStep { Id = "dns", Title = "DNS и DoH", Status = PlanStepStatus.Success, Result = "DoH настроен; серверов: 2.", }]
        };

        var (text, json) = new ReportService().Save(result);
        try
        {
            // The text report prints each step as its status in brackets followed by the title,
            // and lists the errors.
            Assert.Contains("[Success] DNS и DoH", File.ReadAllText(text));
            Assert.Contains("Firewall: ACL не подтверждена", File.ReadAllText(text));
            using var doc = JsonDocument.Parse(File.ReadAllText(json));
            // In the JSON the steps array name is lower case, while step properties keep their C#
            // names.
            Assert.Equal("DoH настроен; серверов: 2.", doc.RootElement.GetProperty("steps")[0].GetProperty("Result").GetString());
        }
        finally { File.Delete(text); File.Delete(json); }
    }

    [Fact]
    public void DnsListRulesLimitDuplicatesAndUnsafeCombination()
    {
        // Eleven URLs, the first a copy of dns1 in other case: duplicates match regardless of case
        // and the first spelling is kept, leaving 10 requested, of which 8 are applied and 2
        // ignored.
        var urls = Enumerable.Range(1, 10).Select(i => $"https://dns{i}.example/q").Prepend("HTTPS://DNS1.example/q").ToList();
        var result = DnsService.NormalizeAndValidateDetailed(new DnsOptions { Enabled = true, DohUrls = urls });
        Assert.Equal((10, 8, 2, true), (result.RequestedUrls.Count, result.AppliedUrls.Count, result.IgnoredUrls.Count, result.WasLimited));
        Assert.Equal("HTTPS://DNS1.example/q", result.AppliedUrls[0]);

        // Ignoring the provider's DNS with no DoH URL is refused, and so is a plain http URL.
        Assert.Throws<ArgumentException>(() => DnsService.NormalizeAndValidate(new DnsOptions { Enabled = true, IgnoreProviderDns = true }));
        Assert.Throws<ArgumentException>(() => DnsService.NormalizeAndValidate(new DnsOptions { Enabled = true, DohUrls = ["http://dns.example/q"] }));
    }

    [Fact]
    public void ReadsRouteFileVariantsAndBuildsTheDiff()
    {
        var file = Path.Combine(Harness.TempFolder(), "routes.txt");
        // Mixed formats: rem and # lines are skipped, ROUTE ADD works in capitals, and a bare
        // network with mask, CIDR, and CIDR with trailing text are all read.
        File.WriteAllLines(file, ["rem list", "ROUTE ADD 10.1.2.3 MASK 255.255.0.0 192.168.1.1", "172.16.0.0 255.240.0.0", "# comment", "192.0.2.0/24", "198.51.100.7/32 office"]);
        var routes = RouteImportService.ReadFile(file);
        Assert.Equal(["10.1.0.0|255.255.0.0", "172.16.0.0|255.240.0.0", "192.0.2.0|255.255.255.0", "198.51.100.7|255.255.255.255"], routes.Select(x => x.Key));

        // A /33 prefix and a file with no route both throw.
        File.WriteAllLines(file, ["10.0.0.0/33"]);
        Assert.Throws<ArgumentException>(() => RouteImportService.ReadFile(file));
        File.WriteAllLines(file, ["@echo off"]);
        Assert.Throws<ArgumentException>(() => RouteImportService.ReadFile(file));

        var current = new List<RouteInfo>
        {
            new() { Network = "10.1.0.0", Mask = "255.255.0.0", Target = "Wireguard0", Auto = true },
            new() { Network = "172.16.0.0", Mask = "255.240.0.0", Target = "Wireguard0", Auto = true, Reject = true },
            new() { Network = "203.0.113.0", Mask = "255.255.255.0", Target = "Wireguard0", Auto = true },
            new() { Network = "0.0.0.0", Mask = "0.0.0.0", Target = "Wireguard0" },
            new() { Network = "192.0.2.0", Mask = "255.255.255.0", Target = "L2TP0", Auto = true },
        };
        // The target is named in lower case, and the first route is given twice.
        var diff = RouteImportService.BuildDiff(current, routes.Append(routes[0]), "wireguard0", deleteOld: true, exclusive: false);
        string Nets<T>(IEnumerable<T> list, Func<T, string> net) => string.Join(",", list.Select(net));
        Assert.Equal("192.0.2.0,198.51.100.7 | 172.16.0.0 | 203.0.113.0 | 10.1.0.0",
            $"{Nets(diff.Add, x => x.Network)} | {Nets(diff.Fix, x => x.Network)} | {Nets(diff.Delete, x => x.Network)} | {Nets(diff.Keep, x => x.Network)}");
    }
}
