/*
 * Tests AWG 2.0 client creation on a VPS and the AWG Manager import on the router. VpsStandIn runs
 * a start script with a fresh loopback address and port, and its awg0.conf and awg0.state files
 * show the server's config and running interface. Awg2VpsProvisioningService adds a peer over SSH
 * and returns the client config, AwgManagerApiClient imports it into an AWG Manager installed
 * through Entware on the router, and RollbackClientAsync removes the peer again. The tests also
 * check that a changed SSH host key is refused.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarroTra.Core.Models;
using GarroTra.Core.Services;
using GarroTra.Stubs.Router;
using Xunit;

namespace GarroTra.Tests;

/// <summary>
/// The VPS stand-in (stubs/vps/start.sh, root only) on its own loopback address; Dispose stops it.
/// Inside the VPS its folder is /srv: awg0.conf is the server config, awg0.state the running awg0.
/// </summary>
internal sealed class VpsStandIn : IDisposable
{
    public string Folder { get; } = Harness.TempFolder();
    public WireGuardManagementOptions Options { get; }
    public string Config => File.ReadAllText(Path.Combine(Folder, "awg0.conf"));
    public string State => File.ReadAllText(Path.Combine(Folder, "awg0.state"));

    public VpsStandIn()
    {
        var address = Harness.NewAddress();
        var port = Harness.FreePort(address);
        // Walks up from the test binary folder until it finds the script, and throws once it
        // reaches the file-system root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs/vps/start.sh"))) dir = dir.Parent ?? throw new FileNotFoundException("stubs/vps/start.sh not found above " + AppContext.BaseDirectory);
        var start = new ProcessStartInfo(Path.Combine(dir.FullName, "stubs/vps/start.sh")) { RedirectStandardOutput = true, RedirectStandardError = true };
        // The script's arguments are the address, port, SSH login, password and the folder that
        // appears as /srv inside the VPS.
        foreach (var arg in new[] { address, port.ToString(), "vpsadmin", "Vps pass#1", Folder }) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // The output is collected only so that it can go into the error message if the script
        // exits non-zero.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("VPS stand-in did not start: " + output);
        // /srv/awg0.conf inside the VPS is awg0.conf in Folder, which is what Config reads.
        Options = new() { Enabled = true, ProvisionAwg2OnVps = true, VpsHost = address, VpsSshPort = port, VpsUsername = "vpsadmin", VpsPassword = "Vps pass#1", VpsServerConfigPath = "/srv/awg0.conf" };
    }

    /// <summary>
    /// The pid of the SSH server is read from dropbear.pid in Folder, and that process is killed.
    /// </summary>
    public void Dispose() => Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Folder, "dropbear.pid")))).Kill();
}

public class VpsTests
{
    [Fact]
    public async Task CreatesPeerOnVpsAndClientConfig()
    {
        using var vps = new VpsStandIn();
        var before = vps.Config;
        var created = await new Awg2VpsProvisioningService(Harness.Log()).CreateClientAsync(vps.Options, "KQI-test");

        var client = created.ClientConfig;
        var psk = Field(client, "PresharedKey");
        Assert.Equal("10.66.66.3", created.ClientIp); // .1 is the server, .2 the existing peer
        // The client's public key must match its own private key, derived with the wg tool.
        Assert.Equal(created.ClientPublicKey, PublicKey(Field(client, "PrivateKey")));
        Assert.Contains($"peer {created.ClientPublicKey} {psk} 10.66.66.3/32\n", vps.State);
        // The backup name starts with the server config path plus ".kqi.", and the backup file
        // holds the config exactly as it was before the change.
        Assert.StartsWith("/srv/awg0.conf.kqi.", created.ServerBackupPath);
        Assert.Equal(before, File.ReadAllText(Path.Combine(vps.Folder, Path.GetFileName(created.ServerBackupPath))));
        // The old config is kept unchanged, and the new text after it is exactly one Peer block
        // ending the file.
        Assert.StartsWith(before, vps.Config);
        Assert.Matches($"\\[Peer\\]\nPublicKey = {Regex.Escape(created.ClientPublicKey)}\nPresharedKey = {Regex.Escape(psk)}\nAllowedIPs = 10.66.66.3/32\n$", vps.Config[before.Length..]);

        Assert.Equal("10.66.66.3/32", Field(client, "Address"));
        // The client's PublicKey is derived from the server's PrivateKey. For example, a server
        // key P gives the client line "PublicKey = wg pubkey(P)".
        Assert.Equal(PublicKey(Field(before, "PrivateKey")), Field(client, "PublicKey"));
        Assert.Equal(vps.Options.VpsHost + ":51443", Field(client, "Endpoint"));
        // Each listed AWG parameter must be copied into the client config unchanged from the
        // server config.
        foreach (var awg in new[] { "Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4", "H1", "H2", "H3", "H4" })
            Assert.Equal(Field(before, awg), Field(client, awg));

        // Another key than the one first seen at the VPS address: refused, and nothing changes there.
        Harness.ChangeKnownHostKey(vps.Options.VpsHost, vps.Options.VpsSshPort);
        // The state is captured before the second call, so the check below proves the refused call
        // changed nothing.
        var state = vps.State;
        await Assert.ThrowsAnyAsync<Exception>(() => new Awg2VpsProvisioningService(Harness.Log()).CreateClientAsync(vps.Options, "KQI-test"));
        Assert.Equal(state, vps.State);
    }

    [Fact]
    public async Task AwgManagerReportsBackendImportsAndStartsTunnel()
    {
        using var vps = new VpsStandIn();
        var created = await new Awg2VpsProvisioningService(Harness.Log()).CreateClientAsync(vps.Options, "KQI-test");
        using var router = Harness.StartRouter("Secret123");
        var port = await StartAwgManager(router);

        using var api = new AwgManagerApiClient(router.Address, port);
        var support = await api.CheckSupportAsync("admin", "Secret123", CancellationToken.None);
        Assert.True(support.Supported, support.Message);
        // The backend name reported by the support check is passed straight to the import.
        var import = await api.ImportAndStartAsync(created.ClientConfig, created.TunnelName, "admin", "Secret123", support.Backend, CancellationToken.None);

        // A separate cookie-keeping HTTP client logs in and lists tunnels, so the check does not
        // rely on AwgManagerApiClient.
        using var http = new HttpClient(new HttpClientHandler { UseCookies = true }) { BaseAddress = new($"http://{router.Address}:{port}/api/") };
        (await http.PostAsJsonAsync("auth/login", new { login = "admin", password = "Secret123" })).EnsureSuccessStatusCode();
        using var list = JsonDocument.Parse(await http.GetStringAsync("tunnels/list"));
        // Objects searches the whole JSON tree, so the tunnel is found at any depth of the list
        // response.
        var tunnel = Objects(list.RootElement).Single(o => o.TryGetProperty("name", out var n) && n.ToString() == created.TunnelName);
        Assert.Equal(import.TunnelId, tunnel.GetProperty("id").ToString());
        Assert.True(tunnel.GetProperty("running").GetBoolean());
    }

    [Fact]
    public async Task FailedImportRemovesVpsPeerAndRestoresServerConfig()
    {
        using var vps = new VpsStandIn();
        var (config, state) = (vps.Config, vps.State);
        var service = new Awg2VpsProvisioningService(Harness.Log());
        var created = await service.CreateClientAsync(vps.Options, "KQI-test");
        Assert.NotEqual(state, vps.State);

        // Nothing listens on the AWG Manager port, so the import fails as in the executor.
        using var api = new AwgManagerApiClient(vps.Options.VpsHost, Harness.FreePort(vps.Options.VpsHost));
        await Assert.ThrowsAsync<HttpRequestException>(() => api.ImportAndStartAsync(created.ClientConfig, created.TunnelName, "admin", "x", "nativewg", CancellationToken.None));
        // Rollback must bring back both the running state and the config file exactly as they were
        // before creation.
        await service.RollbackClientAsync(vps.Options, created);

        Assert.Equal(state, vps.State);
        Assert.Equal(config, vps.Config);
    }

    /// <summary>
    /// AWG Manager installed and started on the router stand-in; returns its REST port on
    /// router.Address (login admin / the router's admin password).
    /// </summary>
    private static async Task<int> StartAwgManager(RouterStandIn router)
    {
        using var log = Harness.Log();
        using var rci = Harness.Client(router, "Secret123");
        // Entware is installed first, and its state is passed to AwgManagerService.ApplyAsync.
        var state = await EntwareTests.InstallEntwareAsync(rci, log);
        return (await new AwgManagerService(rci, log).ApplyAsync(new AwgManagerOptions { Enabled = true, ThirdPartyConsent = true, WaitMinutes = 5 }, state)).Port;
    }

    /// <summary>
    /// Returns the value of the first "key = value" line, or an empty string when no line matches.
    /// </summary>
    private static string Field(string config, string key) => Regex.Match(config, $"(?m)^{key} = (.+)$").Groups[1].Value;

    /// <summary>
    /// Yields every JSON object, each one before the objects nested inside it. Arrays and scalar
    /// values yield nothing themselves.
    /// </summary>
    private static IEnumerable<JsonElement> Objects(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object ? e.EnumerateObject().SelectMany(p => Objects(p.Value)).Prepend(e)
        : e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().SelectMany(Objects) : [];

    private static string PublicKey(string privateKey)
    {
        // Requires the wg tool on PATH. The private key is written to its stdin and the public key
        // is read back from stdout.
        using var wg = Process.Start(new ProcessStartInfo("wg", "pubkey") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        wg.StandardInput.WriteLine(privateKey);
        wg.StandardInput.Close();
        var key = wg.StandardOutput.ReadToEnd().Trim();
        wg.WaitForExit();
        return key;
    }
}
