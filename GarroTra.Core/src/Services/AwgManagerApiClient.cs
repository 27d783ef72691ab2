/*
 * Talks to the AWG Manager HTTP API on a router to find an available backend and then import and
 * start a tunnel config. One HttpClient with a cookie container keeps the login session across
 * calls. CheckSupportAsync logs in if needed and reads system/info. ImportAndStartAsync posts the
 * config, finds the new tunnel id and starts it. JSON replies are searched recursively by key
 * name, not read against a fixed schema.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace GarroTra.Core.Services;

/// <summary>
/// Each flag is set only once its step succeeds; Message carries the text shown to the user.
/// </summary>
public sealed class AwgManagerImportResult
{
    public bool Supported { get; set; }
    public bool Imported { get; set; }
    public bool Started { get; set; }
    public string Backend { get; set; } = string.Empty;
    public string TunnelId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class AwgManagerApiClient : IDisposable
{
    private readonly HttpClient _http;
    public AwgManagerApiClient(string routerHost, int port)
    {
        // The cookie container holds the session cookie from auth/login for all later calls on
        // this instance.
        var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true };
        _http = new HttpClient(handler) { BaseAddress = new Uri($"http://{routerHost}:{port}/api/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Prefers nativewg over kernel when both report true; when neither does, the result has
    /// Supported false instead of throwing.
    /// </summary>
    public async Task<AwgManagerImportResult> CheckSupportAsync(string login, string password, CancellationToken ct)
    {
        await EnsureLoginAsync(login, password, ct);
        using var infoResponse = await _http.GetAsync("system/info", ct);
        var raw = await infoResponse.Content.ReadAsStringAsync(ct);
        if (!infoResponse.IsSuccessStatusCode) throw new InvalidOperationException("AWG Manager /system/info: " + Trim(raw));
        using var doc = JsonDocument.Parse(raw);
        var hasNative = FindBool(doc.RootElement, "nativewg");
        var hasKernel = FindBool(doc.RootElement, "kernel");
        var backend = hasNative ? "nativewg" : hasKernel ? "kernel" : string.Empty;
        return string.IsNullOrWhiteSpace(backend)
            ? new AwgManagerImportResult { Supported = false, Message = "AWG Manager сообщает, что backend nativewg/kernel недоступен." }
            : new AwgManagerImportResult { Supported = true, Backend = backend, Message = "AWG backend доступен." };
    }

    public async Task<AwgManagerImportResult> ImportAndStartAsync(string config, string name, string login, string password, string selectedBackend, CancellationToken ct)
    {
        // When a backend is passed in, no login or support check happens here; requests rely on
        // cookies the handler already holds.
        var check = string.IsNullOrWhiteSpace(selectedBackend) ? await CheckSupportAsync(login, password, ct) : new AwgManagerImportResult { Supported = true, Backend = selectedBackend.Trim() };
        if (!check.Supported) return check;
        var backend = check.Backend;
        using var importResponse = await _http.PostAsJsonAsync("import/conf", new { config, name, backend }, ct);
        var importRaw = await importResponse.Content.ReadAsStringAsync(ct);
        if (!importResponse.IsSuccessStatusCode) throw new InvalidOperationException($"AWG Manager import/conf HTTP {(int)importResponse.StatusCode}: {Trim(importRaw)}");
        // An empty reply body is treated as "{}", so a missing id falls through to the
        // tunnels/list lookup.
        using var importDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(importRaw) ? "{}" : importRaw);
        var id = FindString(importDoc.RootElement, "id");
        if (string.IsNullOrWhiteSpace(id))
        {
            using var tunnelsResponse = await _http.GetAsync("tunnels/list", ct);
            var listRaw = await tunnelsResponse.Content.ReadAsStringAsync(ct);
            // A failed list request is not an error by itself; it leaves id empty and the next
            // check throws.
            if (tunnelsResponse.IsSuccessStatusCode)
            {
                using var listDoc = JsonDocument.Parse(listRaw);
                id = FindTunnelIdByName(listDoc.RootElement, name);
            }
        }
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("AWG Manager импортировал конфиг, но идентификатор туннеля не найден для запуска.");
        using var startResponse = await _http.PostAsync("control/start?id=" + Uri.EscapeDataString(id), null, ct);
        var startRaw = await startResponse.Content.ReadAsStringAsync(ct);
        if (!startResponse.IsSuccessStatusCode) throw new InvalidOperationException($"AWG Manager control/start HTTP {(int)startResponse.StatusCode}: {Trim(startRaw)}");
        return new AwgManagerImportResult { Supported = true, Imported = true, Started = true, Backend = backend, TunnelId = id, Message = "AWG 2.0 импортирован и запущен." };
    }

    /// <summary>
    /// Skips the login when auth/status reports either authDisabled or authenticated true; any
    /// other status body leads to a POST to auth/login.
    /// </summary>
    private async Task EnsureLoginAsync(string login, string password, CancellationToken ct)
    {
        using var status = await _http.GetAsync("auth/status", ct);
        var body = await status.Content.ReadAsStringAsync(ct);
        if (status.IsSuccessStatusCode)
        {
            using var doc = JsonDocument.Parse(body);
            if (FindBool(doc.RootElement, "authDisabled") || FindBool(doc.RootElement, "authenticated")) return;
        }
        using var response = await _http.PostAsJsonAsync("auth/login", new { login, password }, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"AWG Manager login HTTP {(int)response.StatusCode}: {Trim(raw)}");
    }

    /// <summary>
    /// Depth-first, case-insensitive search. The first property with this name and a boolean value
    /// returns that value; otherwise any nested true wins. Example: {"backends":{"nativewg":true}}
    /// gives true for "nativewg".
    /// </summary>
    private static bool FindBool(JsonElement e, string name)
    {
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject())
            {
                if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False) return p.Value.GetBoolean();
                if (FindBool(p.Value, name)) return true;
            }
        if (e.ValueKind == JsonValueKind.Array) foreach (var x in e.EnumerateArray()) if (FindBool(x, name)) return true;
        return false;
    }
    /// <summary>
    /// Returns the first non-blank string value found depth-first for the name; properties with
    /// that name but non-string values are searched into, not returned.
    /// </summary>
    private static string FindString(JsonElement e, string name)
    {
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject())
            {
                if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String) return p.Value.GetString() ?? string.Empty;
                var nested = FindString(p.Value, name);
                if (!string.IsNullOrWhiteSpace(nested)) return nested;
            }
        if (e.ValueKind == JsonValueKind.Array) foreach (var x in e.EnumerateArray()) { var nested = FindString(x, name); if (!string.IsNullOrWhiteSpace(nested)) return nested; }
        return string.Empty;
    }
    /// <summary>
    /// Looks for an object that has both a name equal to the target, ignoring case, and a non-blank
    /// id. The id is taken via ToString, so {"id":7,"name":"X"} yields "7"; otherwise children are
    /// searched in order.
    /// </summary>
    private static string FindTunnelIdByName(JsonElement e, string name)
    {
        if (e.ValueKind == JsonValueKind.Object)
        {
            string currentName = string.Empty, currentId = string.Empty;
            foreach (var p in e.EnumerateObject()) { if (p.Name.Equals("name", StringComparison.OrdinalIgnoreCase)) currentName = p.Value.ToString(); if (p.Name.Equals("id", StringComparison.OrdinalIgnoreCase)) currentId = p.Value.ToString(); }
            if (currentName.Equals(name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(currentId)) return currentId;
            foreach (var p in e.EnumerateObject()) { var nested = FindTunnelIdByName(p.Value, name); if (!string.IsNullOrWhiteSpace(nested)) return nested; }
        }
        if (e.ValueKind == JsonValueKind.Array) foreach (var x in e.EnumerateArray()) { var nested = FindTunnelIdByName(x, name); if (!string.IsNullOrWhiteSpace(nested)) return nested; }
        return string.Empty;
    }
    /// <summary>
    /// Keeps error text on one line and caps it at 500 characters plus an ellipsis.
    /// </summary>
    private static string Trim(string value) => Util.SingleLine(value).Length <= 500 ? Util.SingleLine(value) : Util.SingleLine(value)[..500] + "…";
    public void Dispose() => _http.Dispose();
}
