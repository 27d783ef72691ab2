/*
 * Appends JSON-lines records to a log file, masking secrets in every field before writing, then
 * raises LineWritten with a short readable line. Masking uses exact strings given to
 * RegisterSecret, replaced longest first, and then key-value text matched by SecretAssignment. The
 * secret list and the file write share one lock, so registration and logging can run from several
 * threads.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarroTra.Core.Logging;

public sealed class SafeLog : IDisposable
{
    /// <summary>
    /// Matches keywords such as password, psk or token in any letter case, then a colon, equals or
    /// space separator, and masks the value up to whitespace, comma, semicolon or a closing brace
    /// or bracket: "psk: abc;x" becomes "psk: ***;x".
    /// </summary>
    private static readonly Regex SecretAssignment = new(
        "(?i)(password|passwd|psk|pre[-_ ]?shared[-_ ]?key|token|cookie|challenge|private[-_ ]?key)" +
        @"(\s*[:= ]\s*)([^\s,;\}\]]+)",
        RegexOptions.Compiled);
    private readonly StreamWriter _writer;
    private readonly object _sync = new();
    private readonly List<string> _secrets = [];
    public string FilePath { get; }
    public event Action<string>? LineWritten;

    public SafeLog(string? path = null)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroTra", "Logs");
        Directory.CreateDirectory(directory);
        FilePath = path ?? Path.Combine(directory, $"KQI_{DateTime.Now:yyyyMMdd_HHmmss_fff}.log");
        _writer = new StreamWriter(FilePath, true, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void RegisterSecret(string secret)
    {
        // Values that are blank or shorter than three characters are ignored, and each secret is
        // stored only once.
        if (string.IsNullOrWhiteSpace(secret) || secret.Length < 3) return;
        lock (_sync)
            if (!_secrets.Contains(secret, StringComparer.Ordinal))
                _secrets.Add(secret);
    }

    public void Write(string stage, string message, string result = "", TimeSpan? duration = null)
    {
        var entry = new { ts = DateTimeOffset.Now, stage = Sanitize(stage), message = Sanitize(message), result = Sanitize(result), duration_ms = duration?.TotalMilliseconds };
        var text = JsonSerializer.Serialize(entry);
        // Serialization runs outside the lock; only the file write is locked, and the event
        // receives the already sanitized fields.
        lock (_sync) _writer.WriteLine(text);
        LineWritten?.Invoke($"[{DateTime.Now:HH:mm:ss}] {entry.stage}: {entry.message}{(string.IsNullOrWhiteSpace(entry.result) ? "" : " — " + entry.result)}");
    }

    public string Sanitize(string value)
    {
        var result = value ?? string.Empty;
        lock (_sync)
        {
            // Значения длиннее проверяем первыми, чтобы короткий fragment не оставил
            // полсекрета при вложенных совпадениях.
            foreach (var secret in _secrets.OrderByDescending(x => x.Length))
                result = result.Replace(secret, "***", StringComparison.Ordinal);
        }
        return SecretAssignment.Replace(result, "$1$2***");
    }

    public void Dispose() => _writer.Dispose();
}
