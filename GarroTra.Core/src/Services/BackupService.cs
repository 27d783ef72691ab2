/*
 * Writes a router's running configuration to a timestamped text file in a GarroTra Backups folder
 * under the user's Documents and returns that file's path.
 */
using GarroTra.Core.Models;

namespace GarroTra.Core.Services;

public sealed class BackupService
{
    public string Save(RouterInfo state)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "GarroTra",
            "Backups");

        Directory.CreateDirectory(root);
        // A blank device name falls back to the model for the file-name prefix.
        var safeBase = Util.SafeFilePart(string.IsNullOrWhiteSpace(state.DeviceName) ? state.Model : state.DeviceName);
        var path = Path.Combine(root, $"{safeBase}_{DateTime.Now:yyyyMMdd_HHmmss_fff}_running-config.txt");
        File.WriteAllText(path, state.RunningConfig, new System.Text.UTF8Encoding(false));
        return path;
    }
}
