/*
 * Runs the router connection dialog, where the user picks a saved profile or types protocol, host,
 * port, login and password, and then either checks the connection or connects. Both buttons go
 * through CheckOrConnectAsync. It logs in with an RciClient and reads router info. On connect it
 * hands the live client, profile and info to the caller through the public properties and closes
 * with DialogResult.OK. If the router asked for no password, connecting first offers a password
 * change. Each attempt writes its own authentication log to memory and to a timestamped file, with
 * registered secrets and password-like values masked.
 */
using System.Text;
using GarroTra.Core;
using GarroTra.Core.Logging;
using GarroTra.Core.Models;
using GarroTra.Core.Security;
using GarroTra.Core.Services;
using GarroTra.Core.Transport;

namespace GarroTra.WinForms;

public sealed class ConnectionForm : Form
{
    private readonly ProfileStore _profiles;
    private readonly ICredentialStore _credentials;
    /// <summary>
    /// Set on the first Shown event, so auto-connect is tried at most once per form instance.
    /// </summary>
    private bool _autoAttempted;
    /// <summary>
    /// Assigned only after a successful connect; from then on the caller owns the client, because
    /// the form drops its local reference instead of disposing it.
    /// </summary>
    public RciClient? Client { get; private set; }
    public RouterProfile? Profile { get; private set; }
    public RouterInfo? RouterInfo { get; private set; }

    private readonly ComboBox _profile = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
    private readonly ComboBox _protocol = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
    private readonly TextBox _host = new() { Width = 250 };
    private readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Value = 80, Width = 90 };
    private readonly TextBox _login = new() { Width = 180, Text = "admin" };
    private readonly TextBox _password = new() { Width = 180, UseSystemPasswordChar = true };
    private readonly CheckBox _remember = new() { Text = "Запомнить профиль", AutoSize = true };
    private readonly CheckBox _auto = new() { Text = "Автоматически подключаться к последнему профилю", AutoSize = true };
    private readonly Label _result = new() { AutoSize = true, MaximumSize = new Size(550, 0) };
    private readonly Button _check = new() { Text = "Проверить", AutoSize = true };
    private readonly Button _connect = new() { Text = "Подключиться", AutoSize = true };
    private readonly Button _delete = new() { Text = "Удалить профиль", AutoSize = true };
    private readonly Button _showAuthLog = new() { Text = "Показать журнал входа", AutoSize = true, Visible = false };
    /// <summary>
    /// AddDiagnostic is also attached to RciClient.Diagnostic and SafeLog.LineWritten, so the log
    /// buffer, secret list and file path are only touched under this lock.
    /// </summary>
    private readonly object _diagnosticSync = new();
    private readonly StringBuilder _diagnostics = new();
    /// <summary>
    /// Plain strings that are replaced by *** in every diagnostic line; the list is cleared at the
    /// start of each attempt.
    /// </summary>
    private readonly List<string> _diagnosticSecrets = new();
    /// <summary>
    /// Stays empty until the first attempt picks a file name; AddDiagnostic swallows write errors,
    /// so lines logged before that go only to memory.
    /// </summary>
    private string _diagnosticFilePath = string.Empty;

    public ConnectionForm(ProfileStore profiles, ICredentialStore credentials)
    {
        _profiles = profiles;
        _credentials = credentials;
        Text = $"GarroTra {AppVersion.FullDisplayVersion} — подключение";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScroll = true;
        ClientSize = new Size(680, 570);
        Icon = Properties.ResourcesFallback.AppIcon;
        _protocol.Items.AddRange(new object[] { "http", "https" });
        _protocol.SelectedIndex = 0;
        BuildUi();
        // LoadProfiles sets the selected index before the SelectedIndexChanged handler below is
        // attached, so LoadSelectedProfile is called explicitly afterwards to fill the fields for
        // that first selection.
        LoadProfiles();
        _profile.SelectedIndexChanged += (_, _) => LoadSelectedProfile();
        _protocol.SelectedIndexChanged += (_, _) => SetDefaultPort();
        _check.Click += async (_, _) => await CheckOrConnectAsync(false);
        _connect.Click += async (_, _) => await CheckOrConnectAsync(true);
        _delete.Click += (_, _) => DeleteSelectedProfile();
        _showAuthLog.Click += (_, _) => ShowAuthenticationLog();
        LoadSelectedProfile();
        // Auto-connect waits for Shown, so the form is on screen before the attempt and any
        // password dialog has a visible owner.
        Shown += async (_, _) => await TryAutoConnectAsync();
    }

    private void BuildUi()
    {
        var title = new Label { Text = "Подключение к Quatano", Font = new Font(Font.FontFamily, 18, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        // Thirteen rows: title, six field rows, note, two checkboxes, buttons, result text and the
        // log button.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 13, AutoSize = true };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.Controls.Add(title, 0, 0); table.SetColumnSpan(title, 2);
        AddRow(table, 1, "Сохранённый профиль", _profile);
        AddRow(table, 2, "Протокол", _protocol);
        AddRow(table, 3, "IP / hostname / KeenDNS", _host);
        AddRow(table, 4, "Web/RCI порт", _port);
        AddRow(table, 5, "Логин", _login);
        AddRow(table, 6, "Пароль", _password);
        var note = new Label { AutoSize = true, MaximumSize = new Size(360, 0), ForeColor = SystemColors.GrayText, Text = "Пароль может быть пустым. После подключения программа предложит безопасно задать новый пароль." };
        table.Controls.Add(note, 1, 7);
        table.Controls.Add(_remember, 1, 8); table.Controls.Add(_auto, 1, 9);
        var actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        actions.Controls.AddRange(new Control[] { _check, _connect, _delete });
        table.Controls.Add(actions, 1, 10);
        _result.ForeColor = SystemColors.GrayText; table.Controls.Add(_result, 0, 11); table.SetColumnSpan(_result, 2);
        table.Controls.Add(_showAuthLog, 1, 12);
        Controls.Add(table);
        // Pressing Enter connects rather than only checking.
        AcceptButton = _connect;
    }

    /// <summary>
    /// Puts the caption in column 0 and the control in column 1 of the given row, both
    /// left-anchored.
    /// </summary>
    private static void AddRow(TableLayoutPanel table, int row, string text, Control control)
    {
        table.Controls.Add(new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 8, 0) }, 0, row);
        control.Anchor = AnchorStyles.Left;
        table.Controls.Add(control, 1, row);
    }

    private void LoadProfiles()
    {
        var profiles = _profiles.LoadProfiles();
        _profile.Items.Clear();
        // Index 0 is always the placeholder, so saved profile i sits at combo index i + 1. For
        // example, a last profile found at list index 2 is selected as item 3, and not found (-1)
        // selects the placeholder.
        _profile.Items.Add("<новый профиль>");
        foreach (var profile in profiles) _profile.Items.Add(profile);
        var settings = _profiles.LoadSettings();
        var selected = profiles.FindIndex(x => x.Id == settings.LastProfileId);
        _profile.SelectedIndex = selected >= 0 ? selected + 1 : 0;
        _auto.Checked = settings.AutoConnectLastProfile;
    }

    private void LoadSelectedProfile()
    {
        // The placeholder is a string, not a RouterProfile, so the fields are reset to defaults
        // and the remember box is cleared.
        if (_profile.SelectedItem is not RouterProfile profile)
        {
            _protocol.SelectedItem = "http"; _host.Text = "192.168.1.1"; _port.Value = 80; _login.Text = "admin"; _password.Clear(); _remember.Checked = false; return;
        }
        // NumericUpDown throws on values outside its range, so a stored port of 0 is shown as 1
        // and 70000 as 65535.
        _protocol.SelectedItem = profile.Protocol; _host.Text = profile.Host; _port.Value = Math.Clamp(profile.Port, 1, 65535);
        _login.Text = profile.Username; _remember.Checked = true;
        // A null read means an empty password; a failing read is reported in the result label
        // instead of stopping the dialog.
        try { _password.Text = _credentials.Read(profile.CredentialId) ?? string.Empty; }
        catch (Exception ex) { _result.Text = "Не удалось расшифровать пароль профиля: " + ex.Message; }
    }

    private async Task TryAutoConnectAsync()
    {
        if (_autoAttempted) return;
        _autoAttempted = true;
        var settings = _profiles.LoadSettings();
        // Settings are read again here, and a saved profile must be selected; the placeholder
        // never auto-connects.
        if (!settings.AutoConnectLastProfile || _profile.SelectedItem is not RouterProfile) return;
        await CheckOrConnectAsync(true);
    }

    private async Task CheckOrConnectAsync(bool connect)
    {
        // Each attempt starts a new log file and forgets earlier secrets, so the typed password is
        // registered again right after.
        ResetAuthenticationDiagnostics(connect ? "Подключение" : "Проверка подключения");
        RegisterDiagnosticSecret(_password.Text); SetBusy(true); _result.ForeColor = SystemColors.GrayText; _result.Text = "Проверяю Web/RCI…";
        RciClient? client = null;
        try
        {
            var protocol = (_protocol.SelectedItem?.ToString() ?? "http").ToLowerInvariant();
            var host = _host.Text.Trim().TrimEnd('/');
            if (host.Contains("://", StringComparison.Ordinal)) host = new Uri(host).Host;
            if (host.Length == 0) throw new ArgumentException("Не указан адрес роутера.");
            // Uses the selected profile object itself, or a new one for the placeholder, and
            // overwrites its connection fields from the form.
            var profile = _profile.SelectedItem as RouterProfile ?? new RouterProfile();
            profile.Protocol = protocol; profile.Host = host; profile.Port = (int)_port.Value;
            profile.Username = _login.Text.Trim();
            if (profile.Username.Length == 0) throw new ArgumentException("Не указан логин Web/RCI.");
            // A blank or default name is replaced by the host.
            profile.Name = string.IsNullOrWhiteSpace(profile.Name) || profile.Name == "Новый профиль" ? host : profile.Name;
            // The credential key, when missing, is derived from the profile Id, so each new
            // profile gets its own password slot.
            profile.CredentialId = string.IsNullOrWhiteSpace(profile.CredentialId) ? profile.Id.ToString("N") : profile.CredentialId;
            // Only whether a password was given is logged, never its value.
            AddDiagnostic($"Профиль: {profile.BaseUrl}; пользователь: {profile.Username}; пароль: {(_password.Text.Length == 0 ? "пустой" : "задан")}");
            client = new RciClient(profile.BaseUrl, profile.Username, _password.Text, 45);
            client.Diagnostic += AddDiagnostic;
            await client.LoginAsync();
            RouterInfo info = await new RouterDiscoveryService(client).ReadAsync();
            // Check mode reports the result and releases the client. It saves the profile state
            // and reloads the list, so a newly remembered profile appears in the combo.
            if (!connect)
            {
                _result.ForeColor = Color.DarkGreen;
                _result.Text = BuildConnectedText(info) + (!client.AuthenticationChallengeRequired ? " Роутер не запросил пароль; при подключении будет предложено задать новый." : string.Empty);
                client.Dispose(); client = null;
                SaveProfileState(profile);
                LoadProfiles();
                return;
            }

            // Only when the router did not challenge for a password is the change offered; a null
            // return means the user cancelled, and the client is discarded.
            if (!client.AuthenticationChallengeRequired)
            {
                RciClient? keptClient = await OfferPasswordChangeAsync(client, profile, info);
                if (keptClient is null)
                {
                    client.Dispose(); client = null;
                    _result.ForeColor = SystemColors.GrayText; _result.Text = "Подключение отменено пользователем.";
                    return;
                }
                client = keptClient;
                // Router info is read again through the client kept after the password step.
                info = await new RouterDiscoveryService(client).ReadAsync();
            }
            _result.ForeColor = Color.DarkGreen;
            _result.Text = BuildConnectedText(info);
            SaveProfileState(profile);
            // Detached before hand-off, so the caller's later traffic on this client no longer
            // writes into this form's log.
            client.Diagnostic -= AddDiagnostic;
            // Clearing the local reference keeps the catch block from disposing a client that now
            // belongs to the caller.
            Client = client; Profile = profile; RouterInfo = info; client = null;
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex)
        {
            // Disposes only a client still owned by this method.
            client?.Dispose();
            AddDiagnostic("ИСКЛЮЧЕНИЕ: " + ex);
            // The log button stays hidden until a failure makes the details worth showing.
            _showAuthLog.Visible = true;
            _result.ForeColor = Color.DarkRed;
            _result.Text = "Ошибка подключения. Подробности записаны в журнал входа.";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Returns the same client when the user skips the change or after a verified change, and null
    /// for any other dialog answer. Errors from applying the password are rethrown to
    /// CheckOrConnectAsync after the log button is shown.
    /// </summary>
    private async Task<RciClient?> OfferPasswordChangeAsync(RciClient currentClient, RouterProfile profile, RouterInfo info)
    {
        using var dialog = new RouterPasswordSetupForm(Fallback(info.Model), profile.Username);
        DialogResult answer = dialog.ShowDialog(this);
        // Ignore means continue connecting without changing the password.
        if (answer == DialogResult.Ignore) return currentClient;
        if (answer != DialogResult.OK) return null;

        string newPassword = dialog.NewPassword;
        // Registered before any further line is logged, so the new password is masked wherever it
        // appears.
        RegisterDiagnosticSecret(newPassword);
        AddDiagnostic("Пользователь подтвердил установку нового пароля. Значение пароля не журналируется.");
        // A separate SafeLog with both the old and the new password as secrets; its lines are
        // forwarded to AddDiagnostic, which masks them a second time.
        using var passwordLog = new SafeLog();
        passwordLog.RegisterSecret(_password.Text);
        passwordLog.RegisterSecret(newPassword);
        passwordLog.LineWritten += AddDiagnostic;
        // The callback approves every EULA acceptance request without asking the user and only
        // logs the blocked command.
        var executionService = new CommandExecutionService(currentClient, passwordLog)
        {
            EulaAcceptanceRequested = (safeCommand, _) =>
            {
                AddDiagnostic("KQI автоматически принимает обязательные документы Quatano: eula accept -> dpn accept -> system configuration save. Заблокированная операция: " + safeCommand);
                return Task.FromResult(true);
            }
        };
        var passwordService = new AdminPasswordService(currentClient, executionService, passwordLog);
        try
        {
            // CancellationToken.None means the change cannot be cancelled once started.
            await passwordService.ApplyAndVerifyAsync(new AdminPasswordOptions { Enabled = true, Username = profile.Username, NewPassword = newPassword }, CancellationToken.None);
            // Updating the field makes the later SaveProfileState store the new password instead
            // of the old one.
            _password.Text = newPassword;
            // The new password is written to storage at once only when the profile is to be
            // remembered.
            if (_remember.Checked)
            {
                _credentials.Save(profile.CredentialId, newPassword);
                _profiles.Upsert(profile);
            }
            AddDiagnostic("ИТОГ: пароль реально установлен и подтверждён новой авторизацией.");
            MessageBox.Show("Пароль пользователя " + profile.Username + " изменен", "Пароль изменен", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return currentClient;
        }
        catch
        {
            _showAuthLog.Visible = true;
            throw;
        }
    }

    /// <summary>
    /// The file lands in the local application data folder under GarroTra\Logs, named Auth_ plus a
    /// local timestamp down to milliseconds, so repeated attempts get separate files.
    /// </summary>
    private void ResetAuthenticationDiagnostics(string operation)
    {
        lock (_diagnosticSync)
        {
            _diagnostics.Clear();
            _diagnosticSecrets.Clear();
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroTra", "Logs");
            Directory.CreateDirectory(folder);
            _diagnosticFilePath = Path.Combine(folder, "Auth_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt");
        }
        _showAuthLog.Visible = false;
        AddDiagnostic("GarroTra " + AppVersion.FullDisplayVersion);
        AddDiagnostic("Операция: " + operation);
        AddDiagnostic("Журнал безопасный: пароли, challenge, challenge-response, cookies и хэши авторизации не записываются.");
    }

    private void RegisterDiagnosticSecret(string? secret)
    {
        // Null and empty secrets are skipped; string.Replace throws on an empty old value, so an
        // empty entry would break SanitizeDiagnostic.
        if (string.IsNullOrEmpty(secret)) return;
        lock (_diagnosticSync)
        {
            // Ordinal comparison prevents duplicate entries for the same secret.
            if (!_diagnosticSecrets.Contains(secret, StringComparer.Ordinal))
                _diagnosticSecrets.Add(secret);
        }
    }

    private void AddDiagnostic(string line)
    {
        string safe = SanitizeDiagnostic(line);
        // A line that already starts with "[" is treated as timestamped and is not stamped again.
        var formatted = safe.StartsWith("[", StringComparison.Ordinal) ? safe : "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + safe;
        lock (_diagnosticSync)
        {
            _diagnostics.AppendLine(formatted);
            // File write errors are ignored, so logging can never fail a connection attempt.
            try { File.AppendAllText(_diagnosticFilePath, formatted + Environment.NewLine, new UTF8Encoding(false)); }
            catch { }
        }
    }

    private string SanitizeDiagnostic(string value)
    {
        string result = value ?? string.Empty;
        lock (_diagnosticSync)
        {
            // Longest secrets go first, so one that contains a shorter one is masked whole. With
            // "abc" and "abcdef", replacing "abc" first would leave "***def".
            foreach (string secret in _diagnosticSecrets.OrderByDescending(x => x.Length))
                result = result.Replace(secret, "***", StringComparison.Ordinal);
        }
        // Masks the value after a password-like keyword up to whitespace, comma, semicolon, } or
        // ]. For example, "cookie: xyz; path" becomes "cookie: ***; path".
        result = System.Text.RegularExpressions.Regex.Replace(
            result,
            "(?i)(password|passwd|psk|pre[-_ ]?shared[-_ ]?key|cookie|challenge-response|response-hash)(\\s*[:= ]\\s*)([^\\s,;\\}\\]]+)",
            "$1$2***");
        return result;
    }

    private void ShowAuthenticationLog()
    {
        string text;
        // Copies the text under the lock, so the dialog gets a stable snapshot.
        lock (_diagnosticSync) text = _diagnostics.ToString();
        using var form = new ConnectionDiagnosticsForm(text, _diagnosticFilePath);
        form.ShowDialog(this);
    }

    /// <summary>
    /// With remember off, no credential is stored, the last profile is cleared and auto-connect is
    /// switched off.
    /// </summary>
    private void SaveProfileState(RouterProfile profile)
    {
        if (_remember.Checked)
        {
            _credentials.Save(profile.CredentialId, _password.Text);
            profile.LastSuccessfulConnectionUtc = DateTime.UtcNow;
            _profiles.Upsert(profile);
        }
        var settings = _profiles.LoadSettings();
        settings.LastProfileId = _remember.Checked ? profile.Id : null;
        // Auto-connect is kept only together with remember, since it needs a stored last profile.
        settings.AutoConnectLastProfile = _remember.Checked && _auto.Checked;
        _profiles.SaveSettings(settings);
    }

    private void DeleteSelectedProfile()
    {
        // The placeholder cannot be deleted.
        if (_profile.SelectedItem is not RouterProfile profile) return;
        if (MessageBox.Show("Удалить профиль " + profile.Name + "?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _profiles.Delete(profile.Id);
        // A failing credential delete is ignored; the profile itself is already removed.
        try { _credentials.Delete(profile.CredentialId); } catch { }
        LoadProfiles();
    }

    private void SetDefaultPort()
    {
        // Only the default ports are swapped, so a custom port such as 8080 is kept when the
        // protocol changes.
        if (_protocol.SelectedItem?.ToString() == "https" && (int)_port.Value == 80) _port.Value = 443;
        else if (_protocol.SelectedItem?.ToString() == "http" && (int)_port.Value == 443) _port.Value = 80;
    }

    private void SetBusy(bool busy)
    {
        UseWaitCursor = busy;
        // The log button is not in this list, so it stays usable while busy.
        foreach (Control control in new Control[] { _profile, _protocol, _host, _port, _login, _password, _remember, _auto, _check, _connect, _delete }) control.Enabled = !busy;
    }

    private static string BuildConnectedText(RouterInfo info)
    {
        return $"Соединение установлено. Модель: {Fallback(info.Model)}; QuatanoOS: {Fallback(info.QuatanoOsVersion)}; имя: {Fallback(info.DeviceName)}.";
    }

    /// <summary>
    /// A blank value is shown as a "not determined" text.
    /// </summary>
    private static string Fallback(string value) => string.IsNullOrWhiteSpace(value) ? "не определено" : value;
}
