#if NETFRAMEWORK
namespace GarroTra.Core;

/// <summary>
/// The one newer string call that the Polyfill package leaves out on .NET Framework; an ordinal
/// Replace is what string.Replace(string, string) already does there.
/// </summary>
internal static class StringReplacePolyfill
{
    public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparison) =>
        comparison == StringComparison.Ordinal ? value.Replace(oldValue, newValue) : throw new NotSupportedException(comparison.ToString());
}
#endif
