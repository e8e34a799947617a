/*
 * Downloads patchlist.xml over HTTP in up to four attempts, copies the body into memory under a 16
 * MB cap, and passes the buffered copy to the injected parser. Transient HTTP statuses and
 * transient exceptions are logged and retried after an exponential delay, while other failures are
 * wrapped in PatchManifestException. The same IsTransient and DelayAsync helpers drive both retry
 * paths.
 */
using System.Net;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Patching.Abstractions;
using WelbeTor.Launcher.Patching.Exceptions;
using WelbeTor.Launcher.Patching.Models;

namespace WelbeTor.Launcher.Patching.Manifest;

public sealed class HttpPatchManifestClient(
    HttpClient httpClient,
    IPatchManifestParser parser,
    ILauncherLogger logger) : IPatchManifestClient
{
    private const int MaximumManifestBytes = 16 * 1024 * 1024; // 16 MB

    private readonly HttpClient _httpClient = httpClient ??
        throw new ArgumentNullException(nameof(httpClient));
    private readonly IPatchManifestParser _parser = parser ??
        throw new ArgumentNullException(nameof(parser));
    private readonly ILauncherLogger _logger = logger ??
        throw new ArgumentNullException(nameof(logger));

    public async Task<PatchManifest> GetManifestAsync(
        Uri patchListUri,
        CancellationToken cancellationToken = default)
    {
        const int maximumAttempts = 4;

        for (var attempt = 1; attempt <= maximumAttempts; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, patchListUri);
                // ResponseHeadersRead returns as soon as the headers arrive, so the body streams
                // through CopyBoundedAsync instead of being buffered whole by HttpClient first.
                using var response = await _httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    // On the fourth attempt, or for a non-transient status such as 404, the loop
                    // stops retrying and throws.
                    if (IsTransient(response.StatusCode) && attempt < maximumAttempts)
                    {
                        _logger.Warning(
                            $"patchlist.xml retrieval attempt {attempt} returned HTTP {(int)response.StatusCode}; retrying.");

                        await DelayAsync(attempt, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    throw new PatchManifestException(
                        $"The patch server returned HTTP {(int)response.StatusCode} for patchlist.xml.");
                }

                await using var stream = await response.Content
                    .ReadAsStreamAsync(cancellationToken)
                    .ConfigureAwait(false);

                // The initial capacity comes from Content-Length, capped at the limit: a
                // 200,000-byte header preallocates 200,000 bytes, a 50 MB header preallocates 16
                // MB, and a missing or zero header starts at 64 KB.
                await using var buffer = new MemoryStream(
                    response.Content.Headers.ContentLength is > 0 and var length
                        ? (int)Math.Min(length, MaximumManifestBytes)
                        : 64 * 1024);

                await CopyBoundedAsync(stream, buffer, cancellationToken).ConfigureAwait(false);
                // Rewinds so the parser reads from the start of the copied bytes.
                buffer.Position = 0;

                return await _parser
                    .ParseAsync(buffer, patchListUri, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (attempt < maximumAttempts &&
                                              IsTransient(exception) &&
                                              !cancellationToken.IsCancellationRequested)
            {
                // The filter lets a cancelled token or the last attempt fall through to the typed
                // catches below, so an HttpRequestException or IOException on attempt four is
                // wrapped rather than retried.
                _logger.Warning(
                    $"patchlist.xml retrieval attempt {attempt} failed: {exception.Message}");

                await DelayAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException exception)
            {
                throw new PatchManifestException(
                    "Unable to retrieve patchlist.xml from the configured patch server.",
                    exception);
            }
            catch (IOException exception)
            {
                throw new PatchManifestException(
                    "Unable to read the received patchlist.xml stream.",
                    exception);
            }
        }

        // Needed because the compiler cannot prove that the loop always returns or throws.
        throw new PatchManifestException("Unable to retrieve patchlist.xml.");
    }

    private static async Task CopyBoundedAsync(
        Stream source,
        Stream destination,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        var total = 0;

        while (true)
        {
            var read = await source
                .ReadAsync(buffer.AsMemory(), cancellationToken)
                .ConfigureAwait(false);

            if (read == 0)
                break;

            total += read;

            // Checked before writing, so exactly 16 MB is accepted, and the first chunk that
            // pushes the total past it aborts the copy.
            if (total > MaximumManifestBytes)
            {
                throw new PatchManifestException(
                    "patchlist.xml exceeds the 16 MB safety limit.");
            }

            await destination
                .WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Treats 408, 429 and every 5xx status as retryable.
    /// </summary>
    internal static bool IsTransient(HttpStatusCode statusCode) => statusCode is
        HttpStatusCode.RequestTimeout or
        HttpStatusCode.TooManyRequests or
        >= HttpStatusCode.InternalServerError;

    internal static bool IsTransient(Exception exception) => exception is
        HttpRequestException or IOException or TimeoutException;

    /// <summary>
    /// Waits 1, 2 and 4 seconds after attempts 1, 2 and 3; cancellation ends the wait early with an
    /// exception.
    /// </summary>
    internal static Task DelayAsync(int attempt, CancellationToken cancellationToken) =>
        Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), cancellationToken);
}
