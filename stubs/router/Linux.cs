// Stand-in for a Quatano router (QuatanoOS): its Linux side. `exec sh` opens sh in a private mount
// namespace where /opt is the router's <data>/opt (entware/router-shell.sh); `opkg disk` makes the
// Entware tree there from entware/opt, as the router would download it, and reports in the log.
using System.Diagnostics;

namespace GarroTra.Stubs.Router;

public sealed partial class RouterStandIn
{
    static readonly string Entware = Path.Combine(AppContext.BaseDirectory, "entware");
    string Opt => Path.Combine(DataFolder, "opt");

    /// <summary>sh with these arguments inside the router's namespace; stdin and stdout piped when asked.</summary>
    Process Linux(bool piped, params string[] args) =>
        Process.Start(new ProcessStartInfo("/bin/sh", [Path.Combine(Entware, "router-shell.sh"), DataFolder, Address, .. args])
        { RedirectStandardInput = piped, RedirectStandardOutput = piped })!;

    /// <summary>`opkg disk STORAGE [URL]`: answers at once; the outcome follows in the system log.</summary>
    void OpkgDisk(string storage, string? url) => Task.Run(async () =>
    {
        await Task.Delay(300);
        if (!File.Exists(Path.Combine(Opt, "bin", "opkg")))
        {
            if (url == null) { Log($"Opkg::Manager: /opt/bin/opkg not found on {storage}, no installer URL given."); return; }
            Log($"Opkg::Manager: downloading \"{url}\".");
            // No internet here: only the official installer for this router's architecture "downloads".
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "bin.entware.net")
            { Log($"Opkg::Manager: failed to resolve host \"{uri?.Host ?? url}\"."); return; }
            if (!uri.Segments[^1].StartsWith(_o.Architecture + "-installer"))
            { Log($"Opkg::Manager: installer {uri.Segments[^1]} failed: it is not for architecture {_o.Architecture}."); return; }
            Directory.CreateDirectory(Opt);
            using (var cp = Process.Start("cp", ["-a", Path.Combine(Entware, "opt") + "/.", Opt])) cp.WaitForExit();
            File.WriteAllText(Path.Combine(Opt, "etc", "entware_release"), $"arch={uri.Segments[1].TrimEnd('/')}\n");
            Log($"Opkg::Manager: Entware installed from \"{url}\".");
        }
        using (var init = Linux(false, "-c", "/opt/etc/init.d/rc.unslung start >/dev/null 2>&1")) init.WaitForExit();
        Log($"Opkg::Manager: disk {storage} is ready.");
    });

    /// <summary>`exec sh`: the router's Linux shell on this CLI session until it exits; typed lines are echoed as by a terminal.</summary>
    async Task LinuxShell(Stream s, ByteReader r)
    {
        using var sh = Linux(true, "-c", "exec sh -i 2>&1");
        // Its own thread, so the shell's output never waits for a busy thread pool.
        new Thread(() =>
        {
            var buffer = new byte[4096];
            try { for (int n; (n = sh.StandardOutput.BaseStream.Read(buffer)) > 0;) s.Write(buffer.Take(n).SelectMany(b => b == '\n' ? new byte[] { 13, 10 } : [b]).ToArray()); }
            catch { }
        }) { IsBackground = true }.Start();
        try
        {
            while (!sh.HasExited && await ReadInput(r, s, true) is { } line)
            {
                await sh.StandardInput.WriteLineAsync(line);
                await sh.StandardInput.FlushAsync();
                if (line.Trim() == "exit") await Task.WhenAny(sh.WaitForExitAsync(), Task.Delay(2000));
            }
        }
        finally { if (!sh.HasExited) sh.Kill(); }
    }

    /// <summary>Stops what the router's init scripts started (dropbear, AWG Manager), as switching the router off would.</summary>
    void StopLinux()
    {
        if (!File.Exists(Path.Combine(Opt, "etc", "init.d", "rc.unslung"))) return;
        using var stop = Linux(false, "-c", "/opt/etc/init.d/rc.unslung stop >/dev/null 2>&1");
        stop.WaitForExit(10000);
    }
}
