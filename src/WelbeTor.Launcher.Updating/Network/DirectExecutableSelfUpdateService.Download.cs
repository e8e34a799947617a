/*
 * Performs one download attempt of options.UpdaterUri into launcher-update.part in
 * options.WorkingDirectory. A sidecar .part.json records the ETag, Last-Modified, total length and
 * source URI, and a later attempt resumes only when that URI matches. The request can carry
 * conditional headers and, for a resume, a Range plus If-Range. A 304 is answered from cached
 * options or a staged candidate. A 416 clears both partial files and repeats the attempt without
 * resume. Once the body is complete, InspectCompletedDownloadAsync judges the file, and both
 * partial files are deleted whether inspection returns or throws.
 */
using System.Net;
using System.Net.Http.Headers;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Updating.Exceptions;
using WelbeTor.Launcher.Updating.Models;

namespace WelbeTor.Launcher.Updating.Network;

public sealed partial class DirectExecutableSelfUpdateService
{
    /// <summary>
    /// One attempt: a conditional, resumable GET of the updater URL, then inspection of the
    /// completed file. Transient failures surface as HttpRequestException or IOException so
    /// CheckAsync retries, and a kept .part lets the retry resume.
    /// </summary>
    private async Task<SelfUpdateCheckResult> DownloadAndInspectAsync(
        SelfUpdateOptions options,
        IProgress<SelfUpdateProgress>? progress,
        bool ignoreConditionalHeaders,
        bool allowResume,
        CancellationToken cancellationToken)
    {
        progress?.Report(new SelfUpdateProgress(SelfUpdateStage.Checking, "Checking for launcher updates...", 0, null, 0));

        var partialFile = Path.Combine(options.WorkingDirectory, "launcher-update.part");
        var metadataFile = partialFile + ".json";
        var sourceUri = options.UpdaterUri.AbsoluteUri;

        // existingLength stays 0 unless resume is allowed, the .part exists, its metadata loads,
        // and the stored SourceUri equals the current absolute URI by ordinal comparison. A .part
        // from another URL is therefore never continued.
        PartialDownloadMetadata? metadata = null;
        long existingLength = 0;
        if (allowResume && File.Exists(partialFile))
        {
            metadata = await LoadPartialMetadataAsync(metadataFile, cancellationToken).ConfigureAwait(false);
            if (metadata is not null && string.Equals(metadata.SourceUri, sourceUri, StringComparison.Ordinal))
                existingLength = new FileInfo(partialFile).Length;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, options.UpdaterUri);
        // The 304 branch calls back in with ignoreConditionalHeaders set, so that request omits
        // the validators and asks for the full file.
        if (!ignoreConditionalHeaders)
            ApplyConditionalHeaders(request, options);

        if (existingLength > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existingLength, null);
            // metadata cannot be null here, because existingLength is set above only when metadata
            // loaded.
            ApplyIfRange(request, metadata!);
        }

        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // The order matters. A quarantined cached build is reported as current before any staged
        // copy is reused. A staged candidate is tried next. Only then is a fresh, unconditional
        // download started.
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            if (IsCachedRemoteQuarantined(options))
            {
                return CreateCurrentResult(options, options.CachedRemoteVersion, options.CachedRemoteSha256,
                    options.CachedContentLength, options.CachedETag, options.CachedLastModifiedUtc,
                    "The latest launcher build previously failed its health check and will be retried later.");
            }

            var cached = await TryUseCachedCandidateAsync(options, progress, cancellationToken).ConfigureAwait(false);
            if (cached is not null)
                return cached;

            // The server still has the newer build, but its staged copy is gone or damaged.
            if (IsCachedRemoteNewer(options))
                return await DownloadAndInspectAsync(options, progress, true, allowResume, cancellationToken).ConfigureAwait(false);

            return CreateCurrentResult(options, options.CachedRemoteVersion, options.CachedRemoteSha256,
                options.CachedContentLength, options.CachedETag, options.CachedLastModifiedUtc, "Launcher is current.");
        }

        // The range is refused only when a resume was attempted. Both files are removed and the
        // recursion passes allowResume false, so the repeated request carries no Range.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && existingLength > 0)
        {
            await _logger.WriteAsync(LogLevel.Warning, "The server refused to resume the launcher update; starting over.",
                exception: null, cancellationToken).ConfigureAwait(false);
            SafeDelete(partialFile);
            SafeDelete(metadataFile);
            return await DownloadAndInspectAsync(options, progress, ignoreConditionalHeaders, false, cancellationToken).ConfigureAwait(false);
        }

        if (!response.IsSuccessStatusCode)
        {
            var status = $"{(int)response.StatusCode} ({response.ReasonPhrase})";
            // Transient statuses become HttpRequestException carrying the status code, which the
            // caller's retry logic treats as retryable. Every other status becomes a
            // SelfUpdateException.
            if (IsTransientStatusCode(response.StatusCode))
                throw new HttpRequestException($"The launcher update server answered {status}.", null, response.StatusCode);

            throw new SelfUpdateException($"The launcher update server answered {status}.");
        }

        // 206 continues the kept .part; a 200 means the server sent the whole file again.
        var append = response.StatusCode == HttpStatusCode.PartialContent && existingLength > 0;
        // A 200 means the body starts at byte 0. existingLength is reset so the progress figures
        // and the appended length below treat it as a fresh file.
        if (!append)
            existingLength = 0;

        var contentLength = response.Content.Headers.ContentLength;
        // Example: a resume at 4,000 with Content-Length 6,000 and no Content-Range length gives
        // 10,000. If Content-Length is also missing, the sum is null, meaning the size is unknown.
        var totalLength = append
            ? response.Content.Headers.ContentRange?.Length ?? existingLength + contentLength
            : contentLength;
        // The size limit is enforced before any byte is written.
        ValidateDownloadSize(totalLength, options.MaximumDownloadBytes);

        // A 206 without validators falls back to the stored ones, so the rewritten metadata still
        // supports a further resume.
        var etag = response.Headers.ETag?.ToString() ?? (append ? metadata!.ETag : null);
        var lastModified = response.Content.Headers.LastModified ?? (append ? metadata!.LastModifiedUtc : null);
        // The metadata is written before the body, so an interrupted body leaves a .part together
        // with matching .json for the next attempt.
        await SavePartialMetadataAsync(
                metadataFile,
                new PartialDownloadMetadata { ETag = etag, LastModifiedUtc = lastModified, TotalLength = totalLength, SourceUri = sourceUri },
                cancellationToken)
            .ConfigureAwait(false);

        if (append)
        {
            await _logger.WriteAsync(LogLevel.Information, $"Resuming the launcher update download at byte {existingLength:N0}.",
                exception: null, cancellationToken).ConfigureAwait(false);
        }

        await DownloadResponseBodyAsync(response, partialFile, append, existingLength, totalLength,
            options.MaximumDownloadBytes, progress, cancellationToken).ConfigureAwait(false);

        var downloadedLength = new FileInfo(partialFile).Length;
        // Only a short file is rejected here. IOException counts as transient, and the kept .part
        // and .json let the retry resume.
        if (totalLength is { } expected && downloadedLength < expected)
            throw new IOException($"The launcher update download ended after {downloadedLength:N0} of {expected:N0} bytes.");

        try
        {
            return await InspectCompletedDownloadAsync(partialFile, options, etag, lastModified, totalLength,
                wasDownloaded: true, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            SafeDelete(partialFile);
            SafeDelete(metadataFile);
        }
    }
}
