using System.Text.RegularExpressions;
using GarroTra.Core.Commands;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// What both management-tunnel services share: the central Quatano's NDM command line over SSH
/// (the user from the tunnel page), its backup, and the undo lines of new objects, run newest first when a later part
/// fails.
/// </summary>
internal sealed class CentralCli : IDisposable
{
    private readonly NdmSsh _ssh;
    private readonly SafeLog _log;
    private readonly string _stage;
    public List<string> Undo { get; } = [];

    private CentralCli(NdmSsh ssh, SafeLog log, string stage) { _ssh = ssh; _log = log; _stage = stage; }

    /// <summary>The address the SSH session reached.</summary>
    public string Host => _ssh.Host;

    public static void Validate(string host, string password, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || host.Trim().Any(char.IsWhiteSpace) || string.IsNullOrEmpty(password))
            throw new ArgumentException("Укажите адрес центрального Quatano и пароль его администратора.");
        if (port is < 1 or > 65535) throw new ArgumentException("Некорректный SSH-порт центрального Quatano.");
    }

    public static void ValidateLan(string network, string mask)
    {
        if (!Util.IsValidIpv4(network) || !Util.IsValidMask(mask) || Ipv4Network.Network(network, mask) != network.Trim())
            throw new ArgumentException("LAN центрального Quatano: укажите адрес сети и маску, например 192.168.1.0 и 255.255.255.0.");
    }

    public static async Task<CentralCli> ConnectAsync(string host, string user, string password, int port, SafeLog log, string stage, CancellationToken ct)
    {
        var ssh = new NdmSsh(host.Trim(), user.Trim(), password, port, 20);
        try { await Task.Run(ssh.Connect, ct); }
        catch (Exception ex)
        {
            ssh.Dispose();
            if (ex is OperationCanceledException) throw;
            throw new InvalidOperationException($"Не удалось подключиться к центральному Quatano {host.Trim()}:{port} по SSH: {ex.Message}", ex);
        }
        return new CentralCli(ssh, log, stage);
    }

    /// <summary>
    /// Runs one line; an answer with an NDM error throws. Show reads wait longer for a first answer,
    /// since the shell's answer counts as complete after quietMs without new output.
    /// </summary>
    public Task<string> RunAsync(string command, CancellationToken ct, int quietMs = 650) => Task.Run(() =>
    {
        var output = _ssh.Run(command, quietMs, 20000);
        _log.Write(_stage, command, output);
        if (output.Contains("error[", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Центральный Quatano отклонил команду " + _log.Sanitize(command) + ": " + _log.Sanitize(Util.SingleLine(output)));
        return output;
    }, ct);

    /// <summary>Reads the central running-config and saves it to the backups folder before any change.</summary>
    public async Task<(string Config, string Path)> BackupAsync(CancellationToken ct)
    {
        var raw = await Task.Run(() => _ssh.Run("show running-config", 2000, 20000), ct);
        var config = Regex.Replace(raw.Replace("\r", string.Empty), @"\(config[^)]*\)>\s*$", string.Empty).TrimEnd();
        if (!config.Contains("interface ")) throw new InvalidOperationException("Не удалось прочитать running-config центрального Quatano.");
        var path = new BackupService().Save(new RouterInfo { DeviceName = "central_" + _ssh.Host, RunningConfig = config });
        _log.Write(_stage, "Резервная копия running-config центрального Quatano сохранена", path);
        return (config, path);
    }

    /// <summary>Best effort: undo lines newest first, then a save; failures are only logged.</summary>
    public async Task RollbackAsync()
    {
        for (var i = Undo.Count - 1; i >= 0; i--)
            try { await RunAsync(Undo[i], CancellationToken.None); } catch (Exception ex) { _log.Write(_stage, "Откат не выполнен", ex.Message); }
        if (Undo.Count > 0)
            try { await RunAsync(CommandBuilder.Save, CancellationToken.None); } catch (Exception ex) { _log.Write(_stage, "Откат не сохранён", ex.Message); }
    }

    public static async Task RollbackLocalAsync(CommandExecutionService commands, List<string> undo, string stage)
    {
        for (var i = undo.Count - 1; i >= 0; i--) await commands.TryExecuteAsync(stage + " / откат", undo[i], 0, CancellationToken.None);
    }

    /// <summary>Trimmed lines of the top-level block with this first line, nested ones included; null when absent.</summary>
    public static List<string>? Block(string config, string header)
    {
        List<string>? lines = null;
        foreach (var raw in config.Split('\n'))
        {
            if (lines is null) { if (raw.TrimEnd() == header) lines = []; continue; }
            if (!raw.StartsWith(" ", StringComparison.Ordinal)) break;
            lines.Add(raw.Trim());
        }
        return lines;
    }

    /// <summary>This router's LAN network and mask as they will be after the plan (a planned new LAN address counts).</summary>
    public static (string Network, string Mask) LocalLan(RouterInfo state, LanOptions lan)
    {
        var (ip, mask) = lan.Enabled ? (lan.NewIp, lan.NewMask) : (state.Lan.IpAddress, state.Lan.Mask);
        if (!Util.IsValidIpv4(ip) || !Util.IsValidMask(mask)) throw new InvalidOperationException("LAN этого роутера не определён: маршрут к нему на центральном Quatano задать нельзя.");
        return (Ipv4Network.Network(ip, mask), mask);
    }

    /// <summary>The managed firewall set on the tunnel interface in ACL KQI_&lt;letters and digits&gt;_IN; a new ACL gets an undo line.</summary>
    public static async Task ApplyFirewallAsync(RciClient rci, CommandExecutionService commands, RouterInfo state, string interfaceId, List<string> undo, CancellationToken ct)
    {
        var acl = "KQI_" + new string(interfaceId.Where(char.IsLetterOrDigit).ToArray()) + "_IN";
        if (!state.FirewallRules.Any(x => x.Acl.Equals(acl, StringComparison.OrdinalIgnoreCase))) undo.Add("no access-list " + acl);
        await new FirewallService(rci, commands).ApplyAsync(new FirewallOptions { Enabled = true, L2tpInterface = interfaceId, AclName = acl }, state, ct);
    }

    public void Dispose() => _ssh.Dispose();
}
