using System.Security.Cryptography;
using System.Text;
using GarroTra.Core;
using GarroTra.Core.Security;

namespace GarroTra.WinForms;

/// <summary>
/// One file per credential id under the user's local app data folder GarroTra, protected with
/// Windows DPAPI for the current user.
/// </summary>
public sealed class DpapiCredentialStore : ICredentialStore
{
    private readonly string _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroTra", "Credentials");

    public void Save(string credentialId, string secret)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllBytes(PathOf(credentialId), ProtectedData.Protect(Encoding.UTF8.GetBytes(secret ?? string.Empty), null, DataProtectionScope.CurrentUser));
    }

    public string? Read(string credentialId)
    {
        var path = PathOf(credentialId);
        return File.Exists(path) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) : null;
    }

    /// <summary>Also deletes the secrets stored under "id.name", which belong to the same profile.</summary>
    public void Delete(string credentialId)
    {
        if (!Directory.Exists(_directory) || string.IsNullOrWhiteSpace(credentialId)) return;
        foreach (var file in Directory.GetFiles(_directory, Util.SafeFilePart(credentialId) + ".*")) File.Delete(file);
    }

    private string PathOf(string credentialId) => Path.Combine(_directory, Util.SafeFilePart(credentialId) + ".bin");
}
