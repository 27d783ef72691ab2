/*
 * Turns the router's current state and the user's options into an ordered ProvisioningPlan of
 * steps, commands and warnings, and runs nothing itself. Build first checks every option group
 * through the static Validate methods and the local checks below. It then registers each secret
 * with the SafeLog and appends steps in a fixed order: backup first, then the optional
 * configuration stages, an OPKG checkpoint and the OPKG-based stages, the main save and
 * verification, the LAN change, DNS finalization, and the report last. CLI lines go through
 * Command, so their display text is masked by that same log. Multi-stage actions are added as
 * PlanCommand objects whose UnsafeCommand is a fixed action key.
 */
using GarroTra.Core.Commands;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Parsing;

namespace GarroTra.Core.Services;

public sealed class ProvisioningPlanService
{
    /// <summary>
    /// Backup, save, verify and report are added unconditionally, so options with every group
    /// disabled still give a four-step plan. Every other step appears only when its own flag, or
    /// the flags named in its condition, are set.
    /// </summary>
    public ProvisioningPlan Build(
        RouterInfo state,
        ProvisioningOptions options,
        SafeLog log)
    {
        // All validation runs before any secret is registered or any step is built, so an invalid
        // option throws ArgumentException and no partial plan is ever returned.
        ValidateManagementTunnelSelection(options);
        AdminPasswordService.Validate(options.AdminPassword);
        LanAddressService.Validate(options.Lan);
        InternetAccessService.Validate(options.Internet);
        L2tpIpsecService.Validate(options.L2tp);
        CentralL2tpManagementService.Validate(options.L2tp);
        CentralWireGuardProvisioningService.Validate(options.WireGuardManagement);

        Awg2VpsProvisioningService.Validate(options.WireGuardManagement);
        // The DNS result is discarded here and recomputed when the DNS step is built; this call
        // exists only to throw early on invalid input.
        DnsService.NormalizeAndValidateDetailed(options.Dns);
        RemoteManagementService.Validate(options.RemoteManagement);
        TimeSyncService.NormalizeAndValidate(options.TimeSync);
        // OpkgService and DistributionInstallerService also receive the router state, so their
        // checks can depend on what the router reported. Distribution validation also sees the
        // root password options.
        OpkgService.Validate(options.Opkg, state);
        RootPasswordService.Validate(options.RootPassword);
        AwgManagerService.Validate(options.AwgManager);
        DistributionInstallerService.Validate(options.Distribution, state, options.RootPassword);
        // The cross-stage checks run last, so their errors appear only after every group has
        // passed its own check.
        ValidateAdditionalOptions(state, options);

        // Secrets are registered before the first Command call, because Command sanitizes through
        // the log; a secret registered later would appear unmasked in SafeCommand.
        log.RegisterSecret(options.AdminPassword.NewPassword);
        log.RegisterSecret(options.Internet.PppoePassword);
        log.RegisterSecret(options.L2tp.Password);
        log.RegisterSecret(options.L2tp.Psk);
        log.RegisterSecret(options.L2tp.CentralPassword);
        log.RegisterSecret(options.WireGuardManagement.CentralPassword);
        log.RegisterSecret(options.WireGuardManagement.VpsPassword);
        log.RegisterSecret(options.RootPassword.NewPassword);
        // Registration does not look at any Enabled flag, so secrets from disabled groups are
        // registered as well.
        log.RegisterSecret(options.Distribution.SshPassword);

        // The plan keeps the input state and options next to its steps. Step descriptions below
        // read the current values straight from state.
        var plan = new ProvisioningPlan
        {
            InitialState = state,
            Options = options
        };

        // Backup is always the first step, ahead of every change, and carries no commands in the
        // plan itself.
        plan.Steps.Add(Step(
            "backup",
            "Резервная копия",
            "Сохранить running-config на компьютер.",
            false));

        // The new password is passed through Command after it was registered above, so SafeCommand
        // shows it masked while UnsafeCommand keeps the real text.
        if (options.AdminPassword.Enabled)
        {
            var step = Step(
                "admin-password",
                "Пароль администратора",
                $"Задать новый пароль пользователю {options.AdminPassword.Username}, сохранить конфигурацию и проверить повторный вход.",
                true);
            step.Commands.Add(Command(
                CommandBuilder.SetUserPassword(
                    options.AdminPassword.Username,
                    options.AdminPassword.NewPassword),
                log));
            // The save sits in the same step right after the password change, so the new password
            // is written to the startup configuration before any later stage runs.
            step.Commands.Add(Command("system configuration save", log));
            plan.Steps.Add(step);
            // The profile is updated only after a confirmed re-login, so a failed password change
            // leaves the stored credentials unchanged.
            plan.Warnings.Add("После смены пароля текущая Web/RCI-сессия будет пересоздана, а профиль обновлён только после подтверждённой повторной авторизации.");
        }

        if (options.Internet.Enabled)
        {
            // In PPPoE mode the target names both the PPPoE interface and the port it runs over,
            // for example PppoeInterfaceId "PPPoE0" and PhysicalInterface "GigabitEthernet1" give
            // "PPPoE0 через GigabitEthernet1". In other modes only the physical interface is
            // shown.
            string target = options.Internet.Mode == InternetConnectionMode.Pppoe
                ? options.Internet.PppoeInterfaceId + " через " + options.Internet.PhysicalInterface
                : options.Internet.PhysicalInterface;
            var step = Step("internet", "Доступ в интернет", $"Настроить {target}: {options.Internet.Mode}.", true);

            // Each line returned by ConfigureInternet becomes its own PlanCommand, in the returned
            // order, and each line is masked separately.
            foreach (string command in CommandBuilder.ConfigureInternet(options.Internet))
            {
                step.Commands.Add(Command(command, log));
            }

            plan.Steps.Add(step);
            plan.Warnings.Add("Изменение WAN может временно прервать доступ в интернет. Локальное подключение к веб-интерфейсу обычно сохраняется.");
            // The two flag warnings are independent: with verification off and
            // ContinueIfUnavailable on, both are added after the general WAN warning.
            if (!options.Internet.VerifyAfterApply)
            {
                plan.Warnings.Add("Проверка результата WAN отключена пользователем; программа подтвердит только выполнение команд настройки.");
            }
            if (options.Internet.ContinueIfUnavailable)
            {
                plan.Warnings.Add("Неудачная попытка подключения PPPoE или несовпадение проверки WAN будет предупреждением и не остановит следующие этапы.");
            }
            if (options.Internet.Mode == InternetConnectionMode.Static)
            {
                plan.Warnings.Add("DNS для статического WAN настраивается на отдельной странице DNS и DoH; существующие default-маршруты других интерфейсов не удаляются.");
            }
        }

        // At most one of these flags can be set here, since ValidateManagementTunnelSelection
        // rejects both; the title and peer checks rely on that.
        if (options.L2tp.Enabled || options.WireGuardManagement.Enabled)
        {
            // WireGuard wins the title and the peer when its flag is set. Since both flags cannot
            // be on together, this simply picks the enabled tunnel.
            string title = options.WireGuardManagement.Enabled ? "WireGuard" : "L2TP/IPsec";
            string peer = options.WireGuardManagement.Enabled
                ? options.WireGuardManagement.CentralHost
                : options.L2tp.CentralHost;
            var step = Step(
                "management-tunnel",
                "Управляющий туннель",
                $"Полностью настроить единственный управляющий интерфейс {title} до центрального Quatano {peer}.",
                true);

            if (options.L2tp.Enabled)
            {
                L2tpOptions l2tp = options.L2tp;
                // This command is built directly rather than through Command, so UnsafeCommand is
                // an opaque action key and not a CLI line passed to log.Sanitize.
                step.Commands.Add(new PlanCommand
                {
                    Transport = l2tp.ProvisionOnCentral ? "Web/RCI + SSH/NDM CLI центрального Quatano" : "Web/RCI",
                    SafeCommand = l2tp.ProvisionOnCentral
                        ? $"L2TP: existing server {l2tp.CentralCryptoMap}; user/tag/static-ip; {l2tp.InterfaceId}; LAN routes; Firewall; verify"
                        : $"L2TP: создать/обновить {l2tp.InterfaceId}",
                    UnsafeCommand = "l2tp-management-provision"
                });
                // With central provisioning the step also changes the central router, which is why
                // the transport above names its SSH CLI. The warnings below are added only in that
                // case.
                if (l2tp.ProvisionOnCentral)
                {
                    plan.Warnings.Add("Существующий центральный L2TP/IPSec сервер и его общий PSK не перестраиваются: KQI изменяет только учётную запись текущего роутера, статическую привязку и его маршрут.");
                    // The warning appears only when route configuration and private-to-private
                    // routing are both requested, because only then is isolation turned off.
                    if (l2tp.ConfigureManagementRoutes && l2tp.AllowPrivateToPrivateRouting)
                    {
                        plan.Warnings.Add("Для LAN↔LAN L2TP будет выполнена команда no isolate-private. Отключите эту опцию, если глобальную private-маршрутизацию нужно сохранить изолированной.");
                    }
                }
            }

            if (options.WireGuardManagement.Enabled)
            {
                var wireGuard = options.WireGuardManagement;
                // Unlike L2TP, the WireGuard action always works through the central router, so
                // its transport text is fixed.
                step.Commands.Add(new PlanCommand
                {
                    Transport = "Web/RCI + SSH/NDM CLI центрального Quatano",
                    SafeCommand = "WireGuard: создать/найти интерфейс; ключи; свободный IP; peer + AllowedIPs + Firewall + LAN-маршруты; verify",
                    UnsafeCommand = "wireguard-central-provision"
                });
                if (wireGuard.ConfigureRoutes && wireGuard.AllowPrivateToPrivateRouting)
                {
                    plan.Warnings.Add("Для LAN↔LAN WireGuard будет выполнена глобальная команда no isolate-private на обоих Quatano. ACL WireGuard создаётся отдельно.");
                }
            }

            // The step is added once and holds exactly one provisioning command, from whichever
            // tunnel is enabled.
            plan.Steps.Add(step);
            plan.Warnings.Add("Управляющим назначается только один интерфейс. Другие существующие VPN-интерфейсы не удаляются и не получают management-маршруты от этого раздела.");
            plan.Warnings.Add("Перед изменениями центрального Quatano его running-config сохраняется отдельной резервной копией. Новые объекты незавершённого запуска откатываются там, где это безопасно.");
        }

        if (options.Dns.Enabled)
        {
            // Recomputed from the same options that passed validation at the top, so this call
            // does not throw for input that reached this point.
            DnsNormalizationResult normalization = DnsService.NormalizeAndValidateDetailed(options.Dns);
            // WasLimited means more unique URLs were entered than are applied; for example, 10
            // entered gives 8 applied and 2 listed as ignored.
            string updateDescription = normalization.WasLimited
                ? $"Введено {normalization.RequestedUrls.Count} уникальных серверов; Quatano получит первые {normalization.AppliedUrls.Count}."
                : $"Заменить DoH-список: {normalization.AppliedUrls.Count} серверов.";
            var step = Step("dns", "DNS и DoH", updateDescription, false);
            // SafeCommand reports only the count of URLs. The list itself is applied by the
            // structured RCI action identified by the key.
            step.Commands.Add(new PlanCommand
            {
                Transport = "Structured RCI",
                SafeCommand = $"dns-proxy https upstream: очистить и записать {normalization.AppliedUrls.Count} URL",
                UnsafeCommand = "structured-rci",
            });
            // Provider DNS is allowed here; an ignore waits for dns-finalize, after the downloads,
            // as the executor defers it.
            if (!string.IsNullOrWhiteSpace(options.Dns.WanInterface) && !options.Dns.IgnoreProviderDns)
            {
                step.Commands.Add(Command(
                    CommandBuilder.ProviderDns(
                        options.Dns.WanInterface,
                        false),
                    log));
            }
            plan.Steps.Add(step);
            // The warning lists every ignored URL by name. With no limit hit, no DNS warning is
            // added at all.
            if (normalization.WasLimited)
            {
                plan.Warnings.Add($"Введено {normalization.RequestedUrls.Count} уникальных DoH-серверов, но QuatanoOS поддерживает максимум {DnsService.MaxDohServers}. " +
                    $"Будут применены первые {normalization.AppliedUrls.Count}; " +
                    $"пропущены: {string.Join(", ", normalization.IgnoredUrls)}.");
            }
        }

        if (options.Firewall.Enabled)
        {
            // The ACL is resolved from both options and current router state, so the shown name
            // can differ from options.Firewall.AclName.
            string acl = FirewallService.ResolveAcl(options.Firewall, state);
            // RemoveManagedSet switches both the description and the action text between deleting
            // the managed set and creating the three permit rules. The step is not marked
            // dangerous either way.
            var step = Step("firewall", "Firewall", options.Firewall.RemoveManagedSet ? "Удалить управляемый набор TCP/UDP/ICMP." : "Создать permit TCP → UDP → ICMP.", false);
            step.Commands.Add(new PlanCommand
            {
                Transport = "Structured RCI + CLI binding",
                UnsafeCommand = "firewall-set",
                SafeCommand = "ACL " + acl + ": " + (options.Firewall.RemoveManagedSet ? "удаление" : "permit tcp, permit udp, permit icmp"),
            });
            plan.Steps.Add(step);
        }

        if (options.RemoteManagement.Enabled)
        {
            // Each part of the description pairs the router's current value with the requested
            // one. For example, HTTP 80 → 8080 means the web service moves to 8080.
            RemoteManagementState current = state.RemoteManagement;
            string safeDescription = $"HTTP {current.HttpPort} → {options.RemoteManagement.HttpPort}; HTTPS {current.HttpsPort} → {options.RemoteManagement.HttpsPort}; " +
                $"Telnet {current.TelnetPort} → {options.RemoteManagement.TelnetPort}; SSH {current.SshPort} → {options.RemoteManagement.SshPort}; " +
                $"Web {current.WebSecurityLevel} → {options.RemoteManagement.WebAccess}; SSH WAN {current.SshSecurityLevel} → {(options.RemoteManagement.SshFromInternet ? "public" : "private")}; " +
                $"Telnet WAN {current.TelnetSecurityLevel} → {(options.RemoteManagement.TelnetFromInternet ? "public" : "private")}.";
            // The step is marked dangerous because moving the web port or access level can cut the
            // client's own connection.
            var step = Step("remote", "Удалённое управление", safeDescription, true);
            foreach (string command in CommandBuilder.RemoteManagement(options.RemoteManagement))
            {
                step.Commands.Add(Command(command, log));
            }
            plan.Steps.Add(step);
            if (options.RemoteManagement.TelnetFromInternet)
            {
                plan.Warnings.Add("Telnet из интернета передаёт данные без шифрования и крайне опасен.");
            }
            // Any web mode other than Disabled counts as opening the configurator, including
            // HTTPS-only access.
            if (options.RemoteManagement.SshFromInternet || options.RemoteManagement.WebAccess != RemoteWebAccessMode.Disabled)
            {
                plan.Warnings.Add("Открытие SSH или веб-конфигуратора в интернет увеличивает поверхность атаки.");
            }
        }

        if (options.TimeSync.Enabled)
        {
            // The normalized list is used only for the description. The commands are built again
            // from options.TimeSync by BuildCommands.
            IReadOnlyList<string> normalizedServers = TimeSyncService.NormalizeAndValidate(options.TimeSync);
            // An empty server list on either side means automatic selection, not "no servers".
            string current = state.TimeSync.NtpServers.Count == 0 ? "автовыбор/не указаны" : string.Join(", ", state.TimeSync.NtpServers);
            string next = normalizedServers.Count == 0 ? "автовыбор Quatano" : string.Join(", ", normalizedServers);
            string currentSntp = state.TimeSync.LocalSntpServerEnabled ? "включена" : "выключена";
            // A null LocalSntpServerEnabled leaves the router's SNTP service unchanged rather than
            // turning it off.
            string nextSntp = options.TimeSync.LocalSntpServerEnabled == null ? "без изменения" : options.TimeSync.LocalSntpServerEnabled == true ? "включена" : "выключена";
            // The period is shown as stored in state and options, with no normalization here.
            var step = Step("time", "Время и NTP", $"NTP: {current} → {next}; период: {state.TimeSync.SyncPeriodMinutes} → {options.TimeSync.SyncPeriodMinutes} мин.; служба SNTP: {currentSntp} → {nextSntp}.", false);
            foreach (string command in TimeSyncService.BuildCommands(options.TimeSync))
            {
                step.Commands.Add(Command(command, log));
            }
            plan.Steps.Add(step);
        }

        // The checkpoint is added only when a long-running Entware-based stage follows, so
        // settings already applied survive a service or router restart during that stage.
        if (options.Opkg.Enabled || options.RootPassword.Enabled || options.AwgManager.Enabled || options.Distribution.Enabled)
        {
            // Built with an initializer instead of Step, and holds a single save command.
            plan.Steps.Add(new PlanStep
            {
                Id = "pre-opkg-save",
                Title = "Контрольная точка перед OPKG",
                Description = "Сохранить уже применённые сетевые настройки перед длительной операцией, которая может временно перезапустить службы или роутер.",
                Commands = { Command("system configuration save", log) }
            });
        }

        if (options.Opkg.Enabled)
        {
            // Here the resolved URL can be empty; the safe text then says the URL will be chosen
            // once the architecture is known.
            string resolvedUrl = OpkgService.ResolveInstallerUrl(options.Opkg, state.Architecture, true, state.Model);
            // The description shows the architecture as entered in the options, while the
            // installer URL above is resolved from the architecture the router reported.
            var step = Step("opkg", "OPKG / Entware", $"Установить или проверить Entware на {options.Opkg.Storage}; архитектура: {options.Opkg.Architecture}.", true);
            step.Commands.Add(new PlanCommand
            {
                Transport = "CLI/RCI; проверка результата через системный журнал и shell после установки",
                SafeCommand = string.IsNullOrWhiteSpace(resolvedUrl)
                    ? "opkg disk " + options.Opkg.Storage + "; URL будет выбран после определения архитектуры"
                    : "opkg disk " + options.Opkg.Storage + " " + resolvedUrl,
                UnsafeCommand = "opkg-install"
            });
            // The index update is a separate shell command after the installer, present only when
            // requested.
            if (options.Opkg.UpdatePackageIndex)
            {
                // This command carries no secret, so the shown and executed text are the same.
                step.Commands.Add(new PlanCommand
                {
                    Transport = "SSH/Telnet shell",
                    SafeCommand = "opkg update",
                    UnsafeCommand = "opkg update"
                });
            }
            plan.Steps.Add(step);
            // These three OPKG warnings are added every time the stage is enabled, whatever its
            // other settings are.
            plan.Warnings.Add("OPKG изменяет содержимое выбранного накопителя и может выполняться несколько минут. Требуется компонент Open Package support. Архив скачивает сам роутер по HTTPS; локальный HTTP-сервер KQI не используется.");
            plan.Warnings.Add("Для штатных архитектур используется только официальный bin.entware.net. Зеркало winstelecom.com в автоматической установке не участвует.");
            plan.Warnings.Add("OPKG/Entware является обязательной зависимостью AWG Manager. При ошибке этап AWG Manager и маршруты через VPN будут пропущены, но финальное сохранение независимых настроек всё равно будет выполнено.");
        }

        if (options.RootPassword.Enabled)
        {
            var step = Step("root-password", "Пароль root", $"Задать пароль root в Entware после проверки OPKG и проверить SSH на порту {options.RootPassword.SshPort}.", true);
            // The password never enters the command text. The action key stands for the change,
            // and SafeCommand shows only the SSH port that is checked.
            step.Commands.Add(new PlanCommand
            {
                Transport = "SSH/Telnet system shell + root SSH verification",
                SafeCommand = $"изменить пароль root; проверить root@router:{options.RootPassword.SshPort}",
                UnsafeCommand = "root-password-change"
            });
            plan.Steps.Add(step);
            plan.Warnings.Add("Пароль root хранится через Windows DPAPI CurrentUser, не выводится в плане и журнале. При включённой проверке этап успешен только после нового входа root по SSH.");
        }

        if (options.AwgManager.Enabled)
        {
            var step = Step("awg-manager", "AWG Manager", "Установить или обновить сторонний AWG Manager и проверить сервис.", true);
            // CompatibilityHttpMode selects the HTTP description here and adds a second warning
            // below. The executed action key is the same in both modes.
            step.Commands.Add(new PlanCommand
            {
                Transport = "SSH/Telnet Entware shell",
                SafeCommand = options.AwgManager.CompatibilityHttpMode
                    ? "wget http://repo.awg-packages.example/install.sh | sh (HTTP, без TLS)"
                    : "загрузить install.sh AWG Manager с GitHub по HTTPS и выполнить",
                UnsafeCommand = "awg-manager-install"
            });
            plan.Steps.Add(step);
            plan.Warnings.Add("AWG Manager — независимый сторонний open-source BETA-проект и не является официальным продуктом Quatano или Amnezia.");
            if (options.AwgManager.CompatibilityHttpMode)
            {
                plan.Warnings.Add("Для AWG Manager выбран совместимый HTTP-установщик без проверки TLS.");
            }
            // WaitMinutes goes into the warning unchanged, so the user sees the configured limit.
            plan.Warnings.Add($"На установку AWG Manager отведено до {options.AwgManager.WaitMinutes} минут; программа ожидает фактический код завершения фонового установщика.");
            plan.Warnings.Add("Если AWG Manager не установится, маршруты через отсутствующий VPN-интерфейс не создаются. Независимые настройки и финальное сохранение продолжаются.");
        }

        // This step depends on ProvisionAwg2OnVps, not on WireGuardManagement.Enabled, so it can
        // be planned without the management WireGuard tunnel.
        if (options.WireGuardManagement.ProvisionAwg2OnVps)
        {
            // The description names the VPS host but none of its credentials. The VPS password was
            // registered as a secret above.
            var step = Step("awg2-vps", "AWG 2.0: VPS → роутер", $"Создать новый peer на VPS {options.WireGuardManagement.VpsHost}, импортировать .conf в AWG Manager и запустить туннель.", true);
            step.Commands.Add(new PlanCommand
            {
                Transport = "SSH VPS + AWG Manager REST API",
                SafeCommand = "найти свободный IP в AWG2-подсети; сгенерировать AWG2 ключи/PSK; добавить peer; import/conf; control/start",
                UnsafeCommand = "awg2-vps-provision"
            });
            plan.Steps.Add(step);
            plan.Warnings.Add("AWG 2.0 — отдельный пользовательский VPN-туннель к VPS. Он не зависит от управляющего WireGuard Quatano ↔ Quatano.");
            plan.Warnings.Add("Если AWG Manager сообщает, что nativewg/kernel недоступны, этап AWG 2.0 завершается предупреждением, а управляющий WireGuard остаётся настроенным.");
        }

        if (options.Distribution.Enabled)
        {
            // CommandsOnly skips local file selection; in other modes an empty selection shows as
            // "не выбран".
            string selectedFile = options.Distribution.Mode == DistributionInstallMode.CommandsOnly
                ? "без передачи файла"
                : DistributionInstallerService.SelectLocalFile(options.Distribution, state.Architecture);
            // Only the file name of the selected package is shown, not its local path. A blank
            // selection is shown as «не выбран».
            var step = Step("distribution", "Установка ПО", $"Установить «{options.Distribution.Name}»; режим: {options.Distribution.Mode}; файл: {(string.IsNullOrWhiteSpace(selectedFile) ? "не выбран" : Path.GetFileName(selectedFile))}.", true);
            step.Commands.Add(new PlanCommand
            {
                Transport = "root SSH/SFTP",
                SafeCommand = options.Distribution.Mode == DistributionInstallMode.CommandsOnly ? "выполнить пользовательские команды без передачи файла" : "передать пакет в " + options.Distribution.RemoteDirectory + " и выполнить установку",
                UnsafeCommand = "distribution-install"
            });
            // The verification command gets its own PlanCommand, but its text is not shown.
            // SafeCommand carries a fixed phrase instead.
            if (!string.IsNullOrWhiteSpace(options.Distribution.VerifyCommand))
            {
                step.Commands.Add(new PlanCommand
                {
                    Transport = "root SSH",
                    SafeCommand = "выполнить команду проверки результата",
                    UnsafeCommand = "distribution-verify"
                });
            }
            plan.Steps.Add(step);
            plan.Warnings.Add("Пользовательский установщик выполняется с правами root. Перед применением проверьте источник файла и команды установки.");
        }

        if (options.Routes.Enabled)
        {
            // The file is read again here after the read in ValidateAdditionalOptions; that first
            // read only makes a bad file fail before any step is built.
            List<ImportedRoute> imported = RouteImportService.ReadFile(options.Routes.SourceFile);
            // The diff compares the router's current routes with the imported ones for the target
            // interface, and the delete and exclusive flags decide what is removed.
            RouteDiff diff = RouteImportService.BuildDiff(
                state.Routes,
                imported,
                options.Routes.TargetInterface,
                options.Routes.DeleteOldOnTarget,
                options.Routes.Exclusive);
            var step = Step("routes", "Импорт маршрутов", $"Добавить {diff.Add.Count}, исправить {diff.Fix.Count}, удалить {diff.Delete.Count}, оставить {diff.Keep.Count}.", false);
            step.Commands.Add(new PlanCommand
            {
                SafeCommand = $"Пакетный CLI/RCI parse: до {diff.Add.Count + (diff.Fix.Count * 2) + diff.Delete.Count} одно-строчных команд",
                UnsafeCommand = "route-batch"
            });
            plan.Steps.Add(step);
        }

        if (options.L2tpRoute.Enabled)
        {
            var step = Step("l2tp-route", "Маршрут за L2TP", $"{options.L2tpRoute.Network} {options.L2tpRoute.Mask} через {options.L2tpRoute.L2tpInterface}.", false);
            // The route line goes through Command like other CLI text, so a registered secret
            // inside the description would be masked in SafeCommand.
            step.Commands.Add(Command(CommandBuilder.AddRoute(
                options.L2tpRoute.Network,
                options.L2tpRoute.Mask,
                options.L2tpRoute.L2tpInterface,
                options.L2tpRoute.Exclusive,
                options.L2tpRoute.Description), log));
            plan.Steps.Add(step);
        }

        // This save comes before verification and the LAN IP change, so a lost connection after
        // re-addressing does not lose the earlier steps.
        plan.Steps.Add(new PlanStep
        {
            Id = "save",
            Title = "Сохранение основных настроек",
            Description = "Сохранить основные изменения перед проверкой и сменой LAN IP.",
            Commands = { Command("system configuration save", log) }
        });

        // Built with Step defaults, so the verify step is not marked dangerous and holds no
        // commands.
        plan.Steps.Add(Step("verify", "Проверка", "Перечитать running-config и фактическое состояние."));

        // The LAN change comes after verify because the router's address changes and the client
        // has to reconnect; any step after it runs against the new address.
        if (options.Lan.Enabled)
        {
            // The description pairs the current LAN address from state with the new one. The new
            // mask appears only in the command.
            var step = Step(
                "lan",
                "Изменение LAN IP",
                $"В конце изменить {options.Lan.InterfaceId}: {state.Lan.IpAddress} → {options.Lan.NewIp} и переподключиться.",
                true);
            step.Commands.Add(Command(
                CommandBuilder.SetLanAddress(
                    options.Lan.InterfaceId,
                    options.Lan.NewIp,
                    options.Lan.NewMask),
                log));
            // The save follows the address change in the same step, so the new address persists
            // after the client reconnects.
            step.Commands.Add(Command("system configuration save", log));
            plan.Steps.Add(step);
        }

        // The DNS finalize step runs after installs and the LAN change, since ignoring provider
        // DNS earlier could break name resolution needed by downloads such as OPKG.
        if (options.Opkg.Enabled || (options.Dns.Enabled && options.Dns.IgnoreProviderDns))
        {
            // When only OPKG is enabled, or no WAN interface is given, this step holds only the
            // save command.
            var step = Step("dns-finalize", "Завершение DNS и сохранение", "После всех установок, проверки и смены LAN IP применить игнорирование DNS провайдера, удалить временные DNS и сохранить конфигурацию.");
            // The ignore is sent only when DNS is enabled, ignoring was requested and a WAN
            // interface is named. Otherwise nothing about provider DNS changes here.
            if (options.Dns.Enabled && options.Dns.IgnoreProviderDns && !string.IsNullOrWhiteSpace(options.Dns.WanInterface))
            {
                step.Commands.Add(Command(CommandBuilder.ProviderDns(options.Dns.WanInterface, true), log));
            }
            step.Commands.Add(Command("system configuration save", log));
            plan.Steps.Add(step);
        }

        // The report is always the last step.
        plan.Steps.Add(Step("report", "Итоговый отчёт", "Показать понятную длительность каждого этапа и общее время выполнения."));
        // The returned plan has not been executed; its steps and warnings are in the order they
        // were added above.
        return plan;
    }

    /// <summary>
    /// Only the combination of both tunnels is rejected. Neither tunnel, or exactly one, passes.
    /// </summary>
    private static void ValidateManagementTunnelSelection(ProvisioningOptions options)
    {
        if (options.L2tp.Enabled && options.WireGuardManagement.Enabled)
        {
            throw new ArgumentException("Управляющим может быть только один интерфейс: выберите L2TP/IPsec либо WireGuard.");
        }
    }

    /// <summary>
    /// Checks run in this order, and the first one that fails throws, so a plan with several errors
    /// reports only the earliest.
    /// </summary>
    private static void ValidateAdditionalOptions(RouterInfo state, ProvisioningOptions options)
    {
        // Root password, AWG Manager and some distributions run in the Entware shell, so they
        // require the OPKG stage in the same plan.
        if (options.RootPassword.Enabled && !options.Opkg.Enabled)
        {
            throw new ArgumentException("Для смены пароля root необходимо включить этап OPKG/Entware.");
        }
        if (options.AwgManager.Enabled && !options.Opkg.Enabled)
        {
            throw new ArgumentException("Для AWG Manager необходимо включить этап OPKG/Entware.");
        }
        // Distribution dependencies are checked only when the distribution stage is enabled, and
        // only for the stages its flags require.
        if (options.Distribution.Enabled && options.Distribution.RequiresOpkg && !options.Opkg.Enabled)
        {
            throw new ArgumentException("Выбранный дистрибутив требует включённый этап OPKG/Entware.");
        }
        // AWG Manager itself requires OPKG by the check above, so a distribution needing AWG
        // Manager needs OPKG as well.
        if (options.Distribution.Enabled && options.Distribution.RequiresAwgManager && !options.AwgManager.Enabled)
        {
            throw new ArgumentException("Выбранный дистрибутив требует включённый этап AWG Manager.");
        }
        if (options.Routes.Enabled)
        {
            if (string.IsNullOrWhiteSpace(options.Routes.TargetInterface))
            {
                throw new ArgumentException("Не выбран целевой интерфейс импорта маршрутов.");
            }

            // The returned routes are discarded. Only a failure while reading matters here.
            RouteImportService.ReadFile(options.Routes.SourceFile);
        }

        if (options.L2tpRoute.Enabled)
        {
            if (string.IsNullOrWhiteSpace(options.L2tpRoute.L2tpInterface))
            {
                throw new ArgumentException("Не выбран L2TP-интерфейс для отдельного маршрута.");
            }

            // Both the network and the mask must pass. Either one failing gives the same combined
            // message.
            if (!Util.IsValidIpv4(options.L2tpRoute.Network) ||
                !Util.IsValidMask(options.L2tpRoute.Mask))
            {
                throw new ArgumentException("Некорректная сеть или маска маршрута за L2TP.");
            }
        }

        if (options.Firewall.Enabled)
        {
            // The interface is required even when the managed set is being removed.
            if (string.IsNullOrWhiteSpace(options.Firewall.L2tpInterface))
            {
                throw new ArgumentException("Не выбран L2TP-интерфейс Firewall.");
            }

            // An empty ACL name is allowed and leaves the choice to FirewallService.ResolveAcl; a
            // given name must use only these characters and start with KQI_.
            if (!string.IsNullOrWhiteSpace(options.Firewall.AclName) &&
                !System.Text.RegularExpressions.Regex.IsMatch(
                    options.Firewall.AclName,
                    "^[A-Za-z0-9_.:@-]+$"))
            {
                throw new ArgumentException("Имя ACL содержит недопустимые символы.");
            }
            // The prefix check ignores case, so "kqi_vpn" passes while "VPN_KQI" does not.
            if (!string.IsNullOrWhiteSpace(options.Firewall.AclName) &&
                !options.Firewall.AclName.StartsWith("KQI_", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Управляемая ACL должна начинаться с KQI_.");
            }

            // The interface must either exist on the router now or be the one the L2TP step in
            // this plan creates; the names are compared case-insensitively.
            if (!state.Interfaces.Contains(options.Firewall.L2tpInterface, StringComparer.OrdinalIgnoreCase) &&
                !(options.L2tp.Enabled && options.L2tp.InterfaceId.Equals(options.Firewall.L2tpInterface, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("Выбранный L2TP-интерфейс Firewall не существует и не создаётся текущим планом.");
            }
        }
    }
    /// <summary>
    /// Dangerous defaults to false, so callers that omit it produce steps not marked as dangerous.
    /// </summary>
    private static PlanStep Step(
        string id,
        string title,
        string description,
        bool dangerous = false)
    {
        return new PlanStep
        {
            Id = id,
            Title = title,
            Description = description,
            Dangerous = dangerous
        };
    }

    /// <summary>
    /// UnsafeCommand keeps the real text for execution, while SafeCommand has registered secrets
    /// masked for display and logs.
    /// </summary>
    private static PlanCommand Command(
        string command,
        SafeLog log,
        bool hardware = false)
    {
        // No call in this file passes hardware, so every command built through here has
        // RequiresHardwareVerification set to false.
        return new PlanCommand
        {
            UnsafeCommand = command,
            SafeCommand = log.Sanitize(command),
            RequiresHardwareVerification = hardware
        };
    }
}
