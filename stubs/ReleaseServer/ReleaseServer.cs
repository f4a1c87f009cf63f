// Stand-in for the Escaped Fae release/update server, which can't be had here: a static
// HTTPS file host for launcher descriptors, release manifests and archives, on localhost only,
// with the test certificate that stubs/ca.pem signed.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

namespace Mmorpg.Launcher.Stubs;

public static class ReleaseServer
{
    /// <summary>Serves <paramref name="folder"/> at https://localhost:PORT/; port 0 takes a free one.</summary>
    public static WebApplication Start(string folder, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificate = X509Certificate2.CreateFromPemFile(
            Path.Combine(AppContext.BaseDirectory, "localhost.pem"), Path.Combine(AppContext.BaseDirectory, "localhost.key"));
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>The port that a started server listens on.</summary>
    public static int Port(WebApplication app) => new Uri(app.Urls.First()).Port;

    public static void Main(string[] arguments)
    {
        if (arguments.Length is < 1 or > 2)
        {
            Console.Error.WriteLine("usage: ReleaseServer FOLDER [PORT]");
            Environment.Exit(2);
        }

        var app = Start(arguments[0], arguments.Length > 1 ? int.Parse(arguments[1]) : 8443);
        Console.WriteLine($"Serving {Path.GetFullPath(arguments[0])} at https://localhost:{Port(app)}/");
        app.WaitForShutdown();
    }
}
