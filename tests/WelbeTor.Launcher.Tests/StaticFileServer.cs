using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace WelbeTor.Launcher.Tests;

/// <summary>
/// A real file server over a folder on 127.0.0.1 at a free port; it answers Range, ETag,
/// If-None-Match and If-Modified-Since as ASP.NET Core's static files do.
/// </summary>
public sealed class StaticFileServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StaticFileServer(WebApplication app, string root)
    {
        _app = app;
        Root = root;
    }

    /// <summary>The folder served; files may be changed while the server runs.</summary>
    public string Root { get; }

    public Uri BaseUri { get; private set; } = null!;

    /// <summary>Each request seen, in order: its path and its request headers.</summary>
    public ConcurrentQueue<(string Path, IHeaderDictionary Headers)> Requests { get; } = new();

    /// <summary>When set, every request is answered with this status instead of a file.</summary>
    public int? FailWithStatus { get; set; }

    public Uri Url(string relativePath) => new(BaseUri, relativePath);

    public static async Task<StaticFileServer> StartAsync(string root)
    {
        Directory.CreateDirectory(root);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        var server = new StaticFileServer(app, root);
        app.Use(async (context, next) =>
        {
            server.Requests.Enqueue((context.Request.Path.Value ?? string.Empty, new HeaderDictionary(context.Request.Headers.ToDictionary())));
            if (server.FailWithStatus is { } status)
            {
                context.Response.StatusCode = status;
                return;
            }

            await next(context);
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(root),
            ServeUnknownFileTypes = true
        });
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseUri = new Uri(address.TrimEnd('/') + "/");
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
