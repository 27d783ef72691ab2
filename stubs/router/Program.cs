// Stand-in for a Quatano router (QuatanoOS): command-line entry that starts one router and runs until Ctrl+C or kill.
using System.Runtime.InteropServices;

namespace GarroTra.Stubs.Router;

public static class Program
{
    public static int Main(string[] args)
    {
        var o = new RouterStandInOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("value expected after " + args[i]);
            switch (args[i])
            {
                case "--address": o.Address = Next(); break;
                case "--http-port": o.HttpPort = int.Parse(Next()); break;
                case "--telnet-port": o.TelnetPort = int.Parse(Next()); break;
                case "--ssh-port": o.SshPort = int.Parse(Next()); break;
                case "--data": o.DataFolder = Next(); break;
                case "--config": o.ConfigFile = Next(); break;
                case "--password": o.AdminPassword = Next(); break;
                case "--eula-required": o.RequireLegalAcceptance = true; break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        using var router = RouterStandIn.Start(o);
        router.Logged += m => Console.WriteLine(m);
        Console.WriteLine($"router ready: address={router.Address} http={router.HttpPort} telnet={router.TelnetPort} ssh={router.SshPort} data={router.DataFolder}");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        // kill (SIGTERM) stops it as Ctrl+C does, so the router stops what it started.
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
        return 0;
    }
}
