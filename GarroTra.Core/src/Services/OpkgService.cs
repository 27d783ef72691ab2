/*
 * Checks the OPKG options against the architecture the router reports, picks an installer URL, and
 * then sets up Entware through one router shell session plus the RCI command and log channels.
 * ApplyAsync moves the work to the thread pool. ApplyCoreAsync first runs opkg disk without a URL
 * and, only if no opkg turns up, runs it again with the installer URL and a longer wait. DiskAsync
 * judges each attempt by new opkg lines in the system log and finally by testing /opt/bin/opkg in
 * the shell. The same shell then reads opkg's version and architecture, can run opkg update, and
 * starts dropbear when later steps need root SSH.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// Returned to the caller. Warning gathers the non-fatal problems, a failed opkg update or a
/// missing dropbear, so HasWarning is true once either was recorded.
/// </summary>
public sealed class OpkgApplyResult
{
    public string Architecture { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Name of the shell transport that runs the commands, taken from the session when it opens.
    /// </summary>
    public string Transport { get; set; } = string.Empty;
    /// <summary>Where Entware came from: the existing one on the disk, or the installer's host.</summary>
    public string SourceName { get; set; } = string.Empty;
    public string Warning { get; set; } = string.Empty;
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
}

/// <summary>
/// Installs or finds Entware through the router's <c>opkg disk</c> command: first without a URL,
/// so an existing /opt/bin/opkg is kept, then with the installer URL; the outcome is read from the
/// system log and proven in the router's shell.
/// </summary>
public sealed class OpkgService
{
    /// <summary>
    /// Auto and Custom have no entry here, so looking them up fails and ResolveInstallerUrl returns
    /// an empty string or throws.
    /// </summary>
    private static readonly Dictionary<EntwareArchitecture, string> OfficialInstallers = new()
    {
        [EntwareArchitecture.Aarch64] = "https://bin.entware.net/aarch64-k3.10/installer/aarch64-installer.tar.gz",
        [EntwareArchitecture.Mipsel] = "https://bin.entware.net/mipselsf-k3.4/installer/mipsel-installer.tar.gz",
        [EntwareArchitecture.Mips] = "https://bin.entware.net/mipssf-k3.4/installer/mips-installer.tar.gz"
    };

    /// <summary>
    /// Case-insensitive substrings that mark a new opkg log line as a failure in DiskAsync. A line
    /// containing ready is checked before these and wins.
    /// </summary>
    private static readonly string[] FailureWords = ["fail", "error", "not found", "unable", "cannot", "could not", "bad address"];

    private readonly RciClient _rci;
    private readonly CommandExecutionService _commands;
    private readonly SafeLog _log;

    public OpkgService(RciClient rci, CommandExecutionService commands, SafeLog log)
    {
        _rci = rci;
        _commands = commands;
        _log = log;
    }

    /// <summary>
    /// Throws ArgumentException on the first bad option and checks nothing when the step is
    /// disabled. The storage must be a label with no space, quote or colon, then :/ and an optional
    /// path with no spaces. So OPKG:/ and OPKG:/dir pass, while OPKG and OPKG:/ dir fail.
    /// </summary>
    public static void Validate(OpkgOptions options, RouterInfo state)
    {
        if (!options.Enabled)
        {
            return;
        }

        if (!Regex.IsMatch(options.Storage ?? string.Empty, @"^[^\s""':]+:/\S*$"))
        {
            throw new ArgumentException("Накопитель OPKG указывается как МЕТКА:/ или МЕТКА:/каталог, например OPKG:/.");
        }

        // Custom needs an absolute http or https URL after trimming, so a relative or ftp URL is
        // refused here rather than when the router downloads it.
        if (options.Architecture == EntwareArchitecture.Custom
            && !(Uri.TryCreate(options.CustomInstallerUrl?.Trim(), UriKind.Absolute, out var url) && url.Scheme is "http" or "https"))
        {
            throw new ArgumentException("Для пользовательского источника укажите URL установщика Entware (http или https).");
        }

        // A fixed architecture that contradicts the router is refused only when detection found
        // one. A router that can't be detected lets any choice through.
        var detected = DetectArchitecture(state.Architecture, state.Model);
        if (options.Architecture is EntwareArchitecture.Aarch64 or EntwareArchitecture.Mipsel or EntwareArchitecture.Mips
            && detected != EntwareArchitecture.Auto && detected != options.Architecture)
        {
            throw new ArgumentException($"Выбрана архитектура Entware {options.Architecture}, а роутер сообщает {state.Architecture}. Выберите «Авто» или {detected}.");
        }

        // This value bounds the install attempt in ApplyCoreAsync, so it caps how long a run can
        // wait on the router's download.
        if (options.WaitMinutes is < 1 or > 120)
        {
            throw new ArgumentException("Время ожидания установки OPKG должно быть от 1 до 120 минут.");
        }
    }

    /// <summary>Auto when neither the reported architecture nor the model names a known one.</summary>
    public static EntwareArchitecture DetectArchitecture(string architecture, string model)
    {
        // The reported architecture is tried before the model, the first text that names one
        // decides, and a null text counts as empty.
        foreach (var text in new[] { architecture, model })
        {
            var value = (text ?? string.Empty).ToLowerInvariant();
            if (value.Contains("aarch64") || value.Contains("arm64")) return EntwareArchitecture.Aarch64;
            // This comes after the mipsel and mipsle test because mips is a substring of both. So
            // "mipsel" gives Mipsel and "mips32" gives Mips.
            if (value.Contains("mipsel") || value.Contains("mipsle")) return EntwareArchitecture.Mipsel;
            if (value.Contains("mips")) return EntwareArchitecture.Mips;
        }
        return EntwareArchitecture.Auto;
    }

    /// <summary>
    /// The official installer for the chosen (or, with Auto, detected) architecture; the user's URL
    /// only in Custom mode. An architecture that can't be detected gives an empty string when
    /// allowUnknown is set, else throws.
    /// </summary>
    public static string ResolveInstallerUrl(OpkgOptions options, string architecture, bool allowUnknown, string model)
    {
        if (options.Architecture == EntwareArchitecture.Custom)
        {
            // The custom URL is returned without a table lookup or architecture check. Validate
            // has already required it to be absolute http or https.
            return (options.CustomInstallerUrl ?? string.Empty).Trim();
        }

        var chosen = options.Architecture == EntwareArchitecture.Auto ? DetectArchitecture(architecture, model) : options.Architecture;
        // Auto that detects nothing stays Auto, which has no table entry and falls through to the
        // unknown case.
        if (OfficialInstallers.TryGetValue(chosen, out var url)) return url;
        return allowUnknown
            ? string.Empty
            : throw new InvalidOperationException($"Архитектура роутера «{architecture}» не определена; выберите архитектуру Entware вручную.");
    }

    /// <summary>
    /// rootPassword and distribution tell whether later steps log in as root over SSH; Entware's
    /// dropbear is then started here.
    /// </summary>
    public Task<OpkgApplyResult> ApplyAsync(
        OpkgOptions options,
        RouterInfo state,
        RootPasswordOptions rootPassword,
        DistributionOptions distribution,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Root SSH is needed when either the root-password step or the distribution step is
        // enabled. The token also cancels the work before it starts.
        return Task.Run(() => ApplyCoreAsync(options, state, rootPassword.Enabled || distribution.Enabled, progress, cancellationToken), cancellationToken);
    }

    private async Task<OpkgApplyResult> ApplyCoreAsync(OpkgOptions options, RouterInfo state, bool needsRootSsh, Action<string>? progress, CancellationToken cancellationToken)
    {
        // Validation runs again so a direct call can't skip it. The URL is resolved with
        // allowUnknown false before any shell opens, so an undetectable architecture fails without
        // touching the router.
        Validate(options, state);
        var url = ResolveInstallerUrl(options, state.Architecture, false, state.Model);
        var storage = options.Storage.Trim();
        // One shell session serves every step below and is disposed when the method returns or
        // throws.
        using var shell = new RouterShellService(_rci, _log).Open(state);
        var result = new OpkgApplyResult { Transport = shell.TransportName };

        progress?.Invoke($"OPKG: подключаю {storage} без URL и ищу установленный /opt/bin/opkg…");
        // Without a URL an existing /opt/bin/opkg is kept. A failure line in this attempt is not
        // thrown; it only leads to the install branch.
        if (await DiskAsync(shell, "opkg disk " + storage, TimeSpan.FromSeconds(30), false, cancellationToken))
        {
            result.SourceName = "уже установленный Entware на " + storage;
        }
        else
        {
            progress?.Invoke($"OPKG: Entware не найден; роутер загружает {url}, ожидание до {options.WaitMinutes} мин…");
            // In this attempt, with the installer URL, a failure line in the router log throws.
            // Running out of time with no opkg becomes a TimeoutException.
            if (!await DiskAsync(shell, $"opkg disk {storage} {url}", TimeSpan.FromMinutes(options.WaitMinutes), true, cancellationToken))
            {
                throw new TimeoutException($"Entware не установлен за {options.WaitMinutes} мин: /opt/bin/opkg не появился.");
            }
            // Only the host of the installer URL is reported as the source.
            result.SourceName = new Uri(url).Host;
        }

        // One command with an end marker yields both facts. The version is the third word of opkg
        // --version, and the architecture is the last print-architecture entry other than all and
        // noarch.
        var facts = shell.RunUntilMarker(
            "echo KQI_OPKG_VER=$(/opt/bin/opkg --version 2>/dev/null | awk '{print $3; exit}'); " +
            "echo KQI_OPKG_ARCH=$(/opt/bin/opkg print-architecture 2>/dev/null | awk '$2 != \"all\" && $2 != \"noarch\" {a=$2} END {print a}'); echo KQI_OPKG_FACTS:0",
            "KQI_OPKG_FACTS", 15000);
        // A missing line or empty value gives an empty string, not an error, so version and
        // architecture can stay blank.
        result.Version = Regex.Match(facts, @"(?m)^\s*KQI_OPKG_VER=(\S*)").Groups[1].Value;
        result.Architecture = Regex.Match(facts, @"(?m)^\s*KQI_OPKG_ARCH=(\S*)").Groups[1].Value;
        _log.Write("OPKG / Entware", "Entware подтверждён", $"Источник: {result.SourceName}; версия: {result.Version}; архитектура: {result.Architecture}; транспорт: {result.Transport}.");

        if (options.UpdatePackageIndex)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Invoke("OPKG: обновляю список пакетов (opkg update)…");
            // The marker wait is five minutes here, and the exit status of opkg update is echoed
            // after the marker name.
            var update = shell.RunUntilMarker("/opt/bin/opkg update 2>&1; echo KQI_OPKG_UPDATE:$?", "KQI_OPKG_UPDATE", 300000);
            _log.Write("OPKG / Entware", "opkg update", update);
            // Only a line reading exactly KQI_OPKG_UPDATE:0 counts as success; any other status or
            // a missing marker takes the failure path.
            if (!Regex.IsMatch(update, @"(?m)^\s*KQI_OPKG_UPDATE:0\s*$"))
            {
                var message = "opkg update не выполнен: " + Tail(update);
                // A name-resolution failure is thrown, so the executor can add temporary DNS servers and repeat.
                if (IsFailure(update, "resolve", "bad address")) throw new InvalidOperationException(message);
                // Any other update failure is only a warning, so the installed Entware is kept and
                // the run goes on.
                result.Warning = message;
            }
        }

        if (needsRootSsh)
        {
            // $? is the status of the whole && list, so a missing or non-executable S51dropbear
            // also gives a non-zero status and the warning.
            var dropbearOutput = shell.RunUntilMarker("[ -x /opt/etc/init.d/S51dropbear ] && /opt/etc/init.d/S51dropbear start >/dev/null 2>&1; echo KQI_DROPBEAR:$?", "KQI_DROPBEAR", 20000);
            if (!Regex.IsMatch(dropbearOutput, @"(?m)^\s*KQI_DROPBEAR:0\s*$"))
            {
                // Appended to any opkg update warning and trimmed, so a dropbear warning alone has
                // no leading space.
                result.Warning = (result.Warning + " В Entware нет dropbear (/opt/etc/init.d/S51dropbear): вход root по SSH для следующих этапов недоступен.").Trim();
            }
        }

        return result;
    }

    /// <summary>
    /// Sends the <c>opkg disk</c> command and waits for the router's log to answer; true when
    /// /opt/bin/opkg then exists. While installing, a failure line in the log is thrown.
    /// </summary>
    private async Task<bool> DiskAsync(RouterShellSession shell, string command, TimeSpan wait, bool installing, CancellationToken cancellationToken)
    {
        // Lines already in the log are remembered so only lines the command causes are examined.
        // Each new line is added as it is logged, so none is handled twice.
        var before = new HashSet<string>(await ReadLogAsync(cancellationToken));
        var reply = await _commands.TryExecuteAsync("OPKG / Entware", command, 0, cancellationToken);
        // A rejected command throws in both attempts, before any waiting.
        if (!reply.Success)
        {
            throw new InvalidOperationException($"Роутер отклонил «{command}» (нужен компонент Open Package support): {Util.SingleLine(reply.Raw)}");
        }

        var deadline = DateTime.UtcNow + wait;
        // Polls once a second until the deadline. Task.Delay throws OperationCanceledException
        // when the token is cancelled.
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(1000, cancellationToken);
            // Only unseen lines that mention opkg, in any case, are kept.
            var fresh = (await ReadLogAsync(cancellationToken))
                .Where(line => !before.Contains(line) && line.IndexOf("opkg", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            foreach (var line in fresh)
            {
                before.Add(line);
                _log.Write("OPKG / журнал роутера", line);
            }

            // A ready line ends the wait at once. It is checked before failure lines, so a batch
            // holding both is settled by the shell test.
            if (fresh.Any(line => line.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return HasOpkg(shell);
            }

            var failure = fresh.FirstOrDefault(line => IsFailure(line, FailureWords));
            if (failure is not null)
            {
                // In the install attempt a failure line throws with that line's text; in the
                // search attempt the shell test decides instead.
                return installing ? throw new InvalidOperationException("Роутер сообщил об ошибке установки Entware: " + failure) : HasOpkg(shell);
            }
        }
        // Reaching the deadline with no ready or failure line still returns the shell test's
        // answer, so an install that finished quietly is accepted.
        return HasOpkg(shell);
    }

    /// <summary>
    /// Runs test -x on /opt/bin/opkg and echoes the status. Only status 0 on its own line means the
    /// file exists and is executable.
    /// </summary>
    private static bool HasOpkg(RouterShellSession shell) =>
        Regex.IsMatch(shell.RunUntilMarker("[ -x /opt/bin/opkg ]; echo KQI_OPKG:$?", "KQI_OPKG", 8000), @"(?m)^\s*KQI_OPKG:0\s*$");

    /// <summary>Every system-log entry as "timestamp message", in the order the router returns them.</summary>
    private async Task<List<string>> ReadLogAsync(CancellationToken cancellationToken)
    {
        var entries = new List<string>();
        // An object with a string message becomes one entry and its children are not searched.
        // Other objects and arrays are searched recursively, and scalars are ignored.
        void Walk(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.Object)
            {
                if (e.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                {
                    // The timestamp is prefixed as its raw JSON text when present; otherwise the
                    // entry is the message alone.
                    entries.Add((e.TryGetProperty("timestamp", out var time) ? time + " " : string.Empty) + message.GetString());
                    return;
                }
                foreach (var p in e.EnumerateObject()) Walk(p.Value);
            }
            else if (e.ValueKind == JsonValueKind.Array)
            {
                foreach (var x in e.EnumerateArray()) Walk(x);
            }
        }
        // Each call reads the whole log again, and DiskAsync tells new lines from old by comparing
        // entire entry strings.
        using var doc = JsonDocument.Parse(await _rci.GetAsync("show/log", cancellationToken));
        Walk(doc.RootElement);
        return entries;
    }

    /// <summary>
    /// True when any word occurs in the text, ignoring case; with no words it is false.
    /// </summary>
    private static bool IsFailure(string text, params string[] words) =>
        words.Any(word => text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);

    private static string Tail(string value)
    {
        var single = Util.SingleLine(value);
        // Keeps the last 600 characters of the single-line text. A 1000-character output becomes
        // an ellipsis followed by characters 400 to 999.
        return single.Length <= 600 ? single : "…" + single[^600..];
    }
}
