/*
 * Copies the router snapshot held in _state into the form's controls and keeps the dependent
 * controls' enabled state and status texts in step with the user's choices. PopulateFromState is
 * the entry point: it fills every combo list, seeds editable fields once when called with initial
 * set, and then calls the smaller Update and Load helpers in a fixed order. Those helpers read
 * _state together with the current control values, so each can also run on its own. Changes are
 * made with the shared _restoringUi flag raised and cleared again in a finally block, even when a
 * step throws.
 */
using GarroTra.Core;
using GarroTra.Core.Models;
using GarroTra.Core.Services;

namespace GarroTra.WinForms;

public sealed partial class MainForm : Form
{
    private void PopulateFromState(bool initial)
    {
        // The flag stays raised for the whole refresh so that anything consulting _restoringUi
        // sees these programmatic changes as a restore rather than user edits.
        _restoringUi = true;
        try
        {
            _connection.Text = "● Подключено";
            _connection.ForeColor = Color.DarkGreen;
            // Falls back to the profile's host when the snapshot has no LAN address, so the label
            // always shows the address in use.
            _currentIp.Text = "IP: " + (_state.Lan.IpAddress.Length > 0 ? _state.Lan.IpAddress : _profile.Host);
            _model.Text = "Модель: " + Fallback(_state.Model);
            _version.Text = "QuatanoOS: " + Fallback(_state.QuatanoOsVersion);
            // Merges the plain interface names with the ids from the detailed records, keeping
            // order and the first spelling of names that differ only in case.
            var interfaces = _state.Interfaces
                .Concat(_state.InterfaceDetails.Select(x => x.Id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // On the first fill the router's current LAN interface is selected; on later refreshes
            // the user's current text is kept.
            FillComboPreserve(_lanInterface, interfaces, initial ? _state.Lan.InterfaceId : _lanInterface.Text);
            // Only interfaces whose names start with "Wireguard" are offered, and "auto" is always
            // placed first and chosen on the first fill.
            var wgInterfaces = interfaces.Where(x => x.StartsWith("Wireguard", StringComparison.OrdinalIgnoreCase)).ToList();
            FillComboPreserve(
                _wgClientInterface,
                new[] { "auto" }.Concat(wgInterfaces),
                initial ? "auto" : _wgClientInterface.Text);
            var l2tpInterfaces = _state.L2tpInterfaces.Select(x => x.Id).ToList();
            // A not-yet-used L2TP id is appended to the list so the user can create a new tunnel.
            // With no existing tunnels, that new id becomes the initial selection in all three
            // combos.
            var nextL2tp = NextL2tpId(l2tpInterfaces);
            FillComboPreserve(_l2tpId, l2tpInterfaces.Append(nextL2tp), initial ? l2tpInterfaces.FirstOrDefault() ?? nextL2tp : _l2tpId.Text);
            FillComboPreserve(_singleRouteInterface, l2tpInterfaces.Append(nextL2tp), initial ? l2tpInterfaces.FirstOrDefault() ?? nextL2tp : _singleRouteInterface.Text);
            FillComboPreserve(_firewallInterface, l2tpInterfaces.Append(nextL2tp), initial ? l2tpInterfaces.FirstOrDefault() ?? nextL2tp : _firewallInterface.Text);
            FillComboPreserve(_dnsWan, _state.WanInterfaces, initial ? _state.WanInterfaces.FirstOrDefault() : _dnsWan.Text);
            FillComboPreserve(_internetPhysical, _state.WanInterfaces.Concat(interfaces), initial ? _state.WanInterfaces.FirstOrDefault() : _internetPhysical.Text);
            // Route targets that are not IPv4 addresses, that is, interface names from existing
            // routes, are added so that such routes can still be selected.
            var routeTargets = interfaces
                .Concat(l2tpInterfaces)
                .Concat(_state.WanInterfaces)
                .Concat(_state.Routes.Select(x => x.Target).Where(x => !Util.IsValidIpv4(x)));
            FillComboPreserve(_routesTarget, routeTargets, initial ? l2tpInterfaces.FirstOrDefault() ?? _state.WanInterfaces.FirstOrDefault() : _routesTarget.Text);
            // Seeds fields from the router only on the first fill. Text boxes are filled only
            // while empty, so typed input survives, but checkboxes, selectors and ports are
            // overwritten.
            if (initial)
            {
                if (_lanNewIp.Text.Length == 0) _lanNewIp.Text = _state.Lan.IpAddress;
                if (_lanNewMask.Text.Length == 0) _lanNewMask.Text = _state.Lan.Mask;
                if (_dohUrls.Text.Length == 0) _dohUrls.Text = string.Join(Environment.NewLine, _state.DohServers);
                // Relies on _dnsWan having been filled above, so this line must stay after that
                // combo is set.
                _ignoreProviderDns.Checked = _state.ProviderDnsIgnoredInterfaces.Contains(_dnsWan.Text.Trim(), StringComparer.OrdinalIgnoreCase);
                // "public ssl" is tested before "public" because it also starts with "public". For
                // example, "public ssl" gives index 1, "public" gives 2, and any other level gives
                // 0.
                _webAccess.SelectedIndex = _state.RemoteManagement.WebSecurityLevel.StartsWith("public ssl", StringComparison.OrdinalIgnoreCase)
                    ? 1
                    : _state.RemoteManagement.WebSecurityLevel.StartsWith("public", StringComparison.OrdinalIgnoreCase)
                        ? 2
                        : 0;
                _httpPort.Value = ClampPort(_state.RemoteManagement.HttpPort, 80);
                _httpsPort.Value = ClampPort(_state.RemoteManagement.HttpsPort, 443);
                _telnetPort.Value = ClampPort(_state.RemoteManagement.TelnetPort, 23);
                _sshPort.Value = ClampPort(_state.RemoteManagement.SshPort, 22);
                // Unlike the web level, these checkboxes need an exact, case-insensitive "public"
                // match.
                _sshWan.Checked = _state.RemoteManagement.SshSecurityLevel.Equals("public", StringComparison.OrdinalIgnoreCase);
                _telnetWan.Checked = _state.RemoteManagement.TelnetSecurityLevel.Equals("public", StringComparison.OrdinalIgnoreCase);
                if (_ntpServers.Text.Length == 0) _ntpServers.Text = string.Join(Environment.NewLine, _state.TimeSync.NtpServers);
                // Clamping keeps an out-of-range router period from throwing when assigned to the
                // numeric control. For example, with the maximum of 40320, a value of 50000 shows as
                // 40320.
                _ntpSyncPeriod.Value = Math.Clamp(
                    _state.TimeSync.SyncPeriodMinutes,
                    (int)_ntpSyncPeriod.Minimum,
                    (int)_ntpSyncPeriod.Maximum);
                _localSntpServer.Checked = _state.TimeSync.LocalSntpServerEnabled;
            }
            // Read-only labels are refreshed on every call, not only on the first fill.
            _routerCurrentTime.Text = Fallback(_state.TimeSync.CurrentTime);
            _routerTimeZone.Text = Fallback(_state.TimeSync.TimeZone);
            _firewallCurrent.Text = DescribeFirewall();
            LoadL2tpSelection(initial);
            UpdateAdminPasswordUi();
            UpdateLanFacts();
            // Overwrites the internet fields only on the first fill. UpdateInternetModeUi follows
            // so that the enabled fields match the mode just loaded.
            LoadInternetSelection(initial);
            UpdateInternetModeUi();
            // With true, a custom URL the user entered is kept; only an empty URL or one of the
            // known installer URLs is replaced.
            UpdateOpkgInstallerUrl(true);
            var recommendedArchitecture = OpkgService.DetectArchitecture(_state.Architecture, _state.Model);
            _opkgStatus.Text = $"Роутер: архитектура {(recommendedArchitecture == EntwareArchitecture.Aarch64 ? "AArch64" : recommendedArchitecture == EntwareArchitecture.Mipsel ? "MIPS little-endian (mipsel)" : recommendedArchitecture == EntwareArchitecture.Mips ? "MIPS big-endian" : Fallback(_state.Architecture))}; QuatanoOS {Fallback(_state.QuatanoOsVersion)}. Источник архива: {DescribeOpkgSourceForUi()}.";
            // Sets _opkgStatus and _awgStatus in each of its branches, so it decides the final
            // text of both labels.
            UpdateOpkgAwgUi();
            UpdateRootPasswordUi();
            UpdateDistributionUi();
            // The warning suffix is added only when discovery reported warnings.
            var warnings = _state.DiscoveryWarnings.Count == 0
                ? string.Empty
                : " Предупреждения: " + string.Join("; ", _state.DiscoveryWarnings);
            // The count is taken from _state.Interfaces alone, not from the merged list built
            // above.
            _interfaceDiscoveryInfo.Text = $"Найдено интерфейсов: {_state.Interfaces.Count}; LAN: {Fallback(_state.Lan.InterfaceId)}; WAN: {(_state.WanInterfaces.Count == 0 ? "не определён" : string.Join(", ", _state.WanInterfaces))}.{warnings}";
            UpdateNavigation();
        }
        finally
        {
            _restoringUi = false;
        }
    }

    /// <summary>
    /// Shows the addressing of the interface selected in _lanInterface. Each value comes from its
    /// detailed record when that value is non-empty. IP and mask fall back to the snapshot's LAN
    /// values only when the selection is the current LAN interface; otherwise they stay blank.
    /// Gateway and DNS fall back to the router-wide values for any interface.
    /// </summary>
    private void UpdateLanFacts()
    {
        var id = _lanInterface.Text.Trim();
        var detail = _state.InterfaceDetails.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        var isCurrentLan = id.Equals(_state.Lan.InterfaceId, StringComparison.OrdinalIgnoreCase);
        _lanCurrentIp.Text = detail is not null && detail.Address.Length > 0 ? detail.Address : isCurrentLan ? _state.Lan.IpAddress : string.Empty;
        _lanCurrentMask.Text = detail is not null && detail.Mask.Length > 0 ? detail.Mask : isCurrentLan ? _state.Lan.Mask : string.Empty;
        _lanGateway.Text = detail is not null && detail.Gateway.Length > 0 ? detail.Gateway : _state.DefaultGateway;
        var dns = detail is not null && detail.DnsServers.Count > 0 ? detail.DnsServers : _state.DnsServers;
        // For example, with no DNS servers in either the detail or the snapshot, the label reads
        // "не определены" instead of staying blank.
        _lanDns.Text = dns.Count == 0 ? "не определены" : string.Join(", ", dns);
    }

    private void UpdateInternetFacts()
    {
        // The description is built by InternetAccessService from the whole snapshot and the
        // trimmed physical interface name.
        _internetCurrent.Text = InternetAccessService.DescribeCurrent(_state, _internetPhysical.Text.Trim());
    }

    /// <summary>
    /// Always refreshes the facts label, but copies the stored connection settings into the fields
    /// only when overwriteFields is true. The facts use the physical text as it is on entry, before
    /// any change made below.
    /// </summary>
    private void LoadInternetSelection(bool overwriteFields)
    {
        UpdateInternetFacts();
        if (!overwriteFields)
        {
            return;
        }
        var selected = _internetPhysical.Text.Trim();
        // The selection may name either the connection's own interface or its underlying physical
        // port. The first connection matching either name, ignoring case, is used; with no match
        // the fields are left unchanged.
        var connection = _state.InternetConnections.FirstOrDefault(x =>
            x.InterfaceId.Equals(selected, StringComparison.OrdinalIgnoreCase)
            || x.PhysicalInterface.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (connection is null)
        {
            return;
        }
        // The mode value is clamped to 0..2 so it always lands on a valid selector index.
        _internetMode.SelectedIndex = Math.Clamp((int)connection.Mode, 0, 2);
        _internetDescription.Text = connection.Description;
        _dhcpHostname.Text = connection.DhcpHostname;
        _internetIpv6.SelectedIndex = connection.Ipv6Mode == InternetIpv6Mode.Automatic ? 1 : 0;
        // Index 1 is chosen whenever a MAC address is stored; an empty or whitespace MAC selects
        // index 0.
        _internetMacMode.SelectedIndex = !string.IsNullOrWhiteSpace(connection.MacAddress) ? 1 : 0;
        _internetMac.Text = connection.MacAddress;
        // An MTU outside 576..1500 is not assigned, so the control keeps its previous value
        // instead of receiving an out-of-range value.
        if (connection.PhysicalMtu is >= 576 and <= 1500)
        {
            _internetPhysicalMtu.Value = connection.PhysicalMtu;
        }
        // Only the fields of the connection's own mode are filled; fields of the other modes keep
        // whatever they held.
        if (connection.Mode == InternetConnectionMode.Static)
        {
            _staticWanIp.Text = connection.Address;
            _staticWanMask.Text = connection.Mask;
            _staticWanGateway.Text = connection.Gateway;
        }
        else if (connection.Mode == InternetConnectionMode.Pppoe)
        {
            _pppoeId.Text = connection.InterfaceId;
            _pppoeUser.Text = connection.Username;
            _pppoeService.Text = connection.ServiceName;
            if (connection.Mtu is >= 576 and <= 1500)
            {
                _pppoeMtu.Value = connection.Mtu;
            }
            // For PPPoE the combo may have matched the PPPoE interface itself, so it is reset to
            // the underlying physical port when one is known.
            if (!string.IsNullOrWhiteSpace(connection.PhysicalInterface))
            {
                SetComboText(_internetPhysical, connection.PhysicalInterface);
            }
        }
        _internetGlobal.Checked = connection.IsGlobal;
        // Combines the state with OR, so loading can check this box but never clears a box the
        // user already checked.
        _internetUp.Checked = connection.IsUp || _internetUp.Checked;
    }

    private void UpdateInternetModeUi()
    {
        // A SelectedIndex of -1 (nothing selected) is clamped to 0 and treated as the first mode.
        var mode = (InternetConnectionMode)Math.Clamp(_internetMode.SelectedIndex, 0, 2);
        _dhcpHostname.Enabled = mode == InternetConnectionMode.Dhcp;
        _staticWanIp.Enabled = mode == InternetConnectionMode.Static;
        _staticWanMask.Enabled = mode == InternetConnectionMode.Static;
        _staticWanGateway.Enabled = mode == InternetConnectionMode.Static;
        _pppoeId.Enabled = mode == InternetConnectionMode.Pppoe;
        _pppoeUser.Enabled = mode == InternetConnectionMode.Pppoe;
        _pppoePassword.Enabled = mode == InternetConnectionMode.Pppoe;
        _pppoeService.Enabled = mode == InternetConnectionMode.Pppoe;
        _pppoeMtu.Enabled = mode == InternetConnectionMode.Pppoe;
        _internetMac.Enabled = _internetMacMode.SelectedIndex == 1;
    }

    /// <summary>
    /// Chooses the installer archive URL from the architecture selector. When
    /// overwriteOnlyWhenEmpty is true, a non-empty URL is replaced only if it matches one of the
    /// known installer URLs, ignoring case.
    /// </summary>
    private void UpdateOpkgInstallerUrl(bool overwriteOnlyWhenEmpty = false)
    {
        // The selector index is clamped to 0..4, so an unselected combo maps to the first enum
        // value.
        var architecture = (EntwareArchitecture)Math.Clamp(_opkgArchitecture.SelectedIndex, 0, 4);
        var current = _opkgInstallerUrl.Text.Trim();
        var isOfficial = current.Equals("https://mirror.example/downloads/entware/aarch64-installer.tar.gz", StringComparison.OrdinalIgnoreCase)
            || current.Equals("https://mirror.example/downloads/entware/mipsel-installer.tar.gz", StringComparison.OrdinalIgnoreCase)
            || current.Equals("https://mirror.example/downloads/entware/mips-installer.tar.gz", StringComparison.OrdinalIgnoreCase)
            || current.Equals("https://bin.entware.net/aarch64-k3.10/installer/aarch64-installer.tar.gz", StringComparison.OrdinalIgnoreCase)
            || current.Equals("https://bin.entware.net/mipselsf-k3.4/installer/mipsel-installer.tar.gz", StringComparison.OrdinalIgnoreCase)
            || current.Equals("https://bin.entware.net/mipssf-k3.4/installer/mips-installer.tar.gz", StringComparison.OrdinalIgnoreCase);
        if (overwriteOnlyWhenEmpty && !string.IsNullOrWhiteSpace(current) && !isOfficial)
        {
            return;
        }
        // Auto resolves the architecture from the snapshot's architecture and model. If detection
        // gives none of the three known values, the URL becomes empty. For example, a detected
        // Mipsel gives the mipsel installer.
        var url = architecture switch
        {
            EntwareArchitecture.Aarch64 => "https://bin.entware.net/aarch64-k3.10/installer/aarch64-installer.tar.gz",
            EntwareArchitecture.Mipsel => "https://bin.entware.net/mipselsf-k3.4/installer/mipsel-installer.tar.gz",
            EntwareArchitecture.Mips => "https://bin.entware.net/mipssf-k3.4/installer/mips-installer.tar.gz",
            EntwareArchitecture.Auto => OpkgService.DetectArchitecture(_state.Architecture, _state.Model) switch
            {
                EntwareArchitecture.Aarch64 => "https://bin.entware.net/aarch64-k3.10/installer/aarch64-installer.tar.gz",
                EntwareArchitecture.Mipsel => "https://bin.entware.net/mipselsf-k3.4/installer/mipsel-installer.tar.gz",
                EntwareArchitecture.Mips => "https://bin.entware.net/mipssf-k3.4/installer/mips-installer.tar.gz",
                _ => string.Empty
            },
            _ => _opkgInstallerUrl.Text
        };
        // Custom never writes, so a user-entered URL is left as typed.
        if (architecture != EntwareArchitecture.Custom)
        {
            _opkgInstallerUrl.Text = url;
        }
    }

    private string DescribeOpkgSourceForUi()
    {
        // Any selection other than Custom, including Auto, is reported as the official source.
        if (_opkgArchitecture.SelectedIndex != (int)EntwareArchitecture.Custom)
        {
            return "официальный bin.entware.net";
        }
        return "пользовательский URL";
    }

    /// <summary>
    /// Enables the OPKG and AWG controls from their two checkboxes and writes the status labels.
    /// The three branches are: OPKG off, OPKG on with AWG off, and both on.
    /// </summary>
    private void UpdateOpkgAwgUi()
    {
        var opkgEnabled = _opkgEnable.Checked;
        var awgEnabled = _awgEnable.Checked;
        _opkgStorage.Enabled = opkgEnabled;
        _opkgArchitecture.Enabled = opkgEnabled;
        // The URL box is editable only when OPKG is on and Custom is selected; the other choices
        // fill it automatically.
        _opkgInstallerUrl.Enabled = opkgEnabled && _opkgArchitecture.SelectedIndex == (int)EntwareArchitecture.Custom;
        _opkgWait.Enabled = opkgEnabled;
        _opkgUpdate.Enabled = opkgEnabled;
        _opkgConfirmComponent.Enabled = opkgEnabled;
        // The mirror preference and official fallback options stay disabled whatever the
        // checkboxes say.
        _opkgPreferMirror.Enabled = false;
        _opkgOfficialFallback.Enabled = false;
        _opkgRetryInstall.Enabled = opkgEnabled;
        _rootPasswordEnable.Enabled = opkgEnabled;
        _awgInstallUpdate.Enabled = awgEnabled;
        _awgStart.Enabled = awgEnabled;
        _awgHttp.Enabled = awgEnabled;
        _awgWait.Enabled = awgEnabled;
        _awgConsent.Enabled = awgEnabled;
        if (!opkgEnabled)
        {
            _opkgStatus.Text = "Этап OPKG/Entware отключён пользователем.";
            _awgStatus.Text = "Этап AWG Manager отключён, поскольку для него требуется OPKG/Entware.";
            return;
        }

        if (!awgEnabled)
        {
            _opkgStatus.Text = "OPKG/Entware будет установлен или проверен; этап AWG Manager отключён пользователем.";
            _awgStatus.Text = "Этап AWG Manager отключён пользователем.";
            return;
        }

        var recommendedArchitecture = OpkgService.DetectArchitecture(_state.Architecture, _state.Model);
        var architectureName = recommendedArchitecture == EntwareArchitecture.Aarch64
            ? "AArch64"
            : recommendedArchitecture == EntwareArchitecture.Mipsel
                ? "MIPS little-endian (mipsel)"
                : recommendedArchitecture == EntwareArchitecture.Mips
                    ? "MIPS big-endian"
                    : Fallback(_state.Architecture);
        _opkgStatus.Text = $"Роутер: архитектура {architectureName}; QuatanoOS {Fallback(_state.QuatanoOsVersion)}. Источник архива: {DescribeOpkgSourceForUi()}.";
        _awgStatus.Text = "Для AWG Manager требуется установленный OPKG/Entware и компонент WireGuard.";
    }

    /// <summary>
    /// Applies the tunnel selector: 0 means no management tunnel, 1 means L2TP and 2 means
    /// WireGuard. Exactly one of the two tunnel flags follows the mode.
    /// </summary>
    private void ApplyManagementTunnelMode()
    {
        var mode = Math.Clamp(_managementTunnelMode.SelectedIndex, 0, 2);
        _restoringUi = true;
        try
        {
            _managementTunnelEnable.Checked = mode != 0;
            _l2tpEnable.Checked = mode == 1;
            _wgEnable.Checked = mode == 2;
            // When AWG 2.0 is checked, OPKG and AWG are forced on because they are needed for it;
            // this function never unchecks them.
            if (_wgAwg2Enable.Checked)
            {
                _opkgEnable.Checked = true;
                _awgEnable.Checked = true;
            }
        }
        finally
        {
            _restoringUi = false;
        }
        // These refreshes run after the flag is cleared, so they work with the final checkbox
        // values.
        UpdateWireGuardUi();
        UpdateOpkgAwgUi();
        RefreshAccordionSummaries();
    }

    /// <summary>
    /// Does the reverse of ApplyManagementTunnelMode and rebuilds the selector from the checkboxes.
    /// If both flags are checked, WireGuard wins, and the L2TP flag is then cleared, so the flags
    /// always match a single mode.
    /// </summary>
    private void SyncManagementTunnelModeFromFlags()
    {
        var mode = _wgEnable.Checked ? 2 : _l2tpEnable.Checked ? 1 : 0;
        _restoringUi = true;
        try
        {
            _managementTunnelMode.SelectedIndex = mode;
            _managementTunnelEnable.Checked = mode != 0;
            _l2tpEnable.Checked = mode == 1;
            _wgEnable.Checked = mode == 2;
        }
        finally
        {
            _restoringUi = false;
        }
    }

    private void UpdateWireGuardUi()
    {
        // The central-host settings are needed by either tunnel, so they are enabled when either
        // flag is checked.
        var managementTunnelEnabled = _l2tpEnable.Checked || _wgEnable.Checked;
        var wireGuardEnabled = _wgEnable.Checked;
        foreach (var control in new Control[]
        {
            _wgCentralHost, _wgCentralFallback, _wgCentralSshPort, _wgCentralUser,
            _wgCentralPassword, _wgCentralShowPassword, _wgCentralLanNetwork, _wgCentralLanMask
        })
        {
            control.Enabled = managementTunnelEnabled;
        }
        foreach (var control in new Control[]
        {
            _l2tpId, _l2tpDescription, _l2tpServer, _l2tpUser, _l2tpPassword,
            _l2tpShowPassword, _l2tpPsk, _l2tpAutomaticIp, _l2tpInternet,
            _l2tpAutoConnect, _l2tpCheckServer, _l2tpMtu, _l2tpProvisionCentral
        })
        {
            control.Enabled = _l2tpEnable.Checked;
        }
        // The central provisioning options need both L2TP and the provisioning checkbox.
        var provisioningEnabled = _l2tpEnable.Checked && _l2tpProvisionCentral.Checked;
        foreach (var control in new Control[]
        {
            _l2tpCentralCryptoMap, _l2tpCentralStaticIp,
            _l2tpConfigureManagementRoutes, _l2tpConfigureManagementFirewall, _l2tpAllowPrivateRouting
        })
        {
            control.Enabled = provisioningEnabled;
        }
        foreach (var control in new Control[]
        {
            _wgClientInterface, _wgMtu, _wgKeepalive, _wgCentralPort, _wgCentralInterface,
            _wgRemoteConnectionName, _wgCentralPeerName, _wgCentralRouteName, _wgCentralSubnet, _wgCentralMask,
            _wgConfigureFirewall, _wgConfigureRoutes, _wgAllowPrivateRouting, _wgCreateCentral
        })
        {
            control.Enabled = wireGuardEnabled;
        }
        // The AWG 2.0 checkbox stays usable regardless of the tunnel mode, because it is a
        // separate user VPN to the VPS.
        _wgAwg2Enable.Enabled = true;
        var awg2Enabled = _wgAwg2Enable.Checked;
        foreach (var control in new Control[]
        {
            _wgVpsHost, _wgVpsPort, _wgVpsUser, _wgVpsPassword, _wgVpsShowPassword,
            _wgVpsContainer, _wgVpsInterface, _wgVpsConfigPath, _wgVpsEndpoint,
            _wgVpsSubnet, _wgVpsMask, _wgAwg2Name
        })
        {
            control.Enabled = awg2Enabled;
        }
        _wgStatus.ForeColor = SystemColors.GrayText;
        // The status text has a set priority: AWG 2.0 first, then an enabled management tunnel,
        // then neither.
        _wgStatus.Text = awg2Enabled
            ? "AWG 2.0 включён как отдельный пользовательский VPN до VPS."
            : managementTunnelEnabled
                ? "Управляющий WireGuard включён; пользовательский AWG 2.0 не выбран."
                : "Пользовательский AWG 2.0 не выбран.";
    }

    /// <summary>
    /// The root password controls are usable only when both OPKG and the root password option are
    /// checked. When they are, the current input is validated on each call and the result is shown
    /// in green or red.
    /// </summary>
    private void UpdateRootPasswordUi()
    {
        var enabled = _opkgEnable.Checked && _rootPasswordEnable.Checked;
        _rootSshPort.Enabled = enabled;
        _rootPassword.Enabled = enabled;
        _rootPasswordConfirm.Enabled = enabled;
        _rootPasswordShow.Enabled = enabled;
        _rootPasswordGenerate.Enabled = enabled;
        _rootPasswordVerify.Enabled = enabled;
        if (!enabled)
        {
            _rootPasswordStatus.Text = _opkgEnable.Checked ? "Смена пароля root не включена в план." : "Смена пароля root недоступна, пока отключён OPKG/Entware.";
            _rootPasswordStatus.ForeColor = SystemColors.GrayText;
            return;
        }

        try
        {
            // Validation runs before the confirmation check, so its error message takes priority
            // over a mismatch.
            RootPasswordService.Validate(new RootPasswordOptions
            {
                Enabled = true,
                SshPort = (int)_rootSshPort.Value,
                NewPassword = _rootPassword.Text,
                VerifyLogin = _rootPasswordVerify.Checked
            });
            // The comparison is ordinal and therefore case-sensitive; for example, "Abc" and "abc"
            // do not match.
            if (!string.Equals(_rootPassword.Text, _rootPasswordConfirm.Text, StringComparison.Ordinal))
            {
                throw new ArgumentException("Пароли root не совпадают.");
            }
            _rootPasswordStatus.Text = "Пароль root будет изменён после подтверждения OPKG и сохранён через Windows DPAPI.";
            _rootPasswordStatus.ForeColor = Color.DarkGreen;
        }
        catch (Exception ex)
        {
            _rootPasswordStatus.Text = ex.Message;
            _rootPasswordStatus.ForeColor = Color.DarkRed;
        }
    }
}
