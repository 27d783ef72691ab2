/*
 * Dialog that shows a fixed sign-in log text passed in by the caller, with the log file's path
 * above it and a single close button.
 */
namespace GarroTra.WinForms;

/// <summary>
/// Shows the sign-in log that ConnectionForm kept (already masked) and names the file it was also
/// written to.
/// </summary>
public sealed class ConnectionDiagnosticsForm : Form
{
    public ConnectionDiagnosticsForm(string text, string filePath)
    {
        Text = "Журнал входа";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(860, 520);
        Icon = Properties.ResourcesFallback.AppIcon;
        // No wrapping and a monospace font keep each log line on one row with columns aligned. The
        // text is set once and never refreshed.
        var log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9), Text = text };
        // An empty path is shown as "not created" rather than left blank.
        var path = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6), Text = "Файл журнала: " + (string.IsNullOrEmpty(filePath) ? "не создан" : filePath) };
        var close = new Button { Text = "Закрыть", AutoSize = true, DialogResult = DialogResult.OK };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        buttons.Controls.AddRange(new Control[] { close });
        // Docking starts from the last-added control, so the label takes the top, the button bar
        // the bottom, and the log fills what is left.
        Controls.Add(log); Controls.Add(path); Controls.Add(buttons);
        // Enter and Escape both close the dialog with OK.
        AcceptButton = close; CancelButton = close;
    }
}
