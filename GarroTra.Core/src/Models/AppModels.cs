/*
 * Option enumerations for the setup commands; CommandBuilder treats any InternetConnectionMode
 * other than Dhcp or Static as PPPoE.
 */
namespace GarroTra.Core.Models;

public enum EntwareArchitecture { Auto, Aarch64, Mipsel, Mips, Custom }
public enum DistributionInstallMode { ArchiveAndInstaller, FileAndCommand, CommandsOnly }
public enum InternetConnectionMode { Dhcp = 0, Static = 1, Pppoe = 2 }
public enum PlanStepStatus { Pending, Running, Success, Warning, Failed, Skipped }
public enum InternetIpv6Mode { Disabled, Automatic }
public enum MacAddressMode { Default, Manual }
public enum RemoteWebAccessMode { Disabled, HttpsOnly, HttpAndHttps }
