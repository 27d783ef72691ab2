/*
 * Mutable result object holding install, running and health flags, plus version, architecture,
 * port, transport and an optional warning text.
 */
namespace GarroTra.Core.Services;

public sealed class AwgManagerApplyResult
{
    public bool Installed { get; set; }
    public bool Running { get; set; }
    public bool HealthOk { get; set; }
    /// <summary>
    /// A warning made only of whitespace counts as none, so the default empty Warning gives false.
    /// </summary>
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
    public string Version { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public int Port { get; set; } = 2222;
    public string Transport { get; set; } = string.Empty;
    public string Warning { get; set; } = string.Empty;
}
