/*
 * Builds the About tab of the main form and runs the online update check and download behind its
 * buttons. CheckForUpdatesAsync stores its UpdateCheckResult in _updateResult. DownloadUpdateAsync
 * reads that result, so a successful check must come before any download. Both methods pass the
 * token from _updateLifetime to UpdateService and return quietly once it is cancelled. They skip
 * UI updates once the form is disposing. An installer chosen for launch is started only after the
 * download's cleanup has run, and then the form closes.
 */
using GarroTra.Core;
using GarroTra.Core.Models;
using GarroTra.Core.Services;
using GarroTra.Core.Transport;

namespace GarroTra.WinForms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// These labels, boxes and buttons are readonly, so they exist before BuildAboutPage runs; that
    /// method only sets texts and places them in the layout.
    /// </summary>
    private readonly Label _aboutVersion;
    private readonly Label _aboutEdition;
    private readonly Label _aboutUpdateStatus;
    private readonly TextBox _aboutReleaseNotes;
    private readonly Button _checkUpdates;
    private readonly Button _downloadUpdate;
    private readonly Button _openProductPage;
    private readonly Button _openTelegram;
    private readonly Button _openBoosty;
    /// <summary>
    /// Shared between the check and the download: it is replaced by each successful check and set
    /// to null after a failed one, which makes the download a no-op.
    /// </summary>
    private UpdateCheckResult? _updateResult;
    /// <summary>
    /// Its token is passed to every UpdateService call here; once cancelled, both handlers drop
    /// their results without touching the UI.
    /// </summary>
    private readonly CancellationTokenSource _updateLifetime = new();

    private TabPage BuildAboutPage(int number)
    {
        // The number only prefixes the tab title, so 3 gives a title starting with "3. ".
        var page = Page($"{number}. О программе"); var s = Stack();
        s.Controls.Add(Header("GarroTra"));
        _aboutVersion.Text = "Версия: " + AppVersion.DisplayVersion;
        _aboutEdition.Text = "Редакция: " + AppVersion.EditionName;
        s.Controls.Add(_aboutVersion);
        s.Controls.Add(_aboutEdition);
        s.Controls.Add(Paragraph("GarroTra — инструмент быстрой первоначальной и повторной настройки роутеров Quatano и Netcraze на базе операционной системы QuatanoOS. После авторизации все доступные действия находятся в одном окне: разделы можно включать, раскрывать для редактирования и запускать одной кнопкой «Выполнить»."));
        // The group is 930 wide and its label is capped at 880 wide with a height of 0, which
        // WinForms treats as unlimited, so the text wraps inside the border and grows downward.
        var features = new GroupBox { Text = "Основные возможности", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(14), Width = 930 };
        features.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(880, 0),
            Text = "• подключение по HTTP/HTTPS к Web/RCI и сохранение защищённых профилей;\r\n• чтение running-config и автоматическая резервная копия перед изменениями;\r\n• безопасная смена пароля администратора с повторной проверкой входа;\r\n• настройка LAN, DHCP/статического WAN и PPPoE;\r\n• создание и обновление L2TP/IPSec;\r\n• настройка DNS-over-HTTPS и параметров DNS провайдера;\r\n• импорт маршрутов из BAT, отдельные маршруты и управляемые правила Firewall;\r\n• настройка удалённого доступа, времени и NTP;\r\n• установка и проверка OPKG/Entware с выбором правильной архитектуры;\r\n• установка или обновление стороннего AWG Manager отдельным подтверждаемым этапом;\r\n• универсальная установка пользовательских дистрибутивов для разных архитектур;\r\n• однооконный интерфейс с раскрывающимися разделами и автоматическими зависимостями;\r\n• подробный безопасный журнал, план команд и итоговый отчёт."
        });
        s.Controls.Add(features);
        var author = new GroupBox { Text = "Автор", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(14), Width = 930 };
        author.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(880, 0),
            Text = "Автор: Example Author (@example_author) • Example Studio\r\n\r\nПоддержка: support@vendor.example"
        });
        s.Controls.Add(author);
        var updates = new GroupBox { Text = "Обновление через интернет", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(14), Width = 930 };
        // A top-down flow with wrapping off stacks the status, buttons, release notes and note in
        // one column.
        var updateStack = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 880 };
        updateStack.Controls.Add(_aboutUpdateStatus);
        var updateButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        updateButtons.Controls.AddRange(new Control[] { _checkUpdates, _downloadUpdate });
        updateStack.Controls.Add(updateButtons);
        updateStack.Controls.Add(_aboutReleaseNotes);
        updateStack.Controls.Add(Paragraph("Манифест и пакет загружаются только по HTTPS. Перед запуском установщика программа сверяет SHA-256. Загруженный файл никогда не запускается без отдельного подтверждения пользователя."));
        updates.Controls.Add(updateStack);
        s.Controls.Add(updates);
        var links = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 8, 0, 12) };
        links.Controls.AddRange(new Control[] { _openProductPage, _openTelegram, _openBoosty });
        s.Controls.Add(links);
        s.Controls.Add(Paragraph("GarroTra не является официальным продуктом Quatano Limited или Netcraze. Используйте программу осознанно и сохраняйте резервные копии."));
        page.Controls.Add(s); return page;
    }

    private void WireAboutEvents()
    {
        // The check is started with silent false, so a failure also shows a warning box, not only
        // the status text.
        _checkUpdates.Click += async (_, _) => await CheckForUpdatesAsync(false);
        _downloadUpdate.Click += async (_, _) => await DownloadUpdateAsync();
        _openProductPage.Click += (_, _) => OpenUrl("https://vendor.example/garrotra/");
        _openTelegram.Click += (_, _) => OpenUrl(AppVersion.TelegramUrl);
        _openBoosty.Click += (_, _) => OpenUrl(AppVersion.BoostyUrl);
    }

    /// <summary>
    /// Silent only decides whether a failure is shown in a message box; the status label and log
    /// are updated either way.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool silent)
    {
        if (_isBusy) return;
        // Download stays disabled unless a successful check turns it back on below, so a failed or
        // cancelled check leaves it off.
        _checkUpdates.Enabled = false;
        _downloadUpdate.Enabled = false;
        _aboutUpdateStatus.Text = "Проверяю обновления…";
        try
        {
            using var service = new UpdateService(_log);
            _updateResult = await service.CheckAsync(_updateLifetime.Token);
            _aboutUpdateStatus.Text = _updateResult.Message;
            // Green marks only a newer version; any other result uses the normal text colour.
            _aboutUpdateStatus.ForeColor = _updateResult.IsNewer ? Color.DarkGreen : SystemColors.ControlText;
            _aboutReleaseNotes.Text = _updateResult.Manifest.ReleaseNotes ?? string.Empty;
            // The notes box is hidden when the manifest has no notes or only whitespace.
            _aboutReleaseNotes.Visible = !string.IsNullOrWhiteSpace(_aboutReleaseNotes.Text);
            // Download needs both a newer version and a package to fetch.
            _downloadUpdate.Enabled = _updateResult.IsNewer && _updateResult.Package is not null;
        }
        catch (OperationCanceledException) when (_updateLifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            // Writing to controls of a form that is closing would fail, so errors at that point
            // are dropped unlogged.
            if (_updateLifetime.IsCancellationRequested || IsDisposed || Disposing) return;
            _updateResult = null;
            _aboutUpdateStatus.Text = "Не удалось проверить обновления. Подробности записаны в журнал.";
            _aboutUpdateStatus.ForeColor = Color.DarkRed;
            _log.Write("Update", "Ошибка проверки обновлений", ex.ToString());
            if (!silent) MessageBox.Show(_aboutUpdateStatus.Text, "Обновление", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            if (!IsDisposed && !Disposing) _checkUpdates.Enabled = true;
        }
    }

    private async Task DownloadUpdateAsync()
    {
        // The result is copied to locals first, so a check that replaces _updateResult during the
        // await cannot change which package this call downloads.
        var result = _updateResult;
        var package = result?.Package;
        if (result is null || package is null || !result.IsNewer) return;
        // Installers get a later launch prompt; other packages are only revealed in Explorer.
        var action = UpdateService.IsInstaller(package) ? "скачать, проверить и затем предложить запуск установщика" : "скачать, проверить и показать архив в Проводнике";
        // Closing the dialog or choosing No both abort before any state changes.
        if (MessageBox.Show($"Доступна версия {result.Manifest.Version}.\n\nПрограмма выполнит: {action}.\nПродолжить?", "Обновление GarroTra", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _checkUpdates.Enabled = false;
        _downloadUpdate.Enabled = false;
        SetBusy(true, "Загрузка обновления…");
        _progress.Value = 0;
        // The path is kept here instead of launching at once, so the finally block can restore the
        // UI before the form closes.
        string? installerToLaunch = null;
        try
        {
            using var service = new UpdateService(_log);
            // Progress<int> captures the UI context when it is created here, so this callback can
            // touch controls. Clamp keeps, for example, a reported 105 at 100 on a 0–100 bar,
            // while the status text still shows 105%.
            var progress = new Progress<int>(value =>
            {
                _progress.Value = Math.Clamp(value, _progress.Minimum, _progress.Maximum);
                _status.Text = $"Загрузка обновления: {value}%";
            });
            var path = await service.DownloadAsync(package, progress, _updateLifetime.Token);
            if (UpdateService.IsInstaller(package))
            {
                // Only an explicit Yes records the path; otherwise the file stays downloaded and
                // unused.
                if (MessageBox.Show("Обновление загружено, и его SHA-256 подтверждён. Запустить установщик сейчас?\n\nТекущая программа будет закрыта после запуска установщика.", "Обновление готово", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    installerToLaunch = path;
            }
            else
            {
                // Non-installer packages are never run; the user gets the folder instead.
                UpdateService.OpenContainingFolder(path);
                MessageBox.Show("Архив обновления загружен и проверен. Проводник открыт на загруженном файле.", "Обновление готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            _status.Text = "Обновление загружено";
        }
        catch (OperationCanceledException) when (_updateLifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            // Same rule as in the check: after cancellation or during disposal, nothing is shown
            // or logged.
            if (_updateLifetime.IsCancellationRequested || IsDisposed || Disposing) return;
            _log.Write("Update", "Ошибка загрузки обновления", ex.ToString());
            MessageBox.Show("Не удалось загрузить или проверить обновление. Подробности записаны в журнал.", "Обновление", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _status.Text = "Ошибка обновления";
        }
        finally
        {
            // Cleanup runs on success, error and cancellation alike, as long as the form is still
            // alive.
            if (!IsDisposed && !Disposing)
            {
                _progress.Value = 0;
                SetBusy(false);
                _checkUpdates.Enabled = true;
                // Re-enabling from the current result lets the user download the same package
                // again, for example after declining the installer.
                _downloadUpdate.Enabled = _updateResult?.IsNewer == true && _updateResult.Package is not null;
            }
        }

        // Launch happens only after cleanup, only when the user said Yes, and only if the form was
        // not closed meanwhile. The form then closes itself.
        if (!string.IsNullOrWhiteSpace(installerToLaunch) && !IsDisposed && !Disposing)
        {
            UpdateService.LaunchInstaller(installerToLaunch);
            Close();
        }
    }
}
