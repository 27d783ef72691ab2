/*
 * Turns time-sync options into an ordered batch of router commands and sends them through the
 * command execution service. NormalizeAndValidate is the only check: BuildCommands calls it on its
 * first step, and ApplyAsync runs the whole sequence with ToList before calling ExecuteAsync. Bad
 * input therefore throws before any command is sent.
 */
using System.Text.RegularExpressions;
using GarroTra.Core.Commands;
using GarroTra.Core.Models;

namespace GarroTra.Core.Services;

/// <summary>NTP servers, sync period and the router's own SNTP service for the LAN.</summary>
public sealed class TimeSyncService
{
    private readonly CommandExecutionService _commands;

    public TimeSyncService(CommandExecutionService commands) => _commands = commands;

    /// <summary>Unique server names (ignoring case) in the order entered; an empty list means automatic choice.</summary>
    public static IReadOnlyList<string> NormalizeAndValidate(TimeSyncOptions options)
    {
        if (!options.Enabled) return [];
        var servers = options.NtpServers.Select(x => (x ?? string.Empty).Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var server in servers)
            if (!Regex.IsMatch(server, "^[A-Za-z0-9]([A-Za-z0-9.-]*[A-Za-z0-9])?$"))
                throw new ArgumentException("Некорректный NTP-сервер: " + server);
        // 60 to 40320 minutes is one hour to 28 days (40320 / 1440 = 28). Sync switched off skips
        // this check, because the method returns above.
        if (options.SyncPeriodMinutes is < 60 or > 40320)
            throw new ArgumentException("Период синхронизации времени должен быть от 60 до 40320 минут.");
        return servers;
    }

    public static IEnumerable<string> BuildCommands(TimeSyncOptions options)
    {
        var servers = NormalizeAndValidate(options);
        // Clearing first makes the added servers replace the router's list rather than extend it.
        if (options.ReplaceServers) yield return CommandBuilder.ClearNtpServers;
        foreach (var server in servers) yield return CommandBuilder.AddNtpServer(server);
        yield return CommandBuilder.SetNtpSyncPeriod(options.SyncPeriodMinutes);
        // A null LocalSntpServerEnabled leaves the router's SNTP service as it is.
        if (options.LocalSntpServerEnabled.HasValue) yield return CommandBuilder.SetLocalSntpServer(options.LocalSntpServerEnabled.Value);
    }

    public Task ApplyAsync(TimeSyncOptions options, CancellationToken cancellationToken) =>
        _commands.ExecuteAsync("Время и NTP", BuildCommands(options).ToList(), 1, cancellationToken);
}
