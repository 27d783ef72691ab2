/*
 * Tests UpdateService against an HTTPS update server started per test. The service finds the
 * manifest through the process-wide ManifestUrlVariable environment variable. Serve writes a
 * manifest with a package for another edition and one for this edition, points the variable at the
 * server, and returns it, so every test must call Serve before CheckAsync. Check, download, hash
 * check and installer detection are tested. The class fixture trusts the server certificate for
 * the whole class, while each test instance owns its own temp folder and log, which Dispose
 * removes.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using GarroTra.Core;
using GarroTra.Core.Logging;
using GarroTra.Core.Services;
using GarroTra.Stubs.Update;
using Xunit;

namespace GarroTra.Tests;

/// <summary>
/// Trusts the update stand-in's certificate for this process's user (CurrentUser\Root, a per-user
/// trust store on Linux .NET) while the tests run, and removes it afterwards.
/// </summary>
public sealed class TrustedUpdateCertificate : IDisposable
{
    /// <summary>
    /// One certificate is created per fixture and shared by every server that the tests start.
    /// </summary>
    public X509Certificate2 Certificate { get; } = UpdateServerStandIn.CreateCertificate();

    /// <summary>
    /// Only a copy loaded from RawData goes into the Root store: that is the encoded certificate
    /// without its private key, which the server keeps.
    /// </summary>
    public TrustedUpdateCertificate() => WithRootStore(s => s.Add(X509CertificateLoader.LoadCertificate(Certificate.RawData)));

    public void Dispose() => WithRootStore(s => s.Remove(Certificate));

    private static void WithRootStore(Action<X509Store> action)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        action(store);
    }
}

/// <summary>
/// Because of IClassFixture, xUnit builds the trusted certificate once for the class. A new test
/// instance, with its own folder and log, is built for each test.
/// </summary>
public sealed class UpdateServiceTests(TrustedUpdateCertificate trust) : IClassFixture<TrustedUpdateCertificate>, IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("garrotra-update-").FullName;
    private readonly SafeLog _log = new(Path.Combine(Path.GetTempPath(), $"garrotra-update-{Guid.NewGuid():N}.log"));
    private readonly List<string> _downloads = [];

    [Fact]
    public async Task ReportsNewerReleaseWithItsPackage()
    {
        using var server = Serve("9.0.0", Package("GarroTra-9.0.0-full.zip", [1, 2, 3]));
        using var service = new UpdateService(_log);
        var result = await service.CheckAsync(CancellationToken.None);
        Assert.True(result.IsNewer);
        Assert.Equal("9.0.0", result.Manifest.Version);
        Assert.Equal("Заметки", result.Manifest.ReleaseNotes);
        Assert.Equal(server.Url + "GarroTra-9.0.0-full.zip", result.Package!.Url);
        Assert.Contains("9.0.0", result.Message);
    }

    [Fact]
    public async Task SameVersionIsNotNewer()
    {
        using var server = Serve(AppVersion.Version, Package("same.zip", [1]));
        using var service = new UpdateService(_log);
        var result = await service.CheckAsync(CancellationToken.None);
        Assert.False(result.IsNewer);
        Assert.Contains("актуальная", result.Message);
    }

    [Fact]
    public async Task CheckFailsOnClosedPortAndRefusesHttp()
    {
        // Binding to port 0 and stopping at once yields a port that nothing listens on.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var service = new UpdateService(_log);
        Environment.SetEnvironmentVariable(UpdateService.ManifestUrlVariable, $"https://127.0.0.1:{port}/latest.json");
        // An HTTPS URL to the closed port fails with HttpRequestException. The same URL over plain
        // HTTP is refused with InvalidOperationException instead of a connection error.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.CheckAsync(CancellationToken.None));
        Environment.SetEnvironmentVariable(UpdateService.ManifestUrlVariable, $"http://127.0.0.1:{port}/latest.json");
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DownloadSavesVerifiedPackageAndReportsProgress()
    {
        // 300,000 random bytes make the download report progress several times, so the test can
        // check for more than two values ending at 100.
        var content = RandomNumberGenerator.GetBytes(300_000);
        // A Guid-based file name keeps this download from colliding with files left in the shared
        // updates folder.
        using var server = Serve("9.0.0", Package($"ok-{Guid.NewGuid():N}.zip", content));
        using var service = new UpdateService(_log);
        var package = (await service.CheckAsync(CancellationToken.None)).Package!;
        var progress = new Recorder();
        var path = await service.DownloadAsync(package, progress, CancellationToken.None);
        _downloads.Add(path);
        Assert.Equal(content, File.ReadAllBytes(path));
        Assert.Equal(package.FileName, Path.GetFileName(path));
        Assert.Equal(100, progress.Values.Last());
        Assert.True(progress.Values.Count > 2);
        Assert.False(UpdateService.IsInstaller(package));
    }

    [Fact]
    public async Task DownloadRefusesPackageWithWrongHashAndKeepsNothing()
    {
        var name = $"bad-{Guid.NewGuid():N}.exe";
        // The manifest carries the SHA-256 of a single byte 9, not of the served bytes, so the
        // download's hash check fails.
        using var server = Serve("9.0.0", Package(name, [1, 2, 3], sha256: Convert.ToHexString(SHA256.HashData(new byte[] { 9 }))));
        using var service = new UpdateService(_log);
        var package = (await service.CheckAsync(CancellationToken.None)).Package!;
        Assert.True(UpdateService.IsInstaller(package));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(package, null, CancellationToken.None));
        // This is where the package would be saved. Neither the final file nor its ".part"
        // download file may remain.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroTra", "Updates", name);
        Assert.False(File.Exists(path));
        Assert.False(File.Exists(path + ".part"));
    }

    /// <summary>
    /// Stores the content in the served folder and returns a manifest package entry for this
    /// edition. The "{{base}}" in its URL is replaced by the server's base address, and the hash is
    /// the uppercase hex SHA-256 unless overridden.
    /// </summary>
    private object Package(string fileName, byte[] content, string? sha256 = null)
    {
        File.WriteAllBytes(Path.Combine(_folder, fileName), content);
        return new { edition = AppVersion.EditionId, url = "{{base}}/" + fileName, sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(content)), size = content.Length, fileName };
    }

    private UpdateServerStandIn Serve(string version, object package)
    {
        // The other edition's package is listed first, so CheckAsync must choose by edition rather
        // than take the first entry.
        File.WriteAllText(Path.Combine(_folder, UpdateServerStandIn.ManifestName),
            JsonSerializer.Serialize(new { version, releaseNotes = "Заметки", packages = new[] { new { edition = "other", url = "{{base}}/other.zip", sha256 = "", size = 0, fileName = "other.zip" }, package } }));
        var server = UpdateServerStandIn.Start(_folder, certificate: trust.Certificate);
        Environment.SetEnvironmentVariable(UpdateService.ManifestUrlVariable, server.ManifestUrl);
        return server;
    }

    public void Dispose()
    {
        // Clearing the variable keeps a later test from reaching a server that is already stopped.
        Environment.SetEnvironmentVariable(UpdateService.ManifestUrlVariable, null);
        foreach (var path in _downloads) File.Delete(path);
        _log.Dispose();
        File.Delete(_log.FilePath);
        Directory.Delete(_folder, true);
    }

    private sealed class Recorder : IProgress<int>
    {
        public List<int> Values { get; } = [];
        /// <summary>
        /// The lock guards the list because progress reports may come from threads other than the
        /// test's.
        /// </summary>
        public void Report(int value) { lock (Values) Values.Add(value); }
    }
}
