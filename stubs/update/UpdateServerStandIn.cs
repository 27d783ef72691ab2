// Stand-in for the vendor's update server: serves the update manifest and package files from a
// folder over HTTPS on a loopback address, with a self-signed certificate for 127.0.0.1/localhost.
// In a served .json file the text {{base}} becomes https://HOST:PORT as the request named it, so a
// manifest can name its packages before the port is known.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace GarroTra.Stubs.Update;

public sealed class UpdateServerStandIn : IDisposable
{
    public const string ManifestName = "latest.json";
    private readonly WebApplication _app;

    public X509Certificate2 Certificate { get; }
    /// <summary>Base address with a trailing slash, e.g. https://127.0.0.1:45123/.</summary>
    public string Url { get; }
    public string ManifestUrl => Url + ManifestName;
    public int Port => new Uri(Url).Port;

    private UpdateServerStandIn(WebApplication app, X509Certificate2 certificate, string url) =>
        (_app, Certificate, Url) = (app, certificate, url);

    /// <summary>Port 0 takes a free port. Only loopback addresses are accepted.</summary>
    public static UpdateServerStandIn Start(string folder, int port = 0, string address = "127.0.0.1", X509Certificate2? certificate = null)
    {
        var ip = IPAddress.Parse(address);
        if (!IPAddress.IsLoopback(ip)) throw new ArgumentException("Only loopback addresses are allowed: " + address);
        var root = Path.GetFullPath(folder);
        certificate ??= CreateCertificate();
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(k => k.Listen(ip, port, o => o.UseHttps(certificate)));
        var app = builder.Build();
        app.Run(async context =>
        {
            var relative = Uri.UnescapeDataString(context.Request.Path.Value ?? "/").TrimStart('/');
            var file = Path.GetFullPath(Path.Combine(root, relative));
            if (!HttpMethods.IsGet(context.Request.Method) || !file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            var json = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
            var body = json
                ? Encoding.UTF8.GetBytes((await File.ReadAllTextAsync(file)).Replace("{{base}}", $"https://{context.Request.Host}", StringComparison.Ordinal))
                : await File.ReadAllBytesAsync(file);
            context.Response.ContentType = json ? "application/json; charset=utf-8" : "application/octet-stream";
            context.Response.ContentLength = body.Length;
            await context.Response.Body.WriteAsync(body);
        });
        app.StartAsync().GetAwaiter().GetResult();
        return new UpdateServerStandIn(app, certificate, app.Urls.First().TrimEnd('/') + "/");
    }

    /// <summary>
    /// Self-signed server certificate for 127.0.0.1, ::1 and localhost, valid for a year. No keyUsage
    /// extension: Mono's BoringSSL does not accept a self-signed trust anchor whose keyUsage lacks
    /// keyCertSign.
    /// </summary>
    public static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=GarroTra update stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
