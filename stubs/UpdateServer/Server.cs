// Stand-in for the CDN mirrors and the site's feed API: a folder served over HTTP on 127.0.0.1.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TalleDex.Stubs.UpdateServer;

/// <summary>
/// Serves ROOT as it lies, Range requests included (the object downloader resumes with them).
/// The feed is the file api/launcher/feed under ROOT.
/// </summary>
public sealed class Server : IDisposable
{
    private readonly WebApplication _app;

    private Server(WebApplication app) => _app = app;

    /// <summary>The base URL, ending in '/'. Port 0 picks a free one.</summary>
    public string Url => _app.Urls.First().TrimEnd('/') + "/";

    public static Server Start(string root, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(root)),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/json",
            ContentTypeProvider = new FileExtensionContentTypeProvider(),
        });
        // Off the caller's synchronization context: a UI thread blocked here would never resume it.
        Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
        return new Server(app);
    }

    /// <summary>Blocks until the host stops: Ctrl+C or SIGTERM, both taken by its console lifetime.</summary>
    public void WaitForShutdown() => _app.WaitForShutdown();

    public void Dispose()
    {
        Task.Run(() => _app.StopAsync()).GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }
}
