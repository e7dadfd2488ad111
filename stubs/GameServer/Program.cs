// Stand-in for the AlleTo game server and its account, store and update services: not the game's
// server. It serves on loopback what lets the client run (World.cs, Play.cs, Services.cs) and applies
// no game rules.
//   dotnet run --project stubs/GameServer -- --urls http://127.0.0.1:3000 [--accounts] [--latest 0.10.2] [--https]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AlleTo.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlleTo.Stubs;

public sealed partial class GameServer : IAsyncDisposable
{
    /// <summary>The names the client calls; --https serves them with a certificate made at start.</summary>
    static readonly string[] Hosts = { "game.example", "game-store.example", "game-updates.example", "updates.example" };

    WebApplication _app;
    readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();

    /// <summary>The bound http origin, e.g. "http://127.0.0.1:3000".</summary>
    public string Address { get; private set; }
    /// <summary>The received-message log: one line "&lt;t&gt; &lt;json&gt;" per message on /ws.</summary>
    public IReadOnlyList<string> Log => _log.ToArray();
    public bool AccountsRequired { get; private set; }
    /// <summary>Path of the PEM certificate written for --https, else null.</summary>
    public string CertificatePath { get; private set; }
    /// <summary>The bound https port (443 for --https; a test may ask for 0, a free one), else 0.</summary>
    public int HttpsPort { get; private set; }

    public static async Task<int> Main(string[] args)
    {
        string urls = "http://127.0.0.1:3000", latest = ReleaseVersion.Current;
        bool accounts = false, https = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--urls" when i + 1 < args.Length: urls = args[++i]; break;
                case "--latest" when i + 1 < args.Length: latest = args[++i]; break;
                case "--accounts": accounts = true; break;
                case "--https": https = true; break;
                default:
                    Console.Error.WriteLine("usage: GameServer [--urls http://127.0.0.1:3000] [--accounts] [--latest X.Y.Z] [--https]");
                    return 2;
            }
        }
        GameServer server = await StartAsync(urls, accounts, latest, https);
        Console.WriteLine("listening on " + server.Address + (https ? " and https://127.0.0.1:443" : ""));
        if (server.CertificatePath != null) Console.WriteLine("certificate " + server.CertificatePath);
        await server._app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>Builds and starts the stand-in on a loopback http URL (port 0 picks a free port).</summary>
    public static async Task<GameServer> StartAsync(string url = "http://127.0.0.1:0", bool accounts = false,
        string latest = ReleaseVersion.Current, bool https = false, int httpsPort = 443)
    {
        var uri = new Uri(url);
        if (uri.Scheme != "http" || !uri.IsLoopback) throw new ArgumentException("--urls must be a loopback http URL", nameof(url));
        if (ReleaseVersion.Compare(latest, latest) == null) throw new ArgumentException("--latest must be X.Y.Z", nameof(latest));
        var server = new GameServer { AccountsRequired = accounts };
        server.SetLatest(latest);
        X509Certificate2 cert = https ? server.MakeCertificate(httpsPort == 443 ? "" : "-" + Guid.NewGuid().ToString("N")) : null;

        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, uri.Port);
            if (cert != null) k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(cert));
        });
        WebApplication app = server._app = builder.Build();
        app.UseWebSockets();
        World.Map(app);
        server.MapServices(app);
        server.MapPlay(app);
        await app.StartAsync();
        ICollection<string> addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
        server.Address = addresses.First(a => a.StartsWith("http://", StringComparison.Ordinal));
        server.HttpsPort = addresses.Where(a => a.StartsWith("https://", StringComparison.Ordinal)).Select(a => new Uri(a).Port).FirstOrDefault();
        server.StartSnapshots(app.Lifetime.ApplicationStopping);
        return server;
    }

    public async Task StopAsync() => await _app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        if (HttpsPort != 443 && CertificatePath != null) File.Delete(CertificatePath);
    }

    void Print(string line)
    {
        _log.Enqueue(line);
        Console.WriteLine(line);
    }

    X509Certificate2 MakeCertificate(string suffix)
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + Hosts[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (string host in Hosts) names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        CertificatePath = Path.Combine(Path.GetTempPath(), "alleto-gameserver" + suffix + ".pem");
        File.WriteAllText(CertificatePath, cert.ExportCertificatePem() + "\n");
        return cert;
    }

    internal static Task WriteJson(HttpContext c, object body, int status = 200)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        return c.Response.WriteAsync(body as string ?? JsonConvert.SerializeObject(body));
    }

    internal static async Task<JObject> ReadJson(HttpContext c)
    {
        string text = await new StreamReader(c.Request.Body).ReadToEndAsync();
        try { return JObject.Parse(text); }
        catch (JsonException) { return new JObject(); }
    }
}
