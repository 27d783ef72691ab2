namespace GarroTra.Core.Models;

/// <summary>
/// A remembered router connection. The password is not here: it lives in the credential store
/// under CredentialId, and so do the secrets among the main window's values.
/// </summary>
public sealed class RouterProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Новый профиль";
    public string Protocol { get; set; } = "http";
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 80;
    public string Username { get; set; } = "admin";
    public string CredentialId { get; set; } = string.Empty;
    public DateTime? LastSuccessfulConnectionUtc { get; set; }
    /// <summary>The main window's entered values by field name, without secrets.</summary>
    public Dictionary<string, string> WizardValues { get; set; } = new();
    public string BaseUrl => $"{Protocol}://{Host}:{Port}";
    public override string ToString() => $"{Name} ({BaseUrl})";
}

public sealed class AppSettings
{
    public Guid? LastProfileId { get; set; }
    public bool AutoConnectLastProfile { get; set; }
}
