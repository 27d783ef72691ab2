using Renci.SshNet;

namespace GarroTra.Core.Transport;

/// <summary>
/// SSH host keys already seen, one line per host and port in known_hosts under the local app data
/// folder GarroTra. The first key of a host is kept; a different key later refuses the connection
/// before any password is sent.
/// </summary>
public static class SshHostKeys
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroTra", "known_hosts");

    /// <summary>Returns the client, set to check the server's key on connect.</summary>
    public static T Checked<T>(T client) where T : BaseClient
    {
        var host = $"[{client.ConnectionInfo.Host}]:{client.ConnectionInfo.Port}";
        client.HostKeyReceived += (_, e) => e.CanTrust = Trust(host, e.HostKeyName + " " + Convert.ToBase64String(e.HostKey));
        return client;
    }

    private static bool Trust(string host, string key)
    {
        lock (Gate)
        {
            var path = FilePath;
            var known = File.Exists(path) ? File.ReadAllLines(path).FirstOrDefault(x => x.StartsWith(host + " ", StringComparison.Ordinal)) : null;
            if (known is not null) return known == host + " " + key;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, host + " " + key + "\n");
            return true;
        }
    }
}
