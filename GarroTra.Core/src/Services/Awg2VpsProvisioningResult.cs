/*
 * Holds the tunnel name, client address, config, public key and server backup path from a
 * provisioning run. All of them default to empty strings.
 */
namespace GarroTra.Core.Services;

public sealed class Awg2VpsProvisioningResult
{
    public string TunnelName { get; set; } = string.Empty;
    public string ClientIp { get; set; } = string.Empty;
    public string ClientConfig { get; set; } = string.Empty;
    public string ClientPublicKey { get; set; } = string.Empty;
    public string ServerBackupPath { get; set; } = string.Empty;
}
