using GarroTra.Core.Commands;
using GarroTra.Core.Models;

namespace GarroTra.Core.Services;

public sealed class DnsNormalizationResult
{
    /// <summary>Unique URLs in the order entered.</summary>
    public List<string> RequestedUrls { get; init; } = [];
    public List<string> AppliedUrls { get; init; } = [];
    public List<string> IgnoredUrls { get; init; } = [];
    public bool WasLimited => IgnoredUrls.Count > 0;
}

public sealed class DnsApplyResult
{
    public int AppliedCount { get; init; }
    public string Warning { get; init; } = string.Empty;
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
}

/// <summary>DNS-over-HTTPS upstreams and the provider-DNS setting of the WAN interface.</summary>
public sealed class DnsService
{
    public const int MaxDohServers = 8;
    private readonly CommandExecutionService _commands;

    public DnsService(CommandExecutionService commands) => _commands = commands;

    public static IReadOnlyList<string> NormalizeAndValidate(DnsOptions options) => NormalizeAndValidateDetailed(options).AppliedUrls;

    /// <summary>
    /// URLs are trimmed and made unique ignoring case; the first eight are applied. An empty list
    /// while provider DNS is ignored would leave the router without any resolver and is refused.
    /// </summary>
    public static DnsNormalizationResult NormalizeAndValidateDetailed(DnsOptions options)
    {
        if (!options.Enabled) return new DnsNormalizationResult();
        var urls = options.DohUrls.Select(x => (x ?? string.Empty).Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var url in urls)
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || url.Any(char.IsWhiteSpace))
                throw new ArgumentException("Некорректный DoH URL (нужен https://…): " + url);
        if (urls.Count == 0 && options.IgnoreProviderDns)
            throw new ArgumentException("Пустой список DoH вместе с запретом DNS провайдера оставит роутер без DNS. Добавьте DoH-серверы или разрешите DNS провайдера.");
        return new DnsNormalizationResult { RequestedUrls = urls, AppliedUrls = urls.Take(MaxDohServers).ToList(), IgnoredUrls = urls.Skip(MaxDohServers).ToList() };
    }

    /// <summary>
    /// Replaces the DoH list. The provider-DNS command is sent when a WAN interface is set, except an
    /// ignore that the caller defers (<paramref name="applyProviderDnsIgnore"/> false).
    /// </summary>
    public async Task<DnsApplyResult> ApplyAsync(DnsOptions options, bool applyProviderDnsIgnore, CancellationToken cancellationToken)
    {
        var dns = NormalizeAndValidateDetailed(options);
        await _commands.ExecuteStructuredAsync("DNS/DoH", CommandBuilder.BuildDohPayload(dns.AppliedUrls), $"dns-proxy https upstream: очистить и записать {dns.AppliedUrls.Count} URL", cancellationToken);
        if (!string.IsNullOrWhiteSpace(options.WanInterface) && (!options.IgnoreProviderDns || applyProviderDnsIgnore))
            await _commands.ExecuteAsync("DNS провайдера", [CommandBuilder.ProviderDns(options.WanInterface, options.IgnoreProviderDns)], 1, cancellationToken);
        return new DnsApplyResult
        {
            AppliedCount = dns.AppliedUrls.Count,
            Warning = dns.WasLimited ? $"QuatanoOS поддерживает максимум {MaxDohServers} DoH-серверов: применены первые {dns.AppliedUrls.Count}, пропущены: {string.Join(", ", dns.IgnoredUrls)}." : string.Empty
        };
    }
}
