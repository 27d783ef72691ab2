/*
 * Configures and checks the WAN connection on a physical port. Validate screens the options.
 * ApplyAsync removes conflicting default routes and then runs the commands from
 * CommandBuilder.ConfigureInternet one at a time. Verify compares a re-read RouterInfo with the
 * options and returns the differences as text, and DescribeCurrent summarises the existing
 * connections on a port for display.
 */
using System.Text.RegularExpressions;
using GarroTra.Core.Commands;
using GarroTra.Core.Models;

namespace GarroTra.Core.Services;

public sealed class InternetApplyResult
{
    /// <summary>
    /// Holds the failed PPPoE connect attempts that ApplyAsync tolerated instead of throwing.
    /// </summary>
    public List<string> Warnings { get; } = [];
}

/// <summary>
/// WAN setup: DHCP, static address or PPPoE over a physical port, checked against a re-read.
/// </summary>
public sealed class InternetAccessService
{
    private readonly CommandExecutionService _commands;

    public InternetAccessService(CommandExecutionService commands) => _commands = commands;

    /// <summary>
    /// The MAC address is checked only in Manual mode and must be six colon-separated hex pairs.
    /// The DHCP hostname is checked only in DHCP mode and only when set. The static gateway is
    /// optional, and the PPPoE password must be non-empty and contain no whitespace.
    /// </summary>
    public static void Validate(InternetAccessOptions options)
    {
        if (!options.Enabled) return;
        if (!IsId(options.PhysicalInterface))
            throw new ArgumentException("Не выбран физический WAN-интерфейс.");
        if (options.MacAddressMode == MacAddressMode.Manual && !Regex.IsMatch(options.MacAddress ?? string.Empty, "^[0-9A-Fa-f]{2}(:[0-9A-Fa-f]{2}){5}$"))
            throw new ArgumentException("Некорректный MAC-адрес WAN.");
        if (options.Mode == InternetConnectionMode.Dhcp && !string.IsNullOrWhiteSpace(options.DhcpHostname) && !Regex.IsMatch(options.DhcpHostname, "^[A-Za-z0-9.-]+$"))
            throw new ArgumentException("Имя хоста DHCP может содержать только латинские буквы, цифры, точку и дефис.");
        if (options.Mode == InternetConnectionMode.Static)
        {
            if (!Util.IsValidIpv4(options.StaticIp) || !Util.IsValidMask(options.StaticMask))
                throw new ArgumentException("Некорректный статический IP-адрес или маска WAN.");
            if (!string.IsNullOrWhiteSpace(options.StaticGateway) && !Util.IsValidIpv4(options.StaticGateway))
                throw new ArgumentException("Некорректный шлюз WAN.");
        }
        if (options.Mode == InternetConnectionMode.Pppoe)
        {
            if (!IsId(options.PppoeInterfaceId))
                throw new ArgumentException("Некорректное имя PPPoE-интерфейса.");
            if (!IsId(options.PppoeUsername) || string.IsNullOrEmpty(options.PppoePassword) || options.PppoePassword.Any(char.IsWhiteSpace))
                throw new ArgumentException("Для PPPoE нужны логин и пароль без пробелов.");
        }
    }

    /// <summary>
    /// Every setting command must succeed; only the PPPoE <c>connect</c> may fail, and then only as
    /// a warning when the user allowed continuing. A mode other than static drops the static
    /// default routes out of the port.
    /// </summary>
    public async Task<InternetApplyResult> ApplyAsync(InternetAccessOptions options, RouterInfo state, CancellationToken cancellationToken)
    {
        Validate(options);
        var result = new InternetApplyResult();
        // Default routes whose description is this port are removed before the new commands run,
        // so a gateway from an earlier static setup does not stay behind.
        if (options.Mode != InternetConnectionMode.Static)
            foreach (var route in state.Routes.Where(r => Util.IsDefaultRoute(r.Network, r.Mask) && r.Description.Equals(options.PhysicalInterface, StringComparison.OrdinalIgnoreCase)))
                await _commands.ExecuteAsync("Доступ в интернет", [$"no ip route default {route.Target} {route.Description}"], 1, cancellationToken);
        foreach (var command in CommandBuilder.ConfigureInternet(options))
        {
            // Each command runs in its own batch, so a failing connect can be caught alone. Any
            // other failure propagates and skips the commands after it.
            try { await _commands.ExecuteAsync("Доступ в интернет", [command], 1, cancellationToken); }
            catch (InvalidOperationException ex) when (options.ContinueIfUnavailable && options.Mode == InternetConnectionMode.Pppoe && command.EndsWith(" connect", StringComparison.Ordinal))
            {
                result.Warnings.Add("PPPoE-сессия не установлена: " + Util.SingleLine(ex.Message));
            }
        }
        return result;
    }

    /// <summary>Empty when the re-read state matches the options, else what differs.</summary>
    public static string Verify(InternetAccessOptions options, RouterInfo state)
    {
        // A PPPoE connection is found by its own interface id; the other modes are found by the
        // port.
        var id = options.Mode == InternetConnectionMode.Pppoe ? options.PppoeInterfaceId : options.PhysicalInterface;
        var c = state.InternetConnections.FirstOrDefault(x => x.InterfaceId.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (c is null) return $"подключение {id} не найдено в running-config";
        var errors = new List<string>();
        if (c.Mode != options.Mode) errors.Add($"режим {c.Mode} вместо {options.Mode}");
        if (!c.PhysicalInterface.Equals(options.PhysicalInterface, StringComparison.OrdinalIgnoreCase)) errors.Add("порт " + c.PhysicalInterface);
        // Address, mask and gateway are compared as exact strings.
        if (options.Mode == InternetConnectionMode.Static && (c.Address != options.StaticIp || c.Mask != options.StaticMask))
            errors.Add($"адрес {c.Address} {c.Mask}");
        if (options.Mode == InternetConnectionMode.Static && !string.IsNullOrWhiteSpace(options.StaticGateway) && c.Gateway != options.StaticGateway)
            errors.Add("шлюз " + Fallback(c.Gateway));
        if (options.Mode == InternetConnectionMode.Pppoe && c.Username != options.PppoeUsername) errors.Add("логин PPPoE " + Fallback(c.Username));
        if (c.IsGlobal != options.UseForInternet) errors.Add(c.IsGlobal ? "интерфейс используется для интернета" : "интерфейс не используется для интернета");
        if (options.BringUp && !c.IsUp) errors.Add("интерфейс не поднят");
        var detail = state.InterfaceDetails.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        // A missing interface detail does not count as a failed session; only a detail with IsUp
        // false does.
        if (options.Mode == InternetConnectionMode.Pppoe && options.BringUp && detail is { IsUp: false }) errors.Add("PPPoE-сессия не установлена");
        return string.Join("; ", errors);
    }

    public static string DescribeCurrent(RouterInfo state, string physicalInterface)
    {
        // Connections match by their port or by their own id, so a PPPoE interface running over
        // the port is listed too.
        var connections = state.InternetConnections.Where(x => x.PhysicalInterface.Equals(physicalInterface, StringComparison.OrdinalIgnoreCase)
                                                              || x.InterfaceId.Equals(physicalInterface, StringComparison.OrdinalIgnoreCase)).ToList();
        if (connections.Count == 0) return "Подключение к интернету на этом интерфейсе не настроено.";
        return string.Join(Environment.NewLine, connections.Select(c =>
            (c.Mode == InternetConnectionMode.Pppoe ? $"{c.InterfaceId} через {c.PhysicalInterface}: PPPoE, логин {Fallback(c.Username)}" : $"{c.InterfaceId}: {c.Mode}")
            + $"; адрес {Fallback(c.Address)}{(c.Mask.Length > 0 ? " " + c.Mask : string.Empty)}; шлюз {Fallback(c.Gateway)}"
            + (c.IsGlobal ? "; для интернета" : string.Empty) + (c.IsUp ? "; включён" : "; выключен")));
    }

    /// <summary>
    /// Rejects blank values and values with inner whitespace; leading and trailing spaces pass
    /// because of Trim.
    /// </summary>
    private static bool IsId(string value) => !string.IsNullOrWhiteSpace(value) && !value.Trim().Any(char.IsWhiteSpace);
    private static string Fallback(string value) => string.IsNullOrWhiteSpace(value) ? "не определён" : value;
}
