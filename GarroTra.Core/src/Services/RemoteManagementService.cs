/*
 * Recognizes the router's refusals about unaccepted legal documents from raw error text, and
 * applies the remote-management settings. ApplyAsync validates the ports and sends each
 * CommandBuilder.RemoteManagement line through CommandExecutionService. When the line moves the
 * web port that the client is using, it runs that line as an expected disconnect, repoints the RCI
 * client and waits for the router to come back. Afterwards it re-reads the router through
 * RouterDiscoveryService and collects every refused command and every mismatch into one warning
 * string, along with the port the client ended on.
 */
using GarroTra.Core.Commands;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// Classifies raw Web/RCI error text; this is plain substring matching, so wording not covered here
/// is not recognized.
/// </summary>
public static class RciErrorClassifier
{
    /// <summary>
    /// Same check as IsLegalDocumentsNotAccepted, kept under the EULA name.
    /// </summary>
    public static bool IsEulaNotAccepted(string? raw)
    {
        return IsLegalDocumentsNotAccepted(raw);
    }

    public static bool IsLegalDocumentsNotAccepted(string? raw)
    {
        // Null, empty or whitespace input is never treated as a legal-document error.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string value = raw.Trim();
        // Any one match is enough. The Russian phrases count only when the document word and «не
        // принят» both occur, and the numeric match also needs "eula" or "dpn" in the text.
        return value.Contains("EULA not accepted", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("agreement not accepted", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("privacy notice", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("privacy agreement", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("DPN not accepted", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("dpn accept", StringComparison.OrdinalIgnoreCase) ||
            (value.Contains("лицензион", StringComparison.OrdinalIgnoreCase) && value.Contains("не принят", StringComparison.OrdinalIgnoreCase)) ||
            (value.Contains("конфиденциальност", StringComparison.OrdinalIgnoreCase) && value.Contains("не принят", StringComparison.OrdinalIgnoreCase)) ||
            (value.Contains("1179653", StringComparison.OrdinalIgnoreCase) && (value.Contains("eula", StringComparison.OrdinalIgnoreCase) || value.Contains("dpn", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Shown when automatic acceptance is not allowed; it describes the accept-save-retry sequence
    /// without running it.
    /// </summary>
    public static string EulaMessage => "Роутер отклонил изменение через Web/RCI, потому что не приняты обязательные юридические документы Quatano: уведомление о конфиденциальности устройства и/или лицензионное соглашение. " +
        "GarroTra может автоматически выполнить eula accept и dpn accept, сохранить конфигурацию и повторить заблокированную операцию. В текущем интерфейсе автоматическое принятие не было разрешено.";
}

public sealed class RemoteManagementApplyResult
{
    /// <summary>
    /// The web port the RCI client is on after applying, which stays at the incoming port when no
    /// move happened or the move was refused.
    /// </summary>
    public int ActiveWebPort { get; init; }
    public string Warning { get; init; } = string.Empty;
    /// <summary>
    /// True for any non-blank warning, so no warning means every setting was confirmed by the
    /// re-read.
    /// </summary>
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
}

/// <summary>
/// Ports and access levels of the HTTP, HTTPS, Telnet and SSH services. When the web port that the
/// client uses moves, the client follows it; the result is confirmed by a re-read.
/// </summary>
public sealed class RemoteManagementService
{
    private readonly RciClient _rci;
    private readonly CommandExecutionService _commands;

    public RemoteManagementService(RciClient rci, CommandExecutionService commands)
    {
        _rci = rci;
        _commands = commands;
    }

    /// <summary>
    /// Disabled options are not checked. For example, HTTP 80 with SSH 80 passes the range check
    /// but fails the uniqueness check.
    /// </summary>
    public static void Validate(RemoteManagementOptions options)
    {
        if (!options.Enabled) return;
        var ports = new[] { options.HttpPort, options.HttpsPort, options.TelnetPort, options.SshPort };
        if (ports.Any(x => x is < 1 or > 65535))
            throw new ArgumentException("Порты служб управления должны быть от 1 до 65535.");
        if (ports.Distinct().Count() != ports.Length)
            throw new ArgumentException("Порты HTTP, HTTPS, Telnet и SSH не должны совпадать.");
    }

    /// <summary>
    /// A command the router refuses does not stop the others; it and any setting the re-read does
    /// not show come back as the warning.
    /// </summary>
    public async Task<RemoteManagementApplyResult> ApplyAsync(RemoteManagementOptions options, string protocol, int webPort, Action<string>? progress, CancellationToken cancellationToken)
    {
        Validate(options);
        // A null or blank protocol means http, and the value is trimmed and lowercased. Any value
        // other than "https" selects the HTTP port.
        var scheme = string.IsNullOrWhiteSpace(protocol) ? "http" : protocol.Trim().ToLowerInvariant();
        var newWebPort = scheme == "https" ? options.HttpsPort : options.HttpPort;
        // The move is recognized by exact string equality with a line from
        // CommandBuilder.RemoteManagement. A line that does not match is sent as an ordinary
        // command.
        var moveCommand = scheme == "https" ? $"ip http ssl port {newWebPort}" : $"ip http port {newWebPort}";
        var activePort = webPort;
        var problems = new List<string>();
        foreach (var command in CommandBuilder.RemoteManagement(options))
        {
            // When the port stays the same, the move line takes the ordinary path below with no
            // reconnect.
            if (command == moveCommand && newWebPort != webPort)
            {
                // The host is taken before the base URL changes, so both candidate URLs below use
                // the same host.
                var host = new Uri(_rci.BaseUrl).Host;
                var moved = await _commands.ExecuteExpectedDisconnectAsync("Удалённое управление", command, cancellationToken);
                // A refused move leaves the client on the old URL and port, and the loop goes on
                // with the remaining commands.
                if (!moved.Success) { problems.Add("роутер отклонил «" + command + "»"); continue; }
                progress?.Invoke($"Web/RCI переходит на порт {newWebPort}; переподключаюсь…");
                _rci.ChangeBaseUrl($"{scheme}://{host}:{newWebPort}");
                // The new port is tried first and the old one second, with a two-minute limit.
                await new RouterAvailabilityService(_rci, null).WaitAndReconnectAsync([_rci.BaseUrl, $"{scheme}://{host}:{webPort}"], TimeSpan.FromMinutes(2), progress, cancellationToken);
                // The port is read back from the client's base URL after the wait, so a client
                // left on the old port is reported rather than assumed moved.
                activePort = new Uri(_rci.BaseUrl).Port;
                if (activePort != newWebPort) problems.Add($"Web/RCI остался на порту {activePort}");
                continue;
            }
            var (ok, raw) = await _commands.TryExecuteAsync("Удалённое управление", command, 1, cancellationToken);
            // A legal-document refusal is not counted as a problem. The command is sent again
            // through ExecuteAsync, and its outcome is not added to problems here.
            if (!ok && RciErrorClassifier.IsEulaNotAccepted(raw)) await _commands.ExecuteAsync("Удалённое управление", [command], 0, cancellationToken);
            else if (!ok) problems.Add("роутер отклонил «" + command + "»");
        }

        // The re-read requests full details, since the service flags, ports and security levels
        // below are all compared.
        var rm = (await new RouterDiscoveryService(_rci).ReadAsync(requireDetails: true, cancellationToken)).RemoteManagement;
        // Web access maps to router levels: Disabled → private, HttpsOnly → public ssl, and any
        // other mode → public.
        var webLevel = options.WebAccess switch { RemoteWebAccessMode.Disabled => "private", RemoteWebAccessMode.HttpsOnly => "public ssl", _ => "public" };
        // All four services must be reported as enabled, whatever access levels were requested.
        if (!rm.HttpServiceEnabled || !rm.HttpsEnabled || !rm.TelnetServiceEnabled || !rm.SshServiceEnabled) problems.Add("не все службы управления включены");
        if (rm.HttpPort != options.HttpPort || rm.HttpsPort != options.HttpsPort || rm.TelnetPort != options.TelnetPort || rm.SshPort != options.SshPort)
            problems.Add($"порты после перечитывания: HTTP {rm.HttpPort}, HTTPS {rm.HttpsPort}, Telnet {rm.TelnetPort}, SSH {rm.SshPort}");
        if (rm.WebSecurityLevel != webLevel || rm.TelnetSecurityLevel != (options.TelnetFromInternet ? "public" : "private") || rm.SshSecurityLevel != (options.SshFromInternet ? "public" : "private"))
            problems.Add($"уровни доступа после перечитывания: Web {rm.WebSecurityLevel}, Telnet {rm.TelnetSecurityLevel}, SSH {rm.SshSecurityLevel}");
        // Problems are joined into one sentence, for example "Не подтверждено: a; b.", and an
        // empty list gives an empty warning.
        return new RemoteManagementApplyResult
        {
            ActiveWebPort = activePort,
            Warning = problems.Count == 0 ? string.Empty : "Не подтверждено: " + string.Join("; ", problems) + "."
        };
    }
}
