/*
 * Turns a route file into a set of router commands for one interface and sends them. ReadFile
 * parses and normalizes the lines, BuildDiff compares them with the routes discovery found on that
 * interface, and ApplyAsync turns the diff into delete and add commands sent in batches;
 * ApplySingleAsync does the same check for one route. The current routes come from a RouterInfo
 * snapshot, so the diff is only as fresh as the last discovery.
 */
using System.Text.RegularExpressions;
using GarroTra.Core.Commands;
using GarroTra.Core.Models;
using GarroTra.Core.Services;

namespace GarroTra.Core.Parsing;

/// <summary>
/// One parsed route; Network has its host bits already cleared.
/// </summary>
public sealed class ImportedRoute
{
    public string Network { get; init; } = string.Empty;
    public string Mask { get; init; } = string.Empty;
    /// <summary>
    /// Joins network and mask with "|"; used to drop duplicates and to decide which target routes
    /// the file no longer lists.
    /// </summary>
    public string Key => Network + "|" + Mask;
}

/// <summary>What an import does on the target interface: Fix is a route there with other flags, sent as delete + add.</summary>
public sealed class RouteDiff
{
    public List<ImportedRoute> Add { get; } = [];
    public List<ImportedRoute> Fix { get; } = [];
    public List<RouteInfo> Delete { get; } = [];
    public List<ImportedRoute> Keep { get; } = [];
}

/// <summary>Imports routes from a BAT/TXT/CIDR file onto one interface, and adds single routes.</summary>
public sealed class RouteImportService
{
    /// <summary>
    /// Case-insensitive; captures only the network and the value after "mask", so a gateway or
    /// metric that follows is ignored.
    /// </summary>
    private static readonly Regex BatLine = new(@"^route\s+(?:-p\s+)?add\s+(\S+)\s+mask\s+(\S+)", RegexOptions.IgnoreCase);
    /// <summary>
    /// A CIDR line; the prefix in group 2 is converted to a dotted mask below.
    /// </summary>
    private static readonly Regex CidrLine = new(@"^(\d+\.\d+\.\d+\.\d+)/(\d+)\b");
    /// <summary>
    /// Network and mask separated by whitespace.
    /// </summary>
    private static readonly Regex TxtLine = new(@"^(\d+\.\d+\.\d+\.\d+)\s+(\d+\.\d+\.\d+\.\d+)\b");
    private readonly CommandExecutionService _commands;

    public RouteImportService(CommandExecutionService commands) => _commands = commands;

    /// <summary>
    /// Reads <c>route [-p] add NET mask MASK GW …</c>, <c>NET MASK</c> and <c>NET/len</c> lines; other
    /// lines (echo, rem, comments) are skipped. Host bits are cleared, so 10.1.2.3/8 reads as 10.0.0.0.
    /// </summary>
    public static List<ImportedRoute> ReadFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new ArgumentException("Файл маршрутов не найден: " + path);
        var routes = new List<ImportedRoute>();
        // Counts every raw line, skipped ones too, so error messages name the real line in the
        // file.
        var number = 0;
        foreach (var raw in File.ReadAllLines(path))
        {
            number++;
            // Trimmed first because all three patterns are anchored at the start of the line.
            var line = raw.Trim();
            // The three patterns can't match the same line: a route-add line starts with "route",
            // and the other two differ in "/" versus whitespace after the address.
            var m = BatLine.Match(line);
            if (!m.Success) m = CidrLine.Match(line);
            if (!m.Success) m = TxtLine.Match(line);
            if (!m.Success) continue;
            var network = m.Groups[1].Value;
            var mask = m.Groups[2].Value;
            // An all-digit value is a prefix length, from a CIDR line or a "mask 24" route-add
            // line: 24 becomes 255.255.255.0. Values above 32 or too large for int are not
            // converted.
            if (m.Groups[2].Value.All(char.IsDigit))
                mask = int.TryParse(mask, out var prefix) && prefix <= 32 ? Ipv4Network.MaskFromPrefix(prefix) : string.Empty;
            // One bad line aborts the whole import, so nothing is applied from a partly wrong
            // file.
            if (!Util.IsValidIpv4(network) || !Util.IsValidMask(mask))
                throw new ArgumentException($"Файл маршрутов, строка {number}: некорректная сеть или маска «{line}».");
            routes.Add(new ImportedRoute { Network = Ipv4Network.Network(network, mask), Mask = mask });
        }
        if (routes.Count == 0)
            throw new ArgumentException("В файле маршрутов нет ни одной строки route add, «сеть маска» или «сеть/префикс».");
        return routes;
    }

    /// <summary>
    /// Sorts each wanted route into Add, Keep or Fix and, with deleteOld, lists the target's routes
    /// the file omits.
    /// </summary>
    public static RouteDiff BuildDiff(IEnumerable<RouteInfo> currentRoutes, IEnumerable<ImportedRoute> imported, string target, bool deleteOld, bool exclusive)
    {
        var diff = new RouteDiff();
        // Interface names are compared case-insensitively; the default route is dropped here, so
        // it is never kept, fixed or deleted.
        var onTarget = currentRoutes.Where(x => x.Target.Equals(target, StringComparison.OrdinalIgnoreCase) && !Util.IsDefaultRoute(x.Network, x.Mask)).ToList();
        // Duplicates by network and mask collapse to their first occurrence.
        var wanted = imported.GroupBy(x => x.Key).Select(x => x.First()).ToList();
        foreach (var route in wanted)
        {
            // Exact string comparison; this works because imported networks are normalized, but
            // the router's values must be in the same dotted form.
            var existing = onTarget.Where(x => x.Network == route.Network && x.Mask == route.Mask).ToList();
            // Example with exclusive off: no match goes to Add; one match with Auto on and Reject
            // off goes to Keep; a match with Reject on, Auto off, or two matches go to Fix.
            if (existing.Count == 0) diff.Add.Add(route);
            else if (existing.Count == 1 && existing[0].Auto && existing[0].Reject == exclusive) diff.Keep.Add(route);
            else diff.Fix.Add(route);
        }
        if (deleteOld)
        {
            var keys = wanted.Select(x => x.Key).ToHashSet();
            // Routes that are kept or fixed are in keys, so they are never deleted here.
            diff.Delete.AddRange(onTarget.Where(x => !keys.Contains(x.Network + "|" + x.Mask)));
        }
        return diff;
    }

    /// <summary>Deletes first, then fixes and adds, sent as batches of parse requests.</summary>
    public async Task ApplyAsync(RouteImportOptions options, RouterInfo state, CancellationToken cancellationToken)
    {
        var target = options.TargetInterface;
        // The file is read again at apply time, so edits made after planning take effect.
        var diff = BuildDiff(state.Routes, ReadFile(options.SourceFile), target, options.DeleteOldOnTarget, options.Exclusive);
        // Deletes come first, then Fix routes are deleted and, together with Add, added with the
        // requested flag; Keep produces no command.
        var commands = diff.Delete.Select(x => CommandBuilder.DeleteRoute(x.Network, x.Mask, target))
            .Concat(diff.Fix.Select(x => CommandBuilder.DeleteRoute(x.Network, x.Mask, target)))
            .Concat(diff.Fix.Concat(diff.Add).Select(x => CommandBuilder.AddRoute(x.Network, x.Mask, target, options.Exclusive)))
            .ToList();
        // Example: 120 commands with size 50 go out as 1–50, 51–100 and 101–120.
        var size = Math.Max(1, options.BatchSize);
        for (var i = 0; i < commands.Count; i += size)
        {
            // Each command is wrapped as a {"parse": command} entry, and one batch is a single
            // structured request.
            var batch = commands.Skip(i).Take(size).Select(x => new Dictionary<string, object?> { ["parse"] = x }).ToArray();
            await _commands.ExecuteStructuredAsync("Импорт маршрутов", batch, $"маршруты {i + 1}–{i + batch.Length} из {commands.Count} через {target}", cancellationToken);
        }
    }

    /// <summary>Adds one route behind an L2TP interface; a matching route is kept, one with other flags is replaced.</summary>
    public async Task ApplySingleAsync(L2tpRouteOptions options, RouterInfo state, CancellationToken cancellationToken)
    {
        // Exact match on network and mask, with no normalization, and a case-insensitive match on
        // the interface.
        var existing = state.Routes.Where(x => x.Network == options.Network && x.Mask == options.Mask && x.Target.Equals(options.L2tpInterface, StringComparison.OrdinalIgnoreCase)).ToList();
        // An existing route with Auto set and the same reject flag means nothing is sent.
        if (existing.Count == 1 && existing[0].Auto && existing[0].Reject == options.Exclusive) return;
        var commands = new List<string>();
        // The delete goes before the add so a route with other flags is replaced, not left in
        // place.
        if (existing.Count > 0) commands.Add(CommandBuilder.DeleteRoute(options.Network, options.Mask, options.L2tpInterface));
        commands.Add(CommandBuilder.AddRoute(options.Network, options.Mask, options.L2tpInterface, options.Exclusive, options.Description));
        await _commands.ExecuteAsync("Маршрут за L2TP", commands, 1, cancellationToken);
    }
}
