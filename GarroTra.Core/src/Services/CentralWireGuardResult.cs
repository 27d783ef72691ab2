/*
 * A plain mutable holder of nine string values describing a client and central tunnel setup; each
 * starts empty, so a value that was never set reads as an empty string, not null.
 */
namespace GarroTra.Core.Services
{
    public sealed class CentralWireGuardResult
    {
        public string ClientInterface { get; set; } = string.Empty;
        public string CentralInterface { get; set; } = string.Empty;
        public string CentralPeerName { get; set; } = string.Empty;
        public string ClientTunnelIp { get; set; } = string.Empty;
        public string CentralTunnelIp { get; set; } = string.Empty;
        public string CentralEndpoint { get; set; } = string.Empty;
        /// <summary>
        /// The network and its mask are kept as two separate strings, and nothing here checks their
        /// format.
        /// </summary>
        public string RemoteLanNetwork { get; set; } = string.Empty;
        public string RemoteLanMask { get; set; } = string.Empty;
        public string CentralBackupPath { get; set; } = string.Empty;
    }
}
