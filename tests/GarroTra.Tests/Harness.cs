using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Services;
using GarroTra.Core.Transport;
using GarroTra.Stubs.Router;

namespace GarroTra.Tests;

/// <summary>
/// Starts router stand-ins on their own loopback address with free ports, and gives each test a
/// log in a temporary folder.
/// </summary>
internal static class Harness
{
    private static int _next = Random.Shared.Next(1, 200);

    // The stand-ins answer from this process's thread pool; on two cores a cold pool answers a
    // shell read later than the quiet period the shell clients wait for.
    static Harness() => ThreadPool.SetMinThreads(16, 16);

    /// <summary>The tests keep their own local app data (known SSH host keys, downloads), apart from other runs.</summary>
    [ModuleInitializer]
    internal static void OwnAppData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempFolder());

    /// <summary>Stores another key for host:port, as if the server's key had changed since it was first seen.</summary>
    public static void ChangeKnownHostKey(string host, int port) =>
        File.WriteAllLines(SshHostKeys.FilePath, File.ReadAllLines(SshHostKeys.FilePath)
            .Select(x => x.StartsWith($"[{host}]:{port} ") ? $"[{host}]:{port} ssh-ed25519 {Convert.ToBase64String(new byte[51])}" : x));

    public static string NewAddress() => $"127.{Random.Shared.Next(10, 250)}.{Interlocked.Increment(ref _next) % 250 + 1}.1";

    public static int FreePort(string address)
    {
        var listener = new TcpListener(IPAddress.Parse(address), 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static RouterStandIn StartRouter(string password = "", bool requireLegalAcceptance = false, string config = "default-config.txt")
    {
        var address = NewAddress();
        return RouterStandIn.Start(new RouterStandInOptions
        {
            Address = address,
            HttpPort = FreePort(address),
            TelnetPort = FreePort(address),
            SshPort = FreePort(address),
            DataFolder = TempFolder(),
            ConfigFile = Path.Combine(AppContext.BaseDirectory, config),
            AdminPassword = password,
            RequireLegalAcceptance = requireLegalAcceptance
        });
    }

    public static RciClient Client(RouterStandIn router, string password) =>
        new($"http://{router.Address}:{router.HttpPort}", "admin", password, 20);

    public static SafeLog Log() => new(Path.Combine(TempFolder(), "test.log"));

    /// <summary>Builds and applies the plan as the window does; central backups named in the results are removed.</summary>
    public static async Task<ProvisioningResult> Apply(RouterStandIn router, RciClient rci, SafeLog log, ProvisioningOptions options)
    {
        var state = await new RouterDiscoveryService(rci).ReadAsync(requireDetails: true);
        var result = await new ProvisioningExecutor(rci, log).ExecuteAsync(new ProvisioningPlanService().Build(state, options, log), "http", router.HttpPort);
        var backups = result.Steps.SelectMany(x => Regex.Matches(x.Result ?? "", @"backup=(.+?running-config\.txt)").Select(m => m.Groups[1].Value));
        foreach (var path in backups.Concat([result.TextReportPath, result.JsonReportPath, result.BackupPath])) File.Delete(path);
        Assert.True(result.Success, string.Join("\n", result.Errors));
        return result;
    }

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "garrotra-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
