/*
 * A plain data holder with a flag for whether the central user was created, plus client,
 * central-host, remote LAN and backup-path strings that default to empty rather than null.
 */
namespace GarroTra.Core.Services;

public sealed class L2tpManagementResult
{
    public bool CentralUserCreated { get; set; }

    public string ClientInterface { get; set; } = string.Empty;

    public string ClientTunnelIp { get; set; } = string.Empty;

    public string CentralHost { get; set; } = string.Empty;

    public string RemoteLanNetwork { get; set; } = string.Empty;

    public string RemoteLanMask { get; set; } = string.Empty;

    public string CentralBackupPath { get; set; } = string.Empty;
}
