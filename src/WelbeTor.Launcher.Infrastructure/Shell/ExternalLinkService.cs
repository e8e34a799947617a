/*
 * Opens a web link through the operating system's default handler, after checking that it is an
 * absolute http or https URI, and then records the opened address in the launcher log. A relative
 * link, an unparsable string or any other scheme throws ArgumentException before any process
 * starts.
 */
using System.Diagnostics;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Infrastructure.Shell;

public sealed class ExternalLinkService : IExternalLinkService
{
    private readonly ILauncherLogger _logger;

    public ExternalLinkService(ILauncherLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task OpenAsync(string url, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // For example, an absolute https link passes, a bare path such as "/page" fails TryCreate,
        // and an ftp link fails the scheme check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var absoluteUri)
            || (!string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Only absolute HTTP and HTTPS links are allowed.", nameof(url));
        }

        // UseShellExecute passes the URI to the shell, which picks the registered handler.
        // AbsoluteUri is the parsed, normalized form rather than the raw input string.
        var startInfo = new ProcessStartInfo
        {
            FileName = absoluteUri.AbsoluteUri,
            UseShellExecute = true
        };

        // Process.Start can return null when no new process is reported; any handle it does return
        // is disposed at once because nothing waits on it.
        Process.Start(startInfo)?.Dispose();

        await _logger.WriteAsync(
            LogLevel.Information,
            $"Opened external URL '{absoluteUri.AbsoluteUri}'.",
            exception: null,
            cancellationToken).ConfigureAwait(false);
    }
}
