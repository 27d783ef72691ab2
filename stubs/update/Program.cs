// Stand-in for the vendor's update server, started by hand:
//   dotnet run --project stubs/update -- [--folder stubs/update/site] [--address 127.0.0.1] [--port 8443] [--cert-dir DIR]
// Loads the certificate from DIR/update-stub.crt.pem + update-stub.key.pem, or creates and writes
// them there, then serves the folder until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using GarroTra.Stubs.Update;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var folder = Arg("--folder", Path.Combine("stubs", "update", "site"));
var certDir = Path.GetFullPath(Arg("--cert-dir", Path.Combine(Path.GetTempPath(), "garrotra-update-stub")));
var certFile = Path.Combine(certDir, "update-stub.crt.pem");
var keyFile = Path.Combine(certDir, "update-stub.key.pem");
X509Certificate2 certificate;
if (File.Exists(certFile) && File.Exists(keyFile))
{
    using var pem = X509Certificate2.CreateFromPemFile(certFile, keyFile);
    certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pfx), null);
}
else
{
    certificate = UpdateServerStandIn.CreateCertificate();
    Directory.CreateDirectory(certDir);
    File.WriteAllText(certFile, certificate.ExportCertificatePem() + "\n");
    File.WriteAllText(keyFile, certificate.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem() + "\n");
}

using var server = UpdateServerStandIn.Start(folder, int.Parse(Arg("--port", "8443")), Arg("--address", "127.0.0.1"), certificate);
Console.WriteLine($"Update stand-in: serving {Path.GetFullPath(folder)}");
Console.WriteLine($"GARROTRA_UPDATE_MANIFEST_URL={server.ManifestUrl}  (under Mono use https://localhost:{server.Port}/{UpdateServerStandIn.ManifestName})");
Console.WriteLine($"Certificate (PEM): {certFile}");
using var stop = new ManualResetEventSlim();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();
