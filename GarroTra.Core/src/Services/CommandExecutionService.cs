/*
 * Runs router commands through RciClient, times and logs each one, and turns failures into
 * InvalidOperationException. When RciErrorClassifier reports an unaccepted EULA in a reply, the
 * EulaAcceptanceRequested callback is asked for consent. If it answers true,
 * AcceptLegalDocumentsAsync runs eula accept, dpn accept and system configuration save over RCI.
 * If any of those steps fails, it switches to an SSH or Telnet shell and then recovers the RCI
 * session. The blocked command or payload is then sent again. ExecuteExpectedDisconnectAsync
 * handles commands expected to drop the connection, and ExecuteStructuredAsync sends object
 * payloads without retries.
 */
using System.Diagnostics;
using GarroTra.Core.Logging;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

public sealed class CommandExecutionService
{
    /// <summary>
    /// Shared with the CLI fallback, which reads its BaseUrl, Username and Password to open a shell
    /// to the same host.
    /// </summary>
    private readonly RciClient _rci;
    /// <summary>
    /// Used both for timed log entries and for Sanitize, which is applied to commands and raw
    /// replies before they are put into exception messages.
    /// </summary>
    private readonly SafeLog _log;

    // Полностью настраиваемый и протестируемый вопрос явного согласия. Не читаем консоль из сервиса.
    public Func<string, CancellationToken, Task<bool>>? EulaAcceptanceRequested { get; set; }

    public CommandExecutionService(RciClient rci, SafeLog log)
    {
        _rci = rci;
        _log = log;
    }

    /// <summary>
    /// Commands run strictly in order, and the first unrecoverable failure throws, so commands
    /// before it stay applied. An empty sequence does nothing. For example, retries = 2 allows up
    /// to three attempts per command.
    /// </summary>
    public async Task ExecuteAsync(string stage, IEnumerable<string> commands, int retries = 0, CancellationToken cancellationToken = default)
    {
        foreach (var command in commands)
        {
            var result = await TryExecuteAsync(stage, command, retries, cancellationToken);
            if (result.Success)
                continue;

            // Only the EULA failure gets special handling; any other failed reply falls through to
            // the generic exception below.
            if (RciErrorClassifier.IsEulaNotAccepted(result.Raw))
            {
                // A null callback counts as a refusal and is never invoked; the callback receives
                // the sanitized command, not the raw one.
                var accepted = EulaAcceptanceRequested is not null
                               && await EulaAcceptanceRequested(_log.Sanitize(command), cancellationToken);
                if (!accepted)
                    throw new InvalidOperationException(RciErrorClassifier.EulaMessage + "\nКоманда: " + _log.Sanitize(command));

                await AcceptLegalDocumentsAsync(cancellationToken);
                _log.Write("Юридические документы", "Обязательные документы Quatano приняты автоматически",
                    "Команды eula accept и dpn accept выполнены; повторяю ранее заблокированную операцию.");
                // The caller's retries value is ignored here; the repeat always gets up to two
                // attempts.
                var repeated = await TryExecuteAsync(stage, command, retries: 1, cancellationToken);
                if (!repeated.Success)
                    throw new InvalidOperationException("Команда после принятия юридических документов завершилась ошибкой: " + _log.Sanitize(command) + "\n" + _log.Sanitize(repeated.Raw));
                continue;
            }

            throw new InvalidOperationException("Команда завершилась ошибкой: " + _log.Sanitize(command) + "\n" + _log.Sanitize(result.Raw));
        }
    }

    /// <summary>
    /// Returns the last attempt's result and does not throw on a failed reply, only on cancellation
    /// or exceptions from the client. Negative retries still give exactly one attempt. One log
    /// entry is written at the end, and its time covers all attempts, recoveries and delays.
    /// </summary>
    public async Task<(bool Success, string Raw)> TryExecuteAsync(string stage, string command, int retries = 0, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        (bool Success, string Raw) result = (false, string.Empty);
        for (var attempt = 0; attempt <= Math.Max(0, retries); attempt++)
        {
            result = await _rci.ExecuteCommandAsync(command, false, cancellationToken);
            if (result.Success)
                break;
            // Session recovery happens only between attempts, never after the final one.
            if (attempt < retries)
            {
                // Recovery runs when the client's circuit is open or the reply carries the
                // temporary-suspension phrase. A recovery failure is logged and swallowed, so the
                // next attempt still runs.
                if (_rci.IsCircuitOpen || result.Raw.Contains("временно приостановлен", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        await _rci.RecoverSessionAsync(cancellationToken);
                        _log.Write(stage, "Web/RCI восстановлен перед повтором команды", _log.Sanitize(command));
                    }
                    catch (Exception recoveryEx)
                    {
                        _log.Write(stage, "Не удалось восстановить Web/RCI перед повтором команды", recoveryEx.ToString());
                    }
                }
            }
            // Linear backoff: with retries = 2, attempt 0 waits 350 ms, attempt 1 waits 700 ms,
            // and the last attempt does not wait.
            if (attempt < retries)
                await Task.Delay(350 * (attempt + 1), cancellationToken);
        }
        sw.Stop();
        _log.Write(stage, command, result.Raw, sw.Elapsed);
        return result;
    }

    // Команда, обрывающая соединение (например, reboot), выполняется с коротким лимитом,
    // чтобы закономерный разрыв не превращался в длительное зависание UI/консоли.
    public async Task<(bool Success, string Raw)> ExecuteExpectedDisconnectAsync(string stage, string command, CancellationToken cancellationToken = default)
    {
        // The linked source fires on either the caller's token or the two-second limit, whichever
        // comes first.
        using var shortTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        shortTimeout.CancelAfter(TimeSpan.FromSeconds(2));
        var sw = Stopwatch.StartNew();
        var result = await _rci.ExecuteCommandAsync(command, true, shortTimeout.Token);
        sw.Stop();
        // Only the caller's own cancellation is rethrown here. If ExecuteCommandAsync returns
        // after just the two-second limit fired, its result is logged and returned as usual.
        cancellationToken.ThrowIfCancellationRequested();
        _log.Write(stage, command, result.Raw, sw.Elapsed);
        return result;
    }

    /// <summary>
    /// Makes a single attempt with no retries. Only safeDescription, never the payload, goes into
    /// logs, the consent callback and exception messages. The repeat after acceptance is timed and
    /// logged as its own entry.
    /// </summary>
    public async Task ExecuteStructuredAsync(string stage, object payload, string safeDescription, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        var result = await _rci.ExecuteStructuredAsync(payload, cancellationToken);
        sw.Stop();
        _log.Write(stage, safeDescription, result.Raw, sw.Elapsed);
        if (result.Success)
            return;

        if (RciErrorClassifier.IsEulaNotAccepted(result.Raw))
        {
            var accepted = EulaAcceptanceRequested is not null && await EulaAcceptanceRequested(safeDescription, cancellationToken);
            if (!accepted)
                throw new InvalidOperationException(RciErrorClassifier.EulaMessage + "\nОперация: " + safeDescription);
            await AcceptLegalDocumentsAsync(cancellationToken);
            var repeatedSw = Stopwatch.StartNew();
            var repeated = await _rci.ExecuteStructuredAsync(payload, cancellationToken);
            repeatedSw.Stop();
            _log.Write(stage, safeDescription + " (повтор после принятия документов)", repeated.Raw, repeatedSw.Elapsed);
            if (repeated.Success)
                return;
            throw new InvalidOperationException("RCI-операция после принятия юридических документов завершилась ошибкой: " + safeDescription + "\n" + _log.Sanitize(repeated.Raw));
        }

        throw new InvalidOperationException("RCI-операция завершилась ошибкой: " + safeDescription + "\n" + _log.Sanitize(result.Raw));
    }

    /// <summary>
    /// Each RCI step gets up to two attempts. An "already accepted" style reply counts as success
    /// for eula and dpn, but not for the save step. At the first failing step, the CLI fallback
    /// redoes all three commands from the start, and the RCI session is then recovered. If the
    /// fallback throws, recovery is skipped and the exception propagates.
    /// </summary>
    public async Task AcceptLegalDocumentsAsync(CancellationToken cancellationToken = default)
    {
        _log.Write("Юридические документы", "Начинаю принятие документов",
            "Порядок: eula accept → dpn accept → system configuration save.");

        // Holds at most one entry, because every failure branch below returns right after handing
        // it to the fallback.
        var rciErrors = new List<string>();
        var eula = await TryExecuteAsync("Юридические документы", "eula accept", retries: 1, cancellationToken);
        if (!eula.Success && !IsAlreadyAccepted(eula.Raw))
        {
            rciErrors.Add("eula accept: " + _log.Sanitize(eula.Raw));
            await AcceptLegalDocumentsViaCliAsync(rciErrors, cancellationToken);
            await RecoverRciAfterLegalAcceptanceAsync(cancellationToken);
            return;
        }

        var dpn = await TryExecuteAsync("Юридические документы", "dpn accept", retries: 1, cancellationToken);
        if (!dpn.Success && !IsAlreadyAccepted(dpn.Raw))
        {
            rciErrors.Add("dpn accept: " + _log.Sanitize(dpn.Raw));
            await AcceptLegalDocumentsViaCliAsync(rciErrors, cancellationToken);
            await RecoverRciAfterLegalAcceptanceAsync(cancellationToken);
            return;
        }

        var save = await TryExecuteAsync("Юридические документы", "system configuration save", retries: 1, cancellationToken);
        if (!save.Success)
        {
            rciErrors.Add("system configuration save: " + _log.Sanitize(save.Raw));
            await AcceptLegalDocumentsViaCliAsync(rciErrors, cancellationToken);
            await RecoverRciAfterLegalAcceptanceAsync(cancellationToken);
            return;
        }

        _log.Write("Юридические документы", "Документы приняты и сохранены", "Web/RCI подтвердил eula accept и dpn accept.");
    }

    /// <summary>
    /// Tries each shell in order with a fresh connection. The first candidate that completes all
    /// three commands returns. Each failure is recorded, and once both fail, one exception reports
    /// the RCI and CLI errors together. The Uri constructor throws if BaseUrl is not an absolute
    /// URI.
    /// </summary>
    private async Task AcceptLegalDocumentsViaCliAsync(IReadOnlyCollection<string> rciErrors, CancellationToken cancellationToken)
    {
        // Web/RCI не справился. Пробуем SSH/Telnet CLI с теми же учётными данными.
        var host = new Uri(_rci.BaseUrl).Host;
        // With an empty password Telnet is tried first and SSH second; otherwise SSH is tried
        // first. Both use the same credentials and a 20-second timeout.
        var factories = _rci.Password.Length == 0
            ? new (string Name, Func<INdmShell> Factory)[]
            {
                ("Telnet", () => new NdmTelnet(host, _rci.Username, _rci.Password, 23, 20)),
                ("SSH", () => new NdmSsh(host, _rci.Username, _rci.Password, 22, 20))
            }
            : new (string Name, Func<INdmShell> Factory)[]
            {
                ("SSH", () => new NdmSsh(host, _rci.Username, _rci.Password, 22, 20)),
                ("Telnet", () => new NdmTelnet(host, _rci.Username, _rci.Password, 23, 20))
            };

        var cliErrors = new List<string>();
        foreach (var candidate in factories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The shell calls are synchronous, so they run on the thread pool. The token only
                // stops the work from starting; it does not interrupt a Run call already in
                // progress.
                await Task.Run(() =>
                {
                    // Disposal runs even when a step throws, so the failed shell is closed before
                    // the next candidate connects.
                    using var shell = candidate.Factory();
                    shell.Connect();
                    _log.Write("Юридические документы / CLI", "Интерактивный CLI подключён", candidate.Name);

                    var eulaOutput = shell.Run("eula accept");
                    _log.Write("Юридические документы / CLI", "eula accept", eulaOutput);
                    // Output matching a failure marker is still accepted if it also says the
                    // document was already accepted; the save step has no such exemption.
                    if (LooksLikeCliFailure(eulaOutput) && !IsAlreadyAccepted(eulaOutput))
                        throw new InvalidOperationException("eula accept отклонена: " + eulaOutput);

                    var dpnOutput = shell.Run("dpn accept");
                    _log.Write("Юридические документы / CLI", "dpn accept", dpnOutput);
                    if (LooksLikeCliFailure(dpnOutput) && !IsAlreadyAccepted(dpnOutput))
                        throw new InvalidOperationException("dpn accept отклонена: " + dpnOutput);

                    var saveOutput = shell.Run("system configuration save");
                    _log.Write("Юридические документы / CLI", "system configuration save", saveOutput);
                    if (LooksLikeCliFailure(saveOutput))
                        throw new InvalidOperationException("system configuration save отклонена: " + saveOutput);
                }, cancellationToken);

                _log.Write("Юридические документы", "Документы приняты и сохранены", "Fallback: " + candidate.Name + "; eula accept → dpn accept → system configuration save.");
                return;
            }
            catch (Exception ex)
            {
                // Cancellation raised by Task.Run lands here as well. The check at the top of the
                // next iteration rethrows it, but after the last candidate the aggregated
                // exception is thrown instead.
                var entry = candidate.Name + ": " + _log.Sanitize(ex.Message);
                cliErrors.Add(entry);
                _log.Write("Юридические документы / CLI", "Не удалось принять документы", entry);
            }
        }

        throw new InvalidOperationException(
            "Не удалось принять оба обязательных документа Quatano ни через Web/RCI, ни через интерактивный CLI. " +
            "Порядок команд: eula accept, затем dpn accept. " +
            "RCI: " + string.Join(" | ", rciErrors) + "; CLI: " + string.Join(" | ", cliErrors));
    }

    /// <summary>
    /// Any failure, including cancellation during the pause, is rethrown as
    /// InvalidOperationException with the original exception as its inner exception.
    /// </summary>
    private async Task RecoverRciAfterLegalAcceptanceAsync(CancellationToken cancellationToken)
    {
        try
        {
            // SSH/Telnet CLI работает в другой shell-подсистеме. Не продолжаем сразу по
            // ранее открытому HTTP/keep-alive соединению: делаем паузу и восстанавливаем сессию.
            await Task.Delay(500, cancellationToken);
            await _rci.RecoverSessionAsync(cancellationToken);
            _log.Write("Юридические документы", "Web/RCI восстановлен после принятия документов",
                "Ранее заблокированная команда будет повторена автоматически.");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Документы приняты через CLI, но Web/RCI-сессию не удалось восстановить. " +
                "Повторите подключение к роутеру. " + _log.Sanitize(ex.Message), ex);
        }
    }

    /// <summary>
    /// Blank output counts as success. The matching is plain substring search, so any output
    /// containing "failed" is treated as a failure. The " error[" marker needs a leading space, so
    /// output that begins with "error[" does not match it.
    /// </summary>
    private static bool LooksLikeCliFailure(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        return raw.Contains(" error[", StringComparison.OrdinalIgnoreCase)
               || raw.Contains("not accepted", StringComparison.OrdinalIgnoreCase)
               || raw.Contains("no such command", StringComparison.OrdinalIgnoreCase)
               || raw.Contains("unknown command", StringComparison.OrdinalIgnoreCase)
               || raw.Contains("argument parse error", StringComparison.OrdinalIgnoreCase)
               || raw.Contains("failed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches English and Russian wording case-insensitively; blank output is never treated as
    /// already accepted.
    /// </summary>
    private static bool IsAlreadyAccepted(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        return raw.Contains("already accepted", StringComparison.OrdinalIgnoreCase)
               || raw.Contains("already enabled", StringComparison.OrdinalIgnoreCase)
               || raw.Contains("уже принят", StringComparison.OrdinalIgnoreCase)
               || raw.Contains("уже подтвержден", StringComparison.OrdinalIgnoreCase);
    }
}
