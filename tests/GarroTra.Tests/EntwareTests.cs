/*
 * Runs the Entware steps against a router from Harness: installing the package system for the
 * detected architecture, changing the root password, installing AWG Manager and installing a
 * distribution package in each mode. Most tests first call InstallEntwareAsync, which leaves root
 * SSH on port 222 with FirstRootPassword, and hand the RouterInfo it read to the later service.
 * Results are checked through the returned objects, through files in the router's DataFolder whose
 * opt folder backs /opt, and through fresh SSH logins. The last test covers the static choice of
 * architecture, installer URL and local file without a router.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Services;
using GarroTra.Core.Transport;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace GarroTra.Tests;

/// <summary>The Entware steps against the router stand-in's Linux side; needs root for its mount namespace.</summary>
public class EntwareTests
{
    /// <summary>
    /// FirstRootPassword is the root password expected right after install; the tests log in with
    /// it and pass it to the distribution installer.
    /// </summary>
    private const string Admin = "Secret123", FirstRootPassword = "entware";

    /// <summary>
    /// Installs Entware with root password setup enabled and returns the state read before the
    /// install, so that state does not include the new Entware; a given options object replaces the
    /// default of just Enabled.
    /// </summary>
    internal static async Task<RouterInfo> InstallEntwareAsync(RciClient rci, SafeLog log, OpkgOptions? options = null)
    {
        var state = await new RouterDiscoveryService(rci).ReadAsync();
        await new OpkgService(rci, new CommandExecutionService(rci, log), log)
            .ApplyAsync(options ?? new OpkgOptions { Enabled = true }, state, new RootPasswordOptions { Enabled = true }, new DistributionOptions());
        return state;
    }

    /// <summary>
    /// Tries a root SSH login on port 222; only an authentication failure returns false, and any
    /// other connection error is thrown.
    /// </summary>
    private static bool RootLogin(string host, string password)
    {
        using var ssh = new SshClient(host, 222, "root", password);
        try { ssh.Connect(); return true; }
        catch (SshAuthenticationException) { return false; }
    }

    [Fact]
    public async Task InstallsEntwareForDetectedArchitectureThenKeepsIt()
    {
        using var router = Harness.StartRouter();
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "");
        var state = await new RouterDiscoveryService(rci).ReadAsync();
        var service = new OpkgService(rci, new CommandExecutionService(rci, log), log);
        // UpdatePackageIndex makes the first run fetch the package list whose file is checked
        // below.
        var options = new OpkgOptions { Enabled = true, UpdatePackageIndex = true };

        var installed = await service.ApplyAsync(options, state, new RootPasswordOptions(), new DistributionOptions());
        // The returned source, architecture and transport; this passwordless router reports Telnet
        // as the transport.
        Assert.Equal(("bin.entware.net", "aarch64-k3.10_kn", "Telnet"), (installed.SourceName, installed.Architecture, installed.Transport));
        Assert.True(File.Exists(Path.Combine(router.DataFolder, "opt/var/opkg-lists/entware")));

        // A file a user added under /opt/etc; the second apply must find the existing install and
        // leave the file in place.
        var kept = Path.Combine(router.DataFolder, "opt/etc/kept-by-user");
        File.WriteAllText(kept, "x");
        var found = await service.ApplyAsync(options, state, new RootPasswordOptions(), new DistributionOptions());
        // The source name now reports an existing install instead of a download source.
        Assert.StartsWith("уже установленный Entware", found.SourceName);
        Assert.True(File.Exists(kept));
        // The opkg disk setting is in the running config.
        Assert.Contains("opkg disk OPKG:/", router.RunningConfig);
    }

    [Fact]
    public async Task ChangesRootPasswordProvenByNewLogin()
    {
        using var router = Harness.StartRouter(Admin);
        using var log = Harness.Log();
        using var rci = Harness.Client(router, Admin);
        var state = await InstallEntwareAsync(rci, log);
        Assert.True(RootLogin(router.Address, FirstRootPassword));

        // The new password holds a quote and a space, so the change has to survive shell quoting.
        var result = await new RootPasswordService(rci, log).ApplyAsync(new RootPasswordOptions { Enabled = true, NewPassword = "Root'Pass 2026" }, state);

        // LoginVerified shows the service proved the change with a new login; the test repeats
        // that proof and checks that the old password is refused.
        Assert.True(result.LoginVerified);
        Assert.Equal(("chpasswd", 222), (result.Method, result.Port));
        Assert.True(RootLogin(router.Address, "Root'Pass 2026"));
        Assert.False(RootLogin(router.Address, FirstRootPassword));
    }

    [Fact]
    public async Task InstallsAwgManagerThenSkipsInstallerWhenNothingIsNewer()
    {
        using var router = Harness.StartRouter(Admin);
        using var log = Harness.Log();
        using var rci = Harness.Client(router, Admin);
        var state = await InstallEntwareAsync(rci, log);
        var service = new AwgManagerService(rci, log);
        var options = new AwgManagerOptions { Enabled = true, ThirdPartyConsent = true, WaitMinutes = 5 };

        // Without the installer nothing is there: the files that ls names as missing do not count.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApplyAsync(new AwgManagerOptions { Enabled = true, ThirdPartyConsent = true, WaitMinutes = 5, InstallOrUpdate = false }, state));
        Assert.StartsWith("Пакет AWG Manager не подтверждён", missing.Message);

        // A full install must end installed, running and healthy; the warning text is shown if it
        // does not.
        var first = await service.ApplyAsync(options, state);
        Assert.True(first.Installed && first.Running && first.HealthOk, first.Warning);
        // Version and port reported by the installed package.
        Assert.Equal(("1.0.0", 2222), (first.Version, first.Port));
        // The API answers on the reported port with the router's admin credentials.
        using (var api = new AwgManagerApiClient(router.Address, first.Port))
            Assert.True((await api.CheckSupportAsync("admin", Admin, CancellationToken.None)).Supported);

        // Progress messages are collected to show that the second run skipped the installer.
        var progress = new List<string>();
        var second = await service.ApplyAsync(options, state, progress.Add);
        Assert.Contains(progress, m => m.Contains("повторный install.sh пропущен"));
        Assert.True(second.Running && second.HealthOk);
    }

    [Fact]
    public async Task InstallsDistributionInEachModeAndSkipsSameArchive()
    {
        using var router = Harness.StartRouter(Admin);
        using var log = Harness.Log();
        using var rci = Harness.Client(router, Admin);
        var state = await InstallEntwareAsync(rci, log);
        // Folder that backs /opt on the router's Linux side.
        var opt = Path.Combine(router.DataFolder, "opt");
        var service = new DistributionInstallerService(rci, log);

        var source = Harness.TempFolder();
        Directory.CreateDirectory(Path.Combine(source, "demo-1.0"));
        // The installer script leaves a state file that the VerifyCommand greps for.
        File.WriteAllText(Path.Combine(source, "demo-1.0/install.sh"), "mkdir -p /opt/demo && echo installed > /opt/demo/state\n");
        var archive = Path.Combine(Harness.TempFolder(), "demo-1.0.tar.gz");
        // includeBaseDirectory is false, so the archive holds demo-1.0/install.sh at its top.
        using (var gz = new GZipStream(File.Create(archive), CompressionLevel.Fastest)) TarFile.CreateFromDirectory(source, gz, false);
        var archiveOptions = new DistributionOptions
        {
            Enabled = true, Name = "Demo", Mode = DistributionInstallMode.ArchiveAndInstaller, Aarch64File = archive,
            VerifyCommand = "grep -q installed /opt/demo/state"
        };

        // Root SSH is down first: Entware's dropbear comes back through the router's shell.
        Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(opt, "var/run/dropbear.pid")))).Kill();
        var installed = await service.ApplyAsync(archiveOptions, state, FirstRootPassword);
        Assert.True(installed.Verified && installed.EntwareSshRecovered);
        // The upload lands in /opt/tmp under the archive's own name.
        Assert.Equal("/opt/tmp/demo-1.0.tar.gz", installed.RemoteFile);

        // With the state file deleted, the same archive is applied again; it is skipped by its
        // SHA-256, so the installer does not recreate the file.
        File.Delete(Path.Combine(opt, "demo/state"));
        var again = await service.ApplyAsync(archiveOptions, state, FirstRootPassword);
        Assert.True(again.SkippedAsAlreadyInstalled);
        Assert.Equal(installed.PackageSha256, again.PackageSha256);
        Assert.False(File.Exists(Path.Combine(opt, "demo/state")));

        var tool = Path.Combine(Harness.TempFolder(), "tool.bin");
        File.WriteAllText(tool, "tool");
        // Placeholders are replaced before the commands run; the next assert shows the upload
        // folder, the file name without extension, the extracted folder under /opt/tmp, the
        // architecture and the router address.
        var file = await service.ApplyAsync(new DistributionOptions
        {
            Enabled = true, Name = "Tool", Mode = DistributionInstallMode.FileAndCommand, UniversalFile = tool,
            Commands = "cp {remoteFile} /opt/demo/{fileName}\necho {remoteDir} {archiveBase} {extractedDir} {architecture} {routerIp} > /opt/demo/values",
            VerifyCommand = "test -s /opt/demo/tool.bin"
        }, state, FirstRootPassword);
        Assert.True(file.Verified);
        Assert.Equal($"/opt/tmp tool /opt/tmp/tool aarch64 {router.Address}", File.ReadAllText(Path.Combine(opt, "demo/values")).Trim());
        // The uploaded file is removed from /opt/tmp after the commands run.
        Assert.False(File.Exists(Path.Combine(opt, "tmp/tool.bin")));

        var commands = await service.ApplyAsync(new DistributionOptions
        {
            Enabled = true, Name = "Commands", Mode = DistributionInstallMode.CommandsOnly,
            Commands = "echo done > /opt/demo/commands", VerifyCommand = "grep -q done /opt/demo/commands"
        }, state, FirstRootPassword);
        // CommandsOnly uploads nothing, so LocalFile stays empty.
        Assert.True(commands.Verified && commands.LocalFile.Length == 0);
    }

    [Fact]
    public void ChoosesArchitectureInstallerAndFile()
    {
        // The first argument decides when it names an architecture; otherwise the second is
        // searched, and an unrecognized model gives Auto.
        Assert.Equal(EntwareArchitecture.Mipsel, OpkgService.DetectArchitecture("mipsel", ""));
        Assert.Equal(EntwareArchitecture.Mips, OpkgService.DetectArchitecture("mips", ""));
        Assert.Equal(EntwareArchitecture.Aarch64, OpkgService.DetectArchitecture("", "arm64 board"));
        Assert.Equal(EntwareArchitecture.Auto, OpkgService.DetectArchitecture("", "QT-Standin"));

        var auto = new OpkgOptions { Enabled = true, CustomInstallerUrl = "https://mirror.test/installer.tar.gz" };
        // With Auto, a known architecture gets the standard Entware URL and the custom URL is
        // ignored; an unknown one gives an empty URL when the third argument is true and throws
        // when it is false.
        Assert.Equal("https://bin.entware.net/mipselsf-k3.4/installer/mipsel-installer.tar.gz", OpkgService.ResolveInstallerUrl(auto, "mipsel", false, ""));
        Assert.Equal("", OpkgService.ResolveInstallerUrl(auto, "", true, ""));
        Assert.Throws<InvalidOperationException>(() => OpkgService.ResolveInstallerUrl(auto, "", false, ""));
        // Custom uses CustomInstallerUrl whatever architecture the router reports.
        auto.Architecture = EntwareArchitecture.Custom;
        Assert.Equal(auto.CustomInstallerUrl, OpkgService.ResolveInstallerUrl(auto, "aarch64", false, ""));
        // Validate rejects an explicit architecture that differs from the router's.
        Assert.Throws<ArgumentException>(() => OpkgService.Validate(new OpkgOptions { Enabled = true, Architecture = EntwareArchitecture.Mips }, new RouterInfo { Architecture = "aarch64" }));

        var files = new DistributionOptions { Aarch64File = "a.tgz", MipselFile = "m.tgz", UniversalFile = "u.tgz" };
        // Each architecture takes its own file; mips has none set here and falls back to
        // UniversalFile.
        Assert.Equal(("a.tgz", "m.tgz", "u.tgz"), (DistributionInstallerService.SelectLocalFile(files, "aarch64"),
            DistributionInstallerService.SelectLocalFile(files, "mipsel"), DistributionInstallerService.SelectLocalFile(files, "mips")));
    }
}
