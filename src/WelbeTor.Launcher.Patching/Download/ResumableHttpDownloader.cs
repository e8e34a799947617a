/*
 * Downloads one patch payload over HTTP into destinationFile + ".part" and moves it onto
 * destinationFile only after the body ends and, when expectedSize is positive, its length matches.
 * When a .part already exists, the request asks only for the missing tail. Each loop pass is one
 * attempt. Transient HTTP statuses and transient exceptions, as judged by
 * HttpPatchManifestClient.IsTransient, are logged, delayed through
 * HttpPatchManifestClient.DelayAsync and retried until maximumAttempts. The .part on disk is the
 * only state carried between attempts and between runs. downloadedBytes adds up every byte read
 * across attempts.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Patching.Abstractions;
using WelbeTor.Launcher.Patching.Exceptions;
using WelbeTor.Launcher.Patching.Manifest;
using WelbeTor.Launcher.Patching.Models;

namespace WelbeTor.Launcher.Patching.Download;

/// <summary>
/// Keeps what arrived in a .part file, so a retry or a later run continues a large payload
/// instead of fetching it again.
/// </summary>
public sealed class ResumableHttpDownloader : IPatchFileDownloader
{
    private readonly HttpClient _httpClient;
    private readonly ILauncherLogger _logger;

    public ResumableHttpDownloader(HttpClient httpClient, ILauncherLogger logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<DownloadResult> DownloadAsync(
        Uri uri,
        string destinationFile,
        long expectedSize,
        int maximumAttempts,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This path is the resume key. Only the length of whatever file sits here, from an earlier
        // attempt or an earlier run, decides where the range starts.
        var partFile = destinationFile + ".part";
        long downloadedBytes = 0;

        // The loop has no bound of its own. It ends by returning, by throwing, or when the catch
        // filter stops matching at attempt == maximumAttempts. With maximumAttempts of 1 or less,
        // the first failure propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The offset is measured again on every pass, so the bytes a failed attempt wrote
                // become the next attempt's starting point.
                var resumeFrom = File.Exists(partFile) ? new FileInfo(partFile).Length : 0;
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                // A Range with no end asks for everything from resumeFrom onward. A missing or
                // empty .part sends a plain GET.
                if (resumeFrom > 0)
                    request.Headers.Range = new RangeHeaderValue(resumeFrom, null);

                using var response = await _httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && resumeFrom > 0)
                {
                    // The .part is already whole or longer than the file now on the server.
                    SafeDelete(partFile);
                    // Undoing the increment means this restart does not use up one of
                    // maximumAttempts. The next pass finds no .part and sends a plain GET.
                    attempt--;
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    // A transient status with attempts left waits and retries. Any other
                    // unsuccessful status, or the last attempt, throws PatchException.
                    if (HttpPatchManifestClient.IsTransient(response.StatusCode) && attempt < maximumAttempts)
                    {
                        await _logger.WriteAsync(
                                LogLevel.Warning,
                                $"Download attempt {attempt} of '{uri}' returned HTTP {(int)response.StatusCode}; retrying.",
                                cancellationToken: cancellationToken)
                            .ConfigureAwait(false);
                        await HttpPatchManifestClient.DelayAsync(attempt, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    throw new PatchException($"The patch server returned HTTP {(int)response.StatusCode} for '{uri}'.");
                }

                // A server may answer a range request with 200 and the whole body. In that case
                // resumed is false and the .part is truncated below, because FileMode.Create is
                // used instead of Append.
                var resumed = resumeFrom > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (resumeFrom > 0 && !resumed)
                {
                    await _logger.WriteAsync(
                            LogLevel.Information,
                            $"The server ignored the range request for '{uri}'; downloading it again.",
                            cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                }

                // Example: a 600-byte .part answered with 206 and Content-Length 400 gives
                // received 600 and totalBytes 1000 when expectedSize is 0. With no Content-Length,
                // totalBytes is 0, meaning unknown.
                var received = resumed ? resumeFrom : 0;
                var totalBytes = expectedSize > 0
                    ? expectedSize
                    : response.Content.Headers.ContentLength is { } length ? received + length : 0;

                // Append keeps the prefix already on disk. Create discards it when the server
                // restarted the body.
                await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (var target = new FileStream(
                                 partFile,
                                 resumed ? FileMode.Append : FileMode.Create,
                                 FileAccess.Write,
                                 FileShare.None,
                                 bufferSize: 128 * 1024,
                                 FileOptions.Asynchronous))
                {
                    var buffer = new byte[128 * 1024];
                    var stopwatch = Stopwatch.StartNew();
                    // The speed counts only this attempt's bytes. Resuming at 600 and reaching
                    // 1000 after 2 s reports 200 B/s.
                    var attemptStart = received;
                    var lastReport = TimeSpan.Zero;

                    while (true)
                    {
                        // A read of 0 marks the end of the body. It forces one last progress
                        // report before the loop breaks.
                        var read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                        if (read > 0)
                        {
                            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                            received += read;
                            downloadedBytes += read;
                        }

                        // Reports are spaced out so a fast link does not flood the UI.
                        if (read == 0 || stopwatch.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250))
                        {
                            lastReport = stopwatch.Elapsed;
                            // The floor of 1 ms keeps the first report from dividing by zero.
                            // Percent is capped at 100 in case more bytes arrive than expected.
                            var seconds = Math.Max(0.001, stopwatch.Elapsed.TotalSeconds);
                            progress?.Report(new DownloadProgress(
                                received,
                                totalBytes,
                                (long)((received - attemptStart) / seconds),
                                totalBytes > 0 ? Math.Min(100, received * 100.0 / totalBytes) : 0,
                                resumed));
                        }

                        if (read == 0)
                            break;
                    }
                }

                // The length is checked only when expectedSize is positive. On a mismatch the
                // .part is deleted, so the next attempt or run starts from zero rather than
                // resuming a bad prefix.
                if (expectedSize > 0 && received != expectedSize)
                {
                    SafeDelete(partFile);
                    throw new PatchException(
                        $"'{uri}' has {received:N0} byte(s); {expectedSize:N0} were expected.");
                }

                // The file reaches destinationFile only here, after the whole body, and replaces
                // any existing file.
                File.Move(partFile, destinationFile, overwrite: true);
                return new DownloadResult(downloadedBytes);
            }
            catch (Exception exception) when (attempt < maximumAttempts &&
                                              HttpPatchManifestClient.IsTransient(exception) &&
                                              !cancellationToken.IsCancellationRequested)
            {
                // The filter needs attempts left, a transient exception and no cancellation;
                // otherwise the exception propagates. The .part stays, so the next pass resumes
                // from its length.
                await _logger.WriteAsync(
                        LogLevel.Warning,
                        $"Download attempt {attempt} of '{uri}' failed; it resumes from the .part file.",
                        exception,
                        cancellationToken)
                    .ConfigureAwait(false);
                await HttpPatchManifestClient.DelayAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Deletion is best effort, and every exception is swallowed.
    /// </summary>
    private static void SafeDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
        catch
        {
            // A leftover .part is restarted or resumed by the next run.
        }
    }
}
