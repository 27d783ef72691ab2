using GarroTra.Core.Logging;
using GarroTra.Core.Models;

namespace GarroTra.Core.Services;

/// <summary>
/// Classifies raw Web/RCI error text; this is plain substring matching, so wording not covered here
/// is not recognized.
/// </summary>
public static class RciErrorClassifier
{
    public static bool IsEulaNotAccepted(string? raw)
    {
        return IsLegalDocumentsNotAccepted(raw);
    }

    public static bool IsLegalDocumentsNotAccepted(string? raw)
    {
        // Null, empty or whitespace input is never treated as a legal-document error.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string value = raw.Trim();
        return value.Contains("EULA not accepted", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("agreement not accepted", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("privacy notice", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("privacy agreement", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("DPN not accepted", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("dpn accept", StringComparison.OrdinalIgnoreCase) ||
            (value.Contains("лицензион", StringComparison.OrdinalIgnoreCase) && value.Contains("не принят", StringComparison.OrdinalIgnoreCase)) ||
            (value.Contains("конфиденциальност", StringComparison.OrdinalIgnoreCase) && value.Contains("не принят", StringComparison.OrdinalIgnoreCase)) ||
            (value.Contains("1179653", StringComparison.OrdinalIgnoreCase) && (value.Contains("eula", StringComparison.OrdinalIgnoreCase) || value.Contains("dpn", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Shown when automatic acceptance is not allowed; it describes the accept-save-retry sequence
    /// without running it.
    /// </summary>
    public static string EulaMessage => "Роутер отклонил изменение через Web/RCI, потому что не приняты обязательные юридические документы Quatano: уведомление о конфиденциальности устройства и/или лицензионное соглашение. " +
        "GarroTra может автоматически выполнить eula accept и dpn accept, сохранить конфигурацию и повторить заблокированную операцию. В текущем интерфейсе автоматическое принятие не было разрешено.";
}

public sealed class RemoteManagementApplyResult
{
    public int ActiveWebPort { get; init; }
    public string Warning { get; init; } = string.Empty;
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
}
