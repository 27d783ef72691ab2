namespace GarroTra.Core;

/// <summary>
/// IPv4 arithmetic on dotted strings: network of an address, mask of a prefix, usable hosts.
/// </summary>
public static class Ipv4Network
{
    public static uint ToUInt(string address)
    {
        var b = System.Net.IPAddress.Parse(address.Trim()).GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    public static string FromUInt(uint value) => $"{value >> 24}.{(value >> 16) & 255}.{(value >> 8) & 255}.{value & 255}";

    public static string MaskFromPrefix(int prefix) => FromUInt(prefix <= 0 ? 0u : uint.MaxValue << (32 - Math.Min(prefix, 32)));

    public static string Network(string address, string mask) => FromUInt(ToUInt(address) & ToUInt(mask));

    /// <summary>
    /// Host addresses of the network in ascending order, without the network and broadcast
    /// addresses, at most <paramref name="limit"/> of them.
    /// </summary>
    public static IEnumerable<string> UsableHosts(string network, string mask, int limit)
    {
        var first = ToUInt(network) & ToUInt(mask);
        var broadcast = first | ~ToUInt(mask);
        for (var host = first + 1; host < broadcast && host - first <= (uint)limit; host++)
            yield return FromUInt(host);
    }
}
