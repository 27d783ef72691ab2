using System.Text.Json;
using GarroTra.Core.Commands;
using GarroTra.Core.Models;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// The managed firewall set: permit TCP, UDP and ICMP from any to any, in this order, in an ACL bound
/// inbound on the tunnel interface.
/// </summary>
public sealed class FirewallService
{
    private static readonly string[] ManagedProtocols = ["tcp", "udp", "icmp"];
    private readonly RciClient _rci;
    private readonly CommandExecutionService _commands;

    public FirewallService(RciClient rci, CommandExecutionService commands)
    {
        _rci = rci;
        _commands = commands;
    }

    /// <summary>
    /// The name the user gave; else the ACL already bound inbound on the interface; else
    /// KQI_&lt;interface letters and digits&gt;_IN.
    /// </summary>
    public static string ResolveAcl(FirewallOptions options, RouterInfo state)
    {
        if (!string.IsNullOrWhiteSpace(options.AclName)) return options.AclName.Trim();
        var bound = state.AclBindings.FirstOrDefault(x => x.InterfaceId.Equals(options.L2tpInterface, StringComparison.OrdinalIgnoreCase) && x.Direction == "in");
        if (bound is not null) return bound.Acl;
        var normalized = new string((options.L2tpInterface ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return "KQI_" + (normalized.Length == 0 ? "L2TP" : normalized) + "_IN";
    }

    public static bool IsManagedPermit(FirewallRuleInfo rule, string acl) =>
        rule.Acl.Equals(acl, StringComparison.OrdinalIgnoreCase) && rule.Action == "permit"
        && ManagedProtocols.Contains(rule.Protocol.ToLowerInvariant()) && string.IsNullOrWhiteSpace(rule.Port)
        && new[] { rule.Source, rule.SourceMask, rule.Destination, rule.DestinationMask }.All(x => x is "" or "0.0.0.0");

    /// <summary>The managed permits of the ACL, by index, are exactly TCP, UDP, ICMP.</summary>
    public static bool HasManagedSetInOrder(IEnumerable<FirewallRuleInfo> rules, string acl) =>
        rules.Where(x => IsManagedPermit(x, acl)).OrderBy(x => x.Index).Select(x => x.Protocol.ToLowerInvariant()).SequenceEqual(ManagedProtocols);

    /// <summary>Rules of every ACL with the router's own indexes, from GET /rci/access-list.</summary>
    public async Task<List<FirewallRuleInfo>> FetchIndexedRulesAsync(CancellationToken cancellationToken)
    {
        using var doc = JsonDocument.Parse(await _rci.GetAsync("access-list", cancellationToken));
        string S(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : string.Empty;
        return doc.RootElement.EnumerateArray().SelectMany(acl => acl.GetProperty("rule").EnumerateArray().Select(r => new FirewallRuleInfo
        {
            Acl = S(acl, "acl"), Index = r.GetProperty("index").GetInt32(), Action = S(r, "action"), Protocol = S(r, "protocol"),
            Source = S(r, "source"), SourceMask = S(r, "source-mask"), Destination = S(r, "destination"),
            DestinationMask = S(r, "destination-mask"), Port = S(r, "port")
        })).ToList();
    }

    /// <summary>
    /// Creates the set when it is not already there in order (a partial or disordered one is rebuilt),
    /// binds the ACL, and confirms by a re-read; or removes the managed permits and a KQI_ binding.
    /// </summary>
    public async Task ApplyAsync(FirewallOptions options, RouterInfo state, CancellationToken cancellationToken)
    {
        var acl = ResolveAcl(options, state);
        var rules = await FetchIndexedRulesAsync(cancellationToken);
        var bound = state.AclBindings.Any(x => x.InterfaceId.Equals(options.L2tpInterface, StringComparison.OrdinalIgnoreCase) && x.Acl.Equals(acl, StringComparison.OrdinalIgnoreCase) && x.Direction == "in");
        if (options.RemoveManagedSet || !HasManagedSetInOrder(rules, acl))
        {
            // From the highest index down, so the indexes of the rules still to delete stay valid.
            foreach (var rule in rules.Where(x => IsManagedPermit(x, acl)).OrderByDescending(x => x.Index))
                await _commands.ExecuteStructuredAsync("Firewall", CommandBuilder.DeleteFirewallRule(rule), $"ACL {acl}: удалить permit {rule.Protocol}", cancellationToken);
        }
        if (options.RemoveManagedSet)
        {
            if (bound && acl.StartsWith("KQI_", StringComparison.OrdinalIgnoreCase))
                await _commands.ExecuteAsync("Firewall", [CommandBuilder.UnbindAcl(options.L2tpInterface, acl)], 1, cancellationToken);
            if ((await FetchIndexedRulesAsync(cancellationToken)).Any(x => IsManagedPermit(x, acl)))
                throw new InvalidOperationException($"Управляемые правила ACL {acl} остались после удаления.");
            return;
        }
        if (!HasManagedSetInOrder(rules, acl))
            foreach (var protocol in ManagedProtocols)
                await _commands.ExecuteStructuredAsync("Firewall", CommandBuilder.AddFirewallRule(acl, protocol), $"ACL {acl}: permit {protocol}", cancellationToken);
        if (!bound)
            await _commands.ExecuteAsync("Firewall", [CommandBuilder.BindAcl(options.L2tpInterface, acl)], 1, cancellationToken);
        if (!HasManagedSetInOrder(await FetchIndexedRulesAsync(cancellationToken), acl))
            throw new InvalidOperationException($"ACL {acl}: правила TCP → UDP → ICMP не подтверждены после перечитывания.");
    }
}
