/*
 * Plain settings objects that carry the user's choices into the provisioning services. Every
 * section is created non-null, so callers can read any of them without a null check, and each one
 * only matters when its Enabled flag is set. The objects are mutable and not only read: the
 * central L2TP provisioning writes generated or discovered values back into L2tpOptions, so later
 * steps given the same instance see them. Defaults here are the values used when the user leaves a
 * field untouched.
 */
namespace GarroTra.Core.Models;

/// <summary>
/// Everything the user chose in the main window; each section is off unless its Enabled is set.
/// </summary>
public sealed class ProvisioningOptions
{
    /// <summary>
    /// Initialized with new() like every section, so a section the user never touched is present
    /// but disabled.
    /// </summary>
    public AdminPasswordOptions AdminPassword { get; set; } = new();
    public LanOptions Lan { get; set; } = new();
    public InternetAccessOptions Internet { get; set; } = new();
    public L2tpOptions L2tp { get; set; } = new();
    public WireGuardManagementOptions WireGuardManagement { get; set; } = new();
    public DnsOptions Dns { get; set; } = new();
    public FirewallOptions Firewall { get; set; } = new();
    public RemoteManagementOptions RemoteManagement { get; set; } = new();
    public TimeSyncOptions TimeSync { get; set; } = new();
    public OpkgOptions Opkg { get; set; } = new();
    public RootPasswordOptions RootPassword { get; set; } = new();
    public AwgManagerOptions AwgManager { get; set; } = new();
    public DistributionOptions Distribution { get; set; } = new();
    public RouteImportOptions Routes { get; set; } = new();
    public L2tpRouteOptions L2tpRoute { get; set; } = new();
}

public sealed class AdminPasswordOptions
{
    public bool Enabled { get; set; }
    public string Username { get; set; } = "admin";
    public string NewPassword { get; set; } = string.Empty;
}

public sealed class LanOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Default interface name used when the user does not pick another LAN interface.
    /// </summary>
    public string InterfaceId { get; set; } = "Bridge0";
    public string NewIp { get; set; } = string.Empty;
    public string NewMask { get; set; } = "255.255.255.0";
}

public sealed class InternetAccessOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Enum default (its zero value) applies until a mode is chosen.
    /// </summary>
    public InternetConnectionMode Mode { get; set; }
    public string PhysicalInterface { get; set; } = string.Empty;
    public string? Description { get; set; }
    public InternetIpv6Mode Ipv6Mode { get; set; }
    public MacAddressMode MacAddressMode { get; set; }
    public string MacAddress { get; set; } = string.Empty;
    public int PhysicalMtu { get; set; }
    public string DhcpHostname { get; set; } = string.Empty;
    public string StaticIp { get; set; } = string.Empty;
    public string StaticMask { get; set; } = string.Empty;
    public string StaticGateway { get; set; } = string.Empty;
    /// <summary>
    /// Used only for a PPPoE connection; defaults to the first PPPoE interface name.
    /// </summary>
    public string PppoeInterfaceId { get; set; } = "PPPoE0";
    public string PppoeUsername { get; set; } = string.Empty;
    public string PppoePassword { get; set; } = string.Empty;
    public string? PppoeService { get; set; }
    public int Mtu { get; set; }
    /// <summary>
    /// Unlike most flags, these three start on, so a plain Internet setup is brought up, used for
    /// Internet and checked after it is applied.
    /// </summary>
    public bool UseForInternet { get; set; } = true;
    public bool BringUp { get; set; } = true;
    public bool VerifyAfterApply { get; set; } = true;
    public bool ContinueIfUnavailable { get; set; }
}

public sealed class L2tpOptions
{
    public bool Enabled { get; set; }
    public string InterfaceId { get; set; } = "L2TP0";
    public string? Description { get; set; }
    /// <summary>
    /// Empty with ProvisionOnCentral set: filled with the trimmed CentralHost during central
    /// provisioning.
    /// </summary>
    public string Server { get; set; } = string.Empty;
    /// <summary>
    /// Empty with ProvisionOnCentral set: becomes "kqi-" plus the lower-cased device name (or
    /// model, if there is no name), with every run of other characters turned into "-"; "Office GW
    /// 2" gives kqi-office-gw-2.
    /// </summary>
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Empty with ProvisionOnCentral set: replaced by 12 random bytes in Base64, a 16-character
    /// password.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Empty with ProvisionOnCentral set: read from the central config's "crypto ike key
    /// &lt;map&gt;" line; provisioning fails if that line is missing.
    /// </summary>
    public string Psk { get; set; } = string.Empty;
    public int Mtu { get; set; }
    public bool UseForInternet { get; set; }
    public bool AutoConnect { get; set; } = true;
    /// <summary>
    /// Gates the whole central part: validation, the SSH session, account creation and the
    /// management routes and firewall.
    /// </summary>
    public bool ProvisionOnCentral { get; set; }
    public string CentralHost { get; set; } = string.Empty;
    public string CentralUser { get; set; } = "admin";
    public string CentralPassword { get; set; } = string.Empty;
    /// <summary>
    /// Checked together with CentralHost and CentralPassword before any connection is made.
    /// </summary>
    public int CentralSshPort { get; set; } = 22;
    /// <summary>Empty: the first address of the server's virtual-ip range that no static binding holds.</summary>
    public string CentralStaticIp { get; set; } = string.Empty;
    /// <summary>
    /// Empty: the first config line that is exactly "crypto map NAME" supplies the name. Whitespace
    /// anywhere in it fails validation.
    /// </summary>
    public string CentralCryptoMap { get; set; } = string.Empty;
    /// <summary>
    /// Validated only when ConfigureManagementRoutes is on; used as the network routed into this
    /// router's L2TP interface.
    /// </summary>
    public string CentralLanNetwork { get; set; } = string.Empty;
    public string CentralLanMask { get; set; } = string.Empty;
    /// <summary>
    /// Works on both sides: a route to CentralLanNetwork here, and a route on the central router to
    /// this LAN via the client's tunnel address.
    /// </summary>
    public bool ConfigureManagementRoutes { get; set; }
    public bool ConfigureManagementFirewall { get; set; }
    /// <summary>
    /// Has an effect only together with ConfigureManagementRoutes, since the central "no
    /// isolate-private" command runs inside that branch.
    /// </summary>
    public bool AllowPrivateToPrivateRouting { get; set; }
}

public sealed class WireGuardManagementOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// "auto" is a keyword, distinct from a real interface id.
    /// </summary>
    public string ClientInterfaceId { get; set; } = "auto";
    /// <summary>Shown before the management marker in the client interface's description.</summary>
    public string RemoteConnectionName { get; set; } = string.Empty;
    /// <summary>Empty: KQI-&lt;device name&gt;.</summary>
    public string CentralPeerName { get; set; } = string.Empty;
    public string CentralRouteName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults of 1420 and 25 apply unless the user changes them.
    /// </summary>
    public int Mtu { get; set; } = 1420;
    public int PersistentKeepalive { get; set; } = 25;
    /// <summary>
    /// Primary SSH target; CentralFallbackHost is tried only when this one is unreachable.
    /// </summary>
    public string CentralHost { get; set; } = string.Empty;
    /// <summary>Tried when CentralHost can't be reached over SSH.</summary>
    public string CentralFallbackHost { get; set; } = string.Empty;
    public string CentralUser { get; set; } = "admin";
    public string CentralPassword { get; set; } = string.Empty;
    public int CentralSshPort { get; set; } = 22;
    /// <summary>Empty: the central WireGuard interface whose listen port is CentralListenPort.</summary>
    public string CentralInterface { get; set; } = string.Empty;
    /// <summary>
    /// Also used to find the central interface when CentralInterface is left empty.
    /// </summary>
    public int CentralListenPort { get; set; } = 51820;
    /// <summary>"auto": the subnet of the central interface's address.</summary>
    public string TunnelSubnet { get; set; } = "auto";
    public string TunnelMask { get; set; } = string.Empty;
    /// <summary>Off: only this router's side; the central router is read, not changed.</summary>
    public bool CreateCentralPeer { get; set; } = true;
    /// <summary>
    /// Network and mask of the central side's LAN, paired like the L2TP section's fields.
    /// </summary>
    public string CentralLanNetwork { get; set; } = string.Empty;
    public string CentralLanMask { get; set; } = string.Empty;
    public bool ConfigureRoutes { get; set; }
    public bool ConfigureFirewall { get; set; }
    public bool AllowPrivateToPrivateRouting { get; set; }
    /// <summary>
    /// Enables the VPS part; the Vps* fields below matter only when it is on, and several default
    /// to "auto" or to fixed names.
    /// </summary>
    public bool ProvisionAwg2OnVps { get; set; }
    public string Awg2TunnelName { get; set; } = string.Empty;
    public string VpsHost { get; set; } = string.Empty;
    public int VpsSshPort { get; set; } = 22;
    public string VpsUsername { get; set; } = "root";
    public string VpsPassword { get; set; } = string.Empty;
    public string VpsContainer { get; set; } = "amnezia-awg2";
    public string VpsInterface { get; set; } = "awg0";
    public string VpsServerConfigPath { get; set; } = string.Empty;
    public string VpsVpnSubnet { get; set; } = "auto";
    public string VpsVpnMask { get; set; } = string.Empty;
    public string VpsEndpoint { get; set; } = "auto";
}

public sealed class DnsOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Empty list by default, never null.
    /// </summary>
    public List<string> DohUrls { get; set; } = [];
    public string WanInterface { get; set; } = string.Empty;
    /// <summary>
    /// Pairs with WanInterface: the interface whose provider-supplied DNS is to be ignored.
    /// </summary>
    public bool IgnoreProviderDns { get; set; }
}

public sealed class FirewallOptions
{
    public bool Enabled { get; set; }
    public string L2tpInterface { get; set; } = string.Empty;
    public string AclName { get; set; } = string.Empty;
    public bool RemoveManagedSet { get; set; }
}

public sealed class RemoteManagementOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Port defaults match RemoteManagementState's defaults, so unchanged values equal what the
    /// router is assumed to have.
    /// </summary>
    public int HttpPort { get; set; } = 80;
    public int HttpsPort { get; set; } = 443;
    public int TelnetPort { get; set; } = 23;
    public int SshPort { get; set; } = 22;
    public RemoteWebAccessMode WebAccess { get; set; }
    public bool TelnetFromInternet { get; set; }
    public bool SshFromInternet { get; set; }
}

public sealed class TimeSyncOptions
{
    public bool Enabled { get; set; }
    public List<string> NtpServers { get; set; } = [];
    public bool ReplaceServers { get; set; } = true;
    /// <summary>
    /// 1440 minutes is one day.
    /// </summary>
    public int SyncPeriodMinutes { get; set; } = 1440;
    /// <summary>
    /// Nullable, unlike the other flags, so it has a third value, unset, besides on and off.
    /// </summary>
    public bool? LocalSntpServerEnabled { get; set; }
}

public sealed class OpkgOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Default storage location written as "OPKG:/".
    /// </summary>
    public string Storage { get; set; } = "OPKG:/";
    public EntwareArchitecture Architecture { get; set; }
    public string CustomInstallerUrl { get; set; } = string.Empty;
    public bool UpdatePackageIndex { get; set; }
    /// <summary>
    /// Upper bound, in minutes, for waiting; 15 by default, like AwgManagerOptions.WaitMinutes.
    /// </summary>
    public int WaitMinutes { get; set; } = 15;
}

public sealed class RootPasswordOptions
{
    public bool Enabled { get; set; }
    public string NewPassword { get; set; } = string.Empty;
    /// <summary>
    /// 222 by default, the same port DistributionOptions.SshPort defaults to.
    /// </summary>
    public int SshPort { get; set; } = 222;
    public bool VerifyLogin { get; set; } = true;
}

public sealed class AwgManagerOptions
{
    public bool Enabled { get; set; }
    public bool ThirdPartyConsent { get; set; }
    public bool InstallOrUpdate { get; set; } = true;
    public bool StartAfterInstall { get; set; } = true;
    public bool CompatibilityHttpMode { get; set; }
    public int WaitMinutes { get; set; } = 15;
}

public sealed class DistributionOptions
{
    public bool Enabled { get; set; }
    public string Name { get; set; } = string.Empty;
    public DistributionInstallMode Mode { get; set; }
    public string RemoteDirectory { get; set; } = "/opt/tmp";
    public string VerifyCommand { get; set; } = string.Empty;
    /// <summary>
    /// Distribution defaults to requiring the package system but not the AWG manager.
    /// </summary>
    public bool RequiresOpkg { get; set; } = true;
    public bool RequiresAwgManager { get; set; }
    /// <summary>
    /// Pairs with SshPassword: the SSH login password is either the new root password or the one
    /// given here.
    /// </summary>
    public bool UseNewRootPassword { get; set; }
    public string SshPassword { get; set; } = string.Empty;
    public string SshUser { get; set; } = "root";
    public int SshPort { get; set; } = 222;
    /// <summary>Files per router architecture; the universal one serves any architecture without its own.</summary>
    public string Aarch64File { get; set; } = string.Empty;
    public string Armv7File { get; set; } = string.Empty;
    public string MipselFile { get; set; } = string.Empty;
    public string MipsFile { get; set; } = string.Empty;
    public string UniversalFile { get; set; } = string.Empty;
    /// <summary>Relative to RemoteDirectory; empty (or "{extractedDir}") means {archiveBase}.</summary>
    public string ExtractedDirectory { get; set; } = string.Empty;
    public string InstallerPath { get; set; } = "install.sh";
    /// <summary>Shell lines run as root after the upload (and after the installer in archive mode).</summary>
    public string Commands { get; set; } = string.Empty;
    public bool SkipSamePackage { get; set; } = true;
    public bool RemoveUploadedFile { get; set; } = true;
    /// <summary>
    /// Minutes allowed for the distribution install; 20 by default.
    /// </summary>
    public int TimeoutMinutes { get; set; } = 20;
}

public sealed class RouteImportOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Must name an existing file; ReadFile throws otherwise, and also when no line in it parses as
    /// a route.
    /// </summary>
    public string SourceFile { get; set; } = string.Empty;
    public string TargetInterface { get; set; } = string.Empty;
    /// <summary>
    /// Removes routes on TargetInterface that the file does not list; a default route on that
    /// interface is never touched.
    /// </summary>
    public bool DeleteOldOnTarget { get; set; }
    /// <summary>
    /// Used as the route's reject flag: an existing route is kept only when its Reject value equals
    /// this.
    /// </summary>
    public bool Exclusive { get; set; }
    /// <summary>
    /// Commands per request; ApplyAsync raises 0 or negative values to 1.
    /// </summary>
    public int BatchSize { get; set; } = 50;
}

public sealed class L2tpRouteOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Compared as exact strings with the router's routes, so it must be written the way discovery
    /// reports it.
    /// </summary>
    public string Network { get; set; } = string.Empty;
    public string Mask { get; set; } = string.Empty;
    public string L2tpInterface { get; set; } = string.Empty;
    public bool Exclusive { get; set; }
    /// <summary>
    /// Passed to the added route only; it plays no part in deciding whether an existing route
    /// already matches.
    /// </summary>
    public string? Description { get; set; }
}
