using GarroTra.Core;
using GarroTra.Core.Logging;
using GarroTra.Core.Services;

namespace GarroTra.WinForms;

internal static class Program
{
    /// <summary>
    /// The connection dialog comes first; the main window opens only when it hands back a signed-in
    /// client, and from then on owns the client and the log.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var log = new SafeLog();
        log.Write("Запуск", "GarroTra " + AppVersion.FullDisplayVersion);
        var profiles = new ProfileStore();
        var credentials = new DpapiCredentialStore();
        using (var connection = new ConnectionForm(profiles, credentials))
        {
            if (connection.ShowDialog() != DialogResult.OK || connection.Client is null || connection.Profile is null || connection.RouterInfo is null)
            {
                log.Dispose();
                return;
            }
            Application.Run(new MainForm(connection.Client, connection.Profile, connection.RouterInfo, log, profiles, credentials));
        }
    }
}
