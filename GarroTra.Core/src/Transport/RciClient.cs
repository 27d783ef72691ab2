using System.Net;
using System.Text;
using System.Text.Json;

namespace GarroTra.Core.Transport;

/// <summary>
/// The router refused the sign-in or answered the Web/RCI API in a way that can't be used.
/// </summary>
public sealed class RciException : Exception
{
    public RciException(string message) : base(message) { }
}

/// <summary>
/// Client of the router's Web/RCI API: challenge sign-in on /auth with a session cookie, CLI lines
/// sent as <c>{"parse": …}</c> and structured requests, both to POST /rci/. After three transport
/// failures in a row the circuit opens and calls fail at once until the session is recovered.
/// </summary>
public sealed class RciClient : IDisposable
{
    private const int CircuitThreshold = 3;
    private readonly int _timeoutSeconds;
    private HttpClient _http;
    private bool _authenticated;
    private int _transportFailures;

    public string BaseUrl { get; private set; }
    public string Username { get; private set; }
    public string Password { get; private set; }
    /// <summary>True when the router asked for a challenge answer at the last sign-in.</summary>
    public bool AuthenticationChallengeRequired { get; private set; }
    public bool IsCircuitOpen => _transportFailures >= CircuitThreshold;
    /// <summary>Secret-free lines about each sign-in step, for the sign-in log.</summary>
    public event Action<string>? Diagnostic;

    public RciClient(string baseUrl, string username, string password, int timeoutSeconds = 30)
    {
        BaseUrl = baseUrl.Trim().TrimEnd('/');
        Username = username;
        Password = password ?? string.Empty;
        _timeoutSeconds = timeoutSeconds;
        _http = CreateHttp();
    }

    public async Task LoginAsync(CancellationToken cancellationToken = default)
    {
        Diagnostic?.Invoke("GET " + BaseUrl + "/auth");
        using var probe = await SendRawAsync(HttpMethod.Get, "auth", null, cancellationToken);
        if (probe.StatusCode == HttpStatusCode.OK)
        {
            AuthenticationChallengeRequired = false;
            _authenticated = true;
            Diagnostic?.Invoke("Роутер разрешил доступ без challenge (пароль не задан или сессия уже действует).");
            return;
        }
        if (probe.StatusCode != HttpStatusCode.Unauthorized)
            throw new RciException($"Web/RCI /auth ответил HTTP {(int)probe.StatusCode}.");

        AuthenticationChallengeRequired = true;
        var (challenge, realm) = RciAuth.Extract(probe, await probe.Content.ReadAsStringAsync());
        if (challenge.Length == 0) throw new RciException("Роутер запросил авторизацию, но не выдал challenge.");
        Diagnostic?.Invoke("Получен challenge; realm: " + realm + ".");
        foreach (var (name, value) in RciAuth.BuildResponses(Username, realm, Password, challenge))
        {
            var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["login"] = Username, ["password"] = value });
            using var answer = await SendRawAsync(HttpMethod.Post, "auth", body, cancellationToken);
            if (answer.StatusCode == HttpStatusCode.OK)
            {
                _authenticated = true;
                Diagnostic?.Invoke("Авторизация принята; схема " + name + ".");
                return;
            }
            Diagnostic?.Invoke("Схема " + name + " отклонена: HTTP " + (int)answer.StatusCode + ".");
            // A refused answer may invalidate the challenge; a fresh one in the refusal is used for
            // the next scheme.
            var next = RciAuth.Extract(answer, await answer.Content.ReadAsStringAsync());
            if (next.Challenge.Length > 0) challenge = next.Challenge;
        }
        throw new RciException("Роутер отклонил логин или пароль Web/RCI.");
    }

    public Task<(bool Success, string Raw)> ExecuteCommandAsync(string command, bool expectDisconnect = false, CancellationToken cancellationToken = default) =>
        PostRciAsync(new object[] { new Dictionary<string, object?> { ["parse"] = command } }, expectDisconnect, cancellationToken);

    public Task<(bool Success, string Raw)> ExecuteStructuredAsync(object payload, CancellationToken cancellationToken = default) =>
        PostRciAsync(payload, false, cancellationToken);

    /// <summary>GET of a read-only RCI path such as "show/version"; throws when it can't be read.</summary>
    public async Task<string> GetAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!_authenticated) await LoginAsync(cancellationToken);
        using var response = await SendRawAsync(HttpMethod.Get, "rci/" + path, null, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new RciException($"Web/RCI {path}: HTTP {(int)response.StatusCode}.");
        return raw;
    }

    public async Task RecoverSessionAsync(CancellationToken cancellationToken = default)
    {
        ResetSession();
        await LoginAsync(cancellationToken);
        _transportFailures = 0;
    }

    public async Task UpdateCredentialsAndReconnectAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        Username = username;
        Password = password;
        await RecoverSessionAsync(cancellationToken);
    }

    /// <summary>
    /// Moves the client to another address of the same router (a new LAN address or web port); the
    /// next call signs in there.
    /// </summary>
    public void ChangeBaseUrl(string baseUrl)
    {
        BaseUrl = baseUrl.Trim().TrimEnd('/');
        ResetSession();
    }

    private async Task<(bool Success, string Raw)> PostRciAsync(object payload, bool expectDisconnect, CancellationToken cancellationToken)
    {
        if (IsCircuitOpen) return (false, "Web/RCI временно приостановлен после повторных ошибок связи.");
        try
        {
            if (!_authenticated) await LoginAsync(cancellationToken);
            var body = JsonSerializer.Serialize(payload);
            var response = await SendRawAsync(HttpMethod.Post, "rci/", body, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The session expired; one fresh sign-in, then the request once more.
                response.Dispose();
                _authenticated = false;
                await LoginAsync(cancellationToken);
                response = await SendRawAsync(HttpMethod.Post, "rci/", body, cancellationToken);
            }
            using (response)
            {
                var raw = await response.Content.ReadAsStringAsync();
                _transportFailures = 0;
                return (response.IsSuccessStatusCode && !HasErrorStatus(raw), raw);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || ex is TaskCanceledException && (expectDisconnect || !cancellationToken.IsCancellationRequested))
        {
            if (expectDisconnect) return (true, "Соединение закрыто роутером, как и ожидалось: " + ex.Message);
            _transportFailures++;
            _authenticated = false;
            return (false, "Ошибка связи с Web/RCI: " + ex.Message);
        }
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, string? json, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + "/" + path);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return await _http.SendAsync(request, cancellationToken);
    }

    /// <summary>True when any "status" entry anywhere in the answer says "error".</summary>
    private static bool HasErrorStatus(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            return HasError(doc.RootElement);
        }
        catch (JsonException) { return true; }

        static bool HasError(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => e.EnumerateObject().Any(p =>
                p.Name == "status" && p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() == "error" || HasError(p.Value)),
            JsonValueKind.Array => e.EnumerateArray().Any(HasError),
            _ => false
        };
    }

    private HttpClient CreateHttp() => new(new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true })
    {
        Timeout = TimeSpan.FromSeconds(_timeoutSeconds)
    };

    private void ResetSession()
    {
        _http.Dispose();
        _http = CreateHttp();
        _authenticated = false;
    }

    public void Dispose() => _http.Dispose();
}
