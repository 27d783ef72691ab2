using System.Text.RegularExpressions;

namespace GarroTra.Core.Transport;

/// <summary>
/// Turns raw terminal output into plain text: escape sequences (colours, cursor moves, title
/// changes) and stray control characters are removed, and line ends become "\n".
/// </summary>
public static class TerminalText
{
    private static readonly Regex Escape = new(@"\x1B(?:\[[0-?]*[ -/]*[@-~]|\][^\x07\x1B]*(?:\x07|\x1B\\)|[@-Z\\-_])", RegexOptions.Compiled);
    private static readonly Regex Control = new(@"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]", RegexOptions.Compiled);

    public static string Strip(string? raw)
    {
        var text = Escape.Replace(raw ?? string.Empty, string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        return Control.Replace(text, string.Empty);
    }
}
