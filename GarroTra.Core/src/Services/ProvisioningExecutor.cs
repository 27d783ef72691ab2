/*
 * Runs a provisioning plan against a router over an RCI session, handling each step in order by
 * its string id and calling the matching service. Each step gets a status, a result text and a
 * duration, and StepChanged reports every change. Local variables in ExecuteAsync carry shared
 * state between steps: the latest RouterInfo read from the router, the set of failed step ids that
 * GetDependencySkipReason and Verify consult, and the web port after the remote step. They also
 * hold DNS work that is deferred until the dns-finalize step or the outer finally block. A failure
 * in backup, admin-password or management-tunnel, or a cancellation, marks every remaining pending
 * step as skipped. Other failures are recorded, and later steps still run.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using GarroTra.Core.Commands;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Parsing;
using GarroTra.Core.Transport;

namespace GarroTra.Core.Services;

/// <summary>
/// Holds only the RCI client, the log and helpers built around them. Everything that belongs to one
/// run lives in ExecuteAsync's locals, so the instance keeps no progress between calls.
/// </summary>
public sealed class ProvisioningExecutor
{
    /// <summary>
    /// The single client handed to every helper and per-step service. Its BaseUrl, Username and
    /// Password are also read directly, to build reconnect candidates and to reach the AWG Manager
    /// API.
    /// </summary>
    private readonly RciClient _rci;
    /// <summary>
    /// Receives every step outcome and diagnostic. Failures from the opkg, awg-manager,
    /// distribution and AWG 2.0 steps go through Sanitize before they are written.
    /// </summary>
    private readonly SafeLog _log;
    /// <summary>
    /// Reads router state. With requireDetails: true it returns the fuller reading, including
    /// running-config, that the backup, the DNS checks and Verify depend on.
    /// </summary>
    private readonly RouterDiscoveryService _discovery;
    /// <summary>
    /// Runs router commands for most steps. ExecuteAsync throws on failure, while TryExecuteAsync
    /// returns a success flag with output, so callers choose which commands may fail without
    /// stopping a step.
    /// </summary>
    private readonly CommandExecutionService _commands;
    /// <summary>
    /// Waits for Web/RCI to answer again and reconnects, using the candidate URLs from
    /// BuildReconnectCandidates.
    /// </summary>
    private readonly RouterAvailabilityService _availability;
    /// <summary>
    /// Created here rather than passed in. Only the backup step uses it, to save the state read at
    /// that moment.
    /// </summary>
    private readonly BackupService _backup = new();
    /// <summary>
    /// Used only in ExecuteAsync's outer finally. It writes the TXT and JSON reports whose paths
    /// end up on the result.
    /// </summary>
    private readonly ReportService _reports = new();

    /// <summary>
    /// Arguments are the step, its 1-based position and the total step count. A dependency-skipped
    /// step raises it once. Every other step raises it when set to Running and again from the
    /// per-step finally with its final status and duration.
    /// </summary>
    public event Action<PlanStep, int, int>? StepChanged;
    /// <summary>
    /// Free-text status lines. Many services get it as their progress callback, so their messages
    /// reach the same subscriber.
    /// </summary>
    public event Action<string>? Progress;

    /// <summary>
    /// Has no storage of its own. Getting and setting read and write the handler on the command
    /// execution service, so a value set before ExecuteAsync is what that service sees.
    /// </summary>
    public Func<string, CancellationToken, Task<bool>>? EulaAcceptanceRequested
    {
        get => _commands.EulaAcceptanceRequested;
        set => _commands.EulaAcceptanceRequested = value;
    }

    /// <summary>
    /// Builds the discovery, command and availability helpers around the given client and log. All
    /// of them share the same RciClient instance.
    /// </summary>
    public ProvisioningExecutor(RciClient rci, SafeLog log)
    {
        _rci = rci;
        _log = log;
        _discovery = new RouterDiscoveryService(rci);
        _commands = new CommandExecutionService(rci, log);
        _availability = new RouterAvailabilityService(rci, log);
    }

    /// <summary>
    /// Logs in, then runs plan.Steps strictly in list order. A later step can rely on state re-read
    /// by an earlier one, for example verify after save, or l2tp-route after routes. If login or
    /// the outer code throws, the finally block still saves the report, and then the exception
    /// propagates instead of a result being returned.
    /// </summary>
    public async Task<ProvisioningResult> ExecuteAsync(
        ProvisioningPlan plan,
        string protocol,
        int webPort,
        CancellationToken cancellationToken = default)
    {
        // Steps points at the plan's step list, and the loop writes status and result onto those
        // step objects. The report built from result.Steps in finally therefore shows the final
        // status of every step.
        var result = new ProvisioningResult { StartedUtc = DateTime.UtcNow, Steps = plan.Steps };
        // Starts as the state from the plan and is replaced after each step that re-reads the
        // router. Dependency checks, reconnect candidates and Verify all use the latest value.
        var state = plan.InitialState;
        // Set only by the save and dns-finalize steps. Without one of them, Success stays false
        // even when no step failed.
        var completedSave = false;
        // Starts as the caller's port and is replaced by the port the remote step reports as
        // active. Every later reconnect and the LAN change use it.
        var effectiveWebPort = webPort;
        // A non-empty value, set by the remote step, lets Verify report remote-management
        // mismatches as warnings instead of throwing.
        var remoteManagementWarning = string.Empty;
        // Null means the opkg step has not run, true means it succeeded and false means it failed.
        // The root-password, awg-manager and awg2-vps steps stop only on false, so a plan without
        // an opkg step still lets them run.
        bool? opkgReadyForAwgManager = null;
        // Filled by the awg-manager step. When it stays null, the awg2-vps step falls back to port
        // 2222.
        int? awgManagerPort = null;
        // Set by the internet or dns step when ignoring the provider's DNS must wait until the
        // end. The dns-finalize step clears it after the router confirms. If it is still set when
        // the run ends, the outer finally applies the ignore as an emergency step.
        var providerDnsIgnoreDeferred = false;
        var providerDnsDeferredInterface = string.Empty;
        // Limits the DNS fallback retry for OPKG to one per run.
        var temporaryStaticDnsPrepared = false;
        // Holds only the temporary resolvers this run actually added. Cleanup therefore never
        // removes an entry that was already in running-config before the run.
        var temporaryStaticDnsAdded = new List<string>();
        // Compared case-insensitively. It is filled only by the generic failure catch, so steps
        // skipped for a dependency or finished with a warning never appear here.
        var failedStepIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            await _rci.LoginAsync(cancellationToken);

            for (var index = 0; index < plan.Steps.Count; index++)
            {
                var step = plan.Steps[index];
                // A skipped step is not recorded as failed. For that reason
                // GetDependencySkipReason checks the original upstream failures itself, for
                // example opkg for distribution.
                var dependencyReason = GetDependencySkipReason(step, failedStepIds, plan, state);
                if (!string.IsNullOrWhiteSpace(dependencyReason))
                {
                    step.Status = PlanStepStatus.Skipped;
                    step.Result = dependencyReason;
                    // The continue comes before the try, so a skipped step raises StepChanged only
                    // once and gets no duration or log entry.
                    StepChanged?.Invoke(step, index + 1, plan.Steps.Count);
                    continue;
                }

                step.Status = PlanStepStatus.Running;
                StepChanged?.Invoke(step, index + 1, plan.Steps.Count);
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    var completedWithWarning = false;
                    // The save and verify steps get 6 minutes when OPKG, root password, AWG
                    // Manager or distribution is enabled, and 2 minutes otherwise. For example,
                    // verify in a plan with only DNS and time enabled waits at most 2 minutes for
                    // Web/RCI.
                    if (RequiresFreshRciSession(step.Id))
                    {
                        var critical = step.Id is "save" or "verify";
                        var timeout = critical && (plan.Options.Opkg.Enabled || plan.Options.RootPassword.Enabled || plan.Options.AwgManager.Enabled || plan.Options.Distribution.Enabled)
                            ? TimeSpan.FromMinutes(6) : TimeSpan.FromMinutes(2);
                        await EnsureRciBeforeCriticalOperationAsync(plan, protocol, effectiveWebPort, state, timeout, cancellationToken);
                    }

                    switch (step.Id)
                    {
                        case "backup":
                            // Reads the full state, including running-config, before anything is
                            // changed. That reading is what gets saved, and it replaces the plan's
                            // initial state for the following steps.
                            state = await _discovery.ReadAsync(requireDetails: true, cancellationToken);
                            result.BackupPath = _backup.Save(state);
                            _log.Write("Резервная копия", "running-config получен", $"Метод: {state.RunningConfigReadMethod}; {state.RunningConfigDiagnostics}");
                            step.Result = result.BackupPath + " (метод: " + state.RunningConfigReadMethod + ")";
                            break;
                        case "admin-password":
                            Progress?.Invoke("Задаю пароль администратора и проверяю повторный вход…");
                            // The service changes the password and checks that a new login works.
                            // The lighter re-read that follows does not request details.
                            await new AdminPasswordService(_rci, _commands, _log).ApplyAndVerifyAsync(plan.Options.AdminPassword, cancellationToken);
                            state = await _discovery.ReadAsync(cancellationToken);
                            step.Result = $"Пароль пользователя {plan.Options.AdminPassword.Username} установлен; повторная Web/RCI-аутентификация новым паролем подтверждена.";
                            break;
                        case "internet":
                            var providerDnsTarget = plan.Options.Dns.WanInterface;
                            // When DNS options are enabled, the plan decides whether provider DNS
                            // will end up ignored. Otherwise the router's current setting decides.
                            // For example, with DNS disabled and the WAN interface already in
                            // ProviderDnsIgnoredInterfaces, the value is true.
                            var providerDnsInitiallyIgnored = plan.Options.Dns.Enabled
                                ? plan.Options.Dns.IgnoreProviderDns
                                : !string.IsNullOrWhiteSpace(providerDnsTarget) && state.ProviderDnsIgnoredInterfaces.Contains(providerDnsTarget, StringComparer.OrdinalIgnoreCase);
                            // Only when OPKG will be installed, the provider's DNS is allowed
                            // again for now, so name resolution is available during the install.
                            // The ignore is reapplied later by the dns-finalize step or by the
                            // outer finally.
                            if (plan.Options.Opkg.Enabled && providerDnsInitiallyIgnored && !string.IsNullOrWhiteSpace(providerDnsTarget))
                            {
                                await _commands.ExecuteAsync("Доступ в интернет / временный DNS", new[] { CommandBuilder.ProviderDns(providerDnsTarget, false) }, 1, cancellationToken);
                                providerDnsIgnoreDeferred = true;
                                providerDnsDeferredInterface = providerDnsTarget;
                                _log.Write("DNS провайдера", "Временно разрешён до получения DHCP lease", $"Интерфейс: {providerDnsTarget}. Запрет будет применён после завершения всего плана.");
                            }

                            var internetResult = await new InternetAccessService(_commands).ApplyAsync(plan.Options.Internet, state, cancellationToken);
                            // A copy of the service's warnings, so a failed check can be added
                            // below without changing the service's result.
                            var internetWarnings = new List<string>(internetResult.Warnings);
                            if (plan.Options.Internet.VerifyAfterApply)
                            {
                                // A fixed short pause, then the session is restored with a
                                // 2-minute limit. The detailed re-read that follows is what
                                // InternetAccessService.Verify checks.
                                await Task.Delay(1200, cancellationToken);
                                await EnsureRciBeforeCriticalOperationAsync(plan, protocol, effectiveWebPort, state, TimeSpan.FromMinutes(2), cancellationToken);
                                state = await _discovery.ReadAsync(requireDetails: true, cancellationToken);
                                var internetFailure = InternetAccessService.Verify(plan.Options.Internet, state);
                                if (!string.IsNullOrWhiteSpace(internetFailure))
                                {
                                    // Without ContinueIfUnavailable, the failed check makes the
                                    // step fail. Internet is not a fatal stage, so later
                                    // independent steps still run.
                                    if (!plan.Options.Internet.ContinueIfUnavailable)
                                    {
                                        throw new InvalidOperationException(internetFailure);
                                    }

                                    internetWarnings.Add("Проверка WAN не подтверждена: " + internetFailure);
                                }
                            }

                            // Runs only in DHCP mode with the provider-DNS ignore deferred. The
                            // 2-second wait follows the text of the progress message.
                            if (providerDnsIgnoreDeferred && plan.Options.Internet.Mode == InternetConnectionMode.Dhcp)
                            {
                                Progress?.Invoke("DNS: DHCP lease получен; даю резолверу 2 секунды принять DNS провайдера…");
                                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                            }

                            if (internetWarnings.Count > 0)
                            {
                                completedWithWarning = true;
                                // Distinct drops repeated warning texts before they are joined
                                // into the step result.
                                step.Result = "Настройки WAN применены; сценарий продолжен с предупреждением: " + string.Join(" ", internetWarnings.Distinct());
                                _log.Write("Доступ в интернет", "Ошибка подключения пропущена", step.Result);
                            }
                            else if (plan.Options.Internet.VerifyAfterApply)
                            {
                                step.Result = $"Интернет-подключение {plan.Options.Internet.Mode} применено и подтверждено.";
                            }
                            else
                            {
                                step.Result = $"Интернет-подключение {plan.Options.Internet.Mode} настроено; проверка результата отключена пользователем.";
                            }
                            break;
                        case "management-tunnel":
                            // Both enabled or both disabled throws. Management-tunnel is a fatal
                            // stage, so either case stops the whole plan.
                            if (plan.Options.L2tp.Enabled == plan.Options.WireGuardManagement.Enabled)
                            {
                                throw new InvalidOperationException("Этап управляющего туннеля требует ровно один протокол: L2TP/IPsec либо WireGuard.");
                            }

                            var managementResults = new List<string>();
                            if (plan.Options.L2tp.Enabled)
                            {
                                Progress?.Invoke("Управляющий туннель: настраиваю L2TP/IPSec…");
                                // The central L2TP service gets the LAN options and a progress
                                // callback. The re-read after it makes the new client interface
                                // visible to later steps such as firewall, l2tp-route and verify.
                                var l2tpManagement = await new CentralL2tpManagementService(_rci, _log, _commands)
                                    .ApplyAsync(plan.Options.L2tp, state, plan.Options.Lan, message => Progress?.Invoke(message), cancellationToken);
                                state = await _discovery.ReadAsync(requireDetails: true, cancellationToken);
                                // With ProvisionOnCentral, the result lists the tunnel address,
                                // central host, remote LAN and central backup path. Otherwise it
                                // names only the client interface.
                                managementResults.Add(plan.Options.L2tp.ProvisionOnCentral
                                    ? $"L2TP {l2tpManagement.ClientInterface}={l2tpManagement.ClientTunnelIp}, central={l2tpManagement.CentralHost}, remote LAN={l2tpManagement.RemoteLanNetwork}/{l2tpManagement.RemoteLanMask}, backup={l2tpManagement.CentralBackupPath}"
                                    : "L2TP " + l2tpManagement.ClientInterface + " настроен");
                            }

                            if (plan.Options.WireGuardManagement.Enabled)
                            {
                                Progress?.Invoke("Управляющий туннель: настраиваю WireGuard…");
                                // Same pattern as L2TP. The re-read after WireGuard setup is what
                                // FindManagedWireGuardInterface searches during verify.
                                var wgResult = await new CentralWireGuardProvisioningService(_rci, _log, _commands)
                                    .ApplyAsync(plan.Options.WireGuardManagement, state, plan.Options.Lan, message => Progress?.Invoke(message), cancellationToken);
                                state = await _discovery.ReadAsync(requireDetails: true, cancellationToken);
                                managementResults.Add($"WG {wgResult.ClientInterface}={wgResult.ClientTunnelIp} ↔ {wgResult.CentralInterface}={wgResult.CentralTunnelIp}, endpoint={wgResult.CentralEndpoint}, remote LAN={wgResult.RemoteLanNetwork}/{wgResult.RemoteLanMask}, backup={wgResult.CentralBackupPath}");
                            }

                            step.Result = string.Join("; ", managementResults) + ".";
                            break;
                        case "dns":
                            // Deferral needs both an ignore request and a WAN interface name. The
                            // second argument tells DnsService whether to apply the provider-DNS
                            // setting now, and it is false when deferring, so the ignore is issued
                            // later by dns-finalize.
                            var deferProviderDnsIgnore = plan.Options.Dns.IgnoreProviderDns && !string.IsNullOrWhiteSpace(plan.Options.Dns.WanInterface);
                            var dnsResult = await new DnsService(_commands).ApplyAsync(plan.Options.Dns, !deferProviderDnsIgnore, cancellationToken);
                            if (deferProviderDnsIgnore)
                            {
                                providerDnsIgnoreDeferred = true;
                                providerDnsDeferredInterface = plan.Options.Dns.WanInterface;
                                _log.Write(
                                    "DNS провайдера",
                                    "Запрет отложен до завершения всего плана",
                                    $"Интерфейс: {providerDnsDeferredInterface}. Команда no ip name-servers будет выполнена после установки ПО, проверки и смены LAN IP.");
                            }

                            if (dnsResult.HasWarning)
                            {
                                completedWithWarning = true;
                                // Both result texts add a note about the deferred ignore only when
                                // deferral happened.
                                step.Result = "DoH настроен. " + dnsResult.Warning + (deferProviderDnsIgnore ? " Запрет DNS провайдера будет применён в самом конце плана." : string.Empty);
                                _log.Write("DNS/DoH", "Список ограничен возможностями роутера", dnsResult.Warning);
                            }
                            else
                            {
                                step.Result = $"DoH настроен; серверов: {dnsResult.AppliedCount}.{(deferProviderDnsIgnore ? " Запрет DNS провайдера отложен до самого конца плана." : string.Empty)}";
                            }
                            break;
                        case "routes":
                            await new RouteImportService(_commands).ApplyAsync(plan.Options.Routes, state, cancellationToken);
                            // Re-read so that the single route's step sees a route the import deleted.
                            state = await _discovery.ReadAsync(requireDetails: true, cancellationToken);
                            step.Result = "Пакет импорта маршрутов завершён.";
                            break;
                        case "l2tp-route":
                            // Uses the state as last re-read. When the routes step ran, that is
                            // its post-import reading.
                            await new RouteImportService(_commands).ApplySingleAsync(plan.Options.L2tpRoute, state, cancellationToken);
                            step.Result = "Маршрут проверен и применён без дубликата.";
                            break;
                        case "firewall":
                            // The firewall service reads the ACL back itself, as the result text
                            // states. Verify later checks the binding and rule order against a
                            // fresh reading.
                            await new FirewallService(_rci, _commands).ApplyAsync(plan.Options.Firewall, state, cancellationToken);
                            step.Result = "ACL перечитан; набор TCP/UDP/ICMP обработан.";
                            break;
                        case "remote":
                            // The service may move Web/RCI to another port. Storing ActiveWebPort
                            // keeps later reconnects pointed at the port that answers, and the
                            // warning text is what Verify uses to downgrade remote-management
                            // mismatches.
                            var remoteResult = await new RemoteManagementService(_rci, _commands).ApplyAsync(plan.Options.RemoteManagement, protocol, effectiveWebPort, Progress, cancellationToken);
                            effectiveWebPort = remoteResult.ActiveWebPort;
                            remoteManagementWarning = remoteResult.Warning;
                            if (remoteResult.HasWarning)
                            {
                                completedWithWarning = true;
                                step.Result = $"Основные параметры служб управления применены. Активный Web/RCI порт: {effectiveWebPort}. " + remoteResult.Warning;
                                _log.Write("Удалённое управление", "OEM-ограничение", remoteResult.Warning);
                            }
                            else
                            {
                                step.Result = $"Параметры служб управления применены и подтверждены. Активный Web/RCI порт: {effectiveWebPort}.";
                            }
                            break;
                        case "time":
                            await new TimeSyncService(_commands).ApplyAsync(plan.Options.TimeSync, cancellationToken);
                            step.Result = "Список NTP-серверов и период синхронизации применены.";
                            break;
                        case "pre-opkg-save":
                            // Up to 2 retries.
                            await _commands.ExecuteAsync("Контрольная точка перед OPKG", new[] { "system configuration save" }, 2, cancellationToken);
                            step.Result = "Текущая конфигурация сохранена перед длительной операцией OPKG/AWG.";
                            break;
                        case "opkg":
                            Progress?.Invoke("Устанавливаю или проверяю OPKG/Entware. Это может занять несколько минут…");
                            // The outer try turns any OPKG failure into a failed step with a clear
                            // prefix. The inner try gives a DNS resolution failure one retry after
                            // temporary resolvers are added.
                            try
                            {
                                var opkgService = new OpkgService(_rci, _commands, _log);
                                OpkgApplyResult opkgResult;
                                try
                                {
                                    opkgResult = await opkgService.ApplyAsync(plan.Options.Opkg, state, plan.Options.RootPassword, plan.Options.Distribution, message => Progress?.Invoke(message), cancellationToken);
                                }
                                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                                {
                                    throw;
                                }
                                catch (Exception firstFailure) when (!temporaryStaticDnsPrepared && IsDnsResolutionFailure(firstFailure))
                                {
                                    temporaryStaticDnsPrepared = true;
                                    Progress?.Invoke("OPKG: DNS роутера не разрешил имя сервера. Добавляю временные DNS и повторяю установку один раз…");
                                    _log.Write("OPKG / DNS fallback", "Подтверждена ошибка DNS", ExplainOpkgFailure(firstFailure));
                                    // Sent through TryExecuteAsync, so a failure of this command
                                    // does not stop the retry.
                                    await _commands.TryExecuteAsync("OPKG / подготовка DNS-повтора", "no opkg disk", 0, cancellationToken);
                                    // Only addresses that were missing and were added successfully
                                    // are recorded, so cleanup removes exactly those.
                                    temporaryStaticDnsAdded.AddRange(await EnsureTemporarySoftwareDnsAsync(state, Progress, cancellationToken));
                                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                                    try
                                    {
                                        opkgResult = await opkgService.ApplyAsync(plan.Options.Opkg, state, plan.Options.RootPassword, plan.Options.Distribution, message => Progress?.Invoke(message), cancellationToken);
                                    }
                                    catch (Exception retryFailure) when (retryFailure is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                                    {
                                        throw new InvalidOperationException("Повторная установка после добавления временных DNS также не подтверждена: " + ExplainOpkgFailure(retryFailure), retryFailure);
                                    }
                                }

                                // Set only after an ApplyAsync call returns. The failure path
                                // below sets it to false.
                                opkgReadyForAwgManager = true;
                                var sourceSuffix = string.IsNullOrWhiteSpace(opkgResult.SourceName) ? string.Empty : "; источник: " + opkgResult.SourceName;
                                if (opkgResult.HasWarning)
                                {
                                    completedWithWarning = true;
                                    step.Result = $"OPKG готов; архитектура: {Fallback(opkgResult.Architecture)}; версия: {Fallback(opkgResult.Version)}; транспорт: {Fallback(opkgResult.Transport)}{sourceSuffix}. {opkgResult.Warning}";
                                }
                                else
                                {
                                    step.Result = $"OPKG готов; архитектура: {Fallback(opkgResult.Architecture)}; версия: {Fallback(opkgResult.Version)}; транспорт: {Fallback(opkgResult.Transport)}{sourceSuffix}.";
                                }
                            }
                            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                            {
                                throw;
                            }
                            catch (Exception exception)
                            {
                                opkgReadyForAwgManager = false;
                                throw new InvalidOperationException("OPKG/Entware не подтверждён: " + ExplainOpkgFailure(exception), exception);
                            }
                            break;
                        case "root-password":
                            // Only an explicit false blocks this step. Null, when no opkg step
                            // ran, lets it proceed. The skip finishes the step with a warning, not
                            // a failure.
                            if (opkgReadyForAwgManager == false)
                            {
                                completedWithWarning = true;
                                step.Result = "Смена пароля root пропущена: предыдущий этап не подтвердил OPKG/Entware.";
                                _log.Write("Пароль root", "Зависимый этап пропущен", step.Result);
                                break;
                            }

                            Progress?.Invoke("Задаю новый пароль root после установки OPKG…");
                            var rootPasswordResult = await new RootPasswordService(_rci, _log).ApplyAsync(plan.Options.RootPassword, state, message => Progress?.Invoke(message), cancellationToken);
                            // The result text depends on whether the service confirmed an SSH
                            // login. When it did, the port used is included.
                            step.Result = rootPasswordResult.LoginVerified
                                ? $"Пароль root изменён методом {Fallback(rootPasswordResult.Method)}; вход root по SSH на порту {rootPasswordResult.Port} подтверждён."
                                : $"Пароль root изменён методом {Fallback(rootPasswordResult.Method)}; проверка входа отключена пользователем.";
                            break;
                        case "awg-manager":
                            if (opkgReadyForAwgManager == false)
                            {
                                completedWithWarning = true;
                                step.Result = "AWG Manager пропущен: предыдущий этап не подтвердил установленный OPKG/Entware. Остальные настройки будут сохранены.";
                                _log.Write("AWG Manager", "Зависимый этап пропущен", step.Result);
                                break;
                            }

                            Progress?.Invoke("Устанавливаю или обновляю AWG Manager…");
                            try
                            {
                                var awgResult = await new AwgManagerService(_rci, _log)
                                    .ApplyAsync(plan.Options.AwgManager, state, message => Progress?.Invoke(message), cancellationToken);
                                // A failed re-read is only logged. The step still succeeds with
                                // the install result, and state keeps its previous value.
                                try
                                {
                                    state = await _discovery.ReadAsync(requireDetails: true, cancellationToken);
                                }
                                catch (Exception discoveryException)
                                {
                                    _log.Write(
                                        "AWG Manager",
                                        "Не удалось сразу перечитать интерфейсы",
                                        discoveryException.ToString());
                                }

                                // Passed to the awg2-vps step's API client.
                                awgManagerPort = awgResult.Port;
                                if (awgResult.HasWarning)
                                {
                                    completedWithWarning = true;
                                    step.Result = $"AWG Manager {Fallback(awgResult.Version)} установлен; сервис: {(awgResult.Running ? "запущен" : "не подтверждён")}; порт: {awgResult.Port}; архитектура: {Fallback(awgResult.Architecture)}; транспорт: {Fallback(awgResult.Transport)}. {awgResult.Warning}";
                                }
                                else
                                {
                                    step.Result = $"AWG Manager {Fallback(awgResult.Version)} установлен и проверен; порт: {awgResult.Port}; архитектура: {Fallback(awgResult.Architecture)}; транспорт: {Fallback(awgResult.Transport)}.";
                                }
                            }
                            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                            {
                                throw;
                            }
                            catch (Exception exception)
                            {
                                // The message is sanitized before it becomes the step error. The
                                // same sanitized message is what the failure catch logs for this
                                // step.
                                throw new InvalidOperationException("AWG Manager не подтверждён: " + _log.Sanitize(exception.Message), exception);
                            }
                            break;
                        case "awg2-vps":
                            // Also checks failedStepIds for awg-manager, because this step's
                            // failure leaves opkgReadyForAwgManager at true.
                            if (opkgReadyForAwgManager == false || failedStepIds.Contains("awg-manager"))
                            {
                                completedWithWarning = true;
                                step.Result = "AWG 2.0 пропущен: OPKG/AWG Manager не были успешно подготовлены. Управляющий WireGuard не затронут.";
                                break;
                            }

                            Awg2VpsProvisioningResult? createdAwgPeer = null;
                            try
                            {
                                var wgOptions = plan.Options.WireGuardManagement;
                                // The AWG Manager API is reached on the same host as the current
                                // RCI base URL, with the RCI credentials. The port comes from the
                                // awg-manager step, or 2222 when that step did not run.
                                var managementHost = new Uri(_rci.BaseUrl).Host;
                                using var api = new AwgManagerApiClient(managementHost, awgManagerPort ?? 2222);
                                var support = await api.CheckSupportAsync(_rci.Username, _rci.Password, cancellationToken);
                                // An unsupported backend ends the step as a warning before
                                // anything is created on the VPS. The break leaves the switch and
                                // disposes the API client.
                                if (!support.Supported)
                                {
                                    completedWithWarning = true;
                                    step.Result = "AWG 2.0 не создавался на VPS: роутер/AWG Manager не предоставляет подходящий backend. " + support.Message;
                                    break;
                                }

                                // An explicit tunnel name is used as given. Otherwise the name is
                                // "KQI-" plus DeviceName, or Model when DeviceName is empty,
                                // passed through Util.SafeFilePart.
                                var tunnelName = string.IsNullOrWhiteSpace(wgOptions.Awg2TunnelName)
                                    ? "KQI-" + Util.SafeFilePart(state.DeviceName.Length > 0 ? state.DeviceName : state.Model)
                                    : wgOptions.Awg2TunnelName;
                                var vpsService = new Awg2VpsProvisioningService(_log);
                                createdAwgPeer = await vpsService.CreateClientAsync(wgOptions, tunnelName, message => Progress?.Invoke(message), cancellationToken);
                                // If import on the router fails after the VPS peer was created,
                                // the peer is removed so no orphan is left on the VPS, also after a
                                // cancel. A rollback failure is only logged, and the original error
                                // is rethrown.
                                try
                                {
                                    var import = await api.ImportAndStartAsync(createdAwgPeer.ClientConfig, createdAwgPeer.TunnelName, _rci.Username, _rci.Password, support.Backend, cancellationToken);
                                    step.Result = $"AWG 2.0 создан: {createdAwgPeer.ClientIp}; backend {import.Backend}; tunnel {import.TunnelId}; импортирован и запущен через AWG Manager. Server backup: {createdAwgPeer.ServerBackupPath}";
                                }
                                catch
                                {
                                    try
                                    {
                                        // The rollback gets CancellationToken.None, so it still
                                        // runs when the failure was a cancellation.
                                        await vpsService.RollbackClientAsync(wgOptions, createdAwgPeer, message => Progress?.Invoke(message), CancellationToken.None);
                                    }
                                    catch (Exception rollbackFailure)
                                    {
                                        _log.Write("AWG 2.0", "Ошибка отката VPS peer", _log.Sanitize(rollbackFailure.ToString()));
                                    }
                                    throw;
                                }
                            }
                            catch (Exception exception)
                            {
                                completedWithWarning = true;
                                step.Result = "AWG 2.0 не удалось автоматически завершить; управляющий WireGuard сохранён. " + _log.Sanitize(exception.Message);
                                _log.Write("AWG 2.0", "Дополнительный этап завершён с предупреждением", _log.Sanitize(exception.ToString()));
                            }
                            break;
                        case "distribution":
                            // Uses the root password from the root-password options when
                            // UseNewRootPassword is set, otherwise the distribution's own SSH
                            // password. GetDependencySkipReason already skips this step when that
                            // root password was not set.
                            var distributionPassword = plan.Options.Distribution.UseNewRootPassword
                                ? plan.Options.RootPassword.NewPassword
                                : plan.Options.Distribution.SshPassword;
                            Progress?.Invoke("Устанавливаю дополнительное ПО: " + plan.Options.Distribution.Name + "…");
                            var distributionResult = await new DistributionInstallerService(_rci, _log)
                                .ApplyAsync(plan.Options.Distribution, state, distributionPassword, message => Progress?.Invoke(message), cancellationToken);
                            var entwareSuffix = distributionResult.EntwareSshRecovered ? " Entware SSH был автоматически восстановлен." : string.Empty;
                            // The service reports a skip when an archive with the same SHA-256 was
                            // already applied. The result then names the file and its hash.
                            if (distributionResult.SkippedAsAlreadyInstalled)
                            {
                                step.Result = $"Повторная установка дистрибутива «{distributionResult.Name}» пропущена: " +
                                              $"на роутере уже применён архив {Path.GetFileName(distributionResult.LocalFile)} " +
                                              $"с тем же SHA-256 {distributionResult.PackageSha256}.";
                            }
                            else
                            {
                                // An empty LocalFile means the distribution ran only commands. The
                                // text then leaves out the file name and architecture.
                                step.Result = string.IsNullOrWhiteSpace(distributionResult.LocalFile)
                                    ? $"Команды дистрибутива «{distributionResult.Name}» выполнены; транспорт: {distributionResult.Transport}; проверка: {(distributionResult.Verified ? "успешна" : "не задана")}.{entwareSuffix}"
                                    : $"Дистрибутив «{distributionResult.Name}» установлен из {Path.GetFileName(distributionResult.LocalFile)} для {distributionResult.Architecture}; транспорт: {distributionResult.Transport}; проверка: {(distributionResult.Verified ? "успешна" : "не задана")}.{entwareSuffix}";
                            }
                            break;
                        case "save":
                            await _commands.ExecuteAsync("Сохранение основных настроек", new[] { "system configuration save" }, 2, cancellationToken);
                            completedSave = true;
                            step.Result = "Основные настройки сохранены перед контрольной проверкой и сменой LAN IP.";
                            break;
                        case "verify":
                            // Verify needs a fresh detailed reading. Firewall rules are fetched
                            // separately and only when some firewall-related option is enabled and
                            // neither management-tunnel nor firewall failed. Otherwise the rule
                            // checks would run against a setup that was known to have failed.
                            state = await _discovery.ReadAsync(requireDetails: true, cancellationToken);
                            var shouldReadFirewall = (plan.Options.Firewall.Enabled
                                || (plan.Options.L2tp.Enabled && plan.Options.L2tp.ConfigureManagementFirewall)
                                || plan.Options.WireGuardManagement.Enabled && plan.Options.WireGuardManagement.ConfigureFirewall)
                                && !failedStepIds.Contains("management-tunnel")
                                && !failedStepIds.Contains("firewall");
                            if (shouldReadFirewall)
                            {
                                state.FirewallRules = await new FirewallService(_rci, _commands).FetchIndexedRulesAsync(cancellationToken);
                            }

                            // Verify throws on a hard mismatch, which fails this non-fatal step.
                            // It returns warning text only for mismatches the plan allows to
                            // continue.
                            var verificationWarning = Verify(plan, state, !string.IsNullOrWhiteSpace(remoteManagementWarning), failedStepIds, providerDnsIgnoreDeferred);
                            if (!string.IsNullOrWhiteSpace(verificationWarning))
                            {
                                completedWithWarning = true;
                                step.Result = "running-config перечитан; основные параметры подтверждены. " + verificationWarning;
                                _log.Write("Проверка", "Проверка завершена с предупреждением", verificationWarning);
                            }
                            else
                            {
                                step.Result = "running-config перечитан; ключевые параметры проверены.";
                            }
                            break;
                        case "lan":
                            // Changes the LAN address and reconnects using the effective port. The
                            // re-read must report exactly NewIp, compared as a string, or the step
                            // fails.
                            await new LanAddressService(_rci, _commands).ChangeAndReconnectAsync(plan.Options.Lan, protocol, effectiveWebPort, Progress, cancellationToken);
                            state = await _discovery.ReadAsync(cancellationToken);
                            if (state.Lan.IpAddress != plan.Options.Lan.NewIp)
                            {
                                throw new InvalidOperationException($"После переподключения LAN IP не подтверждён: получено {state.Lan.IpAddress}.");
                            }

                            step.Result = $"Подключение восстановлено по {plan.Options.Lan.NewIp}.";
                            break;
                        case "dns-finalize":
                            var finalActions = new List<string>();
                            var providerIgnoreRequested = providerDnsIgnoreDeferred && !string.IsNullOrWhiteSpace(providerDnsDeferredInterface);
                            // A snapshot, so the list can be cleared below without losing the
                            // addresses named in the result.
                            var temporaryDnsToRemove = temporaryStaticDnsAdded.ToArray();

                            // Runs in this order: apply the deferred ignore, remove temporary
                            // resolvers, save, re-read, confirm. The save comes before the re-read
                            // so the confirmation reflects what was saved.
                            if (providerIgnoreRequested)
                            {
                                Progress?.Invoke($"DNS: все этапы завершены; включаю игнорирование DNS провайдера на {providerDnsDeferredInterface}…");
                                await _commands.ExecuteAsync("DNS провайдера / финальное применение", new[] { CommandBuilder.ProviderDns(providerDnsDeferredInterface, true) }, 1, cancellationToken);
                                finalActions.Add("DNS провайдера отключён на " + providerDnsDeferredInterface);
                            }
                            if (temporaryDnsToRemove.Length > 0)
                            {
                                await RemoveTemporarySoftwareDnsAsync(temporaryDnsToRemove, Progress, cancellationToken);
                                finalActions.Add("временные DNS удалены: " + string.Join(", ", temporaryDnsToRemove));
                            }

                            await _commands.ExecuteAsync("Финальное сохранение после DNS", new[] { "system configuration save" }, 2, cancellationToken);
                            state = await _discovery.ReadAsync(requireDetails: true, cancellationToken);
                            // The ignore counts as applied only when the re-read lists the
                            // interface. Otherwise the step fails, providerDnsIgnoreDeferred stays
                            // set, and the outer finally tries again.
                            if (providerIgnoreRequested && !state.ProviderDnsIgnoredInterfaces.Contains(providerDnsDeferredInterface, StringComparer.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException("Роутер не подтвердил игнорирование DNS провайдера на " + providerDnsDeferredInterface + ".");
                            }

                            // Removal is confirmed against the fresh running-config, using the
                            // same line match as when the addresses were added.
                            var remainingTemporaryDns = temporaryDnsToRemove.Where(address => RunningConfigHasStaticDns(state.RunningConfig, address)).ToList();
                            if (remainingTemporaryDns.Count > 0)
                            {
                                completedWithWarning = true;
                                finalActions.Add("не удалось подтвердить удаление: " + string.Join(", ", remainingTemporaryDns));
                            }
                            else
                            {
                                // Cleared only when every address is gone. On a partial removal
                                // the list keeps all entries, so the outer finally tries to remove
                                // them once more.
                                temporaryStaticDnsAdded.Clear();
                            }
                            if (providerIgnoreRequested)
                            {
                                // Cleared after the confirmation above, so the outer finally does
                                // not send the ignore command again.
                                providerDnsIgnoreDeferred = false;
                            }

                            completedSave = true;
                            step.Result = finalActions.Count == 0
                                ? "Дополнительные изменения DNS не требовались; финальная конфигурация сохранена и проверена."
                                : string.Join("; ", finalActions) + "; финальная конфигурация сохранена и проверена.";
                            break;
                        case "report":
                            // A placeholder only. The outer finally overwrites this step's status
                            // and result with the real report paths after saving.
                            step.Result = result.Errors.Count > 0
                                ? $"Отчёт будет сохранён после завершения сценария; ранее зафиксировано ошибок: {result.Errors.Count}."
                                : "Отчёт будет сохранён после завершения сценария.";
                            completedWithWarning = result.Errors.Count > 0;
                            break;
                        // The continue skips the status and log lines below. The per-step finally
                        // still sets the duration and raises StepChanged for the skipped step.
                        default:
                            step.Status = PlanStepStatus.Skipped;
                            step.Result = "Неизвестный этап пропущен.";
                            continue;
                    }

                    step.Status = completedWithWarning ? PlanStepStatus.Warning : PlanStepStatus.Success;
                    _log.Write(step.Title, completedWithWarning ? "Этап завершён с предупреждением" : "Этап завершён успешно", step.Result, stopwatch.Elapsed);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    result.Cancelled = true;
                    step.Status = PlanStepStatus.Warning;
                    step.Result = "Операция остановлена пользователем. Текущий длительный процесс на роутере мог продолжить работу в фоне.";
                    _log.Write(step.Title, "Сценарий остановлен пользователем", step.Result, stopwatch.Elapsed);
                    // Steps that are still Pending become Skipped. The break runs after the
                    // per-step finally, which ends the loop.
                    foreach (var pending in plan.Steps.Skip(index + 1).Where(x => x.Status == PlanStepStatus.Pending))
                    {
                        pending.Status = PlanStepStatus.Skipped;
                        pending.Result = "Не выполнен после остановки пользователем.";
                    }
                    break;
                }
                catch (Exception exception)
                {
                    // Recording the id lets GetDependencySkipReason and Verify pass over what
                    // depends on it. The error text comes from BuildUserFacingStepError.
                    step.Status = PlanStepStatus.Failed;
                    failedStepIds.Add(step.Id);
                    step.Result = BuildUserFacingStepError(step, exception);
                    result.Errors.Add(step.Title + ": " + step.Result);
                    // For opkg, awg-manager and distribution only the sanitized message is logged.
                    // Other steps log the full exception text with its stack.
                    var loggedDetails = step.Id is "opkg" or "awg-manager" or "distribution"
                        ? _log.Sanitize(exception.Message)
                        : exception.ToString();
                    _log.Write(step.Title, "Этап завершён с ошибкой", loggedDetails, stopwatch.Elapsed);

                    // A failure in backup, admin-password or management-tunnel stops the plan.
                    // Other failures only add a progress note, and the loop moves on.
                    if (IsFatalStage(step.Id))
                    {
                        foreach (var pending in plan.Steps.Skip(index + 1).Where(x => x.Status == PlanStepStatus.Pending))
                        {
                            pending.Status = PlanStepStatus.Skipped;
                            pending.Result = "Не выполнен после критической ошибки предыдущего этапа.";
                        }

                        break;
                    }

                    Progress?.Invoke($"Этап «{step.Title}» завершён с ошибкой. Независимые этапы будут продолжены; подробности находятся в журнале.");
                }
                finally
                {
                    // Runs for every outcome of an executed step, so each one gets a duration and
                    // a closing StepChanged.
                    stopwatch.Stop();
                    step.Duration = stopwatch.Elapsed;
                    StepChanged?.Invoke(step, index + 1, plan.Steps.Count);
                }
            }

            result.FinalState = state;
            // Example: no errors and not cancelled, but neither save nor dns-finalize finished,
            // gives false.
            result.Success = !result.Cancelled && result.Errors.Count == 0 && completedSave;
        }
        finally
        {
            // Runs when a deferred ignore is still pending, for example after a fatal failure or a
            // cancellation. It uses CancellationToken.None, so a cancelled run still sends the
            // command, and failures are logged instead of thrown.
            if (providerDnsIgnoreDeferred && !string.IsNullOrWhiteSpace(providerDnsDeferredInterface))
            {
                try
                {
                    await _commands.ExecuteAsync("DNS провайдера / аварийное финальное применение", new[] { CommandBuilder.ProviderDns(providerDnsDeferredInterface, true) }, 1, CancellationToken.None);
                    await _commands.TryExecuteAsync("DNS провайдера / аварийное сохранение", "system configuration save", 1, CancellationToken.None);
                    providerDnsIgnoreDeferred = false;
                }
                catch (Exception exception)
                {
                    _log.Write("DNS провайдера / аварийное завершение", "Не удалось применить отложенный запрет DNS провайдера", exception.ToString());
                }
            }

            // Removes any temporary resolvers not confirmed removed earlier. Per-address failures
            // are logged inside the helper. An exception is logged here, and the list is then left
            // uncleared.
            if (temporaryStaticDnsAdded.Count > 0)
            {
                try
                {
                    await RemoveTemporarySoftwareDnsAsync(temporaryStaticDnsAdded, Progress, CancellationToken.None);
                    temporaryStaticDnsAdded.Clear();
                }
                catch (Exception exception)
                {
                    _log.Write("DNS / аварийная очистка", "Не удалось удалить временные статические DNS", exception.ToString());
                }
            }

            result.FinishedUtc = DateTime.UtcNow;
            // The report is saved from the finally block, so even a failed login produces TXT and
            // JSON files.
            var reportPaths = _reports.Save(result);
            result.TextReportPath = reportPaths.TextPath;
            result.JsonReportPath = reportPaths.JsonPath;
            // The report step's final status is Warning if the run was cancelled or any step
            // failed, otherwise Success.
            var report = result.Steps.FirstOrDefault(x => x.Id == "report");
            if (report is not null)
            {
                report.Status = result.Cancelled || result.Errors.Count > 0 ? PlanStepStatus.Warning : PlanStepStatus.Success;
                report.Result = $"TXT: {reportPaths.TextPath}; JSON: {reportPaths.JsonPath}";
            }
            var duration = result.FinishedUtc - result.StartedUtc;
            var completionStatus = result.Cancelled ? "Сценарий остановлен" : result.Success ? "Сценарий завершён успешно" : "Сценарий завершён с ошибками";
            _log.Write("Сценарий", completionStatus, $"Продолжительность: {duration:hh\\:mm\\:ss}; ошибок: {result.Errors.Count}; " +
                $"предупреждений: {result.Steps.Count(x => x.Status == PlanStepStatus.Warning)}; " +
                $"TXT: {reportPaths.TextPath}; JSON: {reportPaths.JsonPath}.", duration);
        }

        return result;
    }


    /// <summary>
    /// The public resolvers added temporarily when OPKG's downloads fail on name resolution.
    /// </summary>
    private static readonly string[] TemporarySoftwareDnsServers = ["1.1.1.1", "9.9.9.9"];

    /// <summary>
    /// Checks each temporary resolver against the given state's running-config and skips any
    /// already configured. The rest are added through TryExecuteAsync, so one failed add is logged
    /// without stopping the others. Only the addresses actually added are returned, which keeps
    /// pre-existing entries out of later removal.
    /// </summary>
    private async Task<IReadOnlyList<string>> EnsureTemporarySoftwareDnsAsync(
        RouterInfo state,
        Action<string>? progress,
        CancellationToken cancellationToken)
    {
        var added = new List<string>();
        foreach (var address in TemporarySoftwareDnsServers)
        {
            if (RunningConfigHasStaticDns(state.RunningConfig, address))
            {
                continue;
            }

            var (ok, output) = await _commands.TryExecuteAsync(
                "DNS / временный статический сервер",
                CommandBuilder.AddStaticDns(address),
                1,
                cancellationToken);
            if (ok)
            {
                added.Add(address);
            }
            else
            {
                _log.Write("DNS / временный статический сервер", "Не удалось добавить " + address, _log.Sanitize(output));
            }
        }

        if (added.Count > 0)
        {
            progress?.Invoke("DNS: для установки ПО временно добавлены " + string.Join(", ", added) + ".");
            // The show command's result is only logged on failure. It does not change which
            // addresses are returned.
            var verify = await _commands.TryExecuteAsync("DNS / проверка временных серверов", "show ip name-server", 0, cancellationToken);
            if (!verify.Success)
            {
                _log.Write("DNS / проверка временных серверов", "show ip name-server не выполнен", _log.Sanitize(verify.Raw));
            }

            // The short pause runs only when something was added, before OPKG is retried.
            await Task.Delay(TimeSpan.FromMilliseconds(700), cancellationToken);
        }
        else
        {
            progress?.Invoke("DNS: временные публичные серверы уже присутствуют либо не потребовались.");
        }

        return added;
    }

    /// <summary>
    /// Sends one remove command per address and returns at once for an empty collection. A failed
    /// removal is logged and the loop goes on, so a command failure does not end it early.
    /// </summary>
    private async Task RemoveTemporarySoftwareDnsAsync(
        IReadOnlyCollection<string> addresses,
        Action<string>? progress,
        CancellationToken cancellationToken)
    {
        if (addresses.Count == 0)
        {
            return;
        }

        progress?.Invoke("DNS: удаляю временные серверы " + string.Join(", ", addresses) + "…");
        foreach (var address in addresses)
        {
            var (ok, output) = await _commands.TryExecuteAsync(
                "DNS / удаление временного статического сервера",
                CommandBuilder.RemoveStaticDns(address),
                1,
                cancellationToken);
            if (!ok)
            {
                _log.Write("DNS / удаление временного статического сервера", "Не удалось удалить " + address, _log.Sanitize(output));
            }
        }
    }

    /// <summary>
    /// Strips carriage returns, trims each line, and looks for a line of the form "ip name-server"
    /// followed by the address. The address may carry an optional :port and must be followed by
    /// whitespace or the end of the line. Escaping keeps dots literal, and the end check stops an
    /// address from matching a longer one that starts with the same digits.
    /// </summary>
    private static bool RunningConfigHasStaticDns(string runningConfig, string address)
    {
        if (string.IsNullOrWhiteSpace(runningConfig))
        {
            return false;
        }

        return runningConfig.Replace("\r", string.Empty).Split('\n')
            .Select(x => x.Trim())
            .Any(x => Regex.IsMatch(
                x,
                "^ip name-server\\s+" + Regex.Escape(address) + "(?::\\d+)?(?:\\s|$)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
    }
    /// <summary>
    /// Steps in this list first wait for Web/RCI and reconnect if needed. Backup, admin-password,
    /// opkg, root-password, awg-manager, awg2-vps, distribution, lan and report are not in it.
    /// </summary>
    private static bool RequiresFreshRciSession(string stepId)
    {
        return stepId is "internet" or "firewall" or "management-tunnel" or "dns" or "remote" or "routes" or "verify" or "time" or "save" or "pre-opkg-save" or "l2tp-route" or "dns-finalize";
    }

    /// <summary>
    /// A failure in one of these steps marks all later pending steps skipped.
    /// </summary>
    private static bool IsFatalStage(string stepId)
    {
        return stepId is "backup" or "admin-password" or "management-tunnel";
    }

    /// <summary>
    /// For the remote step, a message mentioning running-config, RCI or a connection becomes a
    /// fixed text about the lost Web/RCI session. Otherwise the exception message is flattened to
    /// one line, and an empty message falls back to the exception type name.
    /// </summary>
    private static string BuildUserFacingStepError(PlanStep step, Exception exception)
    {
        var message = Util.SingleLine(exception.Message);
        if (step.Id == "remote" && (message.Contains("running-config", StringComparison.OrdinalIgnoreCase)
            || message.Contains("RCI", StringComparison.OrdinalIgnoreCase)
            || message.Contains("соедин", StringComparison.OrdinalIgnoreCase)))
        {
            return "Ошибка связи с Web/RCI. Программа не смогла восстановить сессию после предыдущих изменений. Подробности записаны в журнал.";
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            return message;
        }

        return exception.GetType().Name + ". Подробности записаны в журнал.";
    }

    /// <summary>
    /// Returns an empty string when the step may run, or the skip reason otherwise. Only ids in
    /// failedStepIds count, so a step that ended with a warning never blocks a dependent one.
    /// </summary>
    private static string GetDependencySkipReason(PlanStep step, ISet<string> failedStepIds, ProvisioningPlan plan, RouterInfo state)
    {
        if (step.Id == "root-password" && failedStepIds.Contains("opkg"))
        {
            return "Пропущен: смена пароля root зависит от успешно установленного OPKG/Entware.";
        }

        if (step.Id == "awg-manager" && failedStepIds.Contains("opkg"))
        {
            return "Пропущен: AWG Manager зависит от успешно установленного OPKG/Entware.";
        }

        if (step.Id == "awg2-vps" && (failedStepIds.Contains("opkg") || failedStepIds.Contains("awg-manager")))
        {
            return "Пропущен: автоматическая загрузка AWG 2.0 зависит от OPKG/Entware и AWG Manager.";
        }

        if (step.Id == "distribution")
        {
            if (plan.Options.Distribution.RequiresOpkg && failedStepIds.Contains("opkg"))
            {
                return "Пропущен: выбранный дистрибутив зависит от успешно установленного OPKG/Entware.";
            }

            if (plan.Options.Distribution.RequiresAwgManager && failedStepIds.Contains("awg-manager"))
            {
                return "Пропущен: выбранный дистрибутив зависит от успешно установленного AWG Manager.";
            }

            // The root-password step is skipped when OPKG failed, so its password was never set.
            if (plan.Options.Distribution.UseNewRootPassword && (failedStepIds.Contains("root-password") || failedStepIds.Contains("opkg")))
            {
                return "Пропущен: для SSH/SFTP выбран новый пароль root, но этап смены пароля не выполнен.";
            }
        }

        if (step.Id == "l2tp-route" && failedStepIds.Contains("management-tunnel"))
        {
            return "Пропущен: маршрут зависит от L2TP/IPSec-интерфейса, который не был успешно создан.";
        }

        // The firewall step is skipped only when its L2TP interface equals the L2TP interface id
        // from the options, compared case-insensitively. This check does not look at which
        // management protocol was chosen.
        if (step.Id == "firewall"
            && failedStepIds.Contains("management-tunnel")
            && plan.Options.Firewall.L2tpInterface.Equals(plan.Options.L2tp.InterfaceId, StringComparison.OrdinalIgnoreCase))
        {
            return "Пропущен: Firewall зависит от L2TP/IPSec-интерфейса, который не был успешно создан.";
        }

        // Routes are skipped only when OPKG or AWG Manager failed and the target interface appears
        // neither in Interfaces nor among InterfaceDetails ids of the current state. An existing
        // target lets the import proceed even after such a failure.
        if (step.Id == "routes"
            && (failedStepIds.Contains("opkg") || failedStepIds.Contains("awg-manager"))
            && (!state.Interfaces.Contains(plan.Options.Routes.TargetInterface, StringComparer.OrdinalIgnoreCase)
                && !state.InterfaceDetails.Any(x => x.Id.Equals(plan.Options.Routes.TargetInterface, StringComparison.OrdinalIgnoreCase))))
        {
            return "Пропущен: целевой VPN-интерфейс не появился после установки OPKG/AWG Manager.";
        }

        return string.Empty;
    }


    /// <summary>
    /// Shows a progress message, then hands the candidate URLs and the time limit to the
    /// availability service. That service raises its own progress and decides how reconnection
    /// proceeds.
    /// </summary>
    private async Task EnsureRciBeforeCriticalOperationAsync(
        ProvisioningPlan plan,
        string protocol,
        int effectiveWebPort,
        RouterInfo state,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var candidates = BuildReconnectCandidates(plan, protocol, effectiveWebPort, state);
        Progress?.Invoke("Проверяю доступность Web/RCI и при необходимости восстанавливаю подключение…");
        await _availability.WaitAndReconnectAsync(candidates, timeout, Progress, cancellationToken);
    }

    private IEnumerable<string> BuildReconnectCandidates(
        ProvisioningPlan plan,
        string protocol,
        int effectiveWebPort,
        RouterInfo state)
    {
        void AddIpCandidate(List<string> list, string scheme, string ip, int port)
        {
            if (Util.IsValidIpv4(ip))
            {
                list.Add($"{scheme}://{ip}:{port}");
            }
        }

        var list = new List<string> { _rci.BaseUrl };
        // Lowercased, and "http" when empty.
        var scheme = string.IsNullOrWhiteSpace(protocol)
            ? "http"
            : protocol.Trim().ToLowerInvariant();

        AddIpCandidate(list, scheme, state.Lan.IpAddress, effectiveWebPort);
        AddIpCandidate(list, scheme, plan.InitialState.Lan.IpAddress, effectiveWebPort);
        if (plan.Options.Lan.Enabled)
        {
            AddIpCandidate(list, scheme, plan.Options.Lan.NewIp, effectiveWebPort);
        }

        return list;
    }
    /// <summary>
    /// Searches the lowercased ToString, so phrases in inner exceptions and stack text count as
    /// well. Matching is plain substring search over fixed phrases, one of them a Russian router
    /// message.
    /// </summary>
    private static bool IsDnsResolutionFailure(Exception exception)
    {
        var text = exception.ToString().ToLowerInvariant();
        return text.Contains("dns роутера не смог разрешить")
            || text.Contains("failed to resolve")
            || text.Contains("unable to resolve hostname")
            || text.Contains("cannot resolve")
            || text.Contains("could not resolve")
            || text.Contains("bad address");
    }

    /// <summary>
    /// A TimeoutException keeps its own message. Any other OperationCanceledException is described
    /// as an internal network timeout. This is how the OPKG step treats cancellations when the
    /// caller's token was not cancelled.
    /// </summary>
    private static string ExplainOpkgFailure(Exception exception)
    {
        if (exception is TimeoutException)
        {
            return exception.Message;
        }

        if (exception is OperationCanceledException)
        {
            return "операция была прервана внутренним сетевым таймаутом; это не отмена всего сценария";
        }

        var message = Util.SingleLine(exception.Message);
        return string.IsNullOrWhiteSpace(message) ? exception.GetType().Name : message;
    }

    /// <summary>
    /// A named interface must exist in the state, or the result is empty. For "auto" or blank, it
    /// first looks for an interface whose description holds the KQI management marker for this
    /// central host, then searches running-config for a Wireguard block with that description.
    /// </summary>
    internal static string FindManagedWireGuardInterface(RouterInfo state, string requested, string centralHost)
    {
        // The description text that marks this tool's management interface for a given central
        // host. It is matched case-insensitively below.
        var marker = "KQI management to central " + centralHost.Trim();
        if (!string.IsNullOrWhiteSpace(requested) && !requested.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            // A named interface is looked up in Interfaces first, then in the InterfaceDetails
            // ids. The result uses the router's spelling, not the caller's.
            return state.Interfaces.Concat(state.InterfaceDetails.Select(x => x.Id))
                .FirstOrDefault(x => x.Equals(requested, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        }

        var detail = state.InterfaceDetails.FirstOrDefault(x =>
            (x.Description ?? string.Empty).Contains(marker, StringComparison.OrdinalIgnoreCase));
        if (detail is not null)
        {
            return detail.Id;
        }

        // With flags for case, multiline anchors and dot matching newlines, this matches a
        // Wireguard interface header line. It then scans lazily for a description line containing
        // the marker, stopping at the next interface header or the end of the text. Group 1 is the
        // interface name.
        var match = Regex.Match(
            state.RunningConfig ?? string.Empty,
            @"(?ims)^interface\s+(Wireguard\d+)\s*$.*?^\s*description\s+.*" + Regex.Escape(marker) + @".*?(?=^interface\s+\S+\s*$|\z)");
        return match.Success ? match.Groups[1].Value : string.Empty;
    }

    /// <summary>
    /// Builds the ACL name from the interface id's letters and digits. Example: Wireguard0 gives
    /// KQI_Wireguard0_IN, and an empty id gives KQI_L2TP_IN. Passes only when that ACL is bound
    /// inbound on the exact interface and its managed rule set is in order, and throws otherwise.
    /// </summary>
    private static void VerifyManagedAcl(RouterInfo state, string interfaceId)
    {
        var normalized = new string((interfaceId ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        var acl = "KQI_" + (normalized.Length == 0 ? "L2TP" : normalized) + "_IN";
        if (!state.AclBindings.Any(x => x.InterfaceId.Equals(interfaceId, StringComparison.OrdinalIgnoreCase)
                                        && x.Acl.Equals(acl, StringComparison.OrdinalIgnoreCase)
                                        && x.Direction.Equals("in", StringComparison.OrdinalIgnoreCase))
            || !FirewallService.HasManagedSetInOrder(state.FirewallRules, acl))
        {
            throw new InvalidOperationException($"Управляющий Firewall {acl} на {interfaceId} не подтверждён.");
        }
    }

    /// <summary>
    /// Stands in a fixed "not determined" text for blank values in result strings.
    /// </summary>
    private static string Fallback(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "не определено" : value;
    }

    /// <summary>
    /// Checks each enabled area whose step is not in failedStepIds against the freshly read state.
    /// It throws on the first hard mismatch. Only the internet check with ContinueIfUnavailable and
    /// remote management with an allowed warning add warnings, which are returned joined by spaces.
    /// </summary>
    private static string Verify(ProvisioningPlan plan, RouterInfo state, bool allowRemoteManagementWarning, ISet<string> failedStepIds, bool providerDnsIgnoreDeferred)
    {
        var warnings = new List<string>();
        if (!failedStepIds.Contains("internet") && plan.Options.Internet.Enabled && plan.Options.Internet.VerifyAfterApply)
        {
            var internetFailure = InternetAccessService.Verify(plan.Options.Internet, state);
            if (!string.IsNullOrWhiteSpace(internetFailure))
            {
                var message = "Доступ в интернет после перечитывания не соответствует плану: " + internetFailure;
                if (plan.Options.Internet.ContinueIfUnavailable)
                {
                    warnings.Add(message + " Продолжение разрешено пользователем.");
                }
                else
                {
                    throw new InvalidOperationException(message);
                }
            }
        }

        // The L2TP server is compared case-insensitively and the username exactly. The connection
        // check fails only when the interface is not up and also has no assigned address.
        if (!failedStepIds.Contains("management-tunnel") && plan.Options.L2tp.Enabled)
        {
            var l2tp = state.L2tpInterfaces.FirstOrDefault(x => x.Id.Equals(plan.Options.L2tp.InterfaceId, StringComparison.OrdinalIgnoreCase));
            if (l2tp is null)
            {
                throw new InvalidOperationException("После применения L2TP-интерфейс не найден в running-config.");
            }
            if (!l2tp.Server.Equals(plan.Options.L2tp.Server, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("После применения не подтверждён L2TP peer.");
            }
            if (!l2tp.Username.Equals(plan.Options.L2tp.Username, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("После применения не подтверждён логин L2TP.");
            }
            if (plan.Options.L2tp.ProvisionOnCentral && !l2tp.IsUp && string.IsNullOrWhiteSpace(l2tp.AssignedIp))
            {
                throw new InvalidOperationException("Управляющий L2TP создан, но активное соединение не подтверждено.");
            }
            if (plan.Options.L2tp.ProvisionOnCentral && plan.Options.L2tp.ConfigureManagementRoutes)
            {
                // Exactly one automatic route to the central LAN through this interface is
                // required. Zero and two both fail, which catches missing and duplicated routes
                // alike.
                var count = state.Routes.Count(x => x.Network == plan.Options.L2tp.CentralLanNetwork
                                                    && x.Mask == plan.Options.L2tp.CentralLanMask
                                                    && x.Target.Equals(plan.Options.L2tp.InterfaceId, StringComparison.OrdinalIgnoreCase)
                                                    && x.Auto);
                if (count != 1)
                {
                    throw new InvalidOperationException("Маршрут к LAN центрального роутера через управляющий L2TP не подтверждён или продублирован.");
                }
            }

            if (plan.Options.L2tp.ProvisionOnCentral && plan.Options.L2tp.ConfigureManagementFirewall)
            {
                VerifyManagedAcl(state, plan.Options.L2tp.InterfaceId);
            }
        }

        if (!failedStepIds.Contains("management-tunnel") && plan.Options.WireGuardManagement.Enabled)
        {
            // Uses the same lookup as the tunnel setup: the named interface, or the marker search
            // for "auto" or blank. The interface found is the target for the route and ACL checks.
            var wgInterface = FindManagedWireGuardInterface(state, plan.Options.WireGuardManagement.ClientInterfaceId, plan.Options.WireGuardManagement.CentralHost);
            if (string.IsNullOrWhiteSpace(wgInterface))
            {
                throw new InvalidOperationException("После применения не найден управляющий WireGuard-интерфейс KQI.");
            }

            if (plan.Options.WireGuardManagement.ConfigureRoutes)
            {
                var count = state.Routes.Count(x => x.Network == plan.Options.WireGuardManagement.CentralLanNetwork
                                                    && x.Mask == plan.Options.WireGuardManagement.CentralLanMask
                                                    && x.Target.Equals(wgInterface, StringComparison.OrdinalIgnoreCase)
                                                    && x.Auto);
                if (count != 1)
                {
                    throw new InvalidOperationException("Маршрут к LAN центрального роутера через управляющий WireGuard не подтверждён или продублирован.");
                }
            }

            if (plan.Options.WireGuardManagement.ConfigureFirewall)
            {
                VerifyManagedAcl(state, wgInterface);
            }
        }

        if (!failedStepIds.Contains("dns") && plan.Options.Dns.Enabled)
        {
            // Compares the expected and actual DoH lists as sets, in both directions,
            // case-insensitively. A missing server and an extra server both fail, and the message
            // names each group.
            var expectedServers = DnsService.NormalizeAndValidate(plan.Options.Dns);
            var actualServers = state.DohServers.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var missingServers = expectedServers.Where(x => !actualServers.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
            var unexpectedServers = actualServers.Where(x => !expectedServers.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
            if (missingServers.Count > 0 || unexpectedServers.Count > 0)
            {
                throw new InvalidOperationException(
                    "DoH-список не соответствует плану. Не закрепились: " + string.Join(", ", missingServers)
                    + "; лишние: " + string.Join(", ", unexpectedServers) + ".");
            }

            // The provider-DNS check is skipped while the ignore is still deferred, which it is
            // during verify when dns-finalize comes later in the plan.
            if (!providerDnsIgnoreDeferred && !string.IsNullOrWhiteSpace(plan.Options.Dns.WanInterface)
                && state.ProviderDnsIgnoredInterfaces.Contains(plan.Options.Dns.WanInterface, StringComparer.OrdinalIgnoreCase)
                != plan.Options.Dns.IgnoreProviderDns)
            {
                throw new InvalidOperationException("Параметр ip.name-servers для " + plan.Options.Dns.WanInterface + " не соответствует плану.");
            }
        }

        if (!failedStepIds.Contains("routes") && plan.Options.Routes.Enabled)
        {
            // Expected routes are read from the source file, and only the first entry per Key is
            // kept. Each must appear exactly once on the target as an automatic route whose reject
            // flag equals Exclusive. At most 10 failures are listed.
            var expected = RouteImportService.ReadFile(plan.Options.Routes.SourceFile)
                .GroupBy(x => x.Key).Select(x => x.First()).ToList();
            var targetRoutes = state.Routes.Where(x => x.Target.Equals(plan.Options.Routes.TargetInterface, StringComparison.OrdinalIgnoreCase)).ToList();
            var missing = expected.Where(route => targetRoutes.Count(current =>
                    current.Network == route.Network
                    && current.Mask == route.Mask
                    && current.Auto
                    && current.Reject == plan.Options.Routes.Exclusive) != 1)
                .Take(10).ToList();
            if (missing.Count > 0)
            {
                throw new InvalidOperationException("Не подтверждены или продублированы импортированные маршруты: " + string.Join(", ", missing.Select(x => x.Network + "/" + x.Mask)));
            }

            if (plan.Options.Routes.DeleteOldOnTarget)
            {
                // With DeleteOldOnTarget, every non-default route on the target must be planned.
                // The L2TP route counts as planned when it targets the same interface. Keys are
                // compared as Network and Mask joined by "|".
                var desiredKeys = expected.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (plan.Options.L2tpRoute.Enabled && plan.Options.L2tpRoute.L2tpInterface.Equals(plan.Options.Routes.TargetInterface, StringComparison.OrdinalIgnoreCase))
                {
                    desiredKeys.Add(plan.Options.L2tpRoute.Network + "|" + plan.Options.L2tpRoute.Mask);
                }
                var extra = targetRoutes
                    .Where(x => !Util.IsDefaultRoute(x.Network, x.Mask) && !desiredKeys.Contains(x.Network + "|" + x.Mask))
                    .Take(10)
                    .ToList();
                if (extra.Count > 0)
                {
                    throw new InvalidOperationException("На целевом интерфейсе остались маршруты вне плана: " + string.Join(", ", extra.Select(x => x.Network + "/" + x.Mask)));
                }
            }
        }


        // The single L2TP route must exist exactly once with matching network, mask, interface,
        // auto flag and reject flag, unless its own step failed.
        if (!failedStepIds.Contains("l2tp-route") && plan.Options.L2tpRoute.Enabled && state.Routes.Count(x =>
                x.Network == plan.Options.L2tpRoute.Network
                && x.Mask == plan.Options.L2tpRoute.Mask
                && x.Target.Equals(plan.Options.L2tpRoute.L2tpInterface, StringComparison.OrdinalIgnoreCase)
                && x.Auto
                && x.Reject == plan.Options.L2tpRoute.Exclusive) != 1)
        {
            throw new InvalidOperationException("Маршрут за L2TP не подтверждён или продублирован после перечитывания.");
        }

        if (!failedStepIds.Contains("firewall") && plan.Options.Firewall.Enabled)
        {
            var acl = FirewallService.ResolveAcl(plan.Options.Firewall, state);
            var isBoundToL2tp = state.AclBindings.Any(x => x.InterfaceId.Equals(plan.Options.Firewall.L2tpInterface, StringComparison.OrdinalIgnoreCase)
                                                           && x.Acl.Equals(acl, StringComparison.OrdinalIgnoreCase)
                                                           && x.Direction.Equals("in", StringComparison.OrdinalIgnoreCase));
            var orderedManagedSet = FirewallService.HasManagedSetInOrder(state.FirewallRules, acl);
            var hasManagedPermit = state.FirewallRules.Any(x => FirewallService.IsManagedPermit(x, acl));
            // In removal mode, it fails if any managed permit rule remains, or if an ACL whose
            // name starts with KQI_ is still bound inbound to the L2TP interface. Otherwise the
            // ACL must be bound and its TCP, UDP and ICMP rules present in order.
            if (plan.Options.Firewall.RemoveManagedSet)
            {
                if (hasManagedPermit || acl.StartsWith("KQI_", StringComparison.OrdinalIgnoreCase) && isBoundToL2tp)
                {
                    throw new InvalidOperationException("Управляемые правила Firewall или их KQI-привязка остались после удаления.");
                }
            }
            else if (!isBoundToL2tp || !orderedManagedSet)
            {
                throw new InvalidOperationException("ACL Firewall не привязана или правила TCP → UDP → ICMP не подтверждены в строгом порядке.");
            }
        }


        if (!failedStepIds.Contains("time") && plan.Options.TimeSync.Enabled)
        {
            var expectedServers = TimeSyncService.NormalizeAndValidate(plan.Options.TimeSync);
            var actualServers = state.TimeSync.NtpServers.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The NTP server lists are compared as sets only when ReplaceServers is set. The sync
            // period is checked in every case, and the local SNTP state only when the plan
            // specifies it.
            if (plan.Options.TimeSync.ReplaceServers
                && (expectedServers.Any(x => !actualServers.Contains(x, StringComparer.OrdinalIgnoreCase))
                    || actualServers.Any(x => !expectedServers.Contains(x, StringComparer.OrdinalIgnoreCase))))
            {
                throw new InvalidOperationException("Список NTP-серверов после перечитывания не соответствует плану.");
            }

            if (state.TimeSync.SyncPeriodMinutes != plan.Options.TimeSync.SyncPeriodMinutes)
            {
                throw new InvalidOperationException("Период синхронизации времени после перечитывания не соответствует плану.");
            }
            if (plan.Options.TimeSync.LocalSntpServerEnabled.HasValue
                && state.TimeSync.LocalSntpServerEnabled != plan.Options.TimeSync.LocalSntpServerEnabled.Value)
            {
                throw new InvalidOperationException("Состояние локальной службы SNTP после перечитывания не соответствует плану.");
            }
        }

        if (!failedStepIds.Contains("remote") && plan.Options.RemoteManagement.Enabled)
        {
            // Maps the planned web access mode to the expected security level: Disabled gives
            // private, HttpsOnly gives public ssl, and any other mode gives public.
            var expectedWebSecurity = plan.Options.RemoteManagement.WebAccess switch
            {
                RemoteWebAccessMode.Disabled => "private",
                RemoteWebAccessMode.HttpsOnly => "public ssl",
                _ => "public"
            };

            var remote = state.RemoteManagement;
            var mismatches = new List<string>();
            // The HTTP, HTTPS, Telnet and SSH services must all be enabled and on the planned
            // ports, whatever the plan says about internet access. Security levels are compared
            // only when the router reported a value.
            if (!remote.HttpServiceEnabled)
            {
                mismatches.Add("HTTP-служба выключена");
            }
            if (!remote.HttpsEnabled)
            {
                mismatches.Add("HTTPS выключен");
            }
            if (!remote.TelnetServiceEnabled)
            {
                mismatches.Add("Telnet-служба выключена");
            }
            if (!remote.SshServiceEnabled)
            {
                mismatches.Add("SSH-служба выключена");
            }
            if (remote.HttpPort != plan.Options.RemoteManagement.HttpPort)
            {
                mismatches.Add($"HTTP-порт: ожидался {plan.Options.RemoteManagement.HttpPort}, получен {remote.HttpPort}");
            }
            if (remote.HttpsPort != plan.Options.RemoteManagement.HttpsPort)
            {
                mismatches.Add($"HTTPS-порт: ожидался {plan.Options.RemoteManagement.HttpsPort}, получен {remote.HttpsPort}");
            }
            if (remote.TelnetPort != plan.Options.RemoteManagement.TelnetPort)
            {
                mismatches.Add($"Telnet-порт: ожидался {plan.Options.RemoteManagement.TelnetPort}, получен {remote.TelnetPort}");
            }
            if (remote.SshPort != plan.Options.RemoteManagement.SshPort)
            {
                mismatches.Add($"SSH-порт: ожидался {plan.Options.RemoteManagement.SshPort}, получен {remote.SshPort}");
            }
            if (!string.IsNullOrWhiteSpace(remote.WebSecurityLevel) && !SecurityLevelEquals(remote.WebSecurityLevel, expectedWebSecurity))
            {
                mismatches.Add($"Web-доступ: ожидался '{expectedWebSecurity}', получен '{remote.WebSecurityLevel}'");
            }
            var expectedTelnetSecurity = plan.Options.RemoteManagement.TelnetFromInternet ? "public" : "private";
            if (!string.IsNullOrWhiteSpace(remote.TelnetSecurityLevel) && !SecurityLevelEquals(remote.TelnetSecurityLevel, expectedTelnetSecurity))
            {
                mismatches.Add($"Telnet WAN: ожидался '{expectedTelnetSecurity}', получен '{remote.TelnetSecurityLevel}'");
            }
            var expectedSshSecurity = plan.Options.RemoteManagement.SshFromInternet ? "public" : "private";
            if (!string.IsNullOrWhiteSpace(remote.SshSecurityLevel) && !SecurityLevelEquals(remote.SshSecurityLevel, expectedSshSecurity))
            {
                mismatches.Add($"SSH WAN: ожидался '{expectedSshSecurity}', получен '{remote.SshSecurityLevel}'");
            }

            if (mismatches.Count > 0)
            {
                var message = "Параметры удалённого управления после перечитывания не полностью соответствуют плану: " + string.Join("; ", mismatches) + ".";
                // Mismatches become a warning only when the remote step itself returned a warning.
                // Otherwise the whole list is thrown as one error.
                if (allowRemoteManagementWarning)
                {
                    warnings.Add(message + " Это подтверждённое OEM-ограничение; остальные этапы не заблокированы.");
                }
                else
                {
                    throw new InvalidOperationException(message);
                }
            }
        }

        return string.Join(" ", warnings);
    }

    /// <summary>
    /// Collapses runs of whitespace to single spaces and lowercases both sides before comparing.
    /// For example, " Public   SSL " equals "public ssl".
    /// </summary>
    private static bool SecurityLevelEquals(string actual, string expected)
    {
        static string Normalize(string value) => string.Join(' ', (value ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim().ToLowerInvariant();
        return Normalize(actual) == Normalize(expected);
    }
}
