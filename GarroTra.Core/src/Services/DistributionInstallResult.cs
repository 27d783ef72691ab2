/*
 * A plain mutable result holder: every text property starts as an empty string and every flag
 * starts false.
 */
namespace GarroTra.Core.Services;

public sealed class DistributionInstallResult
{
    public string Name { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public string LocalFile { get; set; } = string.Empty;
    public string RemoteFile { get; set; } = string.Empty;
    public string Transport { get; set; } = string.Empty;
    /// <summary>
    /// These flags default to false, so any flag left unset reads as not having happened.
    /// </summary>
    public bool EntwareSshRecovered { get; set; }
    public bool Verified { get; set; }
    public bool SkippedAsAlreadyInstalled { get; set; }
    public string RootPasswordMethod { get; set; } = string.Empty;
    public string PackageSha256 { get; set; } = string.Empty;
}
