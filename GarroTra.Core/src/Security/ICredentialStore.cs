/*
 * Saves, reads and deletes secrets by id; Read may return null.
 */
namespace GarroTra.Core.Security;

public interface ICredentialStore
{
    void Save(string credentialId, string secret);
    string? Read(string credentialId);
    void Delete(string credentialId);
}
