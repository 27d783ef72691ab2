using System.Text.RegularExpressions;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// Opens the router's Linux shell: the NDM CLI over SSH or Telnet with the admin credentials (SSH
/// first when the admin has a password, Telnet first when not), then <c>exec sh</c>.
/// </summary>
public sealed class RouterShellService
{
    private readonly RciClient _rci;
    private readonly SafeLog _log;

    public RouterShellService(RciClient rci, SafeLog log)
    {
        _rci = rci;
        _log = log;
    }

    public RouterShellSession Open(RouterInfo state)
    {
        var host = new Uri(_rci.BaseUrl).Host;
        var sshPort = state.RemoteManagement.SshPort is > 0 and <= 65535 ? state.RemoteManagement.SshPort : 22;
        var telnetPort = state.RemoteManagement.TelnetPort is > 0 and <= 65535 ? state.RemoteManagement.TelnetPort : 23;
        var ssh = ("SSH", (Func<INdmShell>)(() => new NdmSsh(host, _rci.Username, _rci.Password, sshPort, 20)));
        var telnet = ("Telnet", (Func<INdmShell>)(() => new NdmTelnet(host, _rci.Username, _rci.Password, telnetPort, 20)));
        var errors = new List<string>();
        foreach (var (name, factory) in _rci.Password.Length == 0 ? new[] { telnet, ssh } : new[] { ssh, telnet })
        {
            INdmShell? shell = null;
            try
            {
                shell = factory();
                shell.Connect();
                var exec = shell.Run("exec sh", 700, 8000);
                // Only a real shell expands the arithmetic, so an NDM error that repeats the line can't pass.
                if (Regex.IsMatch(shell.RunUntilMarker("echo KQI_SHELL:$((6*7))", "KQI_SHELL", 8000), @"(?m)^\s*KQI_SHELL:42\s*$"))
                {
                    _log.Write("Shell роутера", "exec sh", "Открыт через " + name + ".");
                    return new RouterShellSession(shell, name);
                }
                errors.Add(name + ": exec sh не открыл shell (" + Util.SingleLine(exec) + ")");
            }
            catch (Exception ex)
            {
                errors.Add(name + ": " + ex.Message);
            }
            shell?.Dispose();
        }
        throw new InvalidOperationException("Не удалось открыть shell роутера (exec sh) ни по SSH, ни по Telnet: " + string.Join("; ", errors));
    }
}

/// <summary>
/// The router's Linux shell opened by <see cref="RouterShellService"/>; commands run one after another.
/// </summary>
public sealed class RouterShellSession : IDisposable
{
    private readonly INdmShell _shell;

    internal RouterShellSession(INdmShell shell, string transportName)
    {
        _shell = shell;
        TransportName = transportName;
    }

    public string TransportName { get; }

    /// <summary>Returns the output once nothing has arrived for idleMilliseconds, or at timeoutMilliseconds.</summary>
    public string Run(string command, int timeoutMilliseconds = 15000, int idleMilliseconds = 650) =>
        _shell.Run(command, idleMilliseconds, timeoutMilliseconds);

    /// <summary>For long commands: waits for a line "marker:&lt;exit code&gt;" instead of a quiet period.</summary>
    internal string RunUntilMarker(string command, string marker, int timeoutMilliseconds) =>
        _shell.RunUntilMarker(command, marker, timeoutMilliseconds);

    /// <summary>The value as one single-quoted shell word.</summary>
    internal static string Quote(string value) => "'" + value.Replace("'", "'\"'\"'") + "'";

    public void Dispose() => _shell.Dispose();
}
