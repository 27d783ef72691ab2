/*
 * Covers the basic RCI session and single services against routers started by Harness: login with
 * and without a password, discovery of model, LAN and WAN, backup of the running config, setting
 * the admin password, and the legal-acceptance retry in CommandExecutionService. Each test checks
 * the router's own state, the client or files, not only the service's return value.
 */
using GarroTra.Core.Models;
using GarroTra.Core.Services;
using GarroTra.Core.Transport;

namespace GarroTra.Tests;

public class FoundationTests
{
    [Fact]
    public async Task SignsInWithAndWithoutPasswordAndReadsState()
    {
        using var router = Harness.StartRouter("Secret123");
        // A wrong password fails at login with RciException.
        using (var wrong = Harness.Client(router, "nope"))
            await Assert.ThrowsAsync<RciException>(() => wrong.LoginAsync());

        using var rci = Harness.Client(router, "Secret123");
        await rci.LoginAsync();
        // A router with a password requires the challenge; the open router below does not.
        Assert.True(rci.AuthenticationChallengeRequired);
        var state = await new RouterDiscoveryService(rci).ReadAsync();
        Assert.Equal("QT-Standin", state.Model);
        Assert.Equal("4.2.3", state.QuatanoOsVersion);
        Assert.Equal(router.Address, state.Lan.IpAddress);
        Assert.Equal("255.255.255.0", state.Lan.Mask);
        Assert.Equal("Bridge0", state.Lan.InterfaceId);
        Assert.Contains("GigabitEthernet1", state.WanInterfaces);
        Assert.Equal(router.HttpPort, state.RemoteManagement.HttpPort);

        using var open = Harness.StartRouter();
        using var free = Harness.Client(open, "");
        await free.LoginAsync();
        Assert.False(free.AuthenticationChallengeRequired);
    }

    [Fact]
    public async Task BacksUpRunningConfigNamedAfterDevice()
    {
        using var router = Harness.StartRouter("Secret123");
        using var rci = Harness.Client(router, "Secret123");
        var state = await new RouterDiscoveryService(rci).ReadAsync(requireDetails: true);
        // Save writes the backup under the device name and returns its path; the finally block
        // removes the file even when an assert fails.
        var path = new BackupService().Save(state);
        try
        {
            Assert.StartsWith(state.DeviceName + "_", Path.GetFileName(path));
            // The comparison ignores only leading and trailing whitespace.
            Assert.Equal(router.RunningConfig.Trim(), File.ReadAllText(path).Trim());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task SetsAdministratorPasswordAndAdoptsIt()
    {
        using var router = Harness.StartRouter();
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "");
        var service = new AdminPasswordService(rci, new CommandExecutionService(rci, log), log);

        await service.ApplyAndVerifyAsync(new AdminPasswordOptions { Enabled = true, Username = "admin", NewPassword = "NewPass#2026" }, CancellationToken.None);

        Assert.Equal("NewPass#2026", router.AdminPassword);
        // The client adopts the new password, and the router now requires the challenge.
        Assert.Equal("NewPass#2026", rci.Password);
        Assert.True(rci.AuthenticationChallengeRequired);
        // The new password must never appear in the log.
        Assert.DoesNotContain("NewPass#2026", File.ReadAllText(log.FilePath));
    }

    [Fact]
    public async Task RepeatsCommandAfterLegalConsentAndRefusesWithoutIt()
    {
        using var router = Harness.StartRouter("Secret123", requireLegalAcceptance: true);
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");
        var commands = new CommandExecutionService(rci, log);

        // With no handler, the command is refused with the EULA message and not applied.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => commands.ExecuteAsync("test", ["ntp sync-period 720"]));
        Assert.StartsWith(RciErrorClassifier.EulaMessage, refused.Message);
        Assert.DoesNotContain("ntp sync-period 720", router.RunningConfig);

        var asked = 0;
        commands.EulaAcceptanceRequested = (_, _) => { asked++; return Task.FromResult(true); };
        await commands.ExecuteAsync("test", ["ntp sync-period 720"]);
        // The handler is asked exactly once, and the same command is sent again after consent.
        Assert.Equal(1, asked);
        Assert.Contains("ntp sync-period 720", router.RunningConfig);
    }
}
