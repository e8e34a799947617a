/*
 * Checks a remote launcher executable and stages it as an update candidate. CheckAsync validates
 * the options, warns when the URL is plain HTTP, and retries the download-and-inspect step with
 * capped exponential backoff for transient failures. Downloaded bytes are streamed to disk under a
 * size cap with throttled progress reports. The file is then hashed, its version read, checked
 * against a recently failed build, Authenticode-verified, and moved into a Candidates folder named
 * by its hash. Helpers cover reuse of a cached candidate, conditional and If-Range request
 * headers, and JSON metadata for partial downloads written atomically.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Updating.Abstractions;
using WelbeTor.Launcher.Updating.Exceptions;
using WelbeTor.Launcher.Updating.Integrity;
using WelbeTor.Launcher.Updating.Models;
using WelbeTor.Launcher.Updating.Versioning;

namespace WelbeTor.Launcher.Updating.Network;

public sealed partial class DirectExecutableSelfUpdateService : ISelfUpdateService
{
    /// <summary>
    /// 128 KiB, used both as the FileStream buffer and as the size of the network read buffer, so
    /// each disk write takes at most one read's worth of bytes.
    /// </summary>
    private const int BufferSize = 128 * 1024;

    private readonly HttpClient _httpClient;
    private readonly ILauncherLogger _logger;
    private readonly IAuthenticodeVerifier _authenticodeVerifier;
    /// <summary>
    /// The hash string from this calculator names the staged candidate file and is compared
    /// case-insensitively with cached and quarantined hashes.
    /// </summary>
    private readonly Sha256FileCalculator _sha256 = new();
    private readonly ExecutableVersionReader _versionReader = new();

    public DirectExecutableSelfUpdateService(
        HttpClient httpClient,
        ILauncherLogger logger,
        IAuthenticodeVerifier authenticodeVerifier)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _authenticodeVerifier = authenticodeVerifier ?? throw new ArgumentNullException(nameof(authenticodeVerifier));
    }

    /// <summary>
    /// Returns the first successful inspection result. Each attempt runs DownloadAndInspectAsync
    /// with conditional headers enabled and resume allowed. Only transient exception types are
    /// retried, and only while attempts remain.
    /// </summary>
    public async Task<SelfUpdateCheckResult> CheckAsync(
        SelfUpdateOptions options,
        IProgress<SelfUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Runs before CreateDirectory so a null or blank WorkingDirectory is rejected with an
        // argument exception instead of failing inside the file system call.
        ValidateOptions(options);
        Directory.CreateDirectory(options.WorkingDirectory);

        // Plain HTTP is accepted after ValidateOptions; it is only logged as a warning here, and
        // signature checks happen later during inspection.
        if (options.UpdaterUri.Scheme == Uri.UriSchemeHttp)
        {
            await _logger.WriteAsync(
                    LogLevel.Warning,
                    "The launcher self-update URL uses plain HTTP. Authenticode signing or HTTPS is strongly recommended.",
                    exception: null,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        Exception? lastException = null;
        // A RetryCount of zero or a negative value still gives one attempt.
        var attempts = Math.Max(1, options.RetryCount);

        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            // Checked at the top of every attempt, so cancellation requested during a backoff wait
            // stops the loop before another request starts.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                return await DownloadAndInspectAsync(
                        options,
                        progress,
                        ignoreConditionalHeaders: false,
                        allowResume: true,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including TaskCanceledException which derives from it, is rethrown
                // unchanged rather than logged, delayed or retried.
                throw;
            }
            catch (Exception exception) when (IsTransient(exception) && attempt < attempts)
            {
                // Reached only for HttpRequestException, IOException or TimeoutException on a
                // non-final attempt; on the final attempt the filter is false and the exception
                // propagates to the caller as is.
                lastException = exception;
                // Backoff doubles per attempt and is capped at 8 seconds: attempts 1, 2, 3, 4 and
                // 5 wait 1, 2, 4, 8 and 8 seconds.
                var delay = TimeSpan.FromSeconds(Math.Min(8, Math.Pow(2, attempt - 1)));

                await _logger.WriteAsync(
                        LogLevel.Warning,
                        $"Self-update download attempt {attempt} failed. Retrying in {delay.TotalSeconds:0} second(s).",
                        exception,
                        cancellationToken)
                    .ConfigureAwait(false);

                // The wait uses the same token, so cancelling during backoff throws
                // OperationCanceledException out of CheckAsync.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }

        throw new SelfUpdateException(
            "The launcher update could not be downloaded after multiple attempts.",
            lastException ?? new HttpRequestException("Unknown self-update download failure."));
    }

    /// <summary>
    /// Copies the response body into partialFile, appending when resuming or truncating otherwise.
    /// Both the size cap and the reported byte count use the whole file length, earlier bytes
    /// included, while speed uses only bytes received in this call. Reports are throttled to one
    /// every 250 ms.
    /// </summary>
    private async Task DownloadResponseBodyAsync(
        HttpResponseMessage response,
        string partialFile,
        bool append,
        long existingLength,
        long? totalLength,
        long maximumDownloadBytes,
        IProgress<SelfUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        await using var networkStream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);

        // FileShare.None keeps other handles from opening the partial file while it is being
        // written.
        await using var fileStream = new FileStream(
            partialFile,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var buffer = new byte[BufferSize];
        var stopwatch = Stopwatch.StartNew();
        // Starting from existingLength means a resumed download of 40 MB plus 15 MB new bytes is
        // checked as 55 MB against the limit, not 15 MB.
        var received = existingLength;
        long sessionReceived = 0;
        long lastReportBytes = 0;
        TimeSpan lastReportTime = TimeSpan.Zero;

        while (true)
        {
            var read = await networkStream
                .ReadAsync(buffer.AsMemory(), cancellationToken)
                .ConfigureAwait(false);

            if (read == 0)
                break;

            received += read;
            sessionReceived += read;

            // The check runs before the write, so the chunk that crosses the limit is never
            // written to the partial file.
            if (received > maximumDownloadBytes)
            {
                throw new SelfUpdateSecurityException(
                    $"The launcher update exceeded the configured {maximumDownloadBytes:N0}-byte safety limit.");
            }

            await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

            var now = stopwatch.Elapsed;

            // lastReportTime starts at zero, so the first report fires on the first chunk that
            // arrives at least 250 ms after the stopwatch started.
            if (now - lastReportTime >= TimeSpan.FromMilliseconds(250))
            {
                var bytesSinceLast = sessionReceived - lastReportBytes;

                var elapsedForLast =
                    Math.Max(0.001, (now - lastReportTime).TotalSeconds);

                // Example: 1,000,000 bytes received over 0.5 seconds since the previous report
                // gives a speed of 2,000,000 bytes per second.
                var speed = (long)(bytesSinceLast / elapsedForLast);

                progress?.Report(
                    new SelfUpdateProgress(
                        SelfUpdateStage.Downloading,
                        "Downloading launcher update...",
                        received,
                        totalLength,
                        speed));

                lastReportBytes = sessionReceived;
                lastReportTime = now;
            }
        }

        // FlushAsync empties the managed buffer; Flush(flushToDisk: true) then asks the operating
        // system to write the file to storage before it is hashed and moved.
        await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
        fileStream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Order matters: the hash is computed first so the quarantine check and the candidate file
    /// name can use it. A quarantined build is deleted and reported as not available without
    /// signature verification. A trusted signature is enforced when RequireSignedUpdater is set or
    /// a publisher thumbprint is configured; otherwise an untrusted file is logged as a warning and
    /// still staged.
    /// </summary>
    private async Task<SelfUpdateCheckResult> InspectCompletedDownloadAsync(
        string downloadedFile,
        SelfUpdateOptions options,
        string? etag,
        DateTimeOffset? lastModified,
        long? contentLength,
        bool wasDownloaded,
        IProgress<SelfUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new SelfUpdateProgress(
            SelfUpdateStage.VerifyingHash,
            "Verifying launcher SHA-256...",
            0,
            null,
            0));

        var actualHash = await _sha256.ComputeAsync(downloadedFile, cancellationToken).ConfigureAwait(false);

        progress?.Report(new SelfUpdateProgress(
            SelfUpdateStage.ReadingVersion,
            "Reading launcher version...",
            0,
            null,
            0));

        var remoteVersion = _versionReader.Read(downloadedFile);

        // The version is read before this check so even a quarantined result reports which remote
        // version was seen.
        if (IsHashQuarantined(actualHash, options))
        {
            SafeDelete(downloadedFile);

            progress?.Report(new SelfUpdateProgress(
                SelfUpdateStage.Current,
                "This launcher build is temporarily quarantined after a failed startup.",
                0,
                null,
                0));

            return new SelfUpdateCheckResult
            {
                UpdateAvailable = false,
                RemoteVersion = remoteVersion,
                Sha256 = actualHash,
                Size = contentLength,
                ETag = etag,
                LastModifiedUtc = lastModified,
                SecurityStatus = "Build is in the local failed-update quarantine.",
                WasDownloaded = wasDownloaded,
                StatusMessage = "The latest launcher build previously failed its health check and will be retried later."
            };
        }

        progress?.Report(new SelfUpdateProgress(
            SelfUpdateStage.VerifyingSignature,
            "Verifying launcher publisher...",
            0,
            null,
            0));

        var securityResult = await _authenticodeVerifier
            .VerifyAsync(downloadedFile, options.TrustedPublisherThumbprint, cancellationToken)
            .ConfigureAwait(false);

        if ((options.RequireSignedUpdater || !string.IsNullOrWhiteSpace(options.TrustedPublisherThumbprint))
            && !securityResult.IsTrusted)
        {
            // Throws before the file is moved into Candidates, so a rejected download stays at its
            // original path.
            throw new SelfUpdateSecurityException(securityResult.Description);
        }

        if (!securityResult.IsTrusted)
        {
            await _logger.WriteAsync(
                    LogLevel.Warning,
                    "Unsigned/untrusted launcher update accepted because RequireSignedUpdater is false. " +
                    securityResult.Description,
                    exception: null,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        var candidateDirectory = Path.Combine(options.WorkingDirectory, "Candidates");

        Directory.CreateDirectory(candidateDirectory);

        // Naming the candidate by its hash makes identical content map to one file, which
        // TryUseCachedCandidateAsync later finds from CachedRemoteSha256.
        var candidateFile = Path.Combine(candidateDirectory, actualHash + ".exe");

        // Full paths are compared case-insensitively so a file that already sits at the candidate
        // path is not moved onto itself.
        if (!string.Equals(
                Path.GetFullPath(downloadedFile),
                Path.GetFullPath(candidateFile),
                StringComparison.OrdinalIgnoreCase))
        {
            File.Move(downloadedFile, candidateFile, overwrite: true);
        }

        // Example: remote 2.1.0 against installed 2.0.5 is available; 2.0.5 against 2.0.5 is not,
        // and StagedExecutable stays null even though the file remains in Candidates.
        var available = remoteVersion > options.CurrentVersion;

        progress?.Report(new SelfUpdateProgress(
            available ? SelfUpdateStage.Ready : SelfUpdateStage.Current,
            available ? $"Launcher {remoteVersion} is ready to install." : "The launcher is already up to date.",
            0,
            null,
            0));

        return new SelfUpdateCheckResult
        {
            UpdateAvailable = available,
            RemoteVersion = remoteVersion,
            StagedExecutable = available ? candidateFile : null,
            Sha256 = actualHash,
            Size = contentLength ?? new FileInfo(candidateFile).Length,
            ETag = etag,
            LastModifiedUtc = lastModified,
            SecurityStatus = securityResult.Description,
            WasDownloaded = wasDownloaded,
            StatusMessage = available
                ? $"Launcher update {remoteVersion} is available."
                : remoteVersion < options.CurrentVersion
                    ? $"Remote launcher {remoteVersion} is older than installed version {options.CurrentVersion}."
                    : "Launcher is current."
        };
    }

    /// <summary>
    /// Returns null whenever the cache cannot be used: the cached version is not newer, no cached
    /// hash is set, the candidate file is missing, its hash no longer matches, or its version is
    /// not newer than the installed one. A mismatched file is deleted. An untrusted signature under
    /// the same enforcement rule as downloads deletes the file and throws.
    /// </summary>
    private async Task<SelfUpdateCheckResult?> TryUseCachedCandidateAsync(
        SelfUpdateOptions options,
        IProgress<SelfUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (!IsCachedRemoteNewer(options) || string.IsNullOrWhiteSpace(options.CachedRemoteSha256))
            return null;

        // Trimmed and upper-cased so the lookup matches the file name built from the computed
        // hash.
        var expectedHash = options.CachedRemoteSha256.Trim().ToUpperInvariant();
        var candidateFile = Path.Combine(options.WorkingDirectory, "Candidates", expectedHash + ".exe");
        if (!File.Exists(candidateFile))
            return null;

        progress?.Report(new SelfUpdateProgress(
            SelfUpdateStage.VerifyingHash,
            "Verifying cached launcher update...",
            0,
            null,
            0));

        var actualHash = await _sha256.ComputeAsync(candidateFile, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            SafeDelete(candidateFile);
            return null;
        }

        var remoteVersion = _versionReader.Read(candidateFile);
        // Re-reads the version from the file itself rather than trusting CachedRemoteVersion, so a
        // stale cache entry cannot report an update.
        if (remoteVersion is null || remoteVersion <= options.CurrentVersion)
            return null;

        var securityResult = await _authenticodeVerifier
            .VerifyAsync(candidateFile, options.TrustedPublisherThumbprint, cancellationToken)
            .ConfigureAwait(false);

        if ((options.RequireSignedUpdater || !string.IsNullOrWhiteSpace(options.TrustedPublisherThumbprint))
            && !securityResult.IsTrusted)
        {
            SafeDelete(candidateFile);
            throw new SelfUpdateSecurityException(securityResult.Description);
        }

        progress?.Report(new SelfUpdateProgress(
            SelfUpdateStage.Ready,
            $"Cached launcher {remoteVersion} is ready to install.",
            0,
            null,
            0));

        return new SelfUpdateCheckResult
        {
            UpdateAvailable = true,
            RemoteVersion = remoteVersion,
            StagedExecutable = candidateFile,
            Sha256 = actualHash,
            Size = new FileInfo(candidateFile).Length,
            ETag = options.CachedETag,
            LastModifiedUtc = options.CachedLastModifiedUtc,
            SecurityStatus = securityResult.Description,
            WasDownloaded = false,
            StatusMessage = $"Cached launcher update {remoteVersion} is available."
        };
    }

    /// <summary>
    /// Builds a not-available result from stored metadata. A null or unparseable remote version
    /// string falls back to the installed version, so the result never carries a null
    /// RemoteVersion.
    /// </summary>
    private static SelfUpdateCheckResult CreateCurrentResult(
        SelfUpdateOptions options,
        string? remoteVersion,
        string? sha256,
        long? size,
        string? etag,
        DateTimeOffset? lastModified,
        string message)
    {
        return new SelfUpdateCheckResult
        {
            UpdateAvailable = false,
            RemoteVersion = Version.TryParse(remoteVersion, out var parsed) ? parsed : options.CurrentVersion,
            Sha256 = sha256,
            Size = size,
            ETag = etag,
            LastModifiedUtc = lastModified,
            SecurityStatus = "Remote metadata unchanged.",
            WasDownloaded = false,
            StatusMessage = message
        };
    }

    /// <summary>
    /// An absent or unparseable cached version counts as not newer.
    /// </summary>
    private static bool IsCachedRemoteNewer(SelfUpdateOptions options)
        => Version.TryParse(options.CachedRemoteVersion, out var cached)
           && cached > options.CurrentVersion;

    private static bool IsCachedRemoteQuarantined(SelfUpdateOptions options)
        => !string.IsNullOrWhiteSpace(options.CachedRemoteSha256)
           && IsHashQuarantined(options.CachedRemoteSha256, options);

    /// <summary>
    /// A hash is quarantined only when a failed hash and failure time are recorded, the retry delay
    /// is positive, and the hashes match ignoring case and surrounding spaces. Example: failure at
    /// 10:00 with a one-hour delay blocks the build at 10:30 and frees it at 11:00.
    /// </summary>
    private static bool IsHashQuarantined(string sha256, SelfUpdateOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.LastFailedRemoteSha256)
            || options.LastFailedSelfUpdateUtc is null
            || options.FailedBuildRetryDelay <= TimeSpan.Zero
            || !string.Equals(sha256.Trim(), options.LastFailedRemoteSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var failedAt = options.LastFailedSelfUpdateUtc.Value;
        var now = DateTimeOffset.UtcNow;

        // Reject an obviously future clock value rather than permanently blocking a user
        // after a temporary NTP/clock-drift problem.
        return failedAt <= now.AddMinutes(2) && now - failedAt < options.FailedBuildRetryDelay;
    }

    /// <summary>
    /// If-None-Match is added only when the cached ETag parses as an entity tag, so an unquoted or
    /// null value is skipped; If-Modified-Since can be sent alongside it.
    /// </summary>
    private static void ApplyConditionalHeaders(HttpRequestMessage request, SelfUpdateOptions options)
    {
        if (EntityTagHeaderValue.TryParse(options.CachedETag, out var etag))
            request.Headers.IfNoneMatch.Add(etag);

        if (options.CachedLastModifiedUtc is { } modified)
            request.Headers.IfModifiedSince = modified;
    }

    /// <summary>
    /// If-Range carries a single validator, so a parseable ETag wins and the method returns;
    /// Last-Modified is the fallback, and with neither no If-Range header is set.
    /// </summary>
    private static void ApplyIfRange(HttpRequestMessage request, PartialDownloadMetadata metadata)
    {
        if (EntityTagHeaderValue.TryParse(metadata.ETag, out var etag))
        {
            request.Headers.IfRange = new RangeConditionHeaderValue(etag);
            return;
        }

        if (metadata.LastModifiedUtc is { } modified)
            request.Headers.IfRange = new RangeConditionHeaderValue(modified);
    }

    /// <summary>
    /// A missing file gives null. Malformed JSON deletes the metadata file and gives null. Other
    /// I/O errors propagate to the caller.
    /// </summary>
    private static async Task<PartialDownloadMetadata?> LoadPartialMetadataAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
            return null;

        try
        {
            await using var stream = File.OpenRead(filePath);
            return await JsonSerializer.DeserializeAsync<PartialDownloadMetadata>(
                    stream,
                    SelfUpdateJson.Options,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            SafeDelete(filePath);
            return null;
        }
    }

    /// <summary>
    /// Writes to a .tmp sibling and then moves it over the target, so filePath never holds a
    /// half-written document. The using block closes the stream before the move, which would fail
    /// on an open file.
    /// </summary>
    private static async Task SavePartialMetadataAsync(
        string filePath,
        PartialDownloadMetadata metadata,
        CancellationToken cancellationToken)
    {
        var temporaryFile = filePath + ".tmp";

        await using (var stream = new FileStream(
                         temporaryFile,
                         FileMode.Create,
                         FileAccess.Write,
                         FileShare.None,
                         bufferSize: 16 * 1024,
                         FileOptions.Asynchronous))
        {
            await JsonSerializer.SerializeAsync(
                    stream,
                    metadata,
                    SelfUpdateJson.Options,
                    cancellationToken)
                .ConfigureAwait(false);

            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        File.Move(temporaryFile, filePath, overwrite: true);
    }

    /// <summary>
    /// OperationCanceledException is not listed, so cancellation and timeouts surfacing as
    /// TaskCanceledException are never retried by CheckAsync.
    /// </summary>
    private static bool IsTransient(Exception exception)
        => exception is HttpRequestException or IOException or TimeoutException;

    /// <summary>
    /// Treats 408, 429 and every status of 500 or above, for example 503, as worth retrying.
    /// </summary>
    private static bool IsTransientStatusCode(HttpStatusCode statusCode)
    {
        return statusCode == HttpStatusCode.RequestTimeout ||
               statusCode == HttpStatusCode.TooManyRequests ||
               (int)statusCode >= 500;
    }

    /// <summary>
    /// Only HTTP and HTTPS absolute URIs pass; a relative URI or another scheme such as ftp throws
    /// ArgumentException.
    /// </summary>
    private static void ValidateOptions(SelfUpdateOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (!options.UpdaterUri.IsAbsoluteUri ||
            (options.UpdaterUri.Scheme != Uri.UriSchemeHttp && options.UpdaterUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("UpdaterUri must be an absolute HTTP or HTTPS URL.", nameof(options));
        }

        if (options.MaximumDownloadBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "MaximumDownloadBytes must be positive.");

        ArgumentException.ThrowIfNullOrWhiteSpace(options.WorkingDirectory);
    }

    /// <summary>
    /// Unknown or non-positive sizes are skipped here and left to the byte-by-byte limit in
    /// DownloadResponseBodyAsync. Example: a 60,000,000-byte size against a 50,000,000 limit throws
    /// before any body is read.
    /// </summary>
    private static void ValidateDownloadSize(long? size, long maximumDownloadBytes)
    {
        if (!size.HasValue || size.Value <= 0)
            return;

        if (size.Value > maximumDownloadBytes)
        {
            throw new SelfUpdateSecurityException(
                $"The launcher update is {size.Value:N0} bytes, exceeding the {maximumDownloadBytes:N0}-byte safety limit.");
        }
    }

    /// <summary>
    /// Swallows every exception so cleanup never replaces the error that triggered it.
    /// </summary>
    private static void SafeDelete(string? filePath)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                File.Delete(filePath);
        }
        catch
        {
            // Temporary partial files are local-only. Failure to delete should not hide the primary exception.
        }
    }

    /// <summary>
    /// Serialized with SelfUpdateJson.Options next to a partial download; ETag and LastModifiedUtc
    /// are the validators ApplyIfRange sends when resuming.
    /// </summary>
    private sealed class PartialDownloadMetadata
    {
        public string? ETag { get; set; }

        public DateTimeOffset? LastModifiedUtc { get; set; }

        public long? TotalLength { get; set; }

        public string SourceUri { get; set; } = string.Empty;
    }
}
