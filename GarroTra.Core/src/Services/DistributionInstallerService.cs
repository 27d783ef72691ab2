/*
 * Installs a software package on the router over root SSH and SFTP. ApplyAsync runs the blocking
 * Apply on a thread-pool thread. Apply connects (restarting the SSH daemon through the router
 * shell when the port does not answer), uploads the chosen file and runs a "set -e" script built
 * from the mode, the installer and the user's commands with {placeholder} substitution. It then
 * runs an optional check and writes a SHA-256 marker file, which lets a later run with
 * SkipSamePackage stop before uploading the same package. Every remote command goes through Exec,
 * which prepends the PATH prefix, logs the command and its output, and throws on a nonzero exit
 * when given a failure message.
 */
using System.Security.Cryptography;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace GarroTra.Core.Services;

/// <summary>
/// Installs the user's software over root SSH/SFTP in one of three modes: an archive unpacked and
/// its installer run; one file and the user's commands; commands only. When root SSH is down,
/// Entware's dropbear is restarted through the router's shell first.
/// </summary>
public sealed class DistributionInstallerService
{
    /// <summary>
    /// Puts /opt/bin and /opt/sbin ahead of the rest of PATH in every remote command, so tools
    /// found there are preferred.
    /// </summary>
    private const string PathPrefix = "export PATH=/opt/bin:/opt/sbin:$PATH\n";
    /// <summary>
    /// Holds one marker file per package name, containing the hash of the last installed file.
    /// </summary>
    private const string MarkerDirectory = "/opt/var/lib/kqi";

    private readonly RciClient _rci;
    private readonly SafeLog _log;

    public DistributionInstallerService(RciClient rci, SafeLog log)
    {
        _rci = rci;
        _log = log;
    }

    /// <summary>
    /// Does nothing when disabled. A local file is needed in every mode except CommandsOnly.
    /// Commands are needed in every mode except ArchiveAndInstaller, where the archive's installer
    /// runs instead. With UseNewRootPassword, the root-password stage must be enabled; otherwise
    /// SshPassword must be non-empty.
    /// </summary>
    public static void Validate(DistributionOptions options, RouterInfo state, RootPasswordOptions rootPassword)
    {
        if (!options.Enabled)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(options.Name))
        {
            throw new ArgumentException("Укажите название дистрибутива.");
        }

        if (!options.RemoteDirectory.StartsWith("/", StringComparison.Ordinal))
        {
            throw new ArgumentException("Удалённый каталог должен быть абсолютным путём, например /opt/tmp.");
        }

        if (options.Mode != DistributionInstallMode.CommandsOnly)
        {
            var file = SelectLocalFile(options, state.Architecture);
            if (file.Length == 0) throw new ArgumentException($"Нет файла дистрибутива для архитектуры «{state.Architecture}» и не выбран универсальный файл.");
            // The file is checked on the local machine, not on the router.
            if (!File.Exists(file)) throw new ArgumentException("Файл дистрибутива не найден: " + file);
            if (options.Mode == DistributionInstallMode.ArchiveAndInstaller && !IsArchive(file)) throw new ArgumentException("В режиме архива нужен файл .tar.gz или .tgz.");
        }

        if (options.Mode != DistributionInstallMode.ArchiveAndInstaller && string.IsNullOrWhiteSpace(options.Commands))
        {
            throw new ArgumentException("Укажите команды установки.");
        }

        if (options.UseNewRootPassword ? !rootPassword.Enabled : string.IsNullOrEmpty(options.SshPassword))
        {
            throw new ArgumentException(options.UseNewRootPassword
                ? "Для SSH/SFTP выбран новый пароль root, но этап смены пароля root не включён."
                : "Укажите пароль SSH/SFTP для установки дистрибутива.");
        }

        // The timeout is in minutes and applies to the main install script.
        if (options.SshPort is < 1 or > 65535 || options.TimeoutMinutes is < 1 or > 240)
        {
            throw new ArgumentException("Порт SSH должен быть от 1 до 65535, тайм-аут установки — от 1 до 240 минут.");
        }
    }

    /// <summary>The file for the router's architecture, else the universal one; empty when neither is set.</summary>
    public static string SelectLocalFile(DistributionOptions options, string architecture)
    {
        // Order matters: aarch64/arm64 is tested before the "arm" prefix, and mipsel/mipsle before
        // the "mips" prefix. For example, "mipsel_24kc" picks MipselFile, "armv7l" picks
        // Armv7File, and "x86_64" or a null architecture falls back to UniversalFile.
        var a = (architecture ?? string.Empty).ToLowerInvariant();
        var specific = a.Contains("aarch64") || a.Contains("arm64") ? options.Aarch64File
            : a.StartsWith("arm", StringComparison.Ordinal) ? options.Armv7File
            : a.Contains("mipsel") || a.Contains("mipsle") ? options.MipselFile
            : a.StartsWith("mips", StringComparison.Ordinal) ? options.MipsFile
            : string.Empty;
        return (string.IsNullOrWhiteSpace(specific) ? options.UniversalFile : specific).Trim();
    }

    public Task<DistributionInstallResult> ApplyAsync(DistributionOptions options, RouterInfo state, string password, Action<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // The token only stops the task from starting; inside Apply it is checked once, before the
        // script runs.
        return Task.Run(() => Apply(options, state, password, progress, cancellationToken), cancellationToken);
    }

    private DistributionInstallResult Apply(DistributionOptions options, RouterInfo state, string password, Action<string>? progress, CancellationToken cancellationToken)
    {
        // The SSH host is the host of the router's web-interface URL.
        var host = new Uri(_rci.BaseUrl).Host;
        var local = options.Mode == DistributionInstallMode.CommandsOnly ? string.Empty : SelectLocalFile(options, state.Architecture);
        var result = new DistributionInstallResult
        {
            Name = options.Name,
            Architecture = state.Architecture,
            LocalFile = local,
            Transport = $"root SSH/SFTP {host}:{options.SshPort}",
            RootPasswordMethod = options.UseNewRootPassword ? "новый пароль root" : "пароль SSH/SFTP дистрибутива"
        };

        // The same ConnectionInfo serves both SSH and SFTP, with a 15-second connection timeout.
        var connection = new ConnectionInfo(host, options.SshPort, options.SshUser, new PasswordAuthenticationMethod(options.SshUser, password)) { Timeout = TimeSpan.FromSeconds(15) };
        using var ssh = Connect(connection, state, result, progress);
        // In CommandsOnly mode local is empty, so fileName and remoteFile are empty too.
        var fileName = Path.GetFileName(local);
        // Trailing slashes are removed, so "/opt/tmp/" and "pkg.tgz" join as "/opt/tmp/pkg.tgz".
        var remoteDir = options.RemoteDirectory.Trim().TrimEnd('/');
        var remoteFile = fileName.Length == 0 ? string.Empty : remoteDir + "/" + fileName;
        // Placeholders are plain text replacements; {extractedDir} is added afterwards because it
        // is built from the others.
        var values = new Dictionary<string, string>
        {
            ["{remoteDir}"] = remoteDir,
            ["{fileName}"] = fileName,
            ["{remoteFile}"] = remoteFile,
            ["{archiveBase}"] = ArchiveBase(fileName),
            ["{architecture}"] = state.Architecture,
            ["{routerIp}"] = host
        };
        // A blank value or "{extractedDir}" falls back to the archive base name. For example,
        // "pkg-1.0.tar.gz" gives "pkg-1.0", which then resolves to "/opt/tmp/pkg-1.0".
        var extracted = Expand(options.ExtractedDirectory.Trim() is "" or "{extractedDir}" ? "{archiveBase}" : options.ExtractedDirectory.Trim(), values);
        values["{extractedDir}"] = extracted.StartsWith("/", StringComparison.Ordinal) ? extracted : remoteDir + "/" + extracted;

        // The marker name comes from the package name, so different versions of one package share
        // a marker.
        var marker = $"{MarkerDirectory}/{Util.SafeFilePart(options.Name.Trim())}.sha256";
        if (local.Length > 0)
        {
            result.PackageSha256 = Sha256(local);
            // A missing marker prints nothing, because errors go to /dev/null; the hash then does
            // not match and the install goes ahead.
            if (options.SkipSamePackage && Exec(ssh, "cat " + RouterShellSession.Quote(marker) + " 2>/dev/null", 1).Output.Trim() == result.PackageSha256)
            {
                result.SkippedAsAlreadyInstalled = true;
                _log.Write("Установка ПО", "Повторная установка пропущена", $"{options.Name}: SHA-256 {result.PackageSha256} совпадает с меткой {marker}.");
                return result;
            }

            progress?.Invoke($"Передаю {fileName} в {remoteDir} по SFTP…");
            // The remote directory is created before the upload so the upload has a target
            // directory.
            Exec(ssh, "mkdir -p " + RouterShellSession.Quote(remoteDir), 1, "Не удалось создать удалённый каталог");
            using var sftp = SshHostKeys.Checked(new SftpClient(connection));
            sftp.Connect();
            // The true argument overwrites a file left by an earlier upload.
            using (var stream = File.OpenRead(local)) sftp.UploadFile(stream, remoteFile, true);
            result.RemoteFile = remoteFile;
            _log.Write("Установка ПО", "Файл передан по SFTP", $"{local} → {remoteFile}; SHA-256 {result.PackageSha256}.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // With "set -e" the script stops at the first failing command, whose status becomes the
        // exit code that Exec checks.
        var script = "set -e\n";
        if (options.Mode == DistributionInstallMode.ArchiveAndInstaller)
        {
            // In archive mode the archive is unpacked inside remoteDir, then the installer runs
            // from the extracted directory, then the user's commands follow.
            script += $"cd {RouterShellSession.Quote(remoteDir)}\ntar -xzf {RouterShellSession.Quote(fileName)}\n" +
                      $"cd {RouterShellSession.Quote(values["{extractedDir}"])}\nsh {RouterShellSession.Quote(options.InstallerPath.Trim())}\n";
        }
        // The user's commands are appended in every mode, and in archive mode they may be empty.
        script += Expand(options.Commands, values);
        progress?.Invoke($"Устанавливаю «{options.Name}» (режим {options.Mode})…");
        Exec(ssh, script, options.TimeoutMinutes, "Установка завершилась ошибкой");

        // Verified becomes true only when the check command exits with 0, within two minutes.
        if (!string.IsNullOrWhiteSpace(options.VerifyCommand))
        {
            progress?.Invoke($"Проверяю «{options.Name}»…");
            Exec(ssh, Expand(options.VerifyCommand, values), 2, "Команда проверки не подтвердила установку");
            result.Verified = true;
        }

        if (local.Length > 0)
        {
            // The marker is written only after the install, and the check if there is one,
            // succeeded. The "&&" chain removes the uploaded file only after the marker was
            // written.
            Exec(ssh, $"mkdir -p {MarkerDirectory} && echo {result.PackageSha256} > {RouterShellSession.Quote(marker)}" +
                      (options.RemoveUploadedFile ? " && rm -f " + RouterShellSession.Quote(remoteFile) : string.Empty), 1, "Не удалось записать контрольную метку");
        }

        _log.Write("Установка ПО", "Дистрибутив установлен", $"{options.Name}; {result.Transport}; проверка: {(result.Verified ? "успешна" : "не задана")}.");
        return result;
    }

    /// <summary>
    /// Root SSH login; a refused or silent port (not a refused password) makes Entware's dropbear
    /// restart through the router's shell, then the login is tried again.
    /// </summary>
    private SshClient Connect(ConnectionInfo connection, RouterInfo state, DistributionInstallResult result, Action<string>? progress)
    {
        // An authentication failure propagates at once, because restarting the daemon would not
        // change the password; other connection errors lead to the recovery path.
        var ssh = SshHostKeys.Checked(new SshClient(connection));
        try
        {
            ssh.Connect();
            return ssh;
        }
        catch (Exception ex) when (ex is not SshAuthenticationException)
        {
            ssh.Dispose();
            _log.Write("Установка ПО", "Root SSH недоступен", ex.Message);
        }

        progress?.Invoke("Root SSH недоступен; восстанавливаю Entware Dropbear через shell роутера…");
        using (var shell = new RouterShellService(_rci, _log).Open(state))
        {
            // The echo prints the restart's exit status after the marker text, so the read returns
            // even when the restart fails.
            shell.RunUntilMarker("/opt/etc/init.d/S51dropbear restart >/dev/null 2>&1; echo KQI_DROPBEAR:$?", "KQI_DROPBEAR", 20000);
            result.Transport += $" (Dropbear восстановлен через {shell.TransportName})";
        }

        // Up to five attempts, one second apart. The fifth failure, or an authentication failure,
        // escapes because the filter is then false.
        for (var attempt = 1; ; attempt++)
        {
            ssh = SshHostKeys.Checked(new SshClient(connection));
            try
            {
                ssh.Connect();
                // Set only when the login succeeds after the shell restart.
                result.EntwareSshRecovered = true;
                return ssh;
            }
            catch (Exception ex) when (ex is not SshAuthenticationException && attempt < 5)
            {
                ssh.Dispose();
                Thread.Sleep(1000);
            }
        }
    }

    private (int Code, string Output) Exec(SshClient ssh, string command, int timeoutMinutes, string? failure = null)
    {
        using var cmd = ssh.CreateCommand(PathPrefix + command);
        cmd.CommandTimeout = TimeSpan.FromMinutes(timeoutMinutes);
        cmd.Execute();
        // A missing exit status counts as -1, so it fails whenever a failure message is given.
        var code = cmd.ExitStatus ?? -1;
        var output = (cmd.Result + cmd.Error).Trim();
        _log.Write("Установка ПО / root SSH", command, $"Код {code}. {output}");
        if (failure is not null && code != 0)
        {
            var single = Util.SingleLine(output);
            // Keeps the last 800 characters of the one-line output, preceded by an ellipsis.
            throw new InvalidOperationException($"{failure} (код {code}): {(single.Length <= 800 ? single : "…" + single[^800..])}");
        }
        return (code, output);
    }

    /// <summary>
    /// Plain replacement in dictionary order. A null text becomes empty, and the inserted values
    /// are not shell-quoted.
    /// </summary>
    private static string Expand(string text, Dictionary<string, string> values) =>
        values.Aggregate(text ?? string.Empty, (current, pair) => current.Replace(pair.Key, pair.Value));

    private static bool IsArchive(string file) =>
        file.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ".tar.gz" is seven characters, so "a.tar.gz" gives "a"; "a.tgz" loses its one extension,
    /// "a.tgz" gives "a".
    /// </summary>
    private static string ArchiveBase(string fileName) =>
        fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) ? fileName[..^7] : Path.GetFileNameWithoutExtension(fileName);

    private static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        using var sha = SHA256.Create();
        // Lowercase hex, so the result compares exactly with the marker text written by the echo.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }
}
