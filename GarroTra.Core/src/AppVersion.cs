/*
 * Holds the product's name, version strings, outside links and contact, and edition flags as
 * compile-time constants. FullDisplayVersion is the only computed member.
 */
namespace GarroTra.Core;

public static class AppVersion
{
    public const string ProductName = "GarroTra";
    public const string Version = "1.5.0";
    public const string DisplayVersion = "1.5.0";
    /// <summary>
    /// Built on each read from the display version, a dash and the edition name.
    /// </summary>
    public static string FullDisplayVersion => DisplayVersion + " — " + EditionName;

    public const string ProductPageUrl = "https://vendor.example/installer/";
    public const string UpdateManifestUrl = "https://vendor.example/installer/latest.json";
    public const string TelegramUrl = "https://t.me/example_channel";
    public const string BoostyUrl = "https://boosty.to/example_author";
    public const string SupportEmail = "support@vendor.example";

    public const bool IncludesAwgManager = true;
    public const string EditionName = "версия с AWG Manager";
    public const string EditionId = "full";
}
