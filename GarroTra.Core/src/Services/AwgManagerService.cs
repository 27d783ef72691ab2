/*
 * Installs or updates the awg-manager package on a router through two shell sessions and reports
 * what it finds. Apply first checks that Entware's opkg is present and idle. Unless the package is
 * already installed, running and not upgradable, it writes a wrapper script to /tmp, launches it
 * in the background and polls a return-code file and the log until the installer finishes or the
 * wait runs out. The first session is then closed, and a fresh one reads package, architecture,
 * port, service and health state, optionally starts the service, and falls back to a file listing
 * or the installer log when markers are lost. Every remote step prints a KQI_ marker that
 * MarkerValue, HasMarker and ExtractMarkedBlock pick out of raw shell output, so command text and
 * parsing must change together.
 */
using System.Text.RegularExpressions;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// Installs, starts and checks the third-party AWG Manager package on the router through its shell.
/// </summary>
public sealed class AwgManagerService
{
    /// <summary>
    /// Fetched by the wrapper with curl -fsSL when CompatibilityHttpMode is off; if curl is
    /// missing, the wrapper first installs it through opkg.
    /// </summary>
    public const string OfficialInstallScript =
        "https://raw.githubusercontent.com/awg-dev/awg-manager/master/scripts/install.sh";

    /// <summary>
    /// Used only when CompatibilityHttpMode is set, and fetched with wget; Apply then adds a
    /// warning to the result.
    /// </summary>
    public const string CompatibilityInstallScript = "http://repo.awg-mirror.example/install.sh";

    public const string ProjectUrl = "https://github.com/awg-dev/awg-manager";
    /// <summary>
    /// Probed with -x before every start or status call; an executable file here alone also counts
    /// as installed in ReadInstallationState.
    /// </summary>
    public const string InitScript = "/opt/etc/init.d/S99awg-manager";

    /// <summary>
    /// These /tmp paths are shared by the wrapper, the launch command and the poll command. The
    /// wrapper writes RcPath only at its end, the launcher writes PidPath, and all output goes to
    /// LogPath, so the presence of a file is how completion is detected. StartBackgroundInstaller
    /// deletes all five before each run, so files left from an earlier run are never read as a
    /// result.
    /// </summary>
    private const string WrapperPath = "/tmp/kqi-awg-manager-wrapper.sh";
    private const string LogPath = "/tmp/kqi-awg-manager-install.log";
    private const string RcPath = "/tmp/kqi-awg-manager-install.rc";
    private const string PidPath = "/tmp/kqi-awg-manager-install.pid";
    private const string InstallerPath = "/tmp/kqi-awg-manager-install.sh";

    /// <summary>
    /// Outcome of the pre-install check: the three flags each come from a 0/1 marker, and Version
    /// is empty when opkg lists no awg-manager.
    /// </summary>
    private sealed record QuickPackageState(bool Installed, bool Running, bool UpgradeAvailable, string Version);

    private readonly RciClient _rci;
    private readonly SafeLog _log;

    public AwgManagerService(RciClient rci, SafeLog log)
    {
        _rci = rci;
        _log = log;
    }

    /// <summary>
    /// Checks nothing when Enabled is false. Consent is checked before the wait range, and
    /// WaitMinutes must lie in 5..60 inclusive, so 4 or 61 throws ArgumentException.
    /// </summary>
    public static void Validate(AwgManagerOptions options)
    {
        if (!options.Enabled)
        {
            return;
        }

        if (!options.ThirdPartyConsent)
        {
            throw new ArgumentException("Для AWG Manager подтвердите, что это независимый сторонний BETA-проект и установка выполняется на ваш риск.");
        }

        if (options.WaitMinutes is < 5 or > 60)
        {
            throw new ArgumentException("Время ожидания AWG Manager должно быть от 5 до 60 минут.");
        }
    }

    /// <summary>
    /// Runs the blocking Apply on the thread pool. The token is checked between steps and inside
    /// every delay, so cancelling ends with OperationCanceledException; nothing here stops an
    /// installer that was already launched on the router.
    /// </summary>
    public Task<AwgManagerApplyResult> ApplyAsync(
        AwgManagerOptions options,
        RouterInfo state,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Apply(options, state, progress, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Validate runs again here, so callers that skip the static check still fail before any shell
    /// is opened.
    /// </summary>
    private AwgManagerApplyResult Apply(
        AwgManagerOptions options,
        RouterInfo state,
        Action<string>? progress,
        CancellationToken cancellationToken)
    {
        Validate(options);
        cancellationToken.ThrowIfCancellationRequested();

        // This session serves only the install phase and is disposed in the finally block even
        // when the installer throws. transport is captured inside so that the second session's
        // transport can be compared with it.
        var initialShell = new RouterShellService(_rci, _log).Open(state);
        string transport;
        bool installerFinished = false;
        string installerLog = string.Empty;
        try
        {
            transport = initialShell.TransportName;
            // Makes /opt binaries resolvable for later commands in this session; the reply is not
            // checked.
            initialShell.Run("export PATH=/opt/bin:/opt/sbin:$PATH; echo KQI_PATH_READY", timeoutMilliseconds: 5000, idleMilliseconds: 400);
            // The test echoes one of two markers. Matching on the READY text means that an empty
            // or garbled reply is also treated as opkg missing.
            if (!initialShell.Run("[ -x /opt/bin/opkg ] && echo KQI_OPKG_READY || echo KQI_OPKG_MISSING", timeoutMilliseconds: 8000, idleMilliseconds: 600).Contains("KQI_OPKG_READY", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("AWG Manager требует установленный Entware/OPKG. Сначала включите и успешно выполните этап OPKG.");
            }

            _log.Write("AWG Manager", "Зависимость OPKG подтверждена", $"Транспорт: {transport}; /opt/bin/opkg доступен.");

            // A package process from an earlier stage can still hold the opkg lock; wait for it to finish first.
            WaitForPackageManagerIdle(initialShell, progress, cancellationToken);

            if (options.InstallOrUpdate)
            {
                QuickPackageState beforeInstall = ReadQuickPackageState(initialShell);
                // Only the exact combination of installed, running and not upgradable skips
                // install.sh; for example, installed but stopped, or installed with an upgrade
                // listed, reruns it. installerFinished is set here, but installerLog stays empty,
                // so the log fallback further down can never match on this path.
                if (beforeInstall.Installed && beforeInstall.Running && !beforeInstall.UpgradeAvailable)
                {
                    progress?.Invoke($"AWG Manager {Fallback(beforeInstall.Version)} уже установлен, запущен и отсутствует в списке обновлений; повторный install.sh пропущен.");
                    installerFinished = true;
                    _log.Write("AWG Manager", "Повторная установка не требуется", $"Версия: {Fallback(beforeInstall.Version)}; служба запущена; opkg list-upgradable не содержит awg-manager.");
                }
                else
                {
                    progress?.Invoke($"AWG Manager: запускаю установщик в фоне; ожидание до {options.WaitMinutes} минут…");
                    _log.Write("AWG Manager", "Запускаю установщик", $"Ожидание до {options.WaitMinutes} минут; транспорт: {transport}.");
                    StartBackgroundInstaller(initialShell, options);
                    (int installerExitCode, string backgroundInstallerLog) = WaitForBackgroundInstaller(
                        initialShell,
                        options.WaitMinutes,
                        progress,
                        cancellationToken);
                    installerLog = backgroundInstallerLog;
                    // A non-zero exit code throws after logging, and the finally block still
                    // closes the shell. A timeout or a vanished process throws from inside
                    // WaitForBackgroundInstaller instead.
                    installerFinished = installerExitCode == 0;
                    _log.Write("AWG Manager", "Установщик завершён", $"Код: {installerExitCode}; журнал: {TrimDetailed(backgroundInstallerLog)}");
                    if (installerExitCode != 0)
                    {
                        throw new InvalidOperationException($"Установщик AWG Manager завершился с кодом {installerExitCode}. Последние строки журнала: {TrimDetailed(backgroundInstallerLog)}");
                    }
                }
            }
            else
            {
                _log.Write("AWG Manager", "Установка/обновление отключены", "Выполняется только проверка и, при выборе пользователя, запуск службы.");
            }
        }
        finally
        {
            initialShell.Dispose();
        }

        // Opened only after the first session is disposed. The transport text becomes "A → B" when
        // the two sessions used different transports.
        using var shell = new RouterShellService(_rci, _log).Open(state);
        shell.Run("export PATH=/opt/bin:/opt/sbin:$PATH; echo KQI_PATH_READY", timeoutMilliseconds: 5000, idleMilliseconds: 400);
        var result = new AwgManagerApplyResult
        {
            Transport = transport == shell.TransportName ? shell.TransportName : $"{transport} → {shell.TransportName}"
        };
        // Set before any other warning, so warnings raised later are appended after it through
        // AppendWarning.
        if (options.CompatibilityHttpMode)
        {
            result.Warning = "Установщик AWG Manager был загружен по HTTP без TLS по явному выбору пользователя.";
        }

        ReadInstallationState(shell, result);
        if (options.StartAfterInstall && !result.Running)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Invoke("AWG Manager: служба не запущена; выполняю запуск…");
            // The init script's own output goes to /tmp/kqi-awg-start.log, so the reply holds only
            // the markers and possibly the echoed command line. RC is forced to 127 when the
            // script is missing.
            string output = shell.Run(
                $"if [ -x '{InitScript}' ]; then '{InitScript}' start >/tmp/kqi-awg-start.log 2>&1; RC=$?; else echo KQI_AWG_INIT_MISSING; RC=127; fi; echo KQI_AWG_START_RC:$RC",
                timeoutMilliseconds: 45000,
                idleMilliseconds: 1200);
            if (output.Contains("KQI_AWG_INIT_MISSING", StringComparison.Ordinal))
            {
                result.Warning = AppendWarning(result.Warning, "После установки не найден init-скрипт AWG Manager; пакет будет проверен отдельно.");
            }

            // Regex.Match takes the first match. An echoed copy of the command holds "$RC" rather
            // than digits, so it never matches \d+, and only the printed code is read.
            Match startMatch = Regex.Match(output, @"KQI_AWG_START_RC:(?<rc>\d+)");
            if (!startMatch.Success)
            {
                result.Warning = AppendWarning(result.Warning, "Не получен код завершения запуска службы; состояние будет проверено отдельно.");
            }
            else if (startMatch.Groups["rc"].Value != "0")
            {
                result.Warning = AppendWarning(result.Warning, "Служба вернула ненулевой код запуска: " + startMatch.Groups["rc"].Value + ".");
            }
            // Waits two seconds before reading the state again. The second read overwrites every
            // field that ReadInstallationState sets, including Installed.
            Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).GetAwaiter().GetResult();
            ReadInstallationState(shell, result);
        }

        _log.Write("AWG Manager", "Состояние после установки", $"Установлен: {(result.Installed ? "да" : "нет")}; версия: {Fallback(result.Version)}; " +
                                           $"служба: {(result.Running ? "запущена" : "не подтверждена")}; health: {(result.HealthOk ? "OK" : "нет ответа")}; " +
                                           $"порт: {result.Port}; архитектура: {Fallback(result.Architecture)}; транспорт: {Fallback(result.Transport)}.");

        // When the marker read says the package is missing, two fallbacks run in order: an opkg
        // listing plus an ls -l diagnostic, then the captured installer log, which also needs a
        // zero exit code. Apply throws only when both fail, quoting the diagnostic and either the
        // captured log or a fresh 40-line tail.
        if (!result.Installed)
        {
            string diagnostic = ReadInstallDiagnostic(shell);
            if (LooksInstalledFromDiagnostic(diagnostic))
            {
                result.Installed = true;
                result.Warning = AppendWarning(result.Warning,
                    "Пакет и его файлы найдены резервной проверкой; основной маркер shell был искажён приглашением командной строки.");
            }
            else if (installerFinished && LooksSuccessfulInstallerLog(installerLog))
            {
                // Some routers do not echo the control markers reliably through the interactive shell channel.
                // The installer itself has already printed an unambiguous success sequence with exit code 0.
                result.Installed = true;
                if (string.IsNullOrWhiteSpace(result.Version))
                {
                    // The version comes from the log only when the marker gave none; it stays
                    // empty if the log has no labelled version.
                    result.Version = ParseVersionFromInstallerLog(installerLog);
                }

                result.Warning = AppendWarning(result.Warning,
                    "Официальный установщик завершился с кодом 0 и подтвердил установку в журнале, но текущая shell-сессия не вернула контрольные маркеры. Это не считается ошибкой установки.");
            }
            else
            {
                throw new InvalidOperationException("Пакет AWG Manager не подтверждён после установки. Диагностика: " +
                                                    TrimDetailed(diagnostic) + ". Последние строки установочного журнала: " +
                                                    TrimDetailed(string.IsNullOrWhiteSpace(installerLog) ? ReadLogTail(shell) : installerLog));
            }
        }

        // Runs after the start attempt, so this warning can follow a start-code warning from the
        // same call.
        if (options.StartAfterInstall && !result.Running)
        {
            result.Warning = AppendWarning(result.Warning, "AWG Manager установлен, но служба пока не подтверждена как запущенная.");
        }
        // A missing health reply stays a warning; Apply still returns the result normally.
        if (result.Running && !result.HealthOk)
        {
            result.Warning = AppendWarning(result.Warning,
                $"Сервис запущен, но /api/health на 127.0.0.1:{result.Port} пока не ответил. Это предупреждение не считается ошибкой установки.");
        }

        return result;
    }

    /// <summary>
    /// Polls ps for processes named opkg or doinstall, preceded by a space or slash and followed by
    /// whitespace or end of line. It tries up to 30 times with 2-second pauses and returns as soon
    /// as IDLE appears. A garbled reply without either marker counts as busy. Running out of
    /// attempts is not an error and only reports progress.
    /// </summary>
    private static void WaitForPackageManagerIdle(RouterShellSession shell, Action<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Invoke("AWG Manager: ожидаю завершения фоновой настройки Entware…");
        // Bounded to about a minute; the installer below has its own retries.
        const int maxAttempts = 30;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string status = shell.Run(
                "if ps 2>/dev/null | grep -E '[ /](opkg|doinstall)([[:space:]]|$)' | grep -v grep >/dev/null 2>&1; " +
                "then echo KQI_OPKG_BUSY; else echo KQI_OPKG_IDLE; fi",
                timeoutMilliseconds: 10000,
                idleMilliseconds: 700);
            if (status.Contains("KQI_OPKG_IDLE", StringComparison.Ordinal))
            {
                return;
            }

            // Reports every fifth attempt. The figure is attempt * 2, so attempt 5 reports 10
            // seconds and leaves out the time the ps command itself took.
            if (attempt % 5 == 0)
            {
                progress?.Invoke($"AWG Manager: Entware ещё завершает операции с пакетами; ожидание {attempt * 2} секунд…");
            }

            Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).GetAwaiter().GetResult();
        }

        progress?.Invoke("AWG Manager: ожидание менеджера пакетов завершено по тайм-ауту; выполняю установку с внутренними повторами.");
    }

    /// <summary>
    /// Builds the wrapper, clears stale files and writes the wrapper line by line. It then checks
    /// that the file is non-empty and passes /opt/bin/sh -n, launches it detached, and confirms
    /// either a live PID or an already-written return code. Any failed check throws
    /// InvalidOperationException before the poll loop starts.
    /// </summary>
    private static void StartBackgroundInstaller(RouterShellSession shell, AwgManagerOptions options)
    {
        string wrapper = BuildWrapperScript(options);
        // The wrapper is written to a file line by line instead of being sent as one long command.
        shell.Run($"rm -f '{LogPath}' '{RcPath}' '{PidPath}' '{WrapperPath}' '{InstallerPath}'", timeoutMilliseconds: 10000, idleMilliseconds: 700);
        shell.Run($": >'{WrapperPath}'", timeoutMilliseconds: 8000, idleMilliseconds: 500);

        // Each line is sent inside single quotes, which is why EscapeSingleQuoted is needed.
        // printf '%s\n' writes the line as it stands, without reading backslashes or percent signs
        // in it. The script ends with a newline, so the last split element is empty and appends
        // one empty line.
        foreach (string wrapperLine in wrapper.Replace("\r\n", "\n").Split('\n'))
        {
            shell.Run($"printf '%s\\n' '{EscapeSingleQuoted(wrapperLine)}' >>'{WrapperPath}'", timeoutMilliseconds: 8000, idleMilliseconds: 500);
        }

        // -s is true only for a file that exists and is non-empty, so an empty wrapper counts as
        // missing.
        string wrapperWritten = shell.Run(
            $"if [ -s '{WrapperPath}' ]; then echo KQI_AWG_WRAPPER_WRITTEN; else echo KQI_AWG_WRAPPER_MISSING; fi",
            timeoutMilliseconds: 8000,
            idleMilliseconds: 700);
        if (!wrapperWritten.Contains("KQI_AWG_WRAPPER_WRITTEN", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Не удалось записать wrapper-скрипт AWG Manager. Ответ shell: " + Trim(wrapperWritten));
        }

        shell.Run($"chmod 700 '{WrapperPath}' 2>/dev/null || true", timeoutMilliseconds: 8000, idleMilliseconds: 700);
        // Check the syntax with the Entware shell that will also run the wrapper.
        string wrapperSyntax = shell.Run(
            $"/opt/bin/sh -n '{WrapperPath}' >/dev/null 2>&1 && echo KQI_AWG_WRAPPER_READY || echo KQI_AWG_WRAPPER_INVALID",
            timeoutMilliseconds: 10000,
            idleMilliseconds: 700);
        if (!wrapperSyntax.Contains("KQI_AWG_WRAPPER_READY", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Wrapper-скрипт AWG Manager записан, но не прошёл проверку синтаксиса. Ответ shell: " + Trim(wrapperSyntax));
        }

        // nohup, when present, keeps the installer running after the session closes. stdin comes
        // from /dev/null and both output streams go to LogPath. $! is the background shell's PID,
        // and it is saved to PidPath for the later kill -0 checks.
        string command =
            $"if command -v nohup >/dev/null 2>&1; " +
            $"then nohup /opt/bin/sh '{WrapperPath}' >'{LogPath}' 2>&1 </dev/null & " +
            $"else /opt/bin/sh '{WrapperPath}' >'{LogPath}' 2>&1 </dev/null & fi; " +
            $"PID=$!; echo \"$PID\" >'{PidPath}'; echo KQI_AWG_STARTED:$PID";

        string launchResponse = shell.Run(command, timeoutMilliseconds: 12000, idleMilliseconds: 900);
        // After one second, the check looks at RcPath first. An installer that has already
        // finished, even with a failure code, still counts as launched, and the poll loop then
        // reports that code.
        string postLaunch = shell.Run(
            $"sleep 1; if [ -s '{RcPath}' ]; then echo KQI_AWG_ALREADY_DONE:$(cat '{RcPath}' 2>/dev/null); " +
            $"elif [ -s '{PidPath}' ] && kill -0 $(cat '{PidPath}') 2>/dev/null; then echo KQI_AWG_STARTED:$(cat '{PidPath}'); " +
            "else echo KQI_AWG_START_FAILED; fi",
            timeoutMilliseconds: 10000,
            idleMilliseconds: 800);

        // The launch reply and the check are joined, so a PID or a return code in either one is
        // enough. The pattern needs digits, so an echoed command containing "$PID" does not match.
        if (!Regex.IsMatch(launchResponse + "\n" + postLaunch, @"KQI_AWG_(?:STARTED:\d+|ALREADY_DONE:\d+)"))
        {
            throw new InvalidOperationException("Не удалось подтвердить запуск установщика AWG Manager в фоне. Ответ запуска: " +
                                                Trim(launchResponse) + "; проверка: " + Trim(postLaunch));
        }
    }

    /// <summary>
    /// Polls every 5 seconds until a UTC deadline waitMinutes from the start. Each poll returns the
    /// state plus the last 30 log lines, and the latest log is the one returned or quoted. DONE is
    /// checked first; PROCESS_GONE throws because the wrapper ended without writing RcPath. At the
    /// deadline it throws TimeoutException and leaves the process on the router running.
    /// </summary>
    private static (int ExitCode, string Log) WaitForBackgroundInstaller(
        RouterShellSession shell,
        int waitMinutes,
        Action<string>? progress,
        CancellationToken cancellationToken)
    {
        DateTime started = DateTime.UtcNow;
        DateTime deadline = started.AddMinutes(waitMinutes);
        DateTime nextStatusAt = started;
        string log = string.Empty;

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string response = shell.Run(BuildPollCommand(), timeoutMilliseconds: 15000, idleMilliseconds: 900);
            log = ExtractMarkedBlock(response, "KQI_AWG_LOG_BEGIN", "KQI_AWG_LOG_END");
            Match doneMatch = Regex.Match(response, @"KQI_AWG_DONE:(?<rc>\d+)");
            // int.TryParse rejects a digit string too long for int; in that case the loop simply
            // polls again.
            if (doneMatch.Success && int.TryParse(doneMatch.Groups["rc"].Value, out int exitCode))
            {
                return (exitCode, log);
            }

            if (response.Contains("KQI_AWG_PROCESS_GONE", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Процесс установки AWG Manager завершился без файла кода возврата. Последние строки журнала: " + TrimDetailed(log));
            }

            // Progress is limited to one message every 15 seconds. nextStatusAt starts at the
            // start time, so the first poll always reports. For example, with a 10-minute wait, a
            // report 2 minutes in shows "2 мин 0 с" elapsed and about 8 minutes remaining.
            if (DateTime.UtcNow >= nextStatusAt)
            {
                TimeSpan elapsed = DateTime.UtcNow - started;
                TimeSpan remaining = deadline - DateTime.UtcNow;
                string lastLine = LastMeaningfulLine(log);
                progress?.Invoke($"AWG Manager: установка продолжается — прошло {FormatDuration(elapsed)}, осталось до таймаута {FormatDuration(remaining)}" +
                                 (string.IsNullOrWhiteSpace(lastLine) ? "…" : $"; последнее сообщение: {lastLine}"));
                nextStatusAt = DateTime.UtcNow.AddSeconds(15);
            }

            Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).GetAwaiter().GetResult();
        }

        throw new TimeoutException($"Установка AWG Manager не завершилась за {waitMinutes} минут. Процесс на роутере может продолжать работу в фоне. " +
                                   "Последние строки журнала: " + TrimDetailed(log));
    }

    /// <summary>
    /// RC carries the first failure through the script: each later step runs only while RC is 0,
    /// and RC is written to RcPath on every normal exit, which is the signal the poll loop waits
    /// for. In HTTP mode a missing wget sets 127. Otherwise a failed curl install sets RC to the
    /// exit code of the last opkg install. A download that leaves no non-empty file sets 66.
    /// </summary>
    private static string BuildWrapperScript(AwgManagerOptions options)
    {
        string dependency;
        if (options.CompatibilityHttpMode)
        {
            dependency = "command -v wget >/dev/null 2>&1 || RC=127\n";
        }
        else
        {
            dependency =
                "if ! command -v curl >/dev/null 2>&1; then\n" +
                "  /opt/bin/opkg update || true\n" +
                "  /opt/bin/opkg install curl ca-bundle || /opt/bin/opkg install curl || RC=$?\n" +
                "fi\n";
        }
        string downloader = options.CompatibilityHttpMode
            ? $"wget -O '{InstallerPath}' '{CompatibilityInstallScript}' || RC=$?"
            : $"curl -fsSL -o '{InstallerPath}' '{OfficialInstallScript}' || RC=$?";

        return
            "#!/bin/sh\n" +
            "export PATH=/opt/bin:/opt/sbin:$PATH\n" +
            "RC=0\n" +
            $"rm -f '{InstallerPath}'\n" +
            dependency +
            $"if [ \"$RC\" -eq 0 ]; then {downloader}; fi\n" +
            $"if [ \"$RC\" -eq 0 ] && [ ! -s '{InstallerPath}' ]; then echo 'KQI: установочный скрипт не загружен'; RC=66; fi\n" +
            "if [ \"$RC\" -eq 0 ]; then echo 'KQI: запускаю install.sh'; sh '" + InstallerPath + "'; RC=$?; fi\n" +
            $"echo \"$RC\" > '{RcPath}'\n" +
            "exit \"$RC\"\n";
    }

    /// <summary>
    /// For example, it's becomes it'"'"'s, which the shell reads inside the enclosing quotes as it,
    /// then a quoted ', then s.
    /// </summary>
    private static string EscapeSingleQuoted(string value)
    {
        return value.Replace("'", "'\"'\"'");
    }

    /// <summary>
    /// Uses the same order as the post-launch check: the return-code file first, then a live PID,
    /// otherwise GONE. The log is bracketed by markers so ExtractMarkedBlock can separate it from
    /// the status line.
    /// </summary>
    private static string BuildPollCommand()
    {
        return
            $"if [ -s '{RcPath}' ]; then RC=$(cat '{RcPath}' 2>/dev/null); echo KQI_AWG_DONE:$RC; " +
            $"elif [ -s '{PidPath}' ] && kill -0 $(cat '{PidPath}') 2>/dev/null; then echo KQI_AWG_RUNNING; " +
            "else echo KQI_AWG_PROCESS_GONE; fi; " +
            $"echo KQI_AWG_LOG_BEGIN; tail -n 30 '{LogPath}' 2>/dev/null; echo KQI_AWG_LOG_END";
    }

    /// <summary>
    /// Returns the raw reply with its markers in place; it is used only in the error message when
    /// no installer log was captured.
    /// </summary>
    private static string ReadLogTail(RouterShellSession shell)
    {
        return shell.Run($"echo KQI_AWG_LOG_BEGIN; tail -n 40 '{LogPath}' 2>/dev/null; echo KQI_AWG_LOG_END", timeoutMilliseconds: 12000, idleMilliseconds: 900);
    }

    /// <summary>
    /// Runs three separate commands, each ending with its own marker. The version is the third
    /// field of the first list-installed line whose first field is exactly awg-manager. Running
    /// means either a zero status from the init script or a pidof match. The upgrade check greps
    /// for the name at line start followed by whitespace, so a longer package name with the same
    /// prefix does not match.
    /// </summary>
    private static QuickPackageState ReadQuickPackageState(RouterShellSession shell)
    {
        string package = shell.Run(
            "V=$(/opt/bin/opkg list-installed 2>/dev/null | awk '$1==\"awg-manager\" {print $3; exit}'); " +
            "[ -n \"$V\" ] && echo KQI_AWG_QUICK_INST:1 || echo KQI_AWG_QUICK_INST:0; " +
            "echo KQI_AWG_QUICK_VER:${V:-}",
            timeoutMilliseconds: 12000,
            idleMilliseconds: 700);

        string running = shell.Run(
            $"R=0; [ -x '{InitScript}' ] && '{InitScript}' status >/dev/null 2>&1 && R=1; " +
            "[ $R -eq 0 ] && pidof awg-manager >/dev/null 2>&1 && R=1; echo KQI_AWG_QUICK_RUN:$R",
            timeoutMilliseconds: 12000,
            idleMilliseconds: 700);

        string upgrade = shell.Run(
            "/opt/bin/opkg list-upgradable 2>/dev/null | grep -q '^awg-manager[[:space:]]' && " +
            "echo KQI_AWG_QUICK_UP:1 || echo KQI_AWG_QUICK_UP:0",
            timeoutMilliseconds: 12000,
            idleMilliseconds: 700);

        return new QuickPackageState(
            HasMarker(package, "KQI_AWG_QUICK_INST", "1"),
            HasMarker(running, "KQI_AWG_QUICK_RUN", "1"),
            HasMarker(upgrade, "KQI_AWG_QUICK_UP", "1"),
            MarkerValue(package, "KQI_AWG_QUICK_VER"));
    }

    /// <summary>
    /// Overwrites Installed, Version, Architecture, Running and HealthOk on every call. Port keeps
    /// its earlier value when the parsed port is missing or outside 1..65535. Installed is also
    /// true when only the binary or the init script is executable, so Version can be empty while
    /// Installed is true.
    /// </summary>
    private static void ReadInstallationState(RouterShellSession shell, AwgManagerApplyResult result)
    {
        // The awk braces are doubled because this string is interpolated; the plain string in
        // ReadQuickPackageState uses single braces for the same awk program.
        string package = shell.Run(
            $"V=$(/opt/bin/opkg list-installed 2>/dev/null | awk '$1==\"awg-manager\" {{print $3; exit}}'); " +
            $"I=0; [ -n \"$V\" ] && I=1; [ -x /opt/bin/awg-manager ] && I=1; " +
            $"[ -x '{InitScript}' ] && I=1; echo KQI_AWG_INSTALLED:$I; echo KQI_AWG_VERSION:${{V:-}}",
            timeoutMilliseconds: 15000,
            idleMilliseconds: 800);
        result.Installed = HasMarker(package, "KQI_AWG_INSTALLED", "1");
        result.Version = MarkerValue(package, "KQI_AWG_VERSION");

        // Picks the first architecture whose second field contains _kn and prints unknown
        // otherwise; MarkerValue keeps only the first token.
        string arch = shell.Run("A=$(/opt/bin/opkg print-architecture 2>/dev/null | awk '$2 ~ /_kn/ {print $2; exit}'); echo KQI_AWG_ARCH:${A:-unknown}", timeoutMilliseconds: 12000, idleMilliseconds: 700);
        result.Architecture = MarkerValue(arch, "KQI_AWG_ARCH");

        // sed takes the digits after the first "port" key in settings.json, and a missing file or
        // key yields 2222. For example, "port": 8080, gives 8080, while 70000 passes the shell but
        // fails the range check and leaves Port unchanged.
        string portRaw = shell.Run(
            "P=$(sed -n 's/.*\"port\"[[:space:]]*:[[:space:]]*\\([0-9][0-9]*\\).*/\\1/p' /opt/etc/awg-manager/settings.json 2>/dev/null | head -n 1); " +
            "[ -z \"$P\" ] && P=2222; echo KQI_AWG_PORT:$P",
            timeoutMilliseconds: 12000,
            idleMilliseconds: 700);
        if (int.TryParse(MarkerValue(portRaw, "KQI_AWG_PORT"), out int port) && port is > 0 and <= 65535)
        {
            result.Port = port;
        }

        string running = shell.Run(
            $"R=0; [ -x '{InitScript}' ] && '{InitScript}' status >/dev/null 2>&1 && R=1; " +
            "[ $R -eq 0 ] && pidof awg-manager >/dev/null 2>&1 && R=1; echo KQI_AWG_RUNNING:$R",
            timeoutMilliseconds: 15000,
            idleMilliseconds: 800);
        result.Running = HasMarker(running, "KQI_AWG_RUNNING", "1");

        // Uses the port just read and a 3-second wget timeout; any wget failure prints 0.
        string health = shell.Run(
            $"wget -q -O /dev/null -T 3 http://127.0.0.1:{result.Port}/api/health 2>/dev/null " +
            "&& echo KQI_AWG_HEALTH:1 || echo KQI_AWG_HEALTH:0",
            timeoutMilliseconds: 12000,
            idleMilliseconds: 700);
        result.HealthOk = HasMarker(health, "KQI_AWG_HEALTH", "1");
    }

    /// <summary>
    /// Both replies are joined with their begin and end markers. ls runs with 2&gt;&amp;1, so paths
    /// that do not exist also show up in the same text as error lines.
    /// </summary>
    private static string ReadInstallDiagnostic(RouterShellSession shell)
    {
        string opkg = shell.Run("echo KQI_AWG_PACKAGE_BEGIN; /opt/bin/opkg list-installed 2>/dev/null | grep -i 'awg' | tail -n 10; echo KQI_AWG_PACKAGE_END", timeoutMilliseconds: 15000, idleMilliseconds: 800);
        string files = shell.Run(
            $"echo KQI_AWG_FILES_BEGIN; ls -l /opt/bin/awg-manager '{InitScript}' /opt/etc/awg-manager/settings.json 2>&1; echo KQI_AWG_FILES_END",
            timeoutMilliseconds: 15000,
            idleMilliseconds: 800);
        return opkg + " " + files;
    }

    /// <summary>
    /// Lower-cases the text first, which is why the init path is matched as s99awg-manager. A line
    /// of the form "awg-manager - &lt;version&gt;" is enough on its own. Otherwise both the binary
    /// and the init script must appear on listing lines such as "-rwxr-xr-x 1 root root ...
    /// /opt/bin/awg-manager".
    /// </summary>
    private static bool LooksInstalledFromDiagnostic(string diagnostic)
    {
        string normalized = diagnostic.ToLowerInvariant();
        bool packagePresent = Regex.IsMatch(normalized, @"(?:^|\s)awg-manager\s+-\s+\S+");
        // Only the lines that ls -l lists count: its error lines name the missing paths too.
        bool fileInstalled = Regex.IsMatch(normalized, @"(?m)^[-l][-rwxst]{9}\S*\s.*/opt/bin/awg-manager\b");
        bool initPresent = Regex.IsMatch(normalized, @"(?m)^[-l][-rwxst]{9}\S*\s.*/opt/etc/init\.d/s99awg-manager\b");
        return packagePresent || (fileInstalled && initPresent);
    }

    /// <summary>
    /// Accepts null. Any one of three phrases counts, and case is ignored because the input is
    /// lower-cased, so the phrases here must stay lower-case.
    /// </summary>
    private static bool LooksSuccessfulInstallerLog(string value)
    {
        string normalized = (value ?? string.Empty).ToLowerInvariant();
        return normalized.Contains("configuring awg-manager") ||
               normalized.Contains("установлено:") ||
               normalized.Contains("awg manager started");
    }

    private static string ParseVersionFromInstallerLog(string value)
    {
        // Takes the first token after the label that starts with a digit, so "Установлено:
        // 1.2.3-r1 ok" gives "1.2.3-r1"; it returns empty when the label is absent.
        Match match = Regex.Match(value ?? string.Empty, @"Установлено:\s*(?<version>[0-9][0-9A-Za-z._+-]*)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["version"].Value : string.Empty;
    }

    /// <summary>
    /// Compares the last value of the marker with expected and ignores case. A missing marker gives
    /// an empty value and so false, which callers read as not installed, not running or not
    /// healthy.
    /// </summary>
    private static bool HasMarker(string raw, string marker, string expected)
    {
        string value = MarkerValue(raw, marker);
        return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith(expected + " ", StringComparison.OrdinalIgnoreCase);
    }

    private static bool CheckHealth(RouterShellSession shell, int port)
    {
        string response = shell.Run(
            $"PORT={port}; if wget -q -O /dev/null -T 5 http://127.0.0.1:$PORT/api/health 2>/dev/null; " +
            "then echo KQI_AWG_HEALTH:1; else echo KQI_AWG_HEALTH:0; fi",
            timeoutMilliseconds: 15000,
            idleMilliseconds: 800);
        return HasMarker(response, "KQI_AWG_HEALTH", "1");
    }

    private static string MarkerValue(string raw, string marker)
    {
        // Shell constructs such as "if ...; then echo A:1; else..." can echo the command line as well as the
        // marker. Consider every marker-colon occurrence and use the last one.
        MatchCollection matches = Regex.Matches(
            raw.Replace("\r\n", "\n"),
            Regex.Escape(marker) + @":\s*(?<value>[^\s\r\n;>#]+)",
            RegexOptions.IgnoreCase);
        // The value stops at whitespace, ";", ">" or "#". An echoed "echo KQI_X:$R; ..." therefore
        // yields "$R", while the printed "KQI_X:1" yields "1". The result is empty when the marker
        // never appears.
        return matches.Count == 0 ? string.Empty : matches[matches.Count - 1].Groups["value"].Value.Trim();
    }

    /// <summary>
    /// Returns the trimmed text between the first begin marker and the next end marker after it. It
    /// returns empty when begin is absent, and all remaining text when end is absent.
    /// </summary>
    private static string ExtractMarkedBlock(string raw, string begin, string end)
    {
        string normalized = raw.Replace("\r\n", "\n");
        int start = normalized.IndexOf(begin, StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        start += begin.Length;
        int stop = normalized.IndexOf(end, start, StringComparison.Ordinal);
        if (stop < 0)
        {
            stop = normalized.Length;
        }

        return normalized[start..stop].Trim();
    }

    /// <summary>
    /// Flattens each non-empty line with Util.SingleLine and keeps the last one that is not blank.
    /// Empty input gives an empty string, which the progress message replaces with an ellipsis.
    /// </summary>
    private static string LastMeaningfulLine(string value)
    {
        return value
            .Replace("\r\n", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(Util.SingleLine)
            .LastOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? string.Empty;
    }

    private static string Get(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out string? value) ? value : string.Empty;
    }

    private static bool GetBool(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out string? value) && value is "1" or "yes" or "true" or "on";
    }

    private static string Fallback(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "не определено" : value;
    }

    /// <summary>
    /// Joins with one space, so warnings pile up in the order they were raised during a single
    /// Apply.
    /// </summary>
    private static string AppendWarning(string? current, string next)
    {
        return string.IsNullOrWhiteSpace(current) ? next : current + " " + next;
    }

    /// <summary>
    /// A negative span, possible when the deadline passes between checks, is clamped to zero. For
    /// example, 125 seconds gives "2 мин 5 с" and 45 seconds gives "45 с".
    /// </summary>
    private static string FormatDuration(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
        {
            value = TimeSpan.Zero;
        }

        if (value.TotalMinutes >= 1)
        {
            return $"{(int)value.TotalMinutes} мин {value.Seconds} с";
        }

        return $"{Math.Max(0, value.Seconds)} с";
    }

    /// <summary>
    /// Keeps the first 700 characters of a flattened shell reply, adding an ellipsis when anything
    /// was cut.
    /// </summary>
    private static string Trim(string value)
    {
        string single = Util.SingleLine(value);
        return single.Length <= 700 ? single : single[..700] + "…";
    }

    /// <summary>
    /// Keeps the last 1800 characters instead of the first, so log excerpts in messages show the
    /// newest installer lines.
    /// </summary>
    private static string TrimDetailed(string value)
    {
        string single = Util.SingleLine(value);
        return single.Length <= 1800 ? single : single[^1800..];
    }
}
