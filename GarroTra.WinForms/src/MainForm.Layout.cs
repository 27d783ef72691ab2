/*
 * Builds three of the main form's tab pages (distribution install, plan, report) from field
 * controls, using small static helpers that create pages, two-column form tables and styled
 * labels. Each form row is appended by bumping the table's RowCount, so rows appear in call order.
 * The rest of the file handles the form's lifecycle: on show it awaits the update check and then
 * confirms the scenario, on closing it saves settings, and on closed it cancels pending work and
 * disposes its resources. Executor callbacks are marshalled to the UI thread before they touch the
 * status text, the progress bar or the plan view.
 */
using GarroTra.Core.Models;

namespace GarroTra.WinForms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Groups the controls and fixed data of one collapsible section. Every property except
    /// Expanded is required and init-only, so an instance must be created with all of them set, and
    /// afterwards only its expanded state can change.
    /// </summary>
    private sealed class AccordionSection
    {
        public required string Key { get; init; }
        public required string Title { get; init; }
        public required Panel Container { get; init; }
        public required Panel Body { get; init; }
        public required Button ToggleButton { get; init; }
        public required CheckBox ExecuteCheckBox { get; init; }
        public required Label SummaryLabel { get; init; }
        public required int ExpandedHeight { get; init; }
        public bool Expanded { get; set; }
    }

    private TabPage BuildDistributionPage()
    {
        // Keeps a path box and its browse button side by side without wrapping, so the pair fills
        // the single input cell of one row.
        FlowLayoutPanel FileRow(TextBox box, Button button) { var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; panel.Controls.Add(box); panel.Controls.Add(button); return panel; }
        var page = Page("9. Установка дистрибутивов");
        var table = FormTable();
        AddWide(table, _distributionEnable);
        AddRow(table, "Название", _distributionName);
        AddRow(table, "Режим установки", _distributionMode);
        AddRow(table, "Файл AArch64", FileRow(_distributionAarch64, _distributionBrowseAarch64));
        AddRow(table, "Файл ARMv7", FileRow(_distributionArmv7, _distributionBrowseArmv7));
        AddRow(table, "Файл MIPS little-endian", FileRow(_distributionMipsel, _distributionBrowseMipsel));
        AddRow(table, "Файл MIPS big-endian", FileRow(_distributionMips, _distributionBrowseMips));
        AddRow(table, "Универсальный файл", FileRow(_distributionUniversal, _distributionBrowseUniversal));
        AddRow(table, "Удалённый каталог", _distributionRemoteDirectory);
        AddRow(table, "Каталог после распаковки", _distributionExtractedDirectory);
        AddRow(table, "Установщик внутри каталога", _distributionInstallerPath);
        AddRow(table, "Команды установки", _distributionCommands);
        AddRow(table, "Команда проверки", _distributionVerifyCommand);
        // Bold heading spanning both columns. If the message-box font is null it falls back to the
        // generic sans-serif family at 9 points, and the 18 px top margin sets it apart from the
        // rows above.
        AddWide(table, new Label { Text = "Подключение root SSH/SFTP", AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, SystemFonts.MessageBoxFont?.Size ?? 9f, FontStyle.Bold), Margin = new Padding(0, 18, 0, 4) });
        AddRow(table, "Пользователь", _distributionSshUser);
        AddRow(table, "Порт", _distributionSshPort);
        // Same inline pairing as FileRow, here for the password box and its show-password toggle.
        FlowLayoutPanel passwordRow = new() { AutoSize = true, WrapContents = false };
        passwordRow.Controls.Add(_distributionSshPassword);
        passwordRow.Controls.Add(_distributionShowPassword);
        AddRow(table, "Пароль SSH/SFTP", passwordRow);
        AddWide(table, _distributionUseRootPassword);
        AddWide(table, _distributionRequiresOpkg);
        AddWide(table, _distributionRequiresAwg);
        AddWide(table, _distributionSkipSamePackage);
        AddWide(table, _distributionRemoveFile);
        AddRow(table, "Тайм-аут установки, минут", _distributionTimeout);
        AddWide(table, _distributionStatus);
        AddWide(table, Paragraph("Поддерживаются три режима: архив с автоматической распаковкой и запуском install.sh; передача одного файла и выполнение пользовательских команд; выполнение команд без передачи файла. Если root SSH/SFTP недоступен, программа автоматически использует Quatano SSH 22 или Telnet 23, выполняет exec sh, восстанавливает Entware Dropbear на текущем адресе br0 и продолжает установку. Доступны переменные {remoteDir}, {fileName}, {remoteFile}, {archiveBase}, {extractedDir}, {architecture}, {routerIp}. При включённом пропуске повторной установки KQI сравнивает SHA-256 выбранного архива с контрольной меткой на роутере."));
        AddWide(table, Warning("Команды выполняются с правами root. Выбирайте только доверенные файлы и проверяйте содержимое установочных скриптов."));
        // The table is auto-sized and docked to the top, so Wrap puts it in a scrolling panel that
        // lets a long page scroll.
        page.Controls.Add(Wrap(table));
        return page;
    }

    private TabPage BuildPlanPage(int number)
    {
        var page = Page($"{number}. План и применение");
        // The column order fixes the subitem positions 0 to 4 of each plan row: stage,
        // description, command view, status, result.
        _planList.Columns.Add("Этап", 165);
        _planList.Columns.Add("Описание", 280);
        _planList.Columns.Add("Безопасное представление команд", 400);
        _planList.Columns.Add("Статус", 100);
        _planList.Columns.Add("Результат", 280);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 0, 0) };
        buttons.Controls.AddRange(new Control[] { _buildPlan, _apply, _cancel });
        page.Controls.Add(_planList);
        page.Controls.Add(_warnings);
        // The button strip is added last, so its top docking is laid out first and it stays at the
        // very top above the list and the warnings.
        page.Controls.Add(buttons);
        return page;
    }

    private TabPage BuildReportPage(int number)
    {
        var page = Page($"{number}. Итоговый отчёт");
        page.Controls.Add(_report);
        return page;
    }

    private static TabPage Page(string title) => new(title) { Padding = new Padding(4) };

    private static FlowLayoutPanel Stack() => new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24) };
    private static Control Wrap(Control child)
    {
        // The child keeps its natural height by docking to the top. The surrounding panel fills
        // the page and shows scrollbars when the child is taller.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18) };
        child.Dock = DockStyle.Top;
        scroll.Controls.Add(child);
        return scroll;
    }
    private static TableLayoutPanel FormTable()
    {
        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top };
        // The label column is a fixed 310 px wide, and the input column takes all the remaining
        // width.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return table;
    }
    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        // The postfix increment returns the old count as the new row index. For example, an empty
        // table gives row 0 and RowCount becomes 1.
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The label's 9 px top margin, against the control's 4 px, roughly lines up the label text
        // with the input beside it.
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 9, 10, 0) }, 0, row);
        control.Anchor = AnchorStyles.Left;
        control.Margin = new Padding(3, 4, 3, 4);
        table.Controls.Add(control, 1, row);
    }
    private static void AddWide(TableLayoutPanel table, Control control)
    {
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.Margin = new Padding(0, 7, 0, 7);
        // The control starts in column 0 and spans both columns, so it takes the full width of the
        // row.
        table.Controls.Add(control, 0, row);
        table.SetColumnSpan(control, 2);
    }
    private static Label Header(string text) => new() { Text = text, Font = new Font(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, 20, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 14) };
    /// <summary>
    /// A maximum height of 0 means no height limit, so the auto-sized label wraps its text at 900
    /// px and grows downward.
    /// </summary>
    private static Label Paragraph(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(900, 0), Margin = new Padding(0, 5, 0, 12) };
    private static Label Warning(string text) => new() { Text = "⚠ " + text, AutoSize = true, MaximumSize = new Size(900, 0), ForeColor = Color.DarkRed, Margin = new Padding(0, 8, 0, 8) };
    /// <summary>
    /// Stops the pending debounced save before saving directly, so the same settings are not
    /// written twice. A number box still being typed into is not read (that would commit its
    /// half-typed text): the save waits until it is left.
    /// </summary>
    private void SaveDebounce_Tick(object? sender, EventArgs e) { _saveDebounce.Stop(); if (WizardControls().Any(c => c.Control is NumericUpDown { ContainsFocus: true })) _saveDebounce.Start(); else SaveWizardSettingsSafely(); }
    /// <summary>
    /// Stopping the timer first keeps a pending tick from saving again after this direct save.
    /// </summary>
    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e) { _saveDebounce.Stop(); SaveWizardSettingsSafely(); }
    private async void MainForm_Shown(object? sender, EventArgs e)
    {
        // The update check is awaited, so the scenario confirmation appears only after the check
        // has finished.
        await CheckForUpdatesAsync(true);
        ConfirmInternetScenario();
    }
    /// <summary>
    /// Running work and the update lifetime are cancelled before the log, the log window and the
    /// client are disposed.
    /// </summary>
    private void MainForm_FormClosed(object? sender, FormClosedEventArgs e) { _cts?.Cancel(); _updateLifetime.Cancel(); _saveDebounce.Dispose(); _log.Dispose(); _logForm.Dispose(); _rci.Dispose(); }
    /// <summary>
    /// Marshalled to the UI thread like the step callback below; the status text may be set from
    /// background work.
    /// </summary>
    private void Executor_Progress(string message) => BeginInvoke(() => _status.Text = message);
    private void Executor_StepChanged(PlanStep step, int current, int total) => BeginInvoke(() =>
    {
        // Math.Max keeps Maximum at 1 or more when the total is 0. Clamp keeps Value within
        // 0..Maximum, because an out-of-range value would throw; for example, current 7 with total
        // 5 sets Value to 5.
        _progress.Maximum = Math.Max(1, total);
        _progress.Value = Math.Clamp(current, 0, _progress.Maximum);
        _status.Text = $"{step.Title}: {step.Status}";
        RenderPlan();
    });
    /// <summary>
    /// Matching is by Id, so a different instance of the same profile still counts as the current
    /// one.
    /// </summary>
    private bool IsCurrentProfile(RouterProfile profile) => profile.Id == _profile.Id;
}
