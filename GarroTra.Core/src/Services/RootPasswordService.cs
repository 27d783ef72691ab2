/*
 * Checks the new root password and SSH port, then sets the password with one shell command that
 * tries chpasswd and falls back to passwd. An echoed marker reports which tool succeeded. The
 * shell is closed before the optional check, which opens a fresh SSH connection to the router's
 * host as root with the new password. ApplyAsync runs all of this on the thread pool and returns
 * the tool, the port and whether the login was confirmed.
 */
using System.Text.RegularExpressions;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;
using Renci.SshNet;

namespace GarroTra.Core.Services;

public sealed class RootPasswordResult
{
    /// <summary>The Entware tool that took the password: chpasswd or passwd.</summary>
    public string Method { get; set; } = string.Empty;
    /// <summary>
    /// Copied from the options and returned even when the login is not checked.
    /// </summary>
    public int Port { get; set; }
    public bool LoginVerified { get; set; }
}

/// <summary>
/// Sets Entware's root password in the router's shell and, when asked, proves it with a new root
/// SSH login on the given port.
/// </summary>
public sealed class RootPasswordService
{
    private readonly RciClient _rci;
    private readonly SafeLog _log;

    public RootPasswordService(RciClient rci, SafeLog log)
    {
        _rci = rci;
        _log = log;
    }

    public static void Validate(RootPasswordOptions options)
    {
        if (!options.Enabled)
        {
            return;
        }

        // A null password counts as empty and fails here, which is why the null-forgiving access
        // below holds.
        if ((options.NewPassword ?? string.Empty).Length < 8)
        {
            throw new ArgumentException("Пароль root должен содержать не менее 8 символов.");
        }

        // The password is fed to chpasswd and passwd as lines of input, so a newline would split
        // it into separate input lines.
        if (options.NewPassword!.Any(char.IsControl))
        {
            throw new ArgumentException("Пароль root не должен содержать переводов строки и управляющих символов.");
        }

        if (options.SshPort is < 1 or > 65535)
        {
            throw new ArgumentException("SSH-порт root должен быть от 1 до 65535.");
        }
    }

    public Task<RootPasswordResult> ApplyAsync(RootPasswordOptions options, RouterInfo state, Action<string>? progress = null, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Apply(options, state, progress, cancellationToken), cancellationToken);
    }

    private RootPasswordResult Apply(RootPasswordOptions options, RouterInfo state, Action<string>? progress, CancellationToken cancellationToken)
    {
        Validate(options);
        // Quoted once and used in both attempts; validation has already ruled out line breaks.
        var quotedPassword = RouterShellSession.Quote(options.NewPassword);
        string output;
        using (var shell = new RouterShellService(_rci, _log).Open(state))
        {
            progress?.Invoke($"Пароль root: задаю новый пароль в Entware ({shell.TransportName})…");
            // The output repeats the command with the password, so it is parsed and never logged.
            output = shell.RunUntilMarker(
                "export PATH=/opt/bin:/opt/sbin:$PATH; " +
                $"if printf '%s\\n' root:{quotedPassword} | chpasswd >/dev/null 2>&1; then M=1; " +
                $"elif printf '%s\\n%s\\n' {quotedPassword} {quotedPassword} | passwd root >/dev/null 2>&1; then M=2; else M=0; fi; echo KQI_ROOT_PW:$M",
                "KQI_ROOT_PW", 20000);
        }

        // Only a marker line with 1 or 2 maps to a tool. M=0 or a missing marker leaves the method
        // empty and throws.
        var method = Regex.Match(output, @"(?m)^\s*KQI_ROOT_PW:([12])\s*$").Groups[1].Value switch { "1" => "chpasswd", "2" => "passwd", _ => "" };
        if (method.Length == 0)
        {
            throw new InvalidOperationException("Entware не принял новый пароль root: chpasswd и passwd завершились ошибкой.");
        }

        _log.Write("Пароль root", "Пароль root изменён", "Метод: " + method + ".");
        var result = new RootPasswordResult { Method = method, Port = options.SshPort };
        if (!options.VerifyLogin)
        {
            return result;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The SSH check targets the same host the RCI client talks to.
        var host = new Uri(_rci.BaseUrl).Host;
        progress?.Invoke($"Пароль root: проверяю вход root@{host}:{options.SshPort}…");
        // Any failure to connect, including the 15-second timeout, is wrapped with its message,
        // and the password stays changed on the router either way.
        try
        {
            using var ssh = SshHostKeys.Checked(new SshClient(new ConnectionInfo(host, options.SshPort, "root", new PasswordAuthenticationMethod("root", options.NewPassword)) { Timeout = TimeSpan.FromSeconds(15) }));
            ssh.Connect();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Пароль root изменён, но вход root по SSH на {host}:{options.SshPort} не подтверждён: {ex.Message}", ex);
        }

        _log.Write("Пароль root", "Вход root по SSH подтверждён", $"{host}:{options.SshPort}");
        result.LoginVerified = true;
        return result;
    }
}
