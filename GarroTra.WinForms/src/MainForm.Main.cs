/*
 * Main window of a router setup wizard. An accordion of sections, each made by a page builder,
 * feeds a plan that is built, shown, applied and reported. CollectOptions reads every section's
 * controls into ProvisioningOptions; BuildPlan passes them with the router state to
 * ProvisioningPlanService; ApplyAsync runs the plan through ProvisioningExecutor, then refreshes
 * the state, the report and the remembered profile. Control values persist per remembered profile,
 * keyed by field name through reflection, with secrets kept in the credential store. The
 * constructor's order matters: layout, events, router facts, saved values under _restoringUi,
 * facts again, and only then edit watching.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GarroTra.Core;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Security;
using GarroTra.Core.Services;
using GarroTra.Core.Transport;

namespace GarroTra.WinForms;

public sealed partial class MainForm
{
    // Tags on input controls: secrets go to the credential store, transient ones are not saved.
    private const string SecretTag = "secret";
    /// <summary>
    /// Controls tagged transient, such as the show-password toggles, are left out of WizardControls
    /// and so are never saved or restored.
    /// </summary>
    private const string TransientTag = "transient";
    /// <summary>
    /// Summary text for a section that will not run.
    /// </summary>
    private const string Off = "не выполняется";

    /// <summary>
    /// Connection whose Username, Password and BaseUrl appear in summaries, the confirmation, the
    /// report and the remembered profile.
    /// </summary>
    private readonly RciClient _rci;
    private readonly SafeLog _log;
    private readonly ProfileStore _profiles;
    private readonly ICredentialStore _credentials;
    /// <summary>
    /// RememberConnection updates this profile's host and port after every run that returns a
    /// result.
    /// </summary>
    private readonly RouterProfile _profile;
    /// <summary>
    /// Router facts the plan is built from. ApplyAsync replaces them with the executor's final
    /// state when it reports one.
    /// </summary>
    private RouterInfo _state;
    /// <summary>
    /// Kept after a run so its step statuses can still be rendered.
    /// </summary>
    private ProvisioningPlan? _plan;
    /// <summary>
    /// False until BuildPlan succeeds, and false again as soon as ApplyAsync starts. A plan can
    /// therefore be applied once, and each run needs a fresh build.
    /// </summary>
    private bool _planReady;
    /// <summary>
    /// Exists only while ApplyAsync runs, and the cancel button is enabled only then.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _isBusy;
    /// <summary>
    /// True while saved values are written back, so the cross-toggling handlers and edit watching
    /// leave those writes alone.
    /// </summary>
    private bool _restoringUi;
    /// <summary>
    /// WatchEdits restarts this 1.5-second timer on each edit, so its Tick comes only after the
    /// edits pause.
    /// </summary>
    private readonly System.Windows.Forms.Timer _saveDebounce = new() { Interval = 1500 };
    /// <summary>
    /// Created once and only hidden on close, so it keeps collecting log lines for the whole
    /// session.
    /// </summary>
    private readonly Form _logForm;
    /// <summary>
    /// Kept in AddSection order; a section's position gives its displayed number.
    /// </summary>
    private readonly List<AccordionSection> _sections = new();
    /// <summary>
    /// Page builders by section key. SetExpanded calls them again each time a section opens.
    /// </summary>
    private readonly Dictionary<string, Func<TabPage>> _pageBuilders = new();

    // Window frame
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly FlowLayoutPanel _accordion = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
    /// <summary>
    /// Assigned in BuildLayout, which the constructor runs before anything reads these.
    /// </summary>
    private TabPage _planPage = null!;
    private TabPage _reportPage = null!;
    private readonly Label _connection = new() { AutoSize = true, Margin = new Padding(4, 9, 16, 0) };
    private readonly Label _currentIp = new() { AutoSize = true, Margin = new Padding(4, 9, 16, 0) };
    private readonly Label _model = new() { AutoSize = true, Margin = new Padding(4, 9, 16, 0) };
    private readonly Label _version = new() { AutoSize = true, Margin = new Padding(4, 9, 16, 0) };
    private readonly Button _showLog = new() { Text = "Журнал", AutoSize = true };
    private readonly Button _run = new() { Text = "Выполнить", AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, 10, FontStyle.Bold) };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Right, Width = 320 };
    private readonly Label _status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Готово" };

    // 1. Router, LAN and administrator password
    private readonly Label _interfaceDiscoveryInfo = Info();
    private readonly ComboBox _lanInterface = Editable();
    private readonly Label _lanCurrentIp = Info();
    private readonly Label _lanCurrentMask = Info();
    private readonly Label _lanGateway = Info();
    private readonly Label _lanDns = Info();
    private readonly CheckBox _lanEnable = Check("Изменить адрес LAN");
    private readonly TextBox _lanNewIp = Box(160);
    private readonly TextBox _lanNewMask = Box(160);
    private readonly CheckBox _adminPasswordEnable = Check("Задать новый пароль администратора");
    /// <summary>
    /// Secret boxes carry SecretTag, so their values go to the credential store instead of the
    /// profile.
    /// </summary>
    private readonly TextBox _adminPassword = Secret();
    private readonly TextBox _adminPasswordConfirm = Secret();
    private readonly CheckBox _adminPasswordShow = ShowToggle();
    private readonly Label _adminPasswordStatus = Info();

    // 2. Internet
    private readonly CheckBox _internetEnable = Check("Настроить доступ в интернет");
    private readonly ComboBox _internetPhysical = Editable();
    private readonly Label _internetCurrent = Info();
    /// <summary>
    /// Item order must follow InternetConnectionMode, because CollectOptions casts the selected
    /// index, clamped to 0–2, straight to it.
    /// </summary>
    private readonly ComboBox _internetMode = List("DHCP (автоматически)", "Статический IPv4", "PPPoE");
    private readonly TextBox _internetDescription = Box();
    private readonly TextBox _dhcpHostname = Box();
    private readonly ComboBox _internetIpv6 = List("Выключено", "Автоматически");
    private readonly ComboBox _internetMacMode = List("По умолчанию", "Задать вручную");
    private readonly TextBox _internetMac = Box(160);
    /// <summary>
    /// Range 576 to 1500 bytes. The PPPoE default of 1492 below leaves room for the 8-byte PPPoE
    /// header inside 1500.
    /// </summary>
    private readonly NumericUpDown _internetPhysicalMtu = Number(576, 1500, 1500);
    private readonly TextBox _staticWanIp = Box(120);
    private readonly TextBox _staticWanMask = Box(120);
    private readonly TextBox _staticWanGateway = Box(120);
    private readonly TextBox _pppoeId = Box(160, "PPPoE0");
    private readonly TextBox _pppoeUser = Box();
    private readonly TextBox _pppoePassword = Secret();
    private readonly TextBox _pppoeService = Box();
    private readonly NumericUpDown _pppoeMtu = Number(576, 1500, 1492);
    private readonly CheckBox _internetGlobal = Check("Использовать для выхода в интернет", true);
    private readonly CheckBox _internetUp = Check("Включить интерфейс", true);
    private readonly CheckBox _internetVerify = Check("Проверить подключение после применения", true);
    private readonly CheckBox _internetContinue = Check("Продолжать остальные этапы, если PPPoE-сессия не установилась");

    // 3–5. Management tunnel, L2TP/IPsec, WireGuard / AWG 2.0
    private readonly ComboBox _managementTunnelMode = List("Не настраивать", "L2TP/IPsec", "WireGuard");
    private readonly CheckBox _managementTunnelEnable = Check("Настроить управляющий туннель к центральному Quatano");
    private readonly CheckBox _l2tpEnable = Check("Настроить L2TP/IPsec");
    private readonly ComboBox _l2tpId = Editable(160);
    private readonly TextBox _l2tpDescription = Box();
    private readonly TextBox _l2tpServer = Box();
    private readonly TextBox _l2tpUser = Box();
    private readonly TextBox _l2tpPassword = Secret();
    private readonly CheckBox _l2tpShowPassword = ShowToggle();
    private readonly TextBox _l2tpPsk = Secret();
    private readonly NumericUpDown _l2tpMtu = Number(576, 1500, 1400);
    private readonly Label _l2tpActualState = Info();
    private readonly CheckBox _l2tpAutomaticIp = Check("Получать IP автоматически", true);
    private readonly CheckBox _l2tpInternet = Check("Использовать для выхода в интернет");
    private readonly CheckBox _l2tpAutoConnect = Check("Подключаться автоматически", true);
    private readonly CheckBox _l2tpCheckServer = Check("Проверить доступность сервера", true);
    private readonly CheckBox _l2tpProvisionCentral = Check("Создать учётную запись на центральном Quatano");
    private readonly TextBox _l2tpCentralCryptoMap = Box();
    private readonly TextBox _l2tpCentralStaticIp = Box(160);
    private readonly CheckBox _l2tpConfigureManagementRoutes = Check("Настроить маршруты между LAN", true);
    private readonly CheckBox _l2tpConfigureManagementFirewall = Check("Настроить правила Firewall", true);
    private readonly CheckBox _l2tpAllowPrivateRouting = Check("Разрешить маршрутизацию между private-интерфейсами (no isolate-private)", true);
    private readonly CheckBox _wgEnable = Check("Настроить управляющий WireGuard");
    private readonly ComboBox _wgClientInterface = Editable(160);
    private readonly TextBox _wgRemoteConnectionName = Box();
    private readonly TextBox _wgCentralPeerName = Box();
    private readonly TextBox _wgCentralRouteName = Box();
    private readonly NumericUpDown _wgMtu = Number(1280, 1500, 1420);
    private readonly NumericUpDown _wgKeepalive = Number(0, 3600, 25);
    private readonly TextBox _wgCentralHost = Box();
    private readonly TextBox _wgCentralFallback = Box();
    private readonly NumericUpDown _wgCentralSshPort = Number(1, 65535, 22);
    private readonly TextBox _wgCentralUser = Box(160, "admin");
    private readonly TextBox _wgCentralPassword = Secret();
    private readonly CheckBox _wgCentralShowPassword = ShowToggle();
    private readonly NumericUpDown _wgCentralPort = Number(1, 65535, 51820);
    private readonly TextBox _wgCentralInterface = Box(160);
    private readonly TextBox _wgCentralSubnet = Box(160, "auto");
    private readonly TextBox _wgCentralMask = Box(160, "255.255.255.0");
    private readonly TextBox _wgCentralLanNetwork = Box(160);
    private readonly TextBox _wgCentralLanMask = Box(160, "255.255.255.0");
    private readonly CheckBox _wgCreateCentral = Check("Создать peer на центральном Quatano", true);
    private readonly CheckBox _wgConfigureFirewall = Check("Настроить правила Firewall", true);
    private readonly CheckBox _wgConfigureRoutes = Check("Настроить маршруты между LAN", true);
    private readonly CheckBox _wgAllowPrivateRouting = Check("Разрешить маршрутизацию между private-интерфейсами (no isolate-private)", true);
    private readonly CheckBox _wgAwg2Enable = Check("Создать AmneziaWG 2.0 до VPS");
    private readonly TextBox _wgVpsHost = Box();
    private readonly NumericUpDown _wgVpsPort = Number(1, 65535, 22);
    private readonly TextBox _wgVpsUser = Box(160, "root");
    private readonly TextBox _wgVpsPassword = Secret();
    private readonly CheckBox _wgVpsShowPassword = ShowToggle();
    private readonly TextBox _wgVpsContainer = Box(160, "amnezia-awg2");
    private readonly TextBox _wgVpsInterface = Box(160, "awg0");
    private readonly TextBox _wgVpsConfigPath = Box();
    private readonly TextBox _wgVpsEndpoint = Box(160, "auto");
    private readonly TextBox _wgVpsSubnet = Box(160, "auto");
    private readonly TextBox _wgVpsMask = Box(160);
    private readonly TextBox _wgAwg2Name = Box(160);
    private readonly Label _wgStatus = Info();

    // DNS, firewall, remote access, time
    private readonly CheckBox _dnsEnable = Check("Настроить DNS-over-HTTPS");
    private readonly TextBox _dohUrls = Multiline(120);
    private readonly ComboBox _dnsWan = Editable();
    private readonly CheckBox _ignoreProviderDns = Check("Не использовать DNS провайдера на этом WAN");
    private readonly CheckBox _firewallEnable = Check("Настроить правила Firewall");
    private readonly ComboBox _firewallInterface = Editable(160);
    private readonly TextBox _firewallAcl = Box();
    private readonly RadioButton _firewallCreate = new() { Text = "Создать или проверить набор правил", AutoSize = true, Checked = true };
    private readonly RadioButton _firewallRemove = new() { Text = "Удалить управляемый набор правил", AutoSize = true };
    private readonly Label _firewallCurrent = Info();
    private readonly CheckBox _remoteEnable = Check("Настроить удалённое управление");
    private readonly NumericUpDown _httpPort = Number(1, 65535, 80);
    private readonly NumericUpDown _httpsPort = Number(1, 65535, 443);
    private readonly NumericUpDown _telnetPort = Number(1, 65535, 23);
    private readonly NumericUpDown _sshPort = Number(1, 65535, 22);
    /// <summary>
    /// Order must follow RemoteWebAccessMode, which is cast from the index clamped to 0–2.
    /// </summary>
    private readonly ComboBox _webAccess = List("Только из локальной сети", "Из интернета только HTTPS", "Из интернета HTTP и HTTPS");
    private readonly CheckBox _telnetWan = Check("Разрешить Telnet из интернета");
    private readonly CheckBox _sshWan = Check("Разрешить SSH из интернета");
    private readonly Button _safeRemotePreset = new() { Text = "Безопасные настройки: доступ только из LAN", AutoSize = true };
    private readonly CheckBox _timeEnable = Check("Настроить время и NTP");
    private readonly Label _routerCurrentTime = Info();
    private readonly Label _routerTimeZone = Info();
    /// <summary>
    /// Index 0 is a placeholder that leaves the server list untouched.
    /// </summary>
    private readonly ComboBox _ntpPreset = List("—", "pool.ntp.org", "Google", "Cloudflare");
    private readonly TextBox _ntpServers = Multiline(90);
    /// <summary>
    /// Same 60–40320 minute range that TimeSyncService enforces; the default of 1440 minutes is one
    /// day.
    /// </summary>
    private readonly NumericUpDown _ntpSyncPeriod = Number(60, 40320, 1440);
    private readonly CheckBox _localSntpServer = Check("Служба SNTP для устройств локальной сети");

    // OPKG / Entware, root password, AWG Manager
    private readonly CheckBox _opkgEnable = Check("Установить или проверить OPKG/Entware");
    private readonly TextBox _opkgStorage = Box(160, "OPKG:/");
    /// <summary>
    /// Order must follow EntwareArchitecture, which is cast from the index clamped to 0–4.
    /// </summary>
    private readonly ComboBox _opkgArchitecture = List("Автоматически", "AArch64", "MIPS little-endian (mipsel)", "MIPS big-endian", "Пользовательский URL");
    private readonly TextBox _opkgInstallerUrl = Box(520);
    private readonly NumericUpDown _opkgWait = Number(1, 120, 15);
    private readonly CheckBox _opkgUpdate = Check("Обновить индекс пакетов (opkg update)", true);
    private readonly CheckBox _opkgConfirmComponent = Check("Компонент Open Package support установлен в QuatanoOS");
    private readonly CheckBox _opkgPreferMirror = Check("Предпочитать зеркало");
    private readonly CheckBox _opkgOfficialFallback = Check("Резервный официальный источник", true);
    private readonly CheckBox _opkgRetryInstall = Check("Повторить установку при ошибке загрузки", true);
    private readonly CheckBox _opkgContinue = Check("Продолжать остальные этапы при ошибке OPKG");
    private readonly Label _opkgStatus = Info();
    private readonly CheckBox _rootPasswordEnable = Check("Задать пароль root в Entware");
    /// <summary>
    /// Also the default port of the distribution stage's SSH login, which can reuse the new root
    /// password.
    /// </summary>
    private readonly NumericUpDown _rootSshPort = Number(1, 65535, 222);
    private readonly TextBox _rootPassword = Secret();
    private readonly TextBox _rootPasswordConfirm = Secret();
    private readonly CheckBox _rootPasswordShow = ShowToggle();
    private readonly Button _rootPasswordGenerate = new() { Text = "Сгенерировать", AutoSize = true };
    private readonly CheckBox _rootPasswordVerify = Check("Проверить вход root по SSH", true);
    private readonly Label _rootPasswordStatus = Info();
    private readonly CheckBox _awgEnable = Check("Установить AWG Manager");
    private readonly CheckBox _awgInstallUpdate = Check("Установить или обновить", true);
    private readonly CheckBox _awgStart = Check("Запустить после установки", true);
    private readonly CheckBox _awgHttp = Check("Режим совместимости: загрузка скрипта по HTTP");
    private readonly NumericUpDown _awgWait = Number(1, 120, 15);
    private readonly CheckBox _awgConsent = Check("Я понимаю, что AWG Manager — сторонний проект, и согласен на установку");
    private readonly CheckBox _awgContinue = Check("Продолжать остальные этапы при ошибке AWG Manager");
    private readonly Label _awgStatus = Info();

    // Distributions
    private readonly CheckBox _distributionEnable = Check("Установить дистрибутив");
    private readonly TextBox _distributionName = Box();
    /// <summary>
    /// Order must follow DistributionInstallMode; both UpdateDistributionUi and CollectOptions cast
    /// the index.
    /// </summary>
    private readonly ComboBox _distributionMode = List("Архив и установщик", "Файл и команды", "Только команды");
    private readonly TextBox _distributionAarch64 = Box(420);
    private readonly TextBox _distributionArmv7 = Box(420);
    private readonly TextBox _distributionMipsel = Box(420);
    private readonly TextBox _distributionMips = Box(420);
    private readonly TextBox _distributionUniversal = Box(420);
    private readonly Button _distributionBrowseAarch64 = BrowseButton();
    private readonly Button _distributionBrowseArmv7 = BrowseButton();
    private readonly Button _distributionBrowseMipsel = BrowseButton();
    private readonly Button _distributionBrowseMips = BrowseButton();
    private readonly Button _distributionBrowseUniversal = BrowseButton();
    private readonly TextBox _distributionRemoteDirectory = Box(260, "/opt/tmp");
    private readonly TextBox _distributionExtractedDirectory = Box(260);
    private readonly TextBox _distributionInstallerPath = Box(260, "install.sh");
    private readonly TextBox _distributionCommands = Multiline(90);
    private readonly TextBox _distributionVerifyCommand = Box(420);
    private readonly TextBox _distributionSshUser = Box(160, "root");
    private readonly NumericUpDown _distributionSshPort = Number(1, 65535, 222);
    private readonly TextBox _distributionSshPassword = Secret();
    private readonly CheckBox _distributionShowPassword = ShowToggle();
    private readonly CheckBox _distributionUseRootPassword = Check("Использовать новый пароль root из этапа OPKG");
    private readonly CheckBox _distributionRequiresOpkg = Check("Требуется OPKG/Entware", true);
    private readonly CheckBox _distributionRequiresAwg = Check("Требуется AWG Manager");
    private readonly CheckBox _distributionSkipSamePackage = Check("Пропустить, если этот же архив уже установлен (SHA-256)", true);
    private readonly CheckBox _distributionRemoveFile = Check("Удалить загруженный файл после установки", true);
    private readonly NumericUpDown _distributionTimeout = Number(1, 240, 20);
    private readonly Label _distributionStatus = Info();

    // VPN and routes
    private readonly ComboBox _vpnPolicy = List("Только выбранные сети через VPN", "Весь трафик через VPN");
    private readonly CheckBox _routesEnable = Check("Импортировать маршруты из файла");
    private readonly TextBox _routesFile = Box(420);
    private readonly Button _routesBrowse = BrowseButton();
    private readonly ComboBox _vpnRouteTargetMode = List("Через выбранный интерфейс", "Напрямую через WAN");
    private readonly ComboBox _routesTarget = Editable(160);
    private readonly CheckBox _routesDelete = Check("Удалить старые маршруты на этом интерфейсе");
    private readonly CheckBox _routesExclusive = Check("Маршруты только через этот интерфейс (exclusive)");
    /// <summary>
    /// Batch size for route import, 1 to 1000, passed on as BatchSize.
    /// </summary>
    private readonly NumericUpDown _routesBatch = Number(1, 1000, 50);
    private readonly Label _routePreview = Info();
    private readonly CheckBox _singleRouteEnable = Check("Добавить маршрут");
    private readonly ComboBox _singleRouteInterface = Editable(160);
    private readonly TextBox _singleNetwork = Box(120);
    private readonly TextBox _singleMask = Box(120, "255.255.255.0");
    private readonly TextBox _singleDescription = Box();
    private readonly CheckBox _singleExclusive = Check("Только через этот интерфейс (exclusive)");
    private readonly Label _servicesStatus = Info();

    // Plan and report
    private readonly ListView _planList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
    /// <summary>
    /// Hidden until RenderPlan has at least one warning to show.
    /// </summary>
    private readonly TextBox _warnings = new() { Dock = DockStyle.Top, Height = 70, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, ForeColor = Color.DarkRed, Visible = false };
    private readonly Button _buildPlan = new() { Text = "Построить план", AutoSize = true };
    private readonly Button _apply = new() { Text = "Применить", AutoSize = true };
    private readonly Button _cancel = new() { Text = "Отменить", AutoSize = true };
    /// <summary>
    /// Read-only, so WizardControls never saves or restores the report.
    /// </summary>
    private readonly TextBox _report = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9) };

    public MainForm(RciClient rci, RouterProfile profile, RouterInfo state, SafeLog log, ProfileStore profiles, ICredentialStore credentials)
    {
        _rci = rci; _profile = profile; _state = state; _log = log; _profiles = profiles; _credentials = credentials;
        // The about-page controls are created here, before BuildLayout and WireAboutEvents run.
        _aboutVersion = new Label { AutoSize = true };
        _aboutEdition = new Label { AutoSize = true };
        _aboutUpdateStatus = new Label { AutoSize = true, MaximumSize = new Size(860, 0), Text = "Обновления ещё не проверялись." };
        _aboutReleaseNotes = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 860, Height = 120, Visible = false };
        _checkUpdates = new Button { Text = "Проверить обновления", AutoSize = true };
        _downloadUpdate = new Button { Text = "Скачать обновление", AutoSize = true, Enabled = false };
        _openProductPage = new Button { Text = "Страница программы", AutoSize = true };
        _openTelegram = new Button { Text = "Telegram", AutoSize = true };
        _openBoosty = new Button { Text = "Boosty", AutoSize = true };
        Text = $"GarroTra {AppVersion.FullDisplayVersion} — {profile.Name}";
        Icon = Properties.ResourcesFallback.AppIcon;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1220, 840);
        MinimumSize = new Size(900, 600);
        // The log window is made before the layout and subscribes to the log at once, so it holds
        // every line written from here on.
        _logForm = CreateLogForm();
        BuildLayout();
        WireEvents();
        WireAboutEvents();
        PopulateFromState(true);
        // Saved values come after the router's, so the user's last entries win; the second pass
        // re-derives the facts that depend on them without overwriting them.
        _restoringUi = true;
        // A profile that fails to restore only loses its saved values. The error is logged and the
        // window still opens.
        try { RestoreWizardSettings(); }
        catch (Exception ex) { _log.Write("Настройки", "Не удалось восстановить настройки профиля", ex.Message); }
        finally { _restoringUi = false; }
        PopulateFromState(false);
        UpdateWireGuardUi();
        UpdateNavigation();
        // Edit watching starts only now, so the populating and restoring above trigger neither
        // summary refreshes nor saves.
        foreach (var (_, control) in WizardControls()) WatchEdits(control);
        _saveDebounce.Tick += SaveDebounce_Tick;
        FormClosing += MainForm_FormClosing;
        Shown += MainForm_Shown;
        FormClosed += MainForm_FormClosed;
    }

    private void BuildLayout()
    {
        var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, Padding = new Padding(8, 4, 8, 0) };
        header.Controls.AddRange(new Control[] { _connection, _currentIp, _model, _version, _showLog });
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(8, 3, 8, 3) };
        // The progress bar, added later, docks first on the right, and the status label fills the
        // rest.
        footer.Controls.Add(_status); footer.Controls.Add(_progress);
        // For each section, the first switch listed is the one that ticking the section header
        // turns on.
        AddSection("lan", BuildLanPage, _lanEnable, _adminPasswordEnable);
        AddSection("internet", BuildInternetPage, _internetEnable);
        // The tunnel mode row goes above the page's own table, while the L2TP central rows below
        // go under theirs.
        AddSection("tunnel", () => Append(BuildManagementTunnelPage(), true, t => AddRow(t, "Тип управляющего туннеля", _managementTunnelMode)), _managementTunnelEnable);
        AddSection("l2tp", () => Append(BuildL2tpPage(), false, t =>
        {
            AddWide(t, _l2tpProvisionCentral);
            AddRow(t, "Crypto map центрального", _l2tpCentralCryptoMap);
            AddRow(t, "Статический IP на центральном", _l2tpCentralStaticIp);
            AddWide(t, _l2tpConfigureManagementRoutes); AddWide(t, _l2tpConfigureManagementFirewall); AddWide(t, _l2tpAllowPrivateRouting);
            AddWide(t, Paragraph("Адрес, пользователь и пароль центрального Quatano задаются в разделе управляющего туннеля и общие для L2TP и WireGuard."));
        }), _l2tpEnable);
        AddSection("wireguard", BuildWireGuardPage, _wgEnable);
        AddSection("dns", BuildDnsPage, _dnsEnable);
        AddSection("remote", BuildRemotePage, _remoteEnable);
        AddSection("time", BuildTimePage, _timeEnable);
        AddSection("firewall", BuildFirewallPage, _firewallEnable);
        AddSection("opkg", BuildOpkgPage, _opkgEnable, _rootPasswordEnable);
        AddSection("awg", BuildAwgManagerPage, _awgEnable);
        AddSection("distribution", BuildDistributionPage, _distributionEnable);
        // The AWG 2.0 switch is one of this section's switches, so turning it on also ticks the
        // routes header.
        AddSection("routes", BuildRoutesPage, _routesEnable, _singleRouteEnable, _wgAwg2Enable);
        var settings = Page("1. Настройка");
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, WrapContents = false, Padding = new Padding(8, 6, 8, 0) };
        bar.Controls.Add(_run);
        bar.Controls.Add(new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(12, 9, 0, 0), Text = "Включите разделы флажком, раскройте ▶ для редактирования и нажмите «Выполнить»: план строится, показывается и применяется после подтверждения." });
        // Added after the Fill accordion, the top bar docks first and the accordion fills the
        // space beneath it.
        settings.Controls.Add(_accordion); settings.Controls.Add(bar);
        // Section containers have a set width, so they are resized whenever the accordion is.
        _accordion.Resize += (_, _) => ResizeSections();
        _planPage = BuildPlanPage(2);
        _reportPage = BuildReportPage(3);
        _tabs.TabPages.AddRange(new[] { settings, _planPage, _reportPage, BuildAboutPage(4) });
        // The tabs fill first. The footer and header, added later, take the bottom and top edges.
        Controls.Add(_tabs); Controls.Add(footer); Controls.Add(header);
    }

    private TabPage BuildLanPage()
    {
        TabPage page = Page("1. Роутер, LAN и пароль администратора");
        TableLayoutPanel table = FormTable();
        AddWide(table, _interfaceDiscoveryInfo);
        AddRow(table, "LAN-интерфейс", _lanInterface);
        AddRow(table, "Текущий IP-адрес", _lanCurrentIp);
        AddRow(table, "Текущая маска", _lanCurrentMask);
        AddRow(table, "Шлюз по умолчанию", _lanGateway);
        AddRow(table, "DNS-серверы", _lanDns);
        AddWide(table, _lanEnable);
        AddRow(table, "Новый IP-адрес LAN", _lanNewIp);
        AddRow(table, "Новая маска LAN", _lanNewMask);
        AddWide(table, Warning("Адрес LAN меняется последним этапом; после смены программа переподключается к роутеру по новому адресу. Устройствам сети может понадобиться обновить DHCP-аренду."));
        AddWide(table, new Label { Text = "Пароль администратора", AutoSize = true, Font = new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, SystemFonts.MessageBoxFont?.Size ?? 9f, FontStyle.Bold), Margin = new(0, 18, 0, 4) });
        AddWide(table, _adminPasswordEnable);
        // Keeps the password box and its show toggle on one row.
        FlowLayoutPanel pass = new() { AutoSize = true, WrapContents = false };
        pass.Controls.Add(_adminPassword); pass.Controls.Add(_adminPasswordShow);
        AddRow(table, "Новый пароль", pass);
        AddRow(table, "Повторите пароль", _adminPasswordConfirm);
        AddWide(table, _adminPasswordStatus);
        AddWide(table, Paragraph("Пароль задаётся через Web/RCI, конфигурация сохраняется, затем вход проверяется с новым паролем. В профиле пароль хранится через Windows DPAPI CurrentUser."));
        // Wrap's result becomes the page's first control, which Append expects to find at index 0.
        page.Controls.Add(Wrap(table));
        return page;
    }

    /// <summary>
    /// Adds rows to a page that a Build…Page method made, above or below its own table inside the
    /// page's scrolling panel.
    /// </summary>
    private static TabPage Append(TabPage page, bool top, Action<TableLayoutPanel> rows)
    {
        var table = FormTable(); rows(table);
        // The page's first control is the scrolling panel that Wrap made.
        var scroll = page.Controls[0];
        scroll.Controls.Add(table);
        // The control added last docks first; index 0 puts the new table below the page's own.
        if (!top) scroll.Controls.SetChildIndex(table, 0);
        return page;
    }

    /// <summary>
    /// Makes an accordion section of a page. The header check box is the section's switch and
    /// follows the page's own switches: on when any is on; turning it on turns the first on,
    /// turning it off turns them all off.
    /// </summary>
    private void AddSection(string key, Func<TabPage> build, params CheckBox[] switches)
    {
        // Height of a collapsed section. SetExpanded adds the body height to it when the section
        // opens.
        const int headerHeight = 38;
        // The page is built once here for its title and controls. After they move into the body,
        // disposing the emptied page leaves them alone.
        using var page = build();
        // The builder is kept so SetExpanded can rebuild the page on every expand.
        _pageBuilders[key] = build;
        // The page's own number is replaced by the section's position: a page titled "5. X" added
        // third shows as "3. X".
        var title = $"{_sections.Count + 1}. " + Regex.Replace(page.Text, @"^\d+\.\s*", string.Empty);
        var toggle = new Button { Text = "▶", Width = 32, Height = 28, Margin = new Padding(0, 4, 6, 0) };
        var execute = new CheckBox { Text = title, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 9, 12, 0) };
        var summary = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 10, 0, 0) };
        var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = headerHeight, WrapContents = false };
        header.Controls.AddRange(new Control[] { toggle, execute, summary });
        var body = new Panel { Dock = DockStyle.Fill, Visible = false };
        // ToList copies the list first, because adding a control to the body removes it from
        // page.Controls during the loop.
        foreach (var control in page.Controls.Cast<Control>().ToList()) body.Controls.Add(control);
        // The section starts collapsed at header height; ResizeSections sets its width.
        var container = new Panel { Height = headerHeight, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 6) };
        // The Fill body goes in first so the header, added later, docks above it.
        container.Controls.Add(body); container.Controls.Add(header);
        var section = new AccordionSection { Key = key, Title = title, Container = container, Body = body, ToggleButton = toggle, ExecuteCheckBox = execute, SummaryLabel = summary, ExpandedHeight = 540 };
        toggle.Click += (_, _) => SetExpanded(section, !section.Expanded);
        summary.Click += (_, _) => SetExpanded(section, !section.Expanded);
        execute.CheckedChanged += (_, _) =>
        {
            // Ticking the header with no switch on turns on the first switch; unticking it turns
            // all of them off.
            if (execute.Checked && !switches.Any(x => x.Checked)) switches[0].Checked = true;
            else if (!execute.Checked) foreach (var item in switches) item.Checked = false;
        };
        // A switch change sets the header to whether any switch is on. CheckedChanged fires only
        // on a real change, so the two handlers settle. For example, unticking the admin password
        // while the LAN change is off unticks the header, and its handler then finds both switches
        // already off.
        foreach (var item in switches) item.CheckedChanged += (_, _) => execute.Checked = switches.Any(x => x.Checked);
        _sections.Add(section);
        _accordion.Controls.Add(container);
    }

    /// <summary>
    /// An expanded section builds its page anew: pages share some controls, and a control shows
    /// only in the page that added it last, so the section being opened takes them.
    /// </summary>
    private void SetExpanded(AccordionSection section, bool expanded)
    {
        if (expanded)
        {
            // The current controls are collected before the rebuild so they can be disposed
            // afterwards.
            var old = section.Body.Controls.Cast<Control>().ToList();
            // The builder adds the shared controls to the new page, which takes them out of the
            // old body.
            using var page = _pageBuilders[section.Key]();
            foreach (var control in page.Controls.Cast<Control>().ToList()) section.Body.Controls.Add(control);
            // Old controls are disposed only after the rebuild, once the shared ones have left
            // them. Collapsing keeps the body as it is.
            foreach (var control in old) control.Dispose();
        }
        section.Expanded = expanded;
        section.Body.Visible = expanded;
        section.ToggleButton.Text = expanded ? "▼" : "▶";
        // Height is the header panel plus the body plus 2 for the border: 38 + 540 + 2 = 580
        // expanded, 40 collapsed.
        section.Container.Height = section.ToggleButton.Parent!.Height + (expanded ? section.ExpandedHeight : 0) + 2;
        if (expanded) _accordion.ScrollControlIntoView(section.Container);
    }

    private void ResizeSections()
    {
        // Width is the space inside the padding, less a scrollbar and 6 pixels. For example, an
        // accordion 1200 wide with 8-pixel padding on each side and a 17-pixel scrollbar gives
        // 1200 − 16 − 17 − 6 = 1161.
        var width = _accordion.Width - _accordion.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 6;
        // Sections are never narrower than 600 pixels; below that the auto-scrolling accordion
        // scrolls sideways.
        foreach (var section in _sections) section.Container.Width = Math.Max(600, width);
    }

    private Form CreateLogForm()
    {
        var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9) };
        // As an owned window, it stays above the main window and closes together with it.
        var form = new Form { Text = "Журнал — " + _log.FilePath, ClientSize = new Size(980, 520), ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen, Icon = Properties.ResourcesFallback.AppIcon, Owner = this };
        form.Controls.Add(text);
        form.KeyPreview = true;
        // Escape hides the window rather than closing it, the same as the close button below.
        form.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) form.Hide(); };
        // Closing only hides the window, so the lines keep collecting until the main window goes.
        form.FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; form.Hide(); } };
        // Lines can come from worker threads; they are added on the UI thread.
        _log.LineWritten += line =>
        {
            // The handler stays attached to the log after the window goes, so it does nothing once
            // either control is disposed.
            if (IsDisposed || text.IsDisposed) return;
            // BeginInvoke queues the append without making the writing thread wait for the UI.
            if (InvokeRequired) BeginInvoke(() => text.AppendText(line + Environment.NewLine));
            else text.AppendText(line + Environment.NewLine);
        };
        return form;
    }

    private void WireEvents()
    {
        _showLog.Click += (_, _) => { _logForm.Show(); _logForm.Activate(); };
        // Run builds the plan and applies it only if the build succeeds; ApplyAsync still asks for
        // confirmation.
        _run.Click += async (_, _) => { if (BuildPlan()) await ApplyAsync(); };
        _buildPlan.Click += (_, _) => BuildPlan();
        _apply.Click += async (_, _) => await ApplyAsync();
        // Cancel only signals the token; the executor finishes its current step before stopping.
        _cancel.Click += (_, _) => { _cts?.Cancel(); _status.Text = "Отмена: текущий этап будет завершён…"; };
        WireShow(_adminPasswordShow, _adminPassword, _adminPasswordConfirm);
        WireShow(_l2tpShowPassword, _l2tpPassword, _l2tpPsk);
        WireShow(_wgCentralShowPassword, _wgCentralPassword);
        WireShow(_wgVpsShowPassword, _wgVpsPassword);
        WireShow(_rootPasswordShow, _rootPassword, _rootPasswordConfirm);
        WireShow(_distributionShowPassword, _distributionSshPassword);
        WireBrowse(_routesBrowse, _routesFile, "Маршруты (*.bat;*.txt;*.cidr)|*.bat;*.txt;*.cidr|Все файлы|*.*");
        // Each browse button fills only its own architecture's box.
        foreach (var (button, box) in new[] { (_distributionBrowseAarch64, _distributionAarch64), (_distributionBrowseArmv7, _distributionArmv7), (_distributionBrowseMipsel, _distributionMipsel), (_distributionBrowseMips, _distributionMips), (_distributionBrowseUniversal, _distributionUniversal) })
            WireBrowse(button, box, "Архивы и файлы|*.*");
        foreach (var box in new[] { _adminPasswordEnable, _adminPasswordShow }) box.CheckedChanged += (_, _) => UpdateAdminPasswordUi();
        _adminPassword.TextChanged += (_, _) => UpdateAdminPasswordUi();
        _adminPasswordConfirm.TextChanged += (_, _) => UpdateAdminPasswordUi();
        _lanInterface.TextChanged += (_, _) => UpdateLanFacts();
        _internetPhysical.TextChanged += (_, _) => UpdateInternetFacts();
        // Posted so the reload runs after the combo has finished its committed selection. The true
        // argument lets the chosen interface's values overwrite the fields.
        _internetPhysical.SelectionChangeCommitted += (_, _) => BeginInvoke(() => { LoadInternetSelection(true); UpdateInternetModeUi(); });
        _internetMode.SelectedIndexChanged += (_, _) => UpdateInternetModeUi();
        _internetMacMode.SelectedIndexChanged += (_, _) => UpdateInternetModeUi();
        // Typing only refreshes the status line; choosing from the list also fills the fields from
        // the router's tunnel.
        _l2tpId.TextChanged += (_, _) => LoadL2tpSelection(false);
        _l2tpId.SelectionChangeCommitted += (_, _) => BeginInvoke(() => LoadL2tpSelection(true));
        _firewallInterface.TextChanged += (_, _) => _firewallCurrent.Text = DescribeFirewall();
        _managementTunnelMode.SelectionChangeCommitted += (_, _) => ApplyManagementTunnelMode();
        _managementTunnelEnable.CheckedChanged += (_, _) =>
        {
            if (_restoringUi) return;
            // Unticking sets "no tunnel". Ticking while on "no tunnel" picks WireGuard (index 2);
            // otherwise the chosen type stays.
            _managementTunnelMode.SelectedIndex = !_managementTunnelEnable.Checked ? 0 : _managementTunnelMode.SelectedIndex == 0 ? 2 : _managementTunnelMode.SelectedIndex;
            ApplyManagementTunnelMode();
        };
        // The two tunnels exclude each other: switching one on switches the other off.
        _l2tpEnable.CheckedChanged += (_, _) => { if (_restoringUi) return; if (_l2tpEnable.Checked) _wgEnable.Checked = false; SyncManagementTunnelModeFromFlags(); UpdateWireGuardUi(); };
        _wgEnable.CheckedChanged += (_, _) => { if (_restoringUi) return; if (_wgEnable.Checked) _l2tpEnable.Checked = false; SyncManagementTunnelModeFromFlags(); UpdateWireGuardUi(); };
        _l2tpProvisionCentral.CheckedChanged += (_, _) => UpdateWireGuardUi();
        // AWG 2.0 and AWG Manager need OPKG; OPKG off takes AWG Manager with it.
        _wgAwg2Enable.CheckedChanged += (_, _) => { if (!_restoringUi && _wgAwg2Enable.Checked) _awgEnable.Checked = true; UpdateWireGuardUi(); };
        // Enabling AWG Manager turns OPKG on too, so turning AWG 2.0 on chains through AWG Manager
        // to OPKG.
        _awgEnable.CheckedChanged += (_, _) => { if (!_restoringUi && _awgEnable.Checked) _opkgEnable.Checked = true; UpdateOpkgAwgUi(); UpdateDistributionUi(); };
        // Turning OPKG off also turns AWG Manager off. Root password and distribution hints are
        // refreshed because both depend on OPKG.
        _opkgEnable.CheckedChanged += (_, _) => { if (!_restoringUi && !_opkgEnable.Checked) _awgEnable.Checked = false; UpdateOpkgAwgUi(); UpdateRootPasswordUi(); UpdateDistributionUi(); };
        _opkgArchitecture.SelectedIndexChanged += (_, _) => { UpdateOpkgInstallerUrl(); UpdateOpkgAwgUi(); };
        foreach (var box in new[] { _rootPasswordEnable, _rootPasswordVerify }) box.CheckedChanged += (_, _) => { UpdateRootPasswordUi(); UpdateDistributionUi(); };
        foreach (var box in new[] { _rootPassword, _rootPasswordConfirm }) box.TextChanged += (_, _) => UpdateRootPasswordUi();
        _rootSshPort.ValueChanged += (_, _) => UpdateRootPasswordUi();
        _rootPasswordGenerate.Click += (_, _) => GenerateRootPassword();
        foreach (var box in new[] { _distributionEnable, _distributionRequiresOpkg, _distributionRequiresAwg })
            box.CheckedChanged += (_, _) =>
            {
                // A distribution that needs OPKG or AWG Manager switches that stage on whenever
                // the distribution or the requirement is ticked. Values being restored stay as
                // saved.
                if (!_restoringUi && _distributionEnable.Checked && _distributionRequiresOpkg.Checked) _opkgEnable.Checked = true;
                if (!_restoringUi && _distributionEnable.Checked && _distributionRequiresAwg.Checked) _awgEnable.Checked = true;
                UpdateDistributionUi();
            };
        _distributionUseRootPassword.CheckedChanged += (_, _) => UpdateDistributionUi();
        _distributionMode.SelectedIndexChanged += (_, _) => UpdateDistributionUi();
        _safeRemotePreset.Click += (_, _) => { _remoteEnable.Checked = true; _webAccess.SelectedIndex = 0; _telnetWan.Checked = false; _sshWan.Checked = false; };
        _ntpPreset.SelectionChangeCommitted += (_, _) =>
        {
            // The placeholder at index 0 returns null and leaves the typed servers alone.
            var servers = _ntpPreset.SelectedIndex switch { 1 => "0.pool.ntp.org\r\n1.pool.ntp.org\r\n2.pool.ntp.org", 2 => "time.google.com", 3 => "time.cloudflare.com", _ => null };
            if (servers is not null) _ntpServers.Text = servers;
        };
        // "Directly through WAN" puts the router's first WAN interface in the target box; with no
        // WAN interface, the editable box is cleared.
        _vpnRouteTargetMode.SelectionChangeCommitted += (_, _) => { if (_vpnRouteTargetMode.SelectedIndex == 1) SetComboText(_routesTarget, _state.WanInterfaces.FirstOrDefault()); };
        _routesFile.TextChanged += (_, _) => _routePreview.Text = DescribeRouteFile(_routesFile.Text.Trim());
        _servicesStatus.Text = "Каталог показывает структуру раздела; правила для сервисов в этой версии не создаются.";
    }

    /// <summary>
    /// Ticked shows plain text. One toggle covers a password and its confirmation or PSK box
    /// together.
    /// </summary>
    private static void WireShow(CheckBox toggle, params TextBox[] boxes) =>
        toggle.CheckedChanged += (_, _) => { foreach (var box in boxes) box.UseSystemPasswordChar = !toggle.Checked; };

    private void WireBrowse(Button button, TextBox box, string filter) => button.Click += (_, _) =>
    {
        // The dialog opens on the current path; cancelling leaves the box unchanged.
        using var dialog = new OpenFileDialog { Filter = filter, FileName = box.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.FileName;
    };

    /// <summary>Any edit refreshes the summaries and restarts the delayed save.</summary>
    private void WatchEdits(Control control)
    {
        void Edited(object? sender, EventArgs e)
        {
            // Writes made while restoring neither refresh the summaries nor schedule a save.
            if (_restoringUi) return;
            RefreshAccordionSummaries();
            // Stop then Start restarts the interval, so a burst of edits ends in a single Tick.
            _saveDebounce.Stop(); _saveDebounce.Start();
        }
        switch (control)
        {
            case CheckBox box: box.CheckedChanged += Edited; break;
            case RadioButton radio: radio.CheckedChanged += Edited; break;
            case NumericUpDown number: number.ValueChanged += Edited; break;
            // Editable combos change Text without changing the index, so both events are watched.
            // A pick from the list may fire both, which only restarts the timer twice.
            case ComboBox combo: combo.SelectedIndexChanged += Edited; combo.TextChanged += Edited; break;
            default: control.TextChanged += Edited; break;
        }
    }

    private static string DescribeRouteFile(string path)
    {
        if (path.Length == 0) return string.Empty;
        if (!File.Exists(path)) return "Файл не найден.";
        // The file is read again on every text change. Only lines with text are counted; parsing
        // the routes waits for plan building.
        return $"Файл {Path.GetFileName(path)}: непустых строк {File.ReadLines(path).Count(x => x.Trim().Length > 0)}. Маршруты разбираются при построении плана.";
    }

    private void GenerateRootPassword()
    {
        // 56 characters; I, O, l, o, 0 and 1 are left out.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        var bytes = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        // Each of 16 random bytes picks a character by its remainder, so byte 60 gives
        // alphabet[4], "E". Both boxes get the same text, so they match.
        _rootPassword.Text = _rootPasswordConfirm.Text = new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
        // The show toggle is ticked so the generated password is visible.
        _rootPasswordShow.Checked = true;
    }

    private void UpdateNavigation()
    {
        _run.Enabled = !_isBusy;
        _buildPlan.Enabled = !_isBusy;
        // Apply also needs a plan that BuildPlan made and that no run has used yet.
        _apply.Enabled = !_isBusy && _planReady;
        _cancel.Enabled = _isBusy && _cts is not null;
        // While busy, the section bodies and header check boxes are locked, so options cannot
        // change during a run.
        foreach (var section in _sections) section.Body.Enabled = section.ExecuteCheckBox.Enabled = !_isBusy;
        RefreshAccordionSummaries();
    }

    private void SetBusy(bool busy, string? status = null)
    {
        _isBusy = busy;
        UseWaitCursor = busy;
        // A null status keeps the current text.
        if (status is not null) _status.Text = status;
        UpdateNavigation();
    }

    private void RefreshAccordionSummaries()
    {
        foreach (var section in _sections) section.SummaryLabel.Text = Summary(section.Key);
    }

    private string Summary(string key)
    {
        // Null parts are dropped, and if all are null the section reads as off. With both the LAN
        // change and the admin password on, the LAN summary has two parts joined by "; ".
        static string Join(params string?[] parts) => parts.Any(x => x is not null) ? string.Join("; ", parts.Where(x => x is not null)) : Off;
        // The tunnel summary shows the WireGuard central host because the central fields are
        // shared with L2TP. An unknown key gives an empty summary.
        return key switch
        {
            "lan" => Join(_lanEnable.Checked ? $"LAN {_lanInterface.Text}: {_lanCurrentIp.Text} → {_lanNewIp.Text}/{_lanNewMask.Text}" : null, _adminPasswordEnable.Checked ? $"новый пароль {_rci.Username}" : null),
            "internet" => _internetEnable.Checked ? $"{_internetMode.Text} на {Fallback(_internetPhysical.Text)}" : Off,
            "tunnel" => _managementTunnelMode.SelectedIndex == 0 ? Off : $"{_managementTunnelMode.Text} → {Fallback(_wgCentralHost.Text)}",
            "l2tp" => _l2tpEnable.Checked ? $"{_l2tpId.Text} → {Fallback(_l2tpServer.Text)}" : Off,
            "wireguard" => _wgEnable.Checked ? $"{_wgClientInterface.Text} → {Fallback(_wgCentralHost.Text)}" : Off,
            "dns" => _dnsEnable.Checked ? $"DoH-серверов: {NonEmptyLines(_dohUrls).Count}; {(_ignoreProviderDns.Checked ? "без DNS провайдера" : "DNS провайдера разрешены")}" : Off,
            "remote" => _remoteEnable.Checked ? $"HTTP {_httpPort.Value}, HTTPS {_httpsPort.Value}, Telnet {_telnetPort.Value}, SSH {_sshPort.Value}; веб: {_webAccess.Text}" : Off,
            "time" => _timeEnable.Checked ? $"NTP-серверов: {NonEmptyLines(_ntpServers).Count}; период {_ntpSyncPeriod.Value} мин." : Off,
            "firewall" => _firewallEnable.Checked ? $"{(_firewallRemove.Checked ? "удалить" : "создать")} набор на {Fallback(_firewallInterface.Text)}" : Off,
            "opkg" => Join(_opkgEnable.Checked ? $"Entware на {_opkgStorage.Text}, {_opkgArchitecture.Text}" : null, _opkgEnable.Checked && _rootPasswordEnable.Checked ? "пароль root" : null),
            "awg" => _awgEnable.Checked ? (_awgConsent.Checked ? "установить и запустить" : "нужно согласие на установку") : Off,
            "distribution" => _distributionEnable.Checked ? $"«{_distributionName.Text}», {_distributionMode.Text}" : Off,
            "routes" => Join(_routesEnable.Checked ? $"файл маршрутов → {Fallback(_routesTarget.Text)}" : null, _singleRouteEnable.Checked ? $"{_singleNetwork.Text}/{_singleMask.Text} → {_singleRouteInterface.Text}" : null, _wgAwg2Enable.Checked ? $"AWG 2.0 → {Fallback(_wgVpsHost.Text)}" : null),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Surrounding spaces and blank lines are dropped.
    /// </summary>
    private static List<string> NonEmptyLines(TextBox box) => box.Lines.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>
    /// Blank text becomes null rather than an empty string.
    /// </summary>
    private static string? Optional(TextBox box) => box.Text.Trim() is { Length: > 0 } text ? text : null;

    /// <summary>
    /// Every section is read, enabled or not, into one ProvisioningOptions. Which parts run is left
    /// to each Enabled flag and the plan service.
    /// </summary>
    private ProvisioningOptions CollectOptions()
    {
        // Mismatched passwords throw ArgumentException, which BuildPlan shows as a message. The
        // comparison is ordinal, so case differences count.
        if (_adminPasswordEnable.Checked && _adminPassword.Text != _adminPasswordConfirm.Text) throw new ArgumentException("Пароли администратора не совпадают.");
        // The root pair is compared only when both OPKG and the root password step are on.
        if (_opkgEnable.Checked && _rootPasswordEnable.Checked && _rootPassword.Text != _rootPasswordConfirm.Text) throw new ArgumentException("Пароли root не совпадают.");
        // Enum values are cast from list indices clamped to their range, so an index of -1 becomes
        // the first value. L2TP's central host, user, password, SSH port and LAN come from the
        // WireGuard section's central fields, so both tunnels use the same central settings.
        return new ProvisioningOptions
        {
            AdminPassword = new() { Enabled = _adminPasswordEnable.Checked, Username = _rci.Username, NewPassword = _adminPassword.Text },
            Lan = new() { Enabled = _lanEnable.Checked, InterfaceId = _lanInterface.Text.Trim(), NewIp = _lanNewIp.Text.Trim(), NewMask = _lanNewMask.Text.Trim() },
            Internet = new()
            {
                Enabled = _internetEnable.Checked, Mode = (InternetConnectionMode)Math.Clamp(_internetMode.SelectedIndex, 0, 2), PhysicalInterface = _internetPhysical.Text.Trim(),
                Description = Optional(_internetDescription), Ipv6Mode = _internetIpv6.SelectedIndex == 1 ? InternetIpv6Mode.Automatic : InternetIpv6Mode.Disabled,
                MacAddressMode = _internetMacMode.SelectedIndex == 1 ? MacAddressMode.Manual : MacAddressMode.Default, MacAddress = _internetMac.Text.Trim(),
                PhysicalMtu = (int)_internetPhysicalMtu.Value, DhcpHostname = _dhcpHostname.Text.Trim(),
                StaticIp = _staticWanIp.Text.Trim(), StaticMask = _staticWanMask.Text.Trim(), StaticGateway = _staticWanGateway.Text.Trim(),
                PppoeInterfaceId = _pppoeId.Text.Trim(), PppoeUsername = _pppoeUser.Text.Trim(), PppoePassword = _pppoePassword.Text, PppoeService = Optional(_pppoeService), Mtu = (int)_pppoeMtu.Value,
                UseForInternet = _internetGlobal.Checked, BringUp = _internetUp.Checked, VerifyAfterApply = _internetVerify.Checked, ContinueIfUnavailable = _internetContinue.Checked
            },
            L2tp = new()
            {
                Enabled = _l2tpEnable.Checked, InterfaceId = _l2tpId.Text.Trim(), Description = Optional(_l2tpDescription), Server = _l2tpServer.Text.Trim(),
                Username = _l2tpUser.Text.Trim(), Password = _l2tpPassword.Text, Psk = _l2tpPsk.Text, Mtu = (int)_l2tpMtu.Value,
                UseForInternet = _l2tpInternet.Checked, AutoConnect = _l2tpAutoConnect.Checked, ProvisionOnCentral = _l2tpProvisionCentral.Checked,
                CentralHost = _wgCentralHost.Text.Trim(), CentralUser = _wgCentralUser.Text.Trim(), CentralPassword = _wgCentralPassword.Text, CentralSshPort = (int)_wgCentralSshPort.Value,
                CentralStaticIp = _l2tpCentralStaticIp.Text.Trim(), CentralCryptoMap = _l2tpCentralCryptoMap.Text.Trim(),
                CentralLanNetwork = _wgCentralLanNetwork.Text.Trim(), CentralLanMask = _wgCentralLanMask.Text.Trim(),
                ConfigureManagementRoutes = _l2tpConfigureManagementRoutes.Checked, ConfigureManagementFirewall = _l2tpConfigureManagementFirewall.Checked,
                AllowPrivateToPrivateRouting = _l2tpAllowPrivateRouting.Checked
            },
            WireGuardManagement = new()
            {
                Enabled = _wgEnable.Checked, ClientInterfaceId = _wgClientInterface.Text.Trim(), CentralHost = _wgCentralHost.Text.Trim(), CentralPassword = _wgCentralPassword.Text,
                CentralSshPort = (int)_wgCentralSshPort.Value, CentralInterface = _wgCentralInterface.Text.Trim(), CentralListenPort = (int)_wgCentralPort.Value,
                CentralUser = _wgCentralUser.Text.Trim(), CentralFallbackHost = _wgCentralFallback.Text.Trim(), Mtu = (int)_wgMtu.Value, PersistentKeepalive = (int)_wgKeepalive.Value,
                RemoteConnectionName = _wgRemoteConnectionName.Text.Trim(), CentralPeerName = _wgCentralPeerName.Text.Trim(), CentralRouteName = _wgCentralRouteName.Text.Trim(),
                TunnelSubnet = _wgCentralSubnet.Text.Trim(), TunnelMask = _wgCentralMask.Text.Trim(), CreateCentralPeer = _wgCreateCentral.Checked,
                CentralLanNetwork = _wgCentralLanNetwork.Text.Trim(), CentralLanMask = _wgCentralLanMask.Text.Trim(),
                ConfigureRoutes = _wgConfigureRoutes.Checked, ConfigureFirewall = _wgConfigureFirewall.Checked, AllowPrivateToPrivateRouting = _wgAllowPrivateRouting.Checked,
                ProvisionAwg2OnVps = _wgAwg2Enable.Checked, Awg2TunnelName = _wgAwg2Name.Text.Trim(), VpsHost = _wgVpsHost.Text.Trim(), VpsSshPort = (int)_wgVpsPort.Value,
                VpsUsername = _wgVpsUser.Text.Trim(), VpsPassword = _wgVpsPassword.Text, VpsContainer = _wgVpsContainer.Text.Trim(), VpsInterface = _wgVpsInterface.Text.Trim(),
                VpsServerConfigPath = _wgVpsConfigPath.Text.Trim(), VpsVpnSubnet = _wgVpsSubnet.Text.Trim(), VpsVpnMask = _wgVpsMask.Text.Trim(), VpsEndpoint = _wgVpsEndpoint.Text.Trim()
            },
            Dns = new() { Enabled = _dnsEnable.Checked, DohUrls = NonEmptyLines(_dohUrls), WanInterface = _dnsWan.Text.Trim(), IgnoreProviderDns = _ignoreProviderDns.Checked },
            Firewall = new() { Enabled = _firewallEnable.Checked, L2tpInterface = _firewallInterface.Text.Trim(), AclName = _firewallAcl.Text.Trim(), RemoveManagedSet = _firewallRemove.Checked },
            RemoteManagement = new()
            {
                Enabled = _remoteEnable.Checked, HttpPort = (int)_httpPort.Value, HttpsPort = (int)_httpsPort.Value, TelnetPort = (int)_telnetPort.Value, SshPort = (int)_sshPort.Value,
                WebAccess = (RemoteWebAccessMode)Math.Clamp(_webAccess.SelectedIndex, 0, 2), TelnetFromInternet = _telnetWan.Checked, SshFromInternet = _sshWan.Checked
            },
            TimeSync = new() { Enabled = _timeEnable.Checked, NtpServers = NonEmptyLines(_ntpServers), SyncPeriodMinutes = (int)_ntpSyncPeriod.Value, LocalSntpServerEnabled = _localSntpServer.Checked },
            Opkg = new()
            {
                Enabled = _opkgEnable.Checked, Storage = _opkgStorage.Text.Trim(), Architecture = (EntwareArchitecture)Math.Clamp(_opkgArchitecture.SelectedIndex, 0, 4),
                CustomInstallerUrl = _opkgInstallerUrl.Text.Trim(), UpdatePackageIndex = _opkgUpdate.Checked, WaitMinutes = (int)_opkgWait.Value
            },
            // Root password change runs inside Entware, so it only counts while OPKG is on.
            RootPassword = new() { Enabled = _rootPasswordEnable.Checked, NewPassword = _rootPassword.Text, SshPort = (int)_rootSshPort.Value, VerifyLogin = _rootPasswordVerify.Checked },
            AwgManager = new()
            {
                Enabled = _awgEnable.Checked, ThirdPartyConsent = _awgConsent.Checked, InstallOrUpdate = _awgInstallUpdate.Checked, StartAfterInstall = _awgStart.Checked,
                CompatibilityHttpMode = _awgHttp.Checked, WaitMinutes = (int)_awgWait.Value
            },
            Distribution = new()
            {
                Enabled = _distributionEnable.Checked, Name = _distributionName.Text.Trim(), Mode = (DistributionInstallMode)Math.Clamp(_distributionMode.SelectedIndex, 0, 2),
                RemoteDirectory = _distributionRemoteDirectory.Text.Trim(), VerifyCommand = _distributionVerifyCommand.Text.Trim(),
                RequiresOpkg = _distributionRequiresOpkg.Checked, RequiresAwgManager = _distributionRequiresAwg.Checked,
                UseNewRootPassword = _distributionUseRootPassword.Checked, SshPassword = _distributionSshPassword.Text,
                SshUser = _distributionSshUser.Text.Trim(), SshPort = (int)_distributionSshPort.Value,
                Aarch64File = _distributionAarch64.Text.Trim(), Armv7File = _distributionArmv7.Text.Trim(), MipselFile = _distributionMipsel.Text.Trim(),
                MipsFile = _distributionMips.Text.Trim(), UniversalFile = _distributionUniversal.Text.Trim(),
                ExtractedDirectory = _distributionExtractedDirectory.Text.Trim(), InstallerPath = _distributionInstallerPath.Text.Trim(), Commands = _distributionCommands.Text,
                SkipSamePackage = _distributionSkipSamePackage.Checked, RemoveUploadedFile = _distributionRemoveFile.Checked, TimeoutMinutes = (int)_distributionTimeout.Value
            },
            Routes = new() { Enabled = _routesEnable.Checked, SourceFile = _routesFile.Text.Trim(), TargetInterface = _routesTarget.Text.Trim(), DeleteOldOnTarget = _routesDelete.Checked, Exclusive = _routesExclusive.Checked, BatchSize = (int)_routesBatch.Value },
            L2tpRoute = new()
            {
                Enabled = _singleRouteEnable.Checked, Network = _singleNetwork.Text.Trim(), Mask = _singleMask.Text.Trim(), L2tpInterface = _singleRouteInterface.Text.Trim(),
                Exclusive = _singleExclusive.Checked, Description = Optional(_singleDescription)
            }
        };
    }

    /// <summary>Builds the plan from the sections; invalid input shows its message and no plan.</summary>
    private bool BuildPlan()
    {
        // A plan cannot be rebuilt while a run is in progress.
        if (_isBusy) return false;
        try
        {
            // The plan is built from the router state as last read. CollectOptions can throw
            // before the service is called.
            _plan = new ProvisioningPlanService().Build(_state, CollectOptions(), _log);
            _planReady = true;
            RenderPlan();
            _tabs.SelectedTab = _planPage;
            _status.Text = $"План построен: этапов {_plan.Steps.Count}.";
            return true;
        }
        catch (Exception ex)
        {
            // A failed build drops any earlier plan, so Apply cannot run settings that no longer
            // match the form.
            _plan = null; _planReady = false;
            RenderPlan();
            _log.Write("План", "План не построен", ex.Message);
            MessageBox.Show(this, ex.Message, "Проверьте параметры", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally { UpdateNavigation(); }
    }

    private async Task ApplyAsync()
    {
        if (_isBusy || _plan is null || !_planReady) return;
        // Declining leaves the plan ready to apply later.
        if (MessageBox.Show(this, $"Будет выполнено этапов: {_plan.Steps.Count}. Перед изменениями сохраняется резервная копия running-config.\n\nПрименить план к роутеру {_rci.BaseUrl}?", "Применение плана", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The run keeps its own reference to the plan it confirmed.
        var plan = _plan;
        // Cleared before running, so the same plan cannot be applied again without a new build.
        _planReady = false;
        _cts = new CancellationTokenSource();
        _progress.Value = 0;
        SetBusy(true, "Применение плана…");
        try
        {
            var executor = new ProvisioningExecutor(_rci, _log);
            executor.StepChanged += Executor_StepChanged;
            executor.Progress += Executor_Progress;
            // The executor may ask from another thread. Invoke shows the question on the UI thread
            // and waits for the answer, which is returned as an already finished task.
            executor.EulaAcceptanceRequested = (command, _) => Task.FromResult((bool)Invoke(() => MessageBox.Show(this,
                "Роутер требует принять лицензионное соглашение и политику конфиденциальности Quatano (eula accept, dpn accept), прежде чем выполнить:\n\n" + command + "\n\nПринять документы и продолжить?",
                "Обязательные документы Quatano", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes));
            // The executor gets the scheme and port of the address in use; an https address
            // without an explicit port reports 443.
            var address = new Uri(_rci.BaseUrl);
            var result = await executor.ExecuteAsync(plan, address.Scheme, address.Port, _cts.Token);
            RenderPlan();
            ShowReport(result);
            // The router facts from the end of the run replace the old ones and refill the
            // informational fields.
            if (result.FinalState is not null) { _state = result.FinalState; PopulateFromState(false); }
            // Runs for every outcome that returns a result, failed steps included.
            RememberConnection();
            // Posted, so it lands after the step updates that the executor still has queued.
            var summary = result.Cancelled ? "Выполнение отменено." : result.Success ? "План применён успешно." : "План применён с ошибками; подробности в отчёте.";
            BeginInvoke(() => _status.Text = summary);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            RenderPlan();
            _status.Text = "Выполнение отменено.";
        }
        catch (Exception ex)
        {
            _log.Write("Применение", "Ошибка применения плана", ex.ToString());
            _status.Text = "Ошибка применения плана.";
            MessageBox.Show(this, ex.Message, "Ошибка применения", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Cleared so the cancel button is disabled and a later click has nothing to cancel.
            _cts.Dispose(); _cts = null;
            SetBusy(false);
        }
    }

    private void ShowReport(ProvisioningResult result)
    {
        var text = new StringBuilder();
        text.AppendLine(result.Cancelled ? "Выполнение отменено пользователем." : result.Success ? "Настройка завершена успешно." : "Настройка завершена с ошибками.");
        // Times are kept in UTC and shown in local time with the general date format.
        text.AppendLine($"Роутер: {Fallback(_state.Model)} ({_rci.BaseUrl}); начало {result.StartedUtc.ToLocalTime():G}, окончание {result.FinishedUtc.ToLocalTime():G}.");
        text.AppendLine();
        // Each step line shows its status, title, duration to a tenth of a second, and its result
        // when there is one.
        foreach (var step in result.Steps)
            text.AppendLine($"[{StatusText(step.Status)}] {step.Title} — {step.Duration.TotalSeconds:0.0} с{(step.Result.Length > 0 ? ": " + step.Result : string.Empty)}");
        if (result.Errors.Count > 0)
        {
            text.AppendLine().AppendLine("Ошибки:");
            foreach (var error in result.Errors) text.AppendLine("• " + error);
        }
        text.AppendLine();
        // Paths are listed only when the run produced them.
        if (result.BackupPath.Length > 0) text.AppendLine("Резервная копия: " + result.BackupPath);
        if (result.TextReportPath.Length > 0) text.AppendLine("Отчёт: " + result.TextReportPath);
        if (result.JsonReportPath.Length > 0) text.AppendLine("Отчёт JSON: " + result.JsonReportPath);
        text.AppendLine("Журнал: " + _log.FilePath);
        _report.Text = text.ToString();
        _tabs.SelectedTab = _reportPage;
    }

    /// <summary>
    /// The run may have moved the router to a new LAN address or given the admin a new password;
    /// a remembered profile follows, so the next start signs in where the router is now.
    /// </summary>
    private void RememberConnection()
    {
        var address = new Uri(_rci.BaseUrl);
        // The in-memory profile always follows the current address; the stored one only when it
        // was remembered.
        _profile.Host = address.Host; _profile.Port = address.Port;
        var stored = _profiles.LoadProfiles().FirstOrDefault(IsCurrentProfile);
        // Nothing is written for a profile that is not stored.
        if (stored is null) return;
        stored.Host = address.Host; stored.Port = address.Port;
        _profiles.Upsert(stored);
        // Whatever password the client now holds is saved under the profile's credential id, for
        // the next sign-in.
        _credentials.Save(stored.CredentialId, _rci.Password);
    }

    /// <summary>
    /// Skipped, and any value not listed, read as skipped.
    /// </summary>
    private static string StatusText(PlanStepStatus status) => status switch
    {
        PlanStepStatus.Pending => "ожидает",
        PlanStepStatus.Running => "выполняется",
        PlanStepStatus.Success => "успешно",
        PlanStepStatus.Warning => "предупреждение",
        PlanStepStatus.Failed => "ошибка",
        _ => "пропущен"
    };

    private void RenderPlan()
    {
        // BeginUpdate holds off repainting until all rows are in.
        _planList.BeginUpdate();
        _planList.Items.Clear();
        // With no plan, the list is simply emptied.
        foreach (var step in _plan?.Steps ?? [])
        {
            // Columns are title, description, each command's SafeCommand joined by "; ", status
            // text and result.
            var item = new ListViewItem(new[] { step.Title, step.Description, string.Join("; ", step.Commands.Select(x => x.SafeCommand)), StatusText(step.Status), step.Result })
            {
                ForeColor = step.Status switch
                {
                    PlanStepStatus.Success => Color.DarkGreen,
                    PlanStepStatus.Warning => Color.DarkOrange,
                    PlanStepStatus.Failed => Color.DarkRed,
                    PlanStepStatus.Skipped => SystemColors.GrayText,
                    _ => SystemColors.WindowText
                }
            };
            _planList.Items.Add(item);
        }
        _planList.EndUpdate();
        var warnings = _plan?.Warnings ?? [];
        _warnings.Text = string.Join(Environment.NewLine, warnings.Select(x => "⚠ " + x));
        // The warning box shows only when there is at least one warning.
        _warnings.Visible = warnings.Count > 0;
    }

    private void FillComboPreserve(ComboBox combo, IEnumerable<string> items, string? selected)
    {
        combo.BeginUpdate();
        combo.Items.Clear();
        // Blank entries and duplicates that differ only in case are dropped, keeping the first
        // spelling. The earlier choice is then selected again.
        foreach (var item in items.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)) combo.Items.Add(item);
        combo.EndUpdate();
        SetComboText(combo, selected);
    }

    /// <summary>
    /// Selects the item that matches without regard to case; an editable combo takes any other
    /// text as typed.
    /// </summary>
    private static void SetComboText(ComboBox combo, string? text)
    {
        var match = combo.Items.Cast<object>().FirstOrDefault(x => string.Equals(x.ToString(), text, StringComparison.OrdinalIgnoreCase));
        // For example, "pppoe0" selects the item "PPPoE0". On a drop-down list with no match, the
        // current choice stays, or the first item is taken when nothing is selected.
        if (match is not null) combo.SelectedItem = match;
        else if (combo.DropDownStyle != ComboBoxStyle.DropDownList) combo.Text = text ?? string.Empty;
        else if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Anything outside 1–65535, such as 0 or 70000, gives the fallback.
    /// </summary>
    private static int ClampPort(int port, int fallback) => port is >= 1 and <= 65535 ? port : fallback;

    private static string Fallback(string value) => string.IsNullOrWhiteSpace(value) ? "не определено" : value;

    /// <summary>The first free L2TPn name, counting from L2TP0.</summary>
    private static string NextL2tpId(IEnumerable<string> existing)
    {
        // With L2TP0 and L2TP2 taken it returns L2TP1. The loop ends because only finitely many
        // names can be taken.
        for (var i = 0; ; i++)
            if (!existing.Contains("L2TP" + i, StringComparer.OrdinalIgnoreCase)) return "L2TP" + i;
    }

    private void LoadL2tpSelection(bool overwriteFields)
    {
        // The typed id matches without regard to case or surrounding spaces.
        var tunnel = _state.L2tpInterfaces.FirstOrDefault(x => x.Id.Equals(_l2tpId.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        _l2tpActualState.Text = tunnel is null
            ? "Интерфейса нет на роутере: он будет создан."
            : $"{(tunnel.IsUp ? "Подключён" : "Не подключён")}; сервер: {Fallback(tunnel.Server)}; пользователь: {Fallback(tunnel.Username)}; IP: {Fallback(tunnel.AssignedIp)}.";
        // Fields are overwritten only on an explicit choice of an existing tunnel, so typing a new
        // id keeps what was entered.
        if (!overwriteFields || tunnel is null) return;
        _l2tpServer.Text = tunnel.Server;
        _l2tpUser.Text = tunnel.Username;
        _l2tpDescription.Text = tunnel.Description;
    }

    private string DescribeFirewall()
    {
        var id = _firewallInterface.Text.Trim();
        var bindings = _state.AclBindings.Where(x => x.InterfaceId.Equals(id, StringComparison.OrdinalIgnoreCase)).ToList();
        if (bindings.Count == 0) return $"На интерфейсе {Fallback(id)} списки доступа не назначены.";
        // Each bound list shows its direction, its rule count and each rule's action and protocol.
        // With no bindings, a one-line note is shown instead.
        return "Текущие списки: " + string.Join("; ", bindings.Select(binding =>
        {
            var rules = _state.FirewallRules.Where(x => x.Acl.Equals(binding.Acl, StringComparison.OrdinalIgnoreCase)).ToList();
            return $"{binding.Acl} ({binding.Direction}): правил {rules.Count}{(rules.Count == 0 ? string.Empty : " — " + string.Join(", ", rules.Select(x => x.Action + " " + x.Protocol)))}";
        })) + ".";
    }

    private void UpdateAdminPasswordUi()
    {
        var enabled = _adminPasswordEnable.Checked;
        // The password boxes and their show toggle work only while the change is switched on.
        _adminPassword.Enabled = _adminPasswordConfirm.Enabled = _adminPasswordShow.Enabled = enabled;
        if (!enabled)
        {
            _adminPasswordStatus.Text = "Пароль администратора не меняется.";
            _adminPasswordStatus.ForeColor = SystemColors.GrayText;
            return;
        }
        try
        {
            // Only an ArgumentException becomes status text; any other exception propagates to the
            // caller.
            AdminPasswordService.ValidatePassword(_adminPassword.Text);
            if (!string.Equals(_adminPassword.Text, _adminPasswordConfirm.Text, StringComparison.Ordinal)) throw new ArgumentException("Пароли не совпадают.");
            _adminPasswordStatus.Text = $"Пароль пользователя {_rci.Username} будет изменён и проверен повторным входом.";
            _adminPasswordStatus.ForeColor = Color.DarkGreen;
        }
        catch (ArgumentException ex)
        {
            _adminPasswordStatus.Text = ex.Message;
            _adminPasswordStatus.ForeColor = Color.DarkRed;
        }
    }

    private void UpdateDistributionUi()
    {
        var enabled = _distributionEnable.Checked;
        // The mode is clamped the same way CollectOptions does, so this state matches what the
        // plan will receive.
        var mode = (DistributionInstallMode)Math.Clamp(_distributionMode.SelectedIndex, 0, 2);
        foreach (var control in new Control[]
        {
            _distributionName, _distributionMode, _distributionRemoteDirectory, _distributionVerifyCommand, _distributionSshUser, _distributionSshPort,
            _distributionUseRootPassword, _distributionRequiresOpkg, _distributionRequiresAwg, _distributionSkipSamePackage, _distributionRemoveFile, _distributionTimeout
        })
            control.Enabled = enabled;
        // Files are needed unless only commands run; the archive mode finds its installer itself,
        // the other two run the user's commands.
        foreach (var control in new Control[]
        {
            _distributionAarch64, _distributionArmv7, _distributionMipsel, _distributionMips, _distributionUniversal,
            _distributionBrowseAarch64, _distributionBrowseArmv7, _distributionBrowseMipsel, _distributionBrowseMips, _distributionBrowseUniversal
        })
            control.Enabled = enabled && mode != DistributionInstallMode.CommandsOnly;
        // Extracted directory and installer path apply only to the archive mode; the command box
        // serves the other two modes.
        _distributionExtractedDirectory.Enabled = _distributionInstallerPath.Enabled = enabled && mode == DistributionInstallMode.ArchiveAndInstaller;
        _distributionCommands.Enabled = enabled && mode != DistributionInstallMode.ArchiveAndInstaller;
        // When the new root password is used, the manual SSH password is not needed.
        _distributionSshPassword.Enabled = _distributionShowPassword.Enabled = enabled && !_distributionUseRootPassword.Checked;
        // The root password counts only when both OPKG and its root password step are on. The
        // status below reports the first unmet requirement in the order listed, and green only
        // when all are met.
        var rootPasswordSet = _opkgEnable.Checked && _rootPasswordEnable.Checked;
        (_distributionStatus.Text, _distributionStatus.ForeColor) =
            !enabled ? ("Установка дистрибутива не включена в план.", SystemColors.GrayText)
            : _distributionRequiresOpkg.Checked && !_opkgEnable.Checked ? ("Нужен OPKG/Entware: включите этап OPKG.", Color.DarkRed)
            : _distributionRequiresAwg.Checked && !_awgEnable.Checked ? ("Нужен AWG Manager: включите этап AWG Manager.", Color.DarkRed)
            : _distributionUseRootPassword.Checked && !rootPasswordSet ? ("Новый пароль root не задаётся в этапе OPKG: укажите пароль SSH/SFTP вручную.", Color.DarkRed)
            : ($"Архитектура роутера: {Fallback(_state.Architecture)}; файл для неё выбирается при построении плана.", Color.DarkGreen);
    }

    private static void OpenUrl(string url)
    {
        // Mono on Linux does not hand a URL to the desktop's opener through shell execute, so
        // there xdg-open is started directly.
        var start = Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", url) : new ProcessStartInfo(url) { UseShellExecute = true };
        // A failure to start the opener is shown as a warning instead of thrown.
        try { Process.Start(start)?.Dispose(); }
        catch (Exception ex) { MessageBox.Show("Не удалось открыть адрес " + url + ": " + ex.Message, "GarroTra", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Shown once after start: when the router reports no working internet connection, the user
    /// is offered the internet section, which OPKG, AWG Manager, NTP and DoH depend on.
    /// </summary>
    private void ConfirmInternetScenario()
    {
        // Nothing is asked when the window is already gone, the section is already on, or some
        // connection is both up and global.
        if (IsDisposed || _internetEnable.Checked || _state.InternetConnections.Any(x => x.IsUp && x.IsGlobal)) return;
        if (MessageBox.Show(this, "Роутер не сообщил о работающем подключении к интернету. Оно нужно для OPKG/Entware, AWG Manager, NTP и DoH.\n\nВключить и раскрыть раздел «Доступ в интернет»?", "Доступ в интернет", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _internetEnable.Checked = true;
        // Expanding rebuilds the internet page, so its shared controls show there.
        SetExpanded(_sections.First(x => x.Key == "internet"), true);
    }

    /// <summary>
    /// Input controls among the fields, by field name; read-only boxes and transient toggles are
    /// left out.
    /// </summary>
    private IEnumerable<(string Name, Control Control)> WizardControls() =>
        typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(x => typeof(Control).IsAssignableFrom(x.FieldType))
            .Select(x => (x.Name, Control: (Control)x.GetValue(this)!))
            .Where(x => x.Control is TextBox { ReadOnly: false } or CheckBox or RadioButton or ComboBox or NumericUpDown && !Equals(x.Control.Tag, TransientTag));

    /// <summary>
    /// Values are kept only for a remembered profile: plain ones in the profile, secrets in the
    /// credential store under "credential id.field name".
    /// </summary>
    private void SaveWizardSettingsSafely()
    {
        try
        {
            // Only a remembered profile gets values; the freshly loaded copy is changed and
            // written back with Upsert.
            var stored = _profiles.LoadProfiles().FirstOrDefault(IsCurrentProfile);
            if (stored is null) return;
            // Cleared first, so entries for controls that are no longer listed do not linger.
            stored.WizardValues.Clear();
            // The field name is the key in both the profile and the credential store, so renaming
            // a field loses its saved value. WizardControls takes every private control field of
            // MainForm except labels, buttons, read-only boxes and transient-tagged toggles.
            foreach (var (name, control) in WizardControls())
            {
                // Drop-down lists save their selected index and editable combos their text.
                // Numbers use the invariant culture, so the decimal separator does not depend on
                // the user's locale.
                var value = control switch
                {
                    CheckBox box => box.Checked.ToString(),
                    RadioButton radio => radio.Checked.ToString(),
                    NumericUpDown number => number.Value.ToString(CultureInfo.InvariantCulture),
                    ComboBox { DropDownStyle: ComboBoxStyle.DropDownList } list => list.SelectedIndex.ToString(CultureInfo.InvariantCulture),
                    _ => control.Text
                };
                // Secret values are saved every time, empty ones included.
                if (Equals(control.Tag, SecretTag)) _credentials.Save(stored.CredentialId + "." + name, value);
                else stored.WizardValues[name] = value;
            }
            _profiles.Upsert(stored);
        }
        catch (Exception ex)
        {
            // A failed save is only logged, and the window carries on.
            _log.Write("Настройки", "Не удалось сохранить настройки профиля", ex.Message);
        }
    }

    private void RestoreWizardSettings()
    {
        var stored = _profiles.LoadProfiles().FirstOrDefault(IsCurrentProfile);
        if (stored is null) return;
        foreach (var (name, control) in WizardControls())
        {
            // A missing entry gives null, and the control keeps its current value.
            var value = Equals(control.Tag, SecretTag)
                ? _credentials.Read(stored.CredentialId + "." + name)
                : stored.WizardValues.TryGetValue(name, out var plain) ? plain : null;
            if (value is null) continue;
            switch (control)
            {
                // Only the exact text "True", as the save wrote it, ticks the box.
                case CheckBox box: box.Checked = value == bool.TrueString; break;
                case RadioButton radio: radio.Checked = value == bool.TrueString; break;
                case NumericUpDown number when decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d):
                    // The number is clamped into the box's range, so a saved 5000 in a 1–120 box
                    // becomes 120.
                    number.Value = Math.Min(number.Maximum, Math.Max(number.Minimum, d)); break;
                // An index outside the current items is ignored.
                case ComboBox { DropDownStyle: ComboBoxStyle.DropDownList } list when int.TryParse(value, out var index) && index >= 0 && index < list.Items.Count:
                    list.SelectedIndex = index; break;
                case ComboBox { DropDownStyle: ComboBoxStyle.DropDown } combo: SetComboText(combo, value); break;
                case TextBox box: box.Text = value; break;
            }
        }
    }

    /// <summary>
    /// Labels wrap at 860 pixels instead of growing wider.
    /// </summary>
    private static Label Info() => new() { AutoSize = true, MaximumSize = new Size(860, 0), ForeColor = SystemColors.GrayText };
    private static TextBox Box(int width = 320, string text = "") => new() { Width = width, Text = text };
    /// <summary>
    /// Tagged as secret, so saving sends its value to the credential store.
    /// </summary>
    private static TextBox Secret() => new() { Width = 220, UseSystemPasswordChar = true, Tag = SecretTag };
    /// <summary>
    /// AcceptsReturn lets Enter add a line instead of pressing the form's default button.
    /// </summary>
    private static TextBox Multiline(int height) => new() { Width = 520, Height = height, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
    private static CheckBox Check(string text, bool on = false) => new() { Text = text, AutoSize = true, Checked = on };
    /// <summary>
    /// Tagged transient, so the show state is never saved or restored.
    /// </summary>
    private static CheckBox ShowToggle() => new() { Text = "Показать", AutoSize = true, Tag = TransientTag, Margin = new Padding(8, 6, 0, 0) };
    private static Button BrowseButton() => new() { Text = "Обзор…", AutoSize = true };
    private static ComboBox Editable(int width = 260)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = width };
        // Mono leaves the edit box scrolled past a text set before the box had its size.
        combo.HandleCreated += (_, _) => combo.Select(0, 0);
        return combo;
    }
    /// <summary>
    /// The initializer sets Minimum and Maximum before Value, so defaults above the box's initial
    /// maximum of 100, such as 1500, are accepted.
    /// </summary>
    private static NumericUpDown Number(int minimum, int maximum, int value) => new() { Minimum = minimum, Maximum = maximum, Value = value, Width = 90 };
    private static ComboBox List(params string[] items)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        combo.Items.AddRange(items);
        // Starts on the first item, so a new list never has an index of -1.
        combo.SelectedIndex = 0;
        return combo;
    }
}
