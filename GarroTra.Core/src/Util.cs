/*
 * Small string and IPv4 helpers: decoding \x-escaped bytes as UTF-8, quoting text onto one line,
 * checking IPv4 addresses and contiguous masks, recognising a default route, and making text safe
 * for file names.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GarroTra.Core;

public static class Util {
    /// <summary>
    /// Each \xHH pair becomes one raw byte, and all other characters are re-encoded as UTF-8, with
    /// surrogate pairs kept together. The whole byte list is then decoded, so "a\x41b" gives "aAb".
    /// Input without "\x" is returned unchanged, and null is returned as empty.
    /// </summary>
    public static string DecodeEscapedUtf8(string value) {
        if (string.IsNullOrEmpty(value) || !value.Contains("\\x", StringComparison.OrdinalIgnoreCase)) return value ?? string.Empty;
        var bytes = new List<byte>(value.Length);
        for (var i = 0; i < value.Length;) {
            if (i + 3 < value.Length && value[i] == '\\' && (value[i + 1] == 'x' || value[i + 1] == 'X') && IsHex(value[i + 2]) && IsHex(value[i + 3])) {
                bytes.Add(Convert.ToByte(value.Substring(i + 2, 2), 16));
                i += 4;
                continue;
            }
            var length = char.IsSurrogatePair(value, i) ? 2 : 1;
            bytes.AddRange(Encoding.UTF8.GetBytes(value.Substring(i, length)));
            i += length;
        }
        try { return Encoding.UTF8.GetString(bytes.ToArray()); } catch { return value; }
    }

    public static string Quote(string value) {
        // Backslashes are escaped before quotes; the other order would double the backslash added
        // for each quote. For example, a"b\ becomes "a\"b\\".
        var v = SingleLine(value).Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
        return "\"" + v + "\"";
    }

    public static string SingleLine(string value) => (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// The four-part check rejects the shorthand forms that IPAddress.TryParse would accept, such
    /// as "10.1".
    /// </summary>
    public static bool IsValidIpv4(string value) => value?.Split('.').Length == 4 && IPAddress.TryParse(value, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;

    public static bool IsValidMask(string value) {
        if (value?.Split('.').Length != 4 || !IPAddress.TryParse(value, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        var n = (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        var inv = ~n;
        return (inv & (inv + 1)) == 0;
    }

    public static bool IsDefaultRoute(string network, string mask) =>
        network.Trim() == "0.0.0.0" && (mask.Trim() == "0.0.0.0" || mask.Trim() == "/0");

    /// <summary>
    /// Null becomes "router", and each invalid file-name character becomes "_". An empty string
    /// stays empty.
    /// </summary>
    public static string SafeFilePart(string value) {
        var invalid = Path.GetInvalidFileNameChars();
        return new string((value ?? "router").Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private static bool IsHex(char c) => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
}
