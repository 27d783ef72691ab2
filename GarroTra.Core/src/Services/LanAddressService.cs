/*
 * Changes the router's LAN address. Validate rejects a bad address and the network and broadcast
 * addresses. ChangeAndReconnectAsync sends the change expecting the connection to drop, points the
 * RCI client at the new URL, waits for the router there and then saves.
 */
using GarroTra.Core.Commands;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// Moves the router's LAN address; the router drops the connection, so the client reconnects at the
/// new address and saves the configuration there.
/// </summary>
public sealed class LanAddressService
{
    private readonly RciClient _rci;
    private readonly CommandExecutionService _commands;

    public LanAddressService(RciClient rci, CommandExecutionService commands)
    {
        _rci = rci;
        _commands = commands;
    }

    public static void Validate(LanOptions options)
    {
        if (!options.Enabled) return;
        if (string.IsNullOrWhiteSpace(options.InterfaceId) || options.InterfaceId.Trim().Any(char.IsWhiteSpace))
            throw new ArgumentException("Не выбран LAN-интерфейс.");
        if (!Util.IsValidIpv4(options.NewIp) || !Util.IsValidMask(options.NewMask))
            throw new ArgumentException("Некорректный новый LAN IP-адрес или маска.");
        var host = Ipv4Network.ToUInt(options.NewIp) & ~Ipv4Network.ToUInt(options.NewMask);
        if (host == 0 || host == ~Ipv4Network.ToUInt(options.NewMask))
            throw new ArgumentException("Новый LAN IP совпадает с адресом сети или широковещательным адресом.");
    }

    public async Task ChangeAndReconnectAsync(LanOptions options, string protocol, int webPort, Action<string>? progress, CancellationToken cancellationToken)
    {
        Validate(options);
        // Success reports whether the router accepted the change even though the connection drops.
        var result = await _commands.ExecuteExpectedDisconnectAsync("Изменение LAN IP", CommandBuilder.SetLanAddress(options.InterfaceId, options.NewIp, options.NewMask), cancellationToken);
        if (!result.Success)
            throw new InvalidOperationException("Роутер отклонил новый LAN IP: " + Util.SingleLine(result.Raw));
        // A blank protocol falls back to http; any other value is lowercased.
        var scheme = string.IsNullOrWhiteSpace(protocol) ? "http" : protocol.Trim().ToLowerInvariant();
        progress?.Invoke($"LAN IP изменён; переподключаюсь к {options.NewIp}…");
        var newUrl = $"{scheme}://{options.NewIp}:{webPort}";
        _rci.ChangeBaseUrl(newUrl);
        // Waits up to two minutes and tries only the new URL.
        await new RouterAvailabilityService(_rci, null).WaitAndReconnectAsync([newUrl], TimeSpan.FromMinutes(2), progress, cancellationToken);
        // The save runs only after the reconnect succeeded, so it applies at the new address; if
        // the wait throws, nothing is saved.
        await _commands.ExecuteAsync("Изменение LAN IP", [CommandBuilder.Save], 2, cancellationToken);
    }
}
