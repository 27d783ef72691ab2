/*
 * Changes a router user's password by trying three approaches in order: one-line RCI commands, a
 * structured RCI user context, then an interactive SSH or Telnet shell. It stops at the first
 * attempt that passes verification. An attempt the router accepts goes to the verifier. The
 * verifier logs in with a separate client using the new password, requires a challenge and checks
 * that an empty password is rejected. Only then does it switch the shared RCI client to the new
 * credentials and save. Failures from every attempt collect in one list that becomes the final
 * exception message.
 */
using GarroTra.Core.Commands;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;
using System.Text.RegularExpressions;

namespace GarroTra.Core.Services;

/// <summary>
/// Changes the router administrator password and proves the result by opening
/// a new authenticated session with the new password.
/// </summary>
public sealed class AdminPasswordService
{
    /// <summary>
    /// Shared main session. Its BaseUrl and current credentials feed the verifier and the CLI
    /// shells, and its credentials are replaced once a method is verified.
    /// </summary>
    private readonly RciClient _rci;
    private readonly CommandExecutionService _commands;
    private readonly SafeLog _log;

    public AdminPasswordService(RciClient rci, CommandExecutionService commands, SafeLog log)
    {
        _rci = rci;
        _commands = commands;
        _log = log;
    }

    /// <summary>
    /// Disabled options pass with no checks. Otherwise the username must be non-blank and contain
    /// no whitespace, since it is spliced into "user " commands and parsed back from running-config
    /// by splitting on spaces.
    /// </summary>
    public static void Validate(AdminPasswordOptions options)
    {
        if (!options.Enabled) return;
        if (string.IsNullOrWhiteSpace(options.Username))
            throw new ArgumentException("Не указан пользователь, для которого нужно задать пароль.");
        if (options.Username.Any(char.IsWhiteSpace))
            throw new ArgumentException("Имя пользователя не должно содержать пробелы.");
        ValidatePassword(options.NewPassword);
    }

    public static void ValidatePassword(string password)
    {
        // Length is checked inclusively, so 8 and 64 characters both pass.
        if (password.Length is < 8 or > 64)
            throw new ArgumentException("Пароль администратора должен содержать от 8 до 64 символов.");
        // Allowed characters are '!' through '~', minus '"' and '\\'. For example, "Pa$$w0rd!"
        // passes, while "abc def12" fails on the space, and any control or non-ASCII character
        // also fails.
        if (password.Any(ch => ch is <= ' ' or > '~' or '"' or '\\'))
            throw new ArgumentException("Пароль администратора должен состоять из печатных ASCII-символов без пробелов, кавычек и обратной косой черты.");
    }

    public async Task ApplyAndVerifyAsync(AdminPasswordOptions options, CancellationToken cancellationToken)
    {
        Validate(options);
        // Registered before any router output is logged, so the log's secret handling applies to
        // every later entry, including raw command responses.
        _log.RegisterSecret(options.NewPassword);
        _log.Write("Пароль администратора", "Начинаю смену пароля", $"Пользователь: {options.Username}; текущий Web/RCI: {_rci.BaseUrl}. Секреты не журналируются.");

        RouterInfo state;
        // The state is only used for the remote-management ports in the CLI fallback. If reading
        // fails, an empty RouterInfo stands in, and the log message announces the standard
        // SSH/Telnet ports.
        try { state = await new RouterDiscoveryService(_rci).ReadAsync(requireDetails: false, cancellationToken); }
        catch (Exception ex)
        {
            _log.Write("Пароль администратора", "Не удалось предварительно прочитать состояние роутера", ex.Message + ". Использую стандартные порты SSH/Telnet.");
            state = new RouterInfo();
        }

        var errors = new List<string>();
        // Each step returns true only after its change has passed verification, so an accepted but
        // unverified method still falls through to the next approach.
        if (await TryOneLineRciAsync(options, errors, cancellationToken)) return;
        if (await TryContextRciAsync(options, errors, cancellationToken)) return;
        if (await TryInteractiveCliAsync(options, state, errors, cancellationToken)) return;

        // Each collected error is flattened to one line and capped at 420 characters before
        // joining with " | ".
        throw new InvalidOperationException("Не удалось реально установить и подтвердить пароль ни одним поддерживаемым способом. " + string.Join(" | ", errors.Select(Trim)));
    }

    /// <summary>
    /// Tries two command forms in turn. A command counts as accepted if it succeeds outright, or if
    /// it failed with an EULA error and a retry through ExecuteAsync then throws nothing. Any other
    /// failure is recorded and the next form is tried.
    /// </summary>
    private async Task<bool> TryOneLineRciAsync(AdminPasswordOptions options, List<string> errors, CancellationToken cancellationToken)
    {
        foreach (var variant in new (string Name, string Command)[]
        {
            ("RCI one-line plain", CommandBuilder.SetUserPassword(options.Username, options.NewPassword)),
            ("RCI one-line legacy", CommandBuilder.SetUserPasswordLegacy(options.Username, options.NewPassword))
        })
        {
            var accepted = false;
            var result = await _commands.TryExecuteAsync("Пароль администратора / " + variant.Name, variant.Command, 0, cancellationToken);
            if (result.Success)
            {
                accepted = true;
                _log.Write("Пароль администратора", variant.Name + " принят", "Проверка результата будет выполнена новой сессией.");
            }
            else if (RciErrorClassifier.IsEulaNotAccepted(result.Raw))
            {
                try
                {
                    await _commands.ExecuteAsync("Пароль администратора / " + variant.Name, [variant.Command], 0, cancellationToken);
                    accepted = true;
                }
                catch (Exception ex) { errors.Add(variant.Name + " после EULA: " + ex.Message); }
            }
            else errors.Add(variant.Name + ": " + result.Raw);

            // A form that was accepted but failed verification does not end the loop, so the
            // legacy form still gets its turn.
            if (accepted && await TryVerifyAndAdoptAsync(variant.Name, options, errors, cancellationToken))
                return true;
        }
        return false;
    }

    private async Task<bool> TryContextRciAsync(AdminPasswordOptions options, List<string> errors, CancellationToken cancellationToken)
    {
        // Same plain-then-legacy pair as the one-line step, but the password command is sent
        // inside the user's configuration context instead of naming the user on one line.
        foreach (var variant in new (string Name, string Command)[] { ("RCI context plain", "password plain " + options.NewPassword), ("RCI context legacy", "password " + options.NewPassword) })
        {
            // The three parse entries go out as one structured request: enter the user context,
            // set the password, leave the context.
            object[] entries = [
                new Dictionary<string, object?>{["parse"] = "user " + options.Username},
                new Dictionary<string, object?>{["parse"] = variant.Command},
                new Dictionary<string, object?>{["parse"] = "exit"}
            ];
            var result = await _rci.ExecuteStructuredAsync(entries, cancellationToken);
            // The logged command text shows "***" instead of the actual password command.
            _log.Write("Пароль администратора / " + variant.Name, "user " + options.Username + " → password *** → exit", result.Raw);
            // A rejected request is recorded and skipped without verification; only a successful
            // one is verified.
            if (!result.Success) { errors.Add(variant.Name + ": " + result.Raw); continue; }
            if (await TryVerifyAndAdoptAsync(variant.Name, options, errors, cancellationToken)) return true;
        }
        return false;
    }

    /// <summary>
    /// Fallback through a real shell, logging in with the current RCI credentials rather than the
    /// new ones.
    /// </summary>
    private async Task<bool> TryInteractiveCliAsync(AdminPasswordOptions options, RouterInfo state, List<string> errors, CancellationToken cancellationToken)
    {
        var host = new Uri(_rci.BaseUrl).Host;
        // Ports outside 1–65535 fall back to the standard ones. For example, an SshPort of 0 gives
        // 22.
        var sshPort = state.RemoteManagement.SshPort is > 0 and <= 65535 ? state.RemoteManagement.SshPort : 22;
        var telnetPort = state.RemoteManagement.TelnetPort is > 0 and <= 65535 ? state.RemoteManagement.TelnetPort : 23;
        // An empty current password puts Telnet first, otherwise SSH first. The factories delay
        // creating each shell until its turn in the loop.
        var candidates = _rci.Password.Length == 0
            ? new (string Name, Func<INdmShell> Factory)[] { ("Telnet", () => new NdmTelnet(host, _rci.Username, _rci.Password, telnetPort, 20)), ("SSH", () => new NdmSsh(host, _rci.Username, _rci.Password, sshPort, 20)) }
            : new (string Name, Func<INdmShell> Factory)[] { ("SSH", () => new NdmSsh(host, _rci.Username, _rci.Password, sshPort, 20)), ("Telnet", () => new NdmTelnet(host, _rci.Username, _rci.Password, telnetPort, 20)) };

        foreach (var candidate in candidates)
        {
            // These two flags decide what happens if the transport throws. passwordIssued is set
            // just before the password command is sent, and explicitlyRejected only when both
            // password syntaxes come back as errors.
            var passwordIssued = false;
            var explicitlyRejected = false;
            try
            {
                using var shell = candidate.Factory();
                shell.Connect();
                _log.Write("Пароль администратора / CLI", "Интерактивный CLI подключён", candidate.Name);
                var userOutput = shell.Run("user " + options.Username);
                _log.Write("Пароль администратора / CLI", "user " + options.Username, userOutput);
                // Bails out before any password is sent, so the catch below will not attempt
                // verification for this candidate.
                if (LooksLikeCliError(userOutput)) throw new InvalidOperationException("Не удалось войти в контекст пользователя: " + userOutput);

                passwordIssued = true;
                var output = shell.Run("password plain " + options.NewPassword);
                _log.Write("Пароль администратора / CLI", "password plain ***", output);
                // The legacy syntax is retried in the same shell, still inside the user context
                // entered above.
                if (LooksLikeCliError(output))
                {
                    _log.Write("Пароль администратора / CLI", "Синтаксис password plain отклонён", "Пробую legacy-команду password *** в том же config-user контексте.");
                    output = shell.Run("password " + options.NewPassword);
                    _log.Write("Пароль администратора / CLI", "password *** (legacy)", output);
                    if (LooksLikeCliError(output))
                    {
                        explicitlyRejected = true;
                        throw new InvalidOperationException("Обе команды password отклонены: " + output);
                    }
                }

                // Exit and save are guarded separately, so a dropped session or a failed save is
                // only recorded and verification below still runs.
                try
                {
                    var exitOutput = shell.Run("exit");
                    _log.Write("Пароль администратора / CLI", "exit", exitOutput);
                    // Save gets longer quiet and total waits than the other shell commands.
                    var saveOutput = shell.Run("system configuration save", quietMs: 1200, maxMs: 25000);
                    _log.Write("Пароль администратора / CLI", "system configuration save", saveOutput);
                    if (LooksLikeCliError(saveOutput)) errors.Add(candidate.Name + ": пароль отправлен, но save ответил: " + saveOutput);
                }
                catch (Exception ex)
                {
                    // The verifier is authoritative: some NDM CLIs drop the management
                    // session immediately after applying the password command.
                    errors.Add(candidate.Name + ": после команды password CLI-сессия завершилась/не сохранила ответ: " + ex.Message);
                    _log.Write("Пароль администратора / CLI", "Сессия после смены пароля завершилась", ex.Message + ". Перехожу к фактической проверке новой сессией.");
                }

                _log.Write("Пароль администратора", "Пароль отправлен через полноценный NDM CLI", candidate.Name + "; окончательный успех будет подтверждён новой Web/RCI-сессией.");

                // If verification fails, the loop continues with the next transport.
                if (await TryVerifyAndAdoptAsync("NDM CLI " + candidate.Name, options, errors, cancellationToken)) return true;
            }
            catch (Exception ex)
            {
                var message = candidate.Name + ": " + ex.Message;
                errors.Add(message);
                _log.Write("Пароль администратора / CLI", "Транспорт не выполнил смену пароля", message);

                // A failure after the password was sent, but without an explicit rejection, may
                // still have changed the password, so verification is attempted before moving on.
                if (passwordIssued && !explicitlyRejected &&
                    await TryVerifyAndAdoptAsync("NDM CLI " + candidate.Name + " после разрыва", options, errors, cancellationToken))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Waits 900 ms before checking. The shared client switches to the new credentials only after
    /// the separate verification succeeds. A save failure at the end is only logged. Cancellation
    /// propagates; any other exception becomes an error entry and a false result.
    /// </summary>
    private async Task<bool> TryVerifyAndAdoptAsync(string method, AdminPasswordOptions options, List<string> errors, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(900, cancellationToken);
            var hashConfirmed = await VerifyFreshLoginAndConfigAsync(options, cancellationToken);
            await _rci.UpdateCredentialsAndReconnectAsync(options.Username, options.NewPassword, cancellationToken);
            // The reconnected shared session must itself have been challenged, not just the
            // separate verification client.
            if (!_rci.AuthenticationChallengeRequired)
                throw new InvalidOperationException("Основная Web/RCI-сессия после пересоздания не получила challenge.");
            var save = await _rci.ExecuteCommandAsync("system configuration save", cancellationToken: cancellationToken);
            _log.Write("Сохранение нового пароля", "system configuration save", save.Raw);
            if (!save.Success) _log.Write("Сохранение нового пароля", "Команда save не подтверждена", "Новый пароль фактически проверен новой сессией; конфигурация будет повторно сохранена общим этапом.");
            _log.Write("Пароль администратора", "Смена пароля подтверждена", "Метод: " + method + ". Новая сессия запросила challenge, новый пароль прошёл авторизацию, пустой пароль отклонён" + (hashConfirmed ? ", running-config содержит запись пароля." : ". OEM running-config не показал запись пароля, но фактическая авторизация подтверждена."));
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var message = "Проверка после метода " + method + ": " + ex.Message;
            errors.Add(message);
            _log.Write("Пароль администратора", "Метод не прошёл фактическую проверку", message + ". Пробую следующий подтверждённый транспорт.");
            return false;
        }
    }

    /// <summary>
    /// Three checks run in order. A login with the new password must be challenged. Detailed state
    /// is read to look for the password line. A login with an empty password must fail with
    /// RciException. Only the running-config result is returned, because the other two checks throw
    /// when they fail.
    /// </summary>
    private async Task<bool> VerifyFreshLoginAndConfigAsync(AdminPasswordOptions options, CancellationToken cancellationToken)
    {
        using var fresh = new RciClient(_rci.BaseUrl, options.Username, options.NewPassword, timeoutSeconds: 45);
        fresh.Diagnostic += line => _log.Write("Авторизация новым паролем", line, "");
        await fresh.LoginAsync(cancellationToken);
        if (!fresh.AuthenticationChallengeRequired)
            throw new InvalidOperationException("Роутер после команды по-прежнему разрешает вход без challenge. Пароль фактически не установлен.");

        var freshState = await new RouterDiscoveryService(fresh).ReadAsync(requireDetails: true, cancellationToken);
        var hashConfirmed = HasPasswordHash(freshState.RunningConfig, options.Username);
        if (!hashConfirmed)
            _log.Write("Проверка running-config", "Запись пароля не найдена", "OEM-прошивка не показала password-строку пользователя " + options.Username + ". Это не отменяет фактическую проверку challenge-response и отклонение пустого пароля.");

        using var empty = new RciClient(_rci.BaseUrl, options.Username, string.Empty, timeoutSeconds: 20);
        empty.Diagnostic += line => _log.Write("Контроль пустого пароля", line, "");
        var emptyAccepted = false;
        // Only RciException counts as rejection. Any other exception from this login escapes and
        // fails verification.
        try { await empty.LoginAsync(cancellationToken); emptyAccepted = true; }
        catch (RciException ex) { _log.Write("Контроль пустого пароля", "Пустой пароль ожидаемо отклонён", ex.Message); }
        if (emptyAccepted)
            throw new InvalidOperationException("Новый пароль прошёл авторизацию, но отдельная проверка показала, что пустой пароль тоже всё ещё принимается.");
        return hashConfirmed;
    }

    /// <summary>
    /// Scans running-config for the user's block. For example, with username "admin", the lines
    /// "user admin", "password md5 …", "!" set inUser at the first line and return true at the
    /// second. A one-line "user admin password …" matches directly. The username comparison ignores
    /// case and surrounding quotes.
    /// </summary>
    private static bool HasPasswordHash(string runningConfig, string username)
    {
        var normalizedUser = username.Trim().Trim('"');
        var inUser = false;
        // A null config is treated as empty, and CRLF is normalised so the split yields clean
        // lines.
        foreach (var raw in (runningConfig ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("user ", StringComparison.OrdinalIgnoreCase))
            {
                var parameters = line[5..].Trim();
                var parsedUser = parameters.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim('"') ?? string.Empty;
                // Every "user" line resets the flag, so a password line in another user's block is
                // never attributed to this user.
                inUser = parsedUser.Equals(normalizedUser, StringComparison.OrdinalIgnoreCase);
                if (inUser && Regex.IsMatch(parameters, @"(?i)^\S+\s+password\s+")) return true;
            }
            else if (inUser)
            {
                if (line == "!") { inUser = false; continue; }
                // Some OEM firmware omits the password line from running-config
                // even though the account actually requires the new password.
                // Accept that only after the separate verifier's challenge
                // acceptance and rejection of the known empty password.
                if (line.StartsWith("password ", StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive match of English and Russian error words anywhere in the output. Any hit
    /// marks the output as a CLI error.
    /// </summary>
    private static bool LooksLikeCliError(string value) => Regex.IsMatch(value ?? string.Empty, @"(?i)(\berror\b|\bfailed\b|\binvalid\b|\bunknown\b|not found|permission denied|access denied|ошиб|отклон|недоступ)");
    /// <summary>
    /// Collapses the text to one line and caps it at 420 characters plus an ellipsis.
    /// </summary>
    private static string Trim(string value) { var t = Util.SingleLine(value); return t.Length <= 420 ? t : t[..420] + "…"; }
}
