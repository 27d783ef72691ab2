/*
 * Builds the tab pages of the main form, one method per settings stage, each returning a new
 * TabPage that the caller adds elsewhere. Each method gets a page from Page, fills a table
 * (usually from FormTable) with captioned rows through AddRow and full-width entries through
 * AddWide, adds Paragraph and Warning text, and wraps the table. The pages keep no state of their
 * own: every input is a MainForm field, so values survive however the pages are arranged. Several
 * fields are placed by more than one method, and because a WinForms control can have only one
 * parent, whichever page adds such a control last ends up holding it.
 */
namespace GarroTra.WinForms;

public sealed partial class MainForm
{
    /// <summary>
    /// Builds the WAN page. The DHCP, static IPv4 and PPPoE inputs are all added as rows here
    /// whatever _internetMode selects, so this method never hides rows by connection type.
    /// </summary>
    private TabPage BuildInternetPage()
    {
        TabPage page = Page("2. Доступ в интернет");
        TableLayoutPanel table = FormTable();
        AddWide(table, _internetEnable);
        AddRow(table, "Физический WAN-интерфейс", _internetPhysical);
        AddRow(table, "Текущая конфигурация", _internetCurrent);
        AddRow(table, "Тип подключения", _internetMode);
        AddRow(table, "Описание", _internetDescription);
        AddRow(table, "Имя устройства (DHCP hostname)", _dhcpHostname);
        AddRow(table, "Параметры IPv6", _internetIpv6);
        AddRow(table, "MAC-адрес", _internetMacMode);
        AddRow(table, "Ручной MAC-адрес", _internetMac);
        AddRow(table, "MTU физического WAN", _internetPhysicalMtu);
        // The static IPv4 address, mask and gateway share one row: a non-wrapping, auto-sized flow
        // panel keeps the three boxes on one line, each with its own small label instead of a
        // separate table caption.
        FlowLayoutPanel addresses = new() { AutoSize = true, WrapContents = false };
        // Each label gets a top margin of 8 so it sits lower, level with the input box beside it.
        // The second and third labels also get a left margin of 12 to separate the pairs.
        addresses.Controls.AddRange(new Control[] { new Label { Text = "IP", AutoSize = true, Margin = new Padding(0, 8, 5, 0) }, _staticWanIp, new Label { Text = "Маска", AutoSize = true, Margin = new Padding(12, 8, 5, 0) }, _staticWanMask, new Label { Text = "Шлюз", AutoSize = true, Margin = new Padding(12, 8, 5, 0) }, _staticWanGateway });
        AddRow(table, "Ручная настройка IPv4", addresses);
        AddRow(table, "Имя PPPoE-интерфейса", _pppoeId);
        AddRow(table, "Логин PPPoE", _pppoeUser);
        AddRow(table, "Пароль PPPoE", _pppoePassword);
        AddRow(table, "Имя службы PPPoE", _pppoeService);
        AddRow(table, "MTU PPPoE", _pppoeMtu);
        AddWide(table, _internetGlobal); AddWide(table, _internetUp);
        AddWide(table, _internetVerify); AddWide(table, _internetContinue);
        // The text tells the user how entered values and the PPPoE password are stored. No storing
        // happens in this method, so if that behaviour changes, this text must be updated to
        // match.
        AddWide(table, Paragraph("Поддерживаются DHCP, статический IPv4 и PPPoE. Все введённые значения сохраняются для профиля роутера; пароль PPPoE хранится отдельно и защищён Windows DPAPI CurrentUser."));
        // This warning describes what _internetContinue means for a failed PPPoE session. The
        // placement of _internetContinue just above it ties the option to its explanation on
        // screen.
        AddWide(table, Warning("При включённом продолжении ошибка установления PPPoE-сессии будет записана как предупреждение и не заблокирует L2TP, DNS, маршруты, OPKG, AWG Manager и остальные этапы. Ошибки обязательных команд настройки WAN по-прежнему останавливают сценарий."));
        AddWide(table, Warning("Изменение WAN может прервать доступ роутера в интернет. DNS для статического подключения задаётся на странице «DNS и DoH». Существующие подключения других интерфейсов автоматически не удаляются."));
        page.Controls.Add(Wrap(table));
        return page;
    }


    /// <summary>
    /// Builds the management-tunnel page from the same _wg* field instances that BuildWireGuardPage
    /// also adds. If both methods run, each shared control moves to the table that received it
    /// last, and it disappears from the other page.
    /// </summary>
    private TabPage BuildManagementTunnelPage()
    {
        TabPage page = Page("3. Управляющий туннель");
        TableLayoutPanel wg = FormTable();
        AddWide(wg, _managementTunnelEnable);
        AddWide(wg, Paragraph("В KQI 1.5.0 управляющий туннель — только WireGuard. Legacy L2TP/IPsec сохранён в исходниках для совместимости, но из нового сценария и интерфейса исключён."));
        // The heading font is taken from the system message-box font and only made bold. If that
        // font is null, the null-conditional operators fall back to the generic sans-serif family
        // at 9 points. Every heading in this file repeats the same expression.
        AddWide(wg, new Label { Text = "Управляющий WireGuard → центральный Quatano", AutoSize = true, Font = new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, SystemFonts.MessageBoxFont?.Size ?? 9f, FontStyle.Bold), Margin = new(0, 14, 0, 4) });
        AddRow(wg, "Интерфейс нового роутера", _wgClientInterface);
        AddRow(wg, "Имя WG на удалённом", _wgRemoteConnectionName);
        AddRow(wg, "Peer на центральном", _wgCentralPeerName);
        AddRow(wg, "Маршрут на центральном", _wgCentralRouteName);
        AddRow(wg, "MTU", _wgMtu);
        AddRow(wg, "Persistent keepalive, сек", _wgKeepalive);
        AddRow(wg, "Центральный адрес", _wgCentralHost);
        AddRow(wg, "Резервный адрес", _wgCentralFallback);
        AddRow(wg, "SSH-порт центрального", _wgCentralSshPort);
        AddRow(wg, "Пользователь центрального", _wgCentralUser);
        // The central password box and its show-password control share a non-wrapping flow panel,
        // so both stay on one line in the row's value cell.
        FlowLayoutPanel pass = new() { AutoSize = true, WrapContents = false };
        pass.Controls.Add(_wgCentralPassword); pass.Controls.Add(_wgCentralShowPassword);
        AddRow(wg, "Пароль центрального", pass);
        AddRow(wg, "UDP-порт WireGuard", _wgCentralPort);
        AddRow(wg, "Интерфейс центрального", _wgCentralInterface);
        AddRow(wg, "WG-подсеть", _wgCentralSubnet);
        AddRow(wg, "WG-маска", _wgCentralMask);
        AddRow(wg, "LAN центрального", _wgCentralLanNetwork);
        AddRow(wg, "LAN-маска центрального", _wgCentralLanMask);
        AddWide(wg, _wgCreateCentral); AddWide(wg, _wgConfigureFirewall); AddWide(wg, _wgConfigureRoutes);
        // _wgStatus is placed after the action options. BuildWireGuardPage and BuildRoutesPage add
        // the same field, so only one page can show it at a time.
        AddWide(wg, _wgAllowPrivateRouting); AddWide(wg, _wgStatus);
        AddWide(wg, Paragraph("KQI настраивает обе стороны: интерфейс и peer, AllowedIPs, маршруты в LAN и правила Firewall. Отдельного этапа Firewall в новом сценарии нет."));
        AddWide(wg, Warning("Перед изменением центрального Quatano сохраняется его running-config. Пароль центрального роутера хранится через Windows DPAPI CurrentUser и не выводится в журнал."));
        page.Controls.Add(Wrap(wg));
        return page;
    }

    /// <summary>
    /// Builds the L2TP/IPsec page: the enable option, connection fields, a password row, the PSK,
    /// MTU and a read-only state row, then the connection options.
    /// </summary>
    private TabPage BuildL2tpPage()
    {
        TabPage page = Page("4. L2TP/IPSec");
        TableLayoutPanel table = FormTable();
        AddWide(table, _l2tpEnable);
        AddRow(table, "Имя интерфейса", _l2tpId);
        AddRow(table, "Описание", _l2tpDescription);
        AddRow(table, "L2TP-сервер", _l2tpServer);
        AddRow(table, "Логин", _l2tpUser);
        // Unlike the other password rows, this panel uses GrowAndShrink and an empty margin. It
        // can shrink back when its children narrow, and it adds no spacing of its own around the
        // password box and show toggle.
        FlowLayoutPanel password = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty };
        password.Controls.Add(_l2tpPassword); password.Controls.Add(_l2tpShowPassword);
        AddRow(table, "Пароль", password);
        AddRow(table, "IPSec PSK", _l2tpPsk);
        AddRow(table, "MTU", _l2tpMtu);
        // _l2tpActualState sits next to the editable fields so the user can compare the current
        // state with what is about to be applied. This method only places the field.
        AddRow(table, "Текущее состояние", _l2tpActualState);
        // The four connection options are added as full-width entries after all the captioned
        // rows, so they appear below the form fields.
        AddWide(table, _l2tpAutomaticIp); AddWide(table, _l2tpInternet);
        AddWide(table, _l2tpAutoConnect); AddWide(table, _l2tpCheckServer);
        AddWide(table, Paragraph("Значения этого раздела сохраняются отдельно для каждого профиля роутера. Пароль и PSK защищаются Windows DPAPI CurrentUser и остаются доступными для редактирования."));
        AddWide(table, Warning("PSK скрывается в плане и журнале. При EULA not accepted программа запросит явное согласие; описание интерфейса выполняется последним."));
        page.Controls.Add(Wrap(table)); return page;
    }

    /// <summary>
    /// Builds the WireGuard page. It holds the full management-tunnel field set from
    /// BuildManagementTunnelPage plus an optional VPS tunnel section, whose fields BuildRoutesPage
    /// also places. The single-parent rule therefore decides which page shows them.
    /// </summary>
    private TabPage BuildWireGuardPage()
    {
        TabPage page = Page("5. WireGuard / AWG 2.0");
        TableLayoutPanel table = FormTable();
        AddWide(table, _wgEnable);
        // This heading is identical to the one on the management-tunnel page, including its
        // 14-pixel top margin.
        AddWide(table, new Label { Text = "Управляющий WireGuard → центральный Quatano", AutoSize = true, Font = new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, SystemFonts.MessageBoxFont?.Size ?? 9f, FontStyle.Bold), Margin = new(0, 14, 0, 4) });
        AddRow(table, "Интерфейс нового роутера", _wgClientInterface);
        AddRow(table, "Имя WG на удалённом", _wgRemoteConnectionName);
        AddRow(table, "Peer на центральном", _wgCentralPeerName);
        AddRow(table, "Маршрут на центральном", _wgCentralRouteName);
        AddRow(table, "MTU", _wgMtu);
        AddRow(table, "Persistent keepalive, сек", _wgKeepalive);
        AddRow(table, "Центральный адрес", _wgCentralHost);
        AddRow(table, "Резервный адрес", _wgCentralFallback);
        AddRow(table, "SSH-порт центрального", _wgCentralSshPort);
        AddRow(table, "Пользователь центрального", _wgCentralUser);
        FlowLayoutPanel pass = new() { AutoSize = true, WrapContents = false };
        pass.Controls.Add(_wgCentralPassword); pass.Controls.Add(_wgCentralShowPassword);
        AddRow(table, "Пароль центрального", pass);
        AddRow(table, "UDP-порт WireGuard", _wgCentralPort);
        AddRow(table, "Интерфейс центрального", _wgCentralInterface);
        AddRow(table, "WG-подсеть", _wgCentralSubnet);
        AddRow(table, "WG-маска", _wgCentralMask);
        AddRow(table, "LAN центрального", _wgCentralLanNetwork);
        AddRow(table, "LAN-маска центрального", _wgCentralLanMask);
        AddWide(table, _wgCreateCentral); AddWide(table, _wgConfigureFirewall); AddWide(table, _wgConfigureRoutes);
        AddWide(table, _wgAllowPrivateRouting);
        // The second heading gets a top margin of 18 instead of 14, which sets the optional VPS
        // section apart from the management-tunnel fields above it.
        AddWide(table, new Label { Text = "Дополнительный AmneziaWG 2.0 → VPS (необязательно)", AutoSize = true, Font = new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, SystemFonts.MessageBoxFont?.Size ?? 9f, FontStyle.Bold), Margin = new(0, 18, 0, 4) });
        // _wgAwg2Enable heads the VPS section. It is the same checkbox field that BuildRoutesPage
        // puts at the top of its VPN tab.
        AddWide(table, _wgAwg2Enable);
        AddRow(table, "VPS", _wgVpsHost);
        AddRow(table, "SSH-порт VPS", _wgVpsPort);
        AddRow(table, "Пользователь VPS", _wgVpsUser);
        // The VPS password row follows the same pattern as the central password: box and show
        // toggle in one non-wrapping flow panel.
        FlowLayoutPanel vpsPasswordRow = new() { AutoSize = true, WrapContents = false };
        vpsPasswordRow.Controls.Add(_wgVpsPassword); vpsPasswordRow.Controls.Add(_wgVpsShowPassword);
        AddRow(table, "Пароль VPS", vpsPasswordRow);
        AddRow(table, "Docker container", _wgVpsContainer);
        AddRow(table, "AWG interface", _wgVpsInterface);
        AddRow(table, "Server config", _wgVpsConfigPath);
        AddRow(table, "Endpoint", _wgVpsEndpoint);
        AddRow(table, "AWG2-подсеть", _wgVpsSubnet);
        AddRow(table, "AWG2-маска", _wgVpsMask);
        AddRow(table, "Имя туннеля", _wgAwg2Name);
        // _wgStatus is placed after both sections, so on this page it sits below the VPS fields
        // instead of below the management options.
        AddWide(table, _wgStatus);
        AddWide(table, Paragraph("При включённом WireGuard KQI после настройки интернета создаёт прямой управляющий туннель к центральному Quatano. L2TP/IPSec не удаляется. Центральный интерфейс и клиентский IP выбираются автоматически. Только если пользователь отдельно включил AWG 2.0, после подготовки OPKG/AWG Manager программа создаёт отдельный peer на VPS, импортирует .conf через REST API AWG Manager и запускает его. Для управляющего WireGuard Quatano ↔ Quatano VPS не требуется."));
        AddWide(table, Warning("Пароли центрального роутера и VPS сохраняются только через Windows DPAPI CurrentUser и не попадают в JSON-профиль, план или журнал. Оставьте поле интерфейса центрального пустым для поиска по listen-port; «auto» на клиенте выбирает свободный WireguardN. Для полноценной LAN↔LAN маршрутизации опция no isolate-private снимает глобальную изоляцию private-интерфейсов на обоих Quatano; отключите её, если хотите сохранить изоляцию и настроить доступ вручную."));
        page.Controls.Add(Wrap(table)); return page;
    }

    /// <summary>
    /// Builds the DNS page with its own TableLayoutPanel instead of FormTable. This lets the DoH
    /// list row take a percentage height and stretch.
    /// </summary>
    private TabPage BuildDnsPage()
    {
        TabPage page = Page("4. DNS и DoH");
        // RowCount starts at 0, and rows are appended by raising it. The table has two columns: a
        // fixed 300-pixel caption column and a value column that takes 100 percent of the
        // remaining width.
        TableLayoutPanel table = new() { Dock = DockStyle.Fill, Padding = new(18), ColumnCount = 2, RowCount = 0 };
        table.ColumnStyles.Add(new(SizeType.Absolute, 300)); table.ColumnStyles.Add(new(SizeType.Percent, 100));
        AddWide(table, _dnsEnable);
        // The new row's index is the current RowCount, which is then incremented, and the row gets
        // a 100 percent height style so the multi-line _dohUrls box gets the spare vertical space.
        // For example, with RowCount at 1, the label and box go into row 1 and RowCount becomes 2.
        int row = table.RowCount++; table.RowStyles.Add(new(SizeType.Percent, 100));
        // The caption goes in column 0 and the DoH box in column 1 of the same row, placed by
        // explicit cell instead of through AddRow.
        table.Controls.Add(new Label { Text = "DoH URL, по одному в строке", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(0, 8, 10, 0) }, 0, row);
        table.Controls.Add(_dohUrls, 1, row);
        AddRow(table, "WAN-интерфейс", _dnsWan); AddWide(table, _ignoreProviderDns);
        // The text states a limit of eight servers used at apply time. This method only lays out
        // the list and does not trim it.
        AddWide(table, Paragraph("QuatanoOS принимает максимум восемь DoH-серверов. Полный список сохраняется в профиле, а при применении используются первые восемь уникальных URL."));
        AddWide(table, Warning("Пустой список DoH вместе с запретом DNS провайдера блокируется как критически опасная комбинация."));
        // Unlike the other pages, the table is added to the page directly without Wrap.
        page.Controls.Add(table); return page;
    }

    /// <summary>
    /// Builds the VPN and routes page as a nested TabControl with three sub-tabs, added in this
    /// order: the VPS tunnel settings, the route sources and the service catalogue.
    /// </summary>
    private TabPage BuildRoutesPage()
    {
        TabPage page = Page("10. VPN и маршруты");
        TabControl tabs = new() { Dock = DockStyle.Fill };
        TabPage vpnTab = new("VPN"); TableLayoutPanel wg = FormTable();
        AddWide(wg, new Label { Text = "Пользовательский AmneziaWG 2.0 → VPS", AutoSize = true, Font = new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, SystemFonts.MessageBoxFont?.Size ?? 9f, FontStyle.Bold), Margin = new(0, 4, 0, 8) });
        // The VPS fields here are the same instances as on the WireGuard page. Building this page
        // after that one moves them into this VPN tab.
        AddWide(wg, _wgAwg2Enable);
        AddRow(wg, "Политика VPN", _vpnPolicy);
        AddRow(wg, "VPS", _wgVpsHost); AddRow(wg, "SSH-порт VPS", _wgVpsPort); AddRow(wg, "Пользователь VPS", _wgVpsUser);
        FlowLayoutPanel pass = new() { AutoSize = true, WrapContents = false }; pass.Controls.Add(_wgVpsPassword); pass.Controls.Add(_wgVpsShowPassword);
        AddRow(wg, "Пароль VPS", pass);
        AddRow(wg, "Docker container", _wgVpsContainer); AddRow(wg, "AWG interface", _wgVpsInterface);
        AddRow(wg, "Server config", _wgVpsConfigPath); AddRow(wg, "Endpoint", _wgVpsEndpoint);
        AddRow(wg, "AWG2-подсеть", _wgVpsSubnet); AddRow(wg, "AWG2-маска", _wgVpsMask); AddRow(wg, "Имя туннеля", _wgAwg2Name);
        AddWide(wg, _wgStatus);
        AddWide(wg, Paragraph("Это пользовательский VPN для интернет-трафика. Он полностью отделён от управляющего WireGuard Quatano ↔ Quatano. Для создания AWG 2.0 требуются OPKG/Entware и AWG Manager."));
        vpnTab.Controls.Add(Wrap(wg));
        // The IP tab uses a one-column, two-row layout split 70/30 in height between the
        // route-file group and the single-route group. Both groups dock to fill their cells.
        TabPage ipTab = new("IP-адреса"); TableLayoutPanel ipLayout = new() { Dock = DockStyle.Fill, Padding = new(18), ColumnCount = 1, RowCount = 2 };
        ipLayout.RowStyles.Add(new(SizeType.Percent, 70)); ipLayout.RowStyles.Add(new(SizeType.Percent, 30));
        GroupBox file = new() { Text = "Файл маршрутов — необязательно при любой VPN-политике", Dock = DockStyle.Fill, Padding = new(12) };
        TableLayoutPanel fileTable = FormTable(); AddWide(fileTable, _routesEnable);
        // The picker keeps the path box and browse button together. Since WrapContents keeps its
        // default of true here, the button may drop to a new line if the cell is too narrow.
        FlowLayoutPanel picker = new() { AutoSize = true }; picker.Controls.AddRange(new Control[] { _routesFile, _routesBrowse });
        AddRow(fileTable, "BAT / TXT / CIDR", picker);
        AddRow(fileTable, "Назначение", _vpnRouteTargetMode); AddRow(fileTable, "Целевой интерфейс", _routesTarget);
        AddWide(fileTable, Paragraph("При default-route через VPN файл маршрутов можно использовать как bypass: локальные и служебные сети отправляются напрямую через WAN. При ограниченном VPN тот же файл может направлять выбранные сети в AWG."));
        // These route-file options and _routePreview follow the target fields, so the preview sits
        // at the bottom of the file group.
        AddWide(fileTable, _routesDelete); AddWide(fileTable, _routesExclusive); AddRow(fileTable, "Размер пакета", _routesBatch); AddWide(fileTable, _routePreview);
        file.Controls.Add(fileTable);
        GroupBox single = new() { Text = "Один IP-маршрут (legacy-инструмент)", Dock = DockStyle.Fill, Padding = new(12) };
        TableLayoutPanel singleTable = FormTable(); AddWide(singleTable, _singleRouteEnable); AddRow(singleTable, "Интерфейс", _singleRouteInterface);
        // Network and mask share one flow-panel row with their own labels, using the same margin
        // pattern as the static WAN address row.
        FlowLayoutPanel singlePair = new() { AutoSize = true }; singlePair.Controls.AddRange(new Control[] { new Label { Text = "Сеть", AutoSize = true, Margin = new(0, 8, 5, 0) }, _singleNetwork, new Label { Text = "Маска", AutoSize = true, Margin = new(12, 8, 5, 0) }, _singleMask });
        AddRow(singleTable, "Параметры", singlePair); AddRow(singleTable, "Описание", _singleDescription); AddWide(singleTable, _singleExclusive);
        single.Controls.Add(singleTable);
        // The two groups are placed by explicit cell, (0,0) for the file and (0,1) for the single
        // route, to match the 70/30 row styles above.
        ipLayout.Controls.Add(file, 0, 0); ipLayout.Controls.Add(single, 0, 1); ipTab.Controls.Add(ipLayout);
        TabPage servicesTab = new("Сервисы"); FlowLayoutPanel services = Stack();
        services.Controls.Add(new Label { Text = "Каталог сервисов", AutoSize = true, Font = new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, 12, FontStyle.Bold), Margin = new(0, 0, 0, 8) });
        services.Controls.Add(Paragraph("Структура раздела выполнена по принципу AWG Manager: сервис → выбранный VPN или Direct/WAN. В текущем исходном snapshot 1.5.0 каталог уже вынесен в отдельную вкладку; рабочие правила сервисов активируются следующим проходом, чтобы не создавать фиктивные маршруты."));
        FlowLayoutPanel grid = new() { AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.LeftToRight, Margin = new(0, 12, 0, 12) };
        // Each of the twelve service names becomes a 135×46 button created with Enabled false and
        // no click handler, so the grid only displays the catalogue and takes no action.
        foreach (string item in new[] { "OpenAI", "Telegram", "WhatsApp", "YouTube", "Instagram", "TikTok", "Gemini", "Discord", "Steam", "Google", "Cloudflare", "GitHub" })
        {
            Button tile = new() { Text = item, Width = 135, Height = 46, Enabled = false, Margin = new(4) };
            grid.Controls.Add(tile);
        }
        // _servicesStatus follows the grid in the stacked panel from Stack, below the tiles.
        services.Controls.Add(grid); services.Controls.Add(_servicesStatus); servicesTab.Controls.Add(services);
        tabs.TabPages.Add(vpnTab); tabs.TabPages.Add(ipTab); tabs.TabPages.Add(servicesTab);
        page.Controls.Add(tabs);
        return page;
    }

    /// <summary>
    /// Builds the firewall page: interface and ACL rows, then the create, remove and current-state
    /// entries.
    /// </summary>
    private TabPage BuildFirewallPage()
    {
        TabPage page = Page("6. Firewall");
        TableLayoutPanel table = FormTable();
        // The ACL caption itself tells the user the naming rule and what an empty value means.
        // Nothing in this method checks _firewallAcl against it.
        AddWide(table, _firewallEnable); AddRow(table, "L2TP-интерфейс", _firewallInterface); AddRow(table, "ACL (пусто = создать KQI_; пользовательская — только KQI_*)", _firewallAcl);
        AddWide(table, _firewallCreate); AddWide(table, _firewallRemove); AddWide(table, _firewallCurrent);
        AddWide(table, Paragraph("Набор состоит из трёх входящих permit-правил в порядке TCP → UDP → ICMP. Повторный запуск не создаёт дубликаты."));
        page.Controls.Add(Wrap(table)); return page;
    }

    /// <summary>
    /// Builds the remote-management page: the four port fields, the web-access selector, then the
    /// WAN options and _safeRemotePreset as full-width entries.
    /// </summary>
    private TabPage BuildRemotePage()
    {
        TabPage page = Page("5. Удалённое управление");
        TableLayoutPanel table = FormTable();
        AddWide(table, _remoteEnable); AddRow(table, "HTTP-порт", _httpPort); AddRow(table, "HTTPS-порт", _httpsPort);
        AddRow(table, "Telnet-порт", _telnetPort); AddRow(table, "SSH-порт", _sshPort); AddRow(table, "Удалённый веб-доступ", _webAccess);
        AddWide(table, _telnetWan); AddWide(table, _sshWan); AddWide(table, _safeRemotePreset);
        AddWide(table, Warning("По умолчанию доступ из интернета выключен. OEM-прошивка ZTE может не разрешать изменить SSH WAN через Web/RCI; это будет предупреждением, а не остановкой остальных этапов."));
        page.Controls.Add(Wrap(table)); return page;
    }

    /// <summary>
    /// Builds the time page: current router time and time zone, a preset picker next to the
    /// multi-line server list, the sync period, and the local SNTP option.
    /// </summary>
    private TabPage BuildTimePage()
    {
        TabPage page = Page("6. Время и NTP");
        TableLayoutPanel t = FormTable();
        AddWide(t, _timeEnable);
        AddRow(t, "Текущее время роутера", _routerCurrentTime);
        AddRow(t, "Часовой пояс", _routerTimeZone);
        AddRow(t, "Быстрый выбор", _ntpPreset);
        AddRow(t, "NTP-серверы, по одному в строке", _ntpServers);
        AddRow(t, "Период синхронизации, минут", _ntpSyncPeriod);
        AddWide(t, _localSntpServer);
        // The text gives an allowed range for the sync period in minutes. This method only places
        // _ntpSyncPeriod and does not enforce that range.
        AddWide(t, Paragraph("При пустом списке после очистки пользовательских серверов Quatano использует штатный автоматический выбор. Допустимый период: 60–40320 минут. Служба SNTP позволяет устройствам локальной сети получать точное время от самого роутера."));
        page.Controls.Add(Wrap(t));
        return page;
    }

    /// <summary>
    /// Builds the package-install page in two headed sections: the package install settings and
    /// status, then the root password change.
    /// </summary>
    private TabPage BuildOpkgPage()
    {
        TabPage page = Page("7. OPKG / Entware");
        TableLayoutPanel t = FormTable();
        AddWide(t, _opkgEnable);
        AddRow(t, "Накопитель / точка OPKG", _opkgStorage);
        AddRow(t, "Архитектура", _opkgArchitecture);
        AddRow(t, "Основной URL установщика", _opkgInstallerUrl);
        AddRow(t, "Ожидать установку, минут", _opkgWait);
        AddWide(t, _opkgUpdate);
        AddWide(t, _opkgConfirmComponent);
        // The source heading uses the same font fallback as the other headings. Its top margin of
        // 18 separates it from the options above.
        AddWide(t, new Label { Text = "Источник Entware", AutoSize = true, Font = new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, SystemFonts.MessageBoxFont?.Size ?? 9f, FontStyle.Bold), Margin = new(0, 18, 0, 4) });
        AddWide(t, Paragraph("Используется только официальный bin.entware.net. Зеркало winstelecom.com исключено из автоматической установки после полевых испытаний без единой успешной загрузки. Роутер скачивает архив напрямую по HTTPS."));
        AddWide(t, _opkgContinue); AddWide(t, _opkgStatus);
        AddWide(t, new Label { Text = "Пароль root после OPKG", AutoSize = true, Font = new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, SystemFonts.MessageBoxFont?.Size ?? 9f, FontStyle.Bold), Margin = new(0, 18, 0, 4) });
        AddWide(t, _rootPasswordEnable);
        AddRow(t, "SSH-порт root", _rootSshPort);
        // The new password box, show toggle and generate button share one non-wrapping row, so
        // generating a password fills a box that sits directly beside the button.
        FlowLayoutPanel passwordRow = new() { AutoSize = true, WrapContents = false };
        passwordRow.Controls.Add(_rootPassword);
        passwordRow.Controls.Add(_rootPasswordShow);
        passwordRow.Controls.Add(_rootPasswordGenerate);
        AddRow(t, "Новый пароль root", passwordRow);
        // The confirmation box gets its own row below the new password. Comparing the two is not
        // part of this layout.
        AddRow(t, "Повторите пароль root", _rootPasswordConfirm);
        AddWide(t, _rootPasswordVerify);
        // _rootPasswordStatus is placed right after _rootPasswordVerify, so the result appears
        // directly below the option that triggers verification.
        AddWide(t, _rootPasswordStatus);
        AddWide(t, Paragraph("Верхний флажок управляет всем этапом OPKG/Entware. Роутер самостоятельно скачивает подходящий архив только с официального bin.entware.net. Перед загрузкой KQI сначала безопасно подключает выбранный OPKG-диск без URL и ищет существующий /opt/bin/opkg. Для установки временно добавляются публичные DNS-серверы, после чего удаляются. Если Entware уже установлен, повторная распаковка не выполняется."));
        AddWide(t, Warning("Системный компонент Open Package support должен быть установлен в QuatanoOS заранее. Для загрузки Entware роутеру нужны рабочие интернет, DNS и корректное время. Неверно выбранная архитектура может сделать Entware неработоспособным. Обновление индекса пакетов, AWG Manager и сторонние пакеты также требуют доступа роутера в интернет."));
        page.Controls.Add(Wrap(t));
        return page;
    }

    /// <summary>
    /// Builds the tunnel-manager page. Apart from the _awgWait row, every control is a full-width
    /// entry, stacked in the order install, start, HTTP mode, wait, consent, continue and status.
    /// </summary>
    private TabPage BuildAwgManagerPage()
    {
        TabPage page = Page("8. AWG Manager");
        TableLayoutPanel t = FormTable();
        AddWide(t, _awgEnable);
        AddWide(t, _awgInstallUpdate);
        AddWide(t, _awgStart);
        AddWide(t, _awgHttp);
        AddRow(t, "Ожидать установку, минут", _awgWait);
        AddWide(t, _awgConsent);
        AddWide(t, _awgContinue);
        AddWide(t, _awgStatus);
        // The text says that enabling this stage also enables the package stage. No such link
        // between _awgEnable and _opkgEnable is made while building this page.
        AddWide(t, Paragraph("Верхний флажок позволяет включить или полностью исключить AWG Manager из плана. При его включении OPKG/Entware включается автоматически. Установка выполняется в Entware через полноценный локальный SSH/Telnet shell; после установки проверяются пакет, init-скрипт, процесс и локальный /api/health."));
        // The warning explains why _awgHttp and _awgConsent are separate opt-ins placed on this
        // page.
        AddWide(t, Warning("AWG Manager — независимый сторонний BETA-проект, не официальный компонент Quatano или Amnezia. Требуются OPKG/Entware и системный компонент WireGuard. HTTP-режим не проверяет подлинность загружаемого скрипта и включается только осознанно."));
        page.Controls.Add(Wrap(t));
        return page;
    }
}
