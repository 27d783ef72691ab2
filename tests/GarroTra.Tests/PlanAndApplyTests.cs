/*
 * Tests the provisioning flow end to end against a router started by Harness:
 * RouterDiscoveryService reads the router's state, ProvisioningPlanService.Build turns that state
 * and the options into ordered steps, and ProvisioningExecutor runs those steps over the same
 * client. Each test starts its own router, log and client. The tests check step order, secret
 * masking in the displayed commands, which options are refused, and how steps end after a fatal
 * failure or a cancellation. The executor reports step changes through StepChanged and returns a
 * result with report and backup paths. Each test deletes those files once it finishes.
 */
using GarroTra.Core.Models;
using GarroTra.Core.Services;

using GarroTra.Stubs.Router;

namespace GarroTra.Tests;

public class PlanAndApplyTests
{
    /// <summary>
    /// Every network section is enabled at once. The remote-management HTTP, Telnet and SSH ports
    /// are copied from the running router, so the HTTP port in the plan equals the one later passed
    /// to ExecuteAsync. The LAN section moves the router to a fresh address from Harness, which the
    /// apply test checks afterwards.
    /// </summary>
    private static ProvisioningOptions NetworkOptions(RouterStandIn router, string routesFile) => new()
    {
        AdminPassword = new() { Enabled = true, Username = "admin", NewPassword = "Admin#Pass1" },
        Internet = new() { Enabled = true, Mode = InternetConnectionMode.Pppoe, PhysicalInterface = "GigabitEthernet1", PppoeUsername = "u1", PppoePassword = "PppPass123" },
        Dns = new() { Enabled = true, DohUrls = ["https://dns.one.example/dns-query", "https://dns.two.example/dns-query"], WanInterface = "GigabitEthernet1", IgnoreProviderDns = true },
        Routes = new() { Enabled = true, SourceFile = routesFile, TargetInterface = "GigabitEthernet1" },
        Firewall = new() { Enabled = true, L2tpInterface = "GigabitEthernet1" },
        RemoteManagement = new() { Enabled = true, HttpPort = router.HttpPort, HttpsPort = 8443, TelnetPort = router.TelnetPort, SshPort = router.SshPort },
        TimeSync = new() { Enabled = true, NtpServers = ["time.example"], SyncPeriodMinutes = 60, LocalSntpServerEnabled = true },
        Lan = new() { Enabled = true, InterfaceId = "Bridge0", NewIp = Harness.NewAddress(), NewMask = "255.255.255.0" },
    };

    private static string RoutesFile()
    {
        var file = Path.Combine(Harness.TempFolder(), "routes.bat");
        File.WriteAllLines(file, ["route add 10.20.0.0 mask 255.255.0.0 1.1.1.1", "172.16.0.0/12"]);
        return file;
    }

    [Fact]
    public async Task BuildsOrderedPlanWithMaskedSecretsAndRefusesInvalidOptions()
    {
        using var router = Harness.StartRouter("Secret123");
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");
        var state = await new RouterDiscoveryService(rci).ReadAsync(true);
        var options = NetworkOptions(router, RoutesFile());
        // OPKG is enabled together with the root password because Build refuses a root password
        // without OPKG, as the second Refused case below shows.
        options.Opkg.Enabled = true;
        options.RootPassword = new() { Enabled = true, NewPassword = "RootPass#77" };

        var plan = new ProvisioningPlanService().Build(state, options, log);

        var ids = plan.Steps.Select(x => x.Id).ToList();
        // The step order is part of the contract. Backup comes first, a save runs before opkg, lan
        // runs only after verify, the deferred dns-finalize runs after the LAN move, and report
        // comes last.
        Assert.Equal(["backup", "admin-password", "internet", "dns", "firewall", "remote", "time", "pre-opkg-save", "opkg", "root-password", "routes", "save", "verify", "lan", "dns-finalize", "report"], ids);
        // SafeCommand is the text meant for display and logs, so it must carry neither password.
        // UnsafeCommand still holds the PPPoE password, because that is the form sent to the
        // router.
        var safe = string.Join("\n", plan.Steps.SelectMany(x => x.Commands).Select(x => x.SafeCommand));
        Assert.DoesNotContain("Admin#Pass1", safe);
        Assert.DoesNotContain("PppPass123", safe);
        Assert.Contains(plan.Steps.SelectMany(x => x.Commands), x => x.UnsafeCommand.Contains("PppPass123"));
        Assert.NotEmpty(plan.Warnings);
        // The plan shows the provider-DNS ignore where it runs: after the downloads, not before them.
        Assert.Equal(["dns-finalize"], plan.Steps.Where(x => x.Commands.Any(c => c.UnsafeCommand.EndsWith("no ip name-servers"))).Select(x => x.Id));

        var service = new ProvisioningPlanService();
        // Each case starts from a fresh, valid option set and changes one thing, so the refusal
        // can only come from that change. It then checks that Build throws ArgumentException with
        // the expected message fragment.
        void Refused(Action<ProvisioningOptions> change, string message)
        {
            var bad = NetworkOptions(router, RoutesFile());
            change(bad);
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => service.Build(state, bad, log)).Message);
        }
        // L2TP and WireGuard management enabled together are refused.
        Refused(o => { o.L2tp.Enabled = true; o.WireGuardManagement.Enabled = true; }, "только один интерфейс");
        Refused(o => o.RootPassword = new() { Enabled = true, NewPassword = "RootPass#77" }, "OPKG");
        // An ACL name without the KQI_ prefix is refused.
        Refused(o => o.Firewall.AclName = "MY_ACL", "KQI_");
        // An L2TP interface name that is missing from the discovered state is refused.
        Refused(o => o.Firewall.L2tpInterface = "L2TP7", "не существует");
    }

    [Fact]
    public async Task AppliesNetworkPlanVerifiesAndMovesLanLast()
    {
        using var router = Harness.StartRouter("Secret123");
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");
        var state = await new RouterDiscoveryService(rci).ReadAsync(true);
        var options = NetworkOptions(router, RoutesFile());
        var plan = new ProvisioningPlanService().Build(state, options, log);

        var result = await new ProvisioningExecutor(rci, log).ExecuteAsync(plan, "http", router.HttpPort);

        Assert.True(result.Success, string.Join("\n", result.Errors));
        // Every step, the report included, must end as Success or Warning. A single Skipped or
        // Failed step fails the test.
        Assert.All(result.Steps, x => Assert.Contains(x.Status, new[] { PlanStepStatus.Success, PlanStepStatus.Warning }));
        // The router now answers on the new LAN address. The verify step ran before this move, at
        // the old address.
        Assert.Equal(options.Lan.NewIp, router.Address);
        Assert.Equal("Admin#Pass1", router.AdminPassword);
        Assert.Contains("no ip name-servers", router.SavedConfig);
        Assert.Contains("ip route 10.20.0.0 255.255.0.0 GigabitEthernet1 auto", router.SavedConfig);
        Assert.Contains("ntp sync-period 60", router.SavedConfig);
        // The second DoH URL reaching the saved config shows that every listed upstream is
        // applied, not only the first.
        Assert.Contains("https upstream https://dns.two.example/dns-query", router.SavedConfig);
        Assert.True(File.Exists(result.TextReportPath) && File.Exists(result.JsonReportPath));
        // The last step is the report, and its result text names the text report file.
        Assert.Contains(result.TextReportPath, result.Steps.Last().Result);
        foreach (var path in new[] { result.TextReportPath, result.JsonReportPath, result.BackupPath }) File.Delete(path);
    }

    [Fact]
    public async Task FatalFailureAndCancelSkipTheRestButDeferredDnsIsPutRight()
    {
        using var router = Harness.StartRouter("Secret123");
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");
        var state = await new RouterDiscoveryService(rci).ReadAsync(true);
        // A fresh address with a free port has nothing listening on it, so the management-tunnel
        // step cannot connect and fails.
        var closed = Harness.NewAddress();
        var options = new ProvisioningOptions
        {
            WireGuardManagement = new() { Enabled = true, CentralHost = closed + ":" + Harness.FreePort(closed), CentralPassword = "Central#1", CentralLanNetwork = "127.77.0.0", CentralLanMask = "255.255.255.0" },
            Dns = new() { Enabled = true, DohUrls = ["https://dns.one.example/dns-query"], WanInterface = "GigabitEthernet1", IgnoreProviderDns = true },
            TimeSync = new() { Enabled = true, NtpServers = ["time.example"], SyncPeriodMinutes = 60 },
        };
        var plan = new ProvisioningPlanService().Build(state, options, log);
        var result = await new ProvisioningExecutor(rci, log).ExecuteAsync(plan, "http", router.HttpPort);

        Assert.False(result.Success);
        Assert.Equal(PlanStepStatus.Failed, plan.Steps.Single(x => x.Id == "management-tunnel").Status);
        // After the fatal failure every later step is Skipped except report, which still runs and
        // writes the files deleted at the end.
        Assert.All(plan.Steps.SkipWhile(x => x.Id != "management-tunnel").Skip(1).Where(x => x.Id != "report"), x => Assert.Equal(PlanStepStatus.Skipped, x.Status));

        options.WireGuardManagement.Enabled = false;
        plan = new ProvisioningPlanService().Build(state, options, log);
        using var cts = new CancellationTokenSource();
        var executor = new ProvisioningExecutor(rci, log);
        // Cancels as soon as the dns step leaves Running. The remaining steps therefore see an
        // already cancelled token.
        executor.StepChanged += (step, _, _) => { if (step.Id == "dns" && step.Status != PlanStepStatus.Running) cts.Cancel(); };
        result = await executor.ExecuteAsync(plan, "http", router.HttpPort, cts.Token);

        Assert.True(result.Cancelled);
        // Even after the cancel, the time step ends as Warning and save is Skipped. The running
        // config still gets "no ip name-servers", so the deferred provider-DNS change is applied
        // even though the run was cancelled.
        Assert.Equal(PlanStepStatus.Warning, plan.Steps.Single(x => x.Id == "time").Status);
        Assert.Equal(PlanStepStatus.Skipped, plan.Steps.Single(x => x.Id == "save").Status);
        Assert.Contains("no ip name-servers", router.RunningConfig);
        foreach (var path in new[] { result.TextReportPath, result.JsonReportPath, result.BackupPath }) File.Delete(path);
    }

    [Fact]
    public async Task AppliesEntwareSectionsInOrder()
    {
        using var router = Harness.StartRouter("Secret123");
        using var vps = new VpsStandIn();
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");
        var state = await new RouterDiscoveryService(rci).ReadAsync(true);
        var options = new ProvisioningOptions
        {
            Opkg = new() { Enabled = true },
            RootPassword = new() { Enabled = true, NewPassword = "RootPass#77" },
            AwgManager = new() { Enabled = true, ThirdPartyConsent = true, WaitMinutes = 5 },
            WireGuardManagement = vps.Options,
            Distribution = new() { Enabled = true, Name = "Tool", Mode = DistributionInstallMode.CommandsOnly, UseNewRootPassword = true, Commands = "echo ok > /opt/tool-state", VerifyCommand = "grep -q ok /opt/tool-state" },
        };
        // Only the management tunnel is turned off. ProvisionAwg2OnVps and the VPS login in
        // vps.Options stay set, and the awg2-vps step expected below still uses them.
        options.WireGuardManagement.Enabled = false;
        var plan = new ProvisioningPlanService().Build(state, options, log);
        var finished = new List<string>();
        var executor = new ProvisioningExecutor(rci, log);
        // Collects step ids in the order they finish with Success or Warning.
        executor.StepChanged += (step, _, _) => { if (step.Status is PlanStepStatus.Success or PlanStepStatus.Warning) finished.Add(step.Id); };

        var result = await executor.ExecuteAsync(plan, "http", router.HttpPort);

        Assert.True(result.Success, string.Join("\n", result.Errors));
        // Intersect keeps the order of finished, so this checks the relative order of the
        // Entware-dependent steps as well as their presence.
        Assert.Equal(["opkg", "root-password", "awg-manager", "awg2-vps", "distribution"], finished.Intersect(["opkg", "root-password", "awg-manager", "awg2-vps", "distribution"]));
        Assert.Contains("AWG 2.0 создан", plan.Steps.Single(x => x.Id == "awg2-vps").Result);
        Assert.Contains("[Peer]", vps.Config);
        // The distribution command ran on the router, and its file appears under opt/ in the
        // router's data folder.
        Assert.Equal("ok", File.ReadAllText(Path.Combine(router.DataFolder, "opt/tool-state")).Trim());
        foreach (var path in new[] { result.TextReportPath, result.JsonReportPath, result.BackupPath }) File.Delete(path);
    }

    [Fact]
    public async Task FailingOpkgSkipsDependentStepsButSavesAndRemovesTemporaryDns()
    {
        using var router = Harness.StartRouter("Secret123");
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");
        var state = await new RouterDiscoveryService(rci).ReadAsync(true);
        var options = new ProvisioningOptions
        {
            Opkg = new() { Enabled = true, Architecture = EntwareArchitecture.Custom, CustomInstallerUrl = "https://mirror.invalid/installer.tar.gz" },
            RootPassword = new() { Enabled = true, NewPassword = "RootPass#77" },
            TimeSync = new() { Enabled = true, NtpServers = ["time.example"], SyncPeriodMinutes = 60 },
        };
        var plan = new ProvisioningPlanService().Build(state, options, log);

        var result = await new ProvisioningExecutor(rci, log).ExecuteAsync(plan, "http", router.HttpPort);

        var status = plan.Steps.ToDictionary(x => x.Id, x => x.Status);
        Assert.Equal(PlanStepStatus.Failed, status["opkg"]);
        // root-password depends on opkg and is skipped, while time and save do not depend on it
        // and still succeed.
        Assert.Equal(PlanStepStatus.Skipped, status["root-password"]);
        Assert.Equal(PlanStepStatus.Success, status["time"]);
        Assert.Equal(PlanStepStatus.Success, status["save"]);
        Assert.Contains(status["dns-finalize"], new[] { PlanStepStatus.Success, PlanStepStatus.Warning });
        Assert.Contains("ntp sync-period 60", router.SavedConfig);
        Assert.Contains("временные DNS удалены: 1.1.1.1, 9.9.9.9", plan.Steps.Single(x => x.Id == "dns-finalize").Result);
        Assert.DoesNotContain("ip name-server 1.1.1.1", router.RunningConfig);
        foreach (var path in new[] { result.TextReportPath, result.JsonReportPath, result.BackupPath }) File.Delete(path);
    }
}
