/*
 * The router's state as discovery read it, used both as the plan's starting point and as the final
 * state read back after a run. Services compare against it rather than asking the router again:
 * route import diffs against Routes, and L2TP provisioning checks Interfaces and takes DeviceName
 * or Model from it. It is a snapshot, so changes made during a run are not reflected until it is
 * read again.
 */
namespace GarroTra.Core.Models;

/// <summary>
/// What discovery read from the router. Strings default to empty and lists to empty, so a value the
/// router did not report reads as empty rather than null.
/// </summary>
public sealed class RouterInfo
{
    public string Model { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    /// <summary>
    /// Firmware version string exactly as reported.
    /// </summary>
    public string QuatanoOsVersion { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public LanInfo Lan { get; set; } = new();
    /// <summary>
    /// Plain ids; CentralL2tpManagementService compares them case-insensitively to decide whether
    /// an L2TP interface is new and must be removed on rollback.
    /// </summary>
    public List<string> Interfaces { get; set; } = [];
    /// <summary>
    /// Richer per-interface data kept alongside the plain id list in Interfaces.
    /// </summary>
    public List<InterfaceDetail> InterfaceDetails { get; set; } = [];
    /// <summary>
    /// Separate from InternetConnections, which holds the full per-connection settings.
    /// </summary>
    public List<string> WanInterfaces { get; set; } = [];
    public List<InternetConnectionInfo> InternetConnections { get; set; } = [];
    public List<L2tpInterfaceInfo> L2tpInterfaces { get; set; } = [];
    /// <summary>
    /// The list BuildDiff and ApplySingleAsync search; routes whose Target is not the chosen
    /// interface are ignored there.
    /// </summary>
    public List<RouteInfo> Routes { get; set; } = [];
    public string DefaultGateway { get; set; } = string.Empty;
    public List<string> DnsServers { get; set; } = [];
    public List<string> DohServers { get; set; } = [];
    /// <summary>
    /// Interfaces on which provider DNS is already ignored, the counterpart of
    /// DnsOptions.IgnoreProviderDns.
    /// </summary>
    public List<string> ProviderDnsIgnoredInterfaces { get; set; } = [];
    public RemoteManagementState RemoteManagement { get; set; } = new();
    public TimeSyncState TimeSync { get; set; } = new();
    public List<AclBinding> AclBindings { get; set; } = [];
    public List<FirewallRuleInfo> FirewallRules { get; set; } = [];
    /// <summary>
    /// Raw config text, with the method that obtained it and any diagnostics from that read.
    /// </summary>
    public string RunningConfig { get; set; } = string.Empty;
    public string RunningConfigReadMethod { get; set; } = string.Empty;
    public string RunningConfigDiagnostics { get; set; } = string.Empty;
    public List<string> DiscoveryWarnings { get; set; } = [];
}

public sealed class LanInfo
{
    public string InterfaceId { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string Mask { get; set; } = string.Empty;
}

public sealed class InterfaceDetail
{
    public string Id { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Mask { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    /// <summary>
    /// Zero means no MTU value was read.
    /// </summary>
    public int Mtu { get; set; }
    public List<string> DnsServers { get; set; } = [];
    public bool IsUp { get; set; }
}

public sealed class InternetConnectionInfo
{
    public string InterfaceId { get; set; } = string.Empty;
    public string PhysicalInterface { get; set; } = string.Empty;
    public InternetConnectionMode Mode { get; set; }
    public string Description { get; set; } = string.Empty;
    public string DhcpHostname { get; set; } = string.Empty;
    public InternetIpv6Mode Ipv6Mode { get; set; }
    public string MacAddress { get; set; } = string.Empty;
    public int PhysicalMtu { get; set; }
    public int Mtu { get; set; }
    public string Address { get; set; } = string.Empty;
    public string Mask { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    /// <summary>
    /// Per-connection flags read from the router: IsGlobal and IsUp.
    /// </summary>
    public bool IsGlobal { get; set; }
    public bool IsUp { get; set; }
}

public sealed class L2tpInterfaceInfo
{
    public string Id { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsUp { get; set; }
    /// <summary>
    /// Address the L2TP interface holds; empty when none was reported.
    /// </summary>
    public string AssignedIp { get; set; } = string.Empty;
}

public sealed class RouteInfo
{
    public string Network { get; set; } = string.Empty;
    public string Mask { get; set; } = string.Empty;
    /// <summary>Interface id, or a gateway address for routes via a gateway.</summary>
    public string Target { get; set; } = string.Empty;
    /// <summary>
    /// A route counts as already correct only when Auto is set and Reject equals the requested
    /// exclusive flag; otherwise it is deleted and re-added.
    /// </summary>
    public bool Auto { get; set; }
    public bool Reject { get; set; }
    public string Description { get; set; } = string.Empty;
}

public sealed class RemoteManagementState
{
    public bool HttpServiceEnabled { get; set; }
    public bool HttpsEnabled { get; set; }
    public bool TelnetServiceEnabled { get; set; }
    public bool SshServiceEnabled { get; set; }
    /// <summary>
    /// Port defaults mirror RemoteManagementOptions, so a field the router did not report reads as
    /// the usual port.
    /// </summary>
    public int HttpPort { get; set; } = 80;
    public int HttpsPort { get; set; } = 443;
    public int TelnetPort { get; set; } = 23;
    public int SshPort { get; set; } = 22;
    public string WebSecurityLevel { get; set; } = string.Empty;
    public string TelnetSecurityLevel { get; set; } = string.Empty;
    public string SshSecurityLevel { get; set; } = string.Empty;
}

public sealed class TimeSyncState
{
    public List<string> NtpServers { get; set; } = [];
    /// <summary>
    /// Zero when the router reported no period, unlike TimeSyncOptions' default of 1440.
    /// </summary>
    public int SyncPeriodMinutes { get; set; }
    public bool LocalSntpServerEnabled { get; set; }
    public string CurrentTime { get; set; } = string.Empty;
    public string TimeZone { get; set; } = string.Empty;
}

public sealed class AclBinding
{
    public string InterfaceId { get; set; } = string.Empty;
    public string Acl { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
}

public sealed class FirewallRuleInfo
{
    public string Acl { get; set; } = string.Empty;
    /// <summary>
    /// Position of the rule within its ACL.
    /// </summary>
    public int Index { get; set; }
    /// <summary>
    /// Defaults to "permit" when no action is read.
    /// </summary>
    public string Action { get; set; } = "permit";
    public string Protocol { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string SourceMask { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
    public string DestinationMask { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
}
