using System.Net;
using System.Net.Sockets;
using GarroTra.Core.Logging;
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

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "garrotra-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
