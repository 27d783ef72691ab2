/*
 * Checks an HTTPS manifest for a newer build and downloads this edition's package with a SHA-256
 * check. CheckAsync reads the manifest from the environment override or AppVersion, compares
 * versions and picks the package whose edition matches AppVersion.EditionId. DownloadAsync takes
 * that package, streams it to a .part file, hashes it and only then gives it its final name. Both
 * calls share one HttpClient, which Dispose releases. Every address, manifest or package, must be
 * absolute HTTPS.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using GarroTra.Core.Logging;

namespace GarroTra.Core.Services;

/// <summary>
/// The update manifest: {"version","releaseNotes","packages":[{"edition","url","sha256","size","fileName"}]}.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string? ReleaseNotes { get; set; }
    public List<UpdatePackage> Packages { get; set; } = [];
}

public sealed class UpdatePackage
{
    public string Edition { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
    public string? FileName { get; set; }
}

/// <summary>
/// Package is the manifest's package for this build's edition, or null when the manifest has none.
/// </summary>
public sealed record UpdateCheckResult(bool IsNewer, string Message, UpdateManifest Manifest, UpdatePackage? Package);

public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Environment variable that replaces AppVersion.UpdateManifestUrl (for example with a local test server).
    /// </summary>
    public const string ManifestUrlVariable = "GARROTRA_UPDATE_MANIFEST_URL";
    private const string Stage = "Обновление";
    /// <summary>
    /// Web defaults match property names without regard to case, so the manifest's lower-case keys
    /// fill these PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly SafeLog _log;
    /// <summary>
    /// One client serves both the manifest and the package requests and lives as long as the
    /// service.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public UpdateService(SafeLog log) => _log = log;

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        var overridden = Environment.GetEnvironmentVariable(ManifestUrlVariable);
        // A blank override falls back to the built-in address. RequireHttps rejects anything but
        // an absolute https URL before any request is made.
        var url = RequireHttps(string.IsNullOrWhiteSpace(overridden) ? AppVersion.UpdateManifestUrl : overridden.Trim());
        _log.Write(Stage, "Проверяю обновления", url.ToString());
        // A body that is JSON null deserialises to null and is reported as an empty manifest.
        var manifest = await _http.GetFromJsonAsync<UpdateManifest>(url, Json, ct)
            ?? throw new InvalidDataException("Манифест обновления пуст.");
        // Version.TryParse needs at least major.minor, so "2" or a missing version is refused.
        if (!System.Version.TryParse(manifest.Version?.Trim(), out var latest))
            throw new InvalidDataException($"Манифест обновления содержит неверную версию: {manifest.Version}");
        var isNewer = Normalize(latest) > Normalize(System.Version.Parse(AppVersion.Version));
        // A manifest with no package list, or none for this edition, gives a null package while
        // IsNewer can still be true.
        var package = manifest.Packages?.FirstOrDefault(p => string.Equals(p.Edition, AppVersion.EditionId, StringComparison.OrdinalIgnoreCase));
        var message = !isNewer
            ? $"Установлена актуальная версия {AppVersion.DisplayVersion}."
            : package is null
                ? $"Доступна версия {manifest.Version}, но пакета для вашей редакции в ней нет."
                : $"Доступна новая версия {manifest.Version} (установлена {AppVersion.DisplayVersion}).";
        _log.Write(Stage, "Манифест получен", message);
        return new UpdateCheckResult(isNewer, message, manifest, package);
    }

    /// <summary>
    /// Downloads to a .part file and keeps it under its own name only after its SHA-256 matched the
    /// manifest; otherwise the file is deleted and the call throws.
    /// </summary>
    public async Task<string> DownloadAsync(UpdatePackage package, IProgress<int>? progress, CancellationToken ct)
    {
        var url = RequireHttps(package.Url);
        var expected = (package.Sha256 ?? string.Empty).Trim();
        // Sixty-four characters is the hex length of a SHA-256 digest. Only the length is checked
        // here; any other content simply fails the comparison after download.
        if (expected.Length != 64) throw new InvalidDataException("В манифесте нет корректного SHA-256 пакета.");
        // The download folder under the user's local application data is created on first use.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroTra", "Updates");
        Directory.CreateDirectory(folder);
        // FileNameOf strips directory parts, so the name is placed directly in the Updates folder.
        var path = Path.Combine(folder, FileNameOf(package));
        var part = path + ".part";
        _log.Write(Stage, "Загружаю пакет обновления", url.ToString());
        try
        {
            // Completing on headers lets the body be streamed to disk in chunks instead of
            // buffered whole in memory.
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length the manifest's size is used. If both are zero, every
                // report is 0 until the final 100.
                var total = response.Content.Headers.ContentLength ?? package.Size;
                using var input = await response.Content.ReadAsStreamAsync();
                using var output = File.Create(part);
                var buffer = new byte[81920];
                long done = 0;
                int read, reported = -1;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, ct);
                    done += read;
                    // 100 is reported only after the hash check.
                    var percent = total > 0 ? (int)Math.Min(99, done * 100 / total) : 0;
                    // reported starts at -1, so the first chunk always reports, and later chunks
                    // report only when the percentage changes. For example, 1000 bytes in chunks
                    // of 300 report 30, 60, 90 and then 99 instead of 100.
                    if (percent != reported) progress?.Report(reported = percent);
                }
            }
            string actual;
            // The output stream was closed when the block above ended, so the hash covers every
            // byte written.
            using (var file = File.OpenRead(part))
            using (var sha = SHA256.Create())
                actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", string.Empty);
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"SHA-256 загруженного файла ({actual}) не совпадает с манифестом ({expected}). Файл удалён.");
            // File.Move does not overwrite, so an earlier download with the same name is removed
            // first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
            progress?.Report(100);
            _log.Write(Stage, "Пакет загружен, SHA-256 совпал", path);
            return path;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation and a hash mismatch, deletes the partial file.
            // An error from the delete is ignored, so the original exception is the one rethrown.
            try { File.Delete(part); } catch { }
            _log.Write(Stage, "Пакет обновления не загружен", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Only the file name's extension decides, using the same name the download was saved under.
    /// </summary>
    public static bool IsInstaller(UpdatePackage package)
    {
        var name = FileNameOf(package);
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On Windows, Explorer opens with the file selected; elsewhere xdg-open gets the containing
    /// directory. The process handle is released at once, without waiting.
    /// </summary>
    public static void OpenContainingFolder(string path) =>
        Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT
            ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open", Path.GetDirectoryName(path)!))?.Dispose();

    public static void LaunchInstaller(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Relative addresses and every scheme other than https, http included, end in an exception.
    /// </summary>
    private static Uri RequireHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : throw new InvalidOperationException($"Обновления загружаются только по HTTPS, адрес отклонён: {url}");

    /// <summary>
    /// The manifest's file name or else the URL's last segment, reduced to a bare file name.
    /// </summary>
    private static string FileNameOf(UpdatePackage package)
    {
        // The manifest's file name wins; otherwise the URL's last segment is unescaped, so
        // ".../GarroTra%20Setup.exe" gives "GarroTra Setup.exe".
        var name = !string.IsNullOrWhiteSpace(package.FileName) ? package.FileName!
            : Uri.TryCreate(package.Url, UriKind.Absolute, out var uri) ? Uri.UnescapeDataString(uri.Segments.LastOrDefault() ?? string.Empty) : string.Empty;
        name = Util.SafeFilePart(name.Replace('\\', '/').Split('/').Last().Trim());
        // A URL ending in a slash leaves an empty name after the split, and that takes the
        // fallback name just like "." and "..".
        return name is "" or "." or ".." ? "GarroTra-update.bin" : name;
    }

    /// <summary>
    /// Missing build/revision count as 0, so "1.5" and "1.5.0.0" equal "1.5.0".
    /// </summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
