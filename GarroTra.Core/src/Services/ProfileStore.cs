using System.Text;
using System.Text.Json;
using GarroTra.Core.Models;

namespace GarroTra.Core.Services;

/// <summary>
/// Profiles and settings as JSON files in the user's local app data folder GarroTra. A file that is
/// missing or unreadable reads as empty, so a damaged file never blocks the connection dialog.
/// </summary>
public sealed class ProfileStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _profilesPath;
    private readonly string _settingsPath;

    public ProfileStore(string? directory = null)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroTra");
        Directory.CreateDirectory(directory);
        _profilesPath = Path.Combine(directory, "profiles.json");
        _settingsPath = Path.Combine(directory, "settings.json");
    }

    public List<RouterProfile> LoadProfiles() => Read<List<RouterProfile>>(_profilesPath) ?? [];

    public void Upsert(RouterProfile profile)
    {
        var profiles = LoadProfiles();
        var index = profiles.FindIndex(x => x.Id == profile.Id);
        if (index >= 0) profiles[index] = profile; else profiles.Add(profile);
        Write(_profilesPath, profiles);
    }

    public void Delete(Guid id)
    {
        var profiles = LoadProfiles();
        profiles.RemoveAll(x => x.Id == id);
        Write(_profilesPath, profiles);
        var settings = LoadSettings();
        if (settings.LastProfileId == id) { settings.LastProfileId = null; settings.AutoConnectLastProfile = false; SaveSettings(settings); }
    }

    public AppSettings LoadSettings() => Read<AppSettings>(_settingsPath) ?? new();

    public void SaveSettings(AppSettings settings) => Write(_settingsPath, settings);

    private static T? Read<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), Json) : null; }
        catch (Exception ex) when (ex is JsonException or IOException) { return null; }
    }

    /// <summary>Written to a temporary file first, so an interrupted save keeps the old file.</summary>
    private static void Write<T>(string path, T value)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json), new UTF8Encoding(false));
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }
}
