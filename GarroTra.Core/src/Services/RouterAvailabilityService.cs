using GarroTra.Core.Logging;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// Waits for the router after a change that drops or moves Web/RCI and signs in again at the first
/// candidate address that answers.
/// </summary>
public sealed class RouterAvailabilityService
{
    private readonly RciClient _rci;
    private readonly SafeLog? _log;

    public RouterAvailabilityService(RciClient rci, SafeLog? log)
    {
        _rci = rci;
        _log = log;
    }

    /// <summary>
    /// The current session is kept when it still answers; otherwise each candidate base URL is tried
    /// in order, round after round, until a sign-in and a read work or the timeout runs out.
    /// </summary>
    public async Task WaitAndReconnectAsync(IEnumerable<string> candidates, TimeSpan timeout, Action<string>? progress, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        if (!_rci.IsCircuitOpen && await TryAsync(null, cancellationToken)) return;
        var urls = candidates.Select(x => x.Trim().TrimEnd('/')).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var lastError = string.Empty;
        while (true)
        {
            foreach (var url in urls)
            {
                if (await TryAsync(url, cancellationToken))
                {
                    _log?.Write("Доступность роутера", "Web/RCI восстановлен", url);
                    return;
                }
            }
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException($"Роутер не ответил по Web/RCI за {timeout.TotalSeconds:0} с. Проверены адреса: {string.Join(", ", urls)}. Последняя ошибка: {lastError}");
            progress?.Invoke("Роутер пока недоступен; повторяю подключение…");
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        async Task<bool> TryAsync(string? url, CancellationToken ct)
        {
            try
            {
                if (url is not null)
                {
                    _rci.ChangeBaseUrl(url);
                    await _rci.RecoverSessionAsync(ct);
                }
                await _rci.GetAsync("show/version", ct);
                return true;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                lastError = (url ?? _rci.BaseUrl) + ": " + ex.Message;
                return false;
            }
        }
    }
}
