/*
 * Brings an installation directory in line with a downloaded patch manifest. RunAsync fetches the
 * manifest and hashes each installed file to find the entries whose CRC32 differs. It then runs
 * ProcessEntryAsync for those entries in parallel. Each entry gets a compressed archive, either
 * reused from the cache or downloaded, whose CRC32 is checked; the archive is LZMA-extracted into
 * a staged file beside the target, the output's size and CRC32 are checked, and the staged file is
 * swapped into place. Shared counters for active downloads and completed files are updated with
 * Interlocked, and PatchProgressCoordinator merges every entry's stage into one weighted overall
 * percentage.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Patching.Abstractions;
using WelbeTor.Launcher.Patching.Exceptions;
using WelbeTor.Launcher.Patching.Integrity;
using WelbeTor.Launcher.Patching.Models;
using WelbeTor.Launcher.Patching.Paths;

namespace WelbeTor.Launcher.Patching.Engine;

public sealed class PatchEngine : IPatchEngine
{
    private readonly IPatchManifestClient _manifestClient;
    private readonly IPatchFileDownloader _downloader;
    /// <summary>
    /// The same calculator serves three separate checks: installed files against OriginalChecksum,
    /// compressed archives against Checksum, and extracted output against OriginalChecksum.
    /// </summary>
    private readonly ICrc32Calculator _crc32;
    private readonly ILzmaAloneExtractor _extractor;
    private readonly IAtomicFileReplacer _fileReplacer;
    private readonly ILauncherLogger _logger;

    /// <summary>
    /// Every dependency is required; a null one fails construction rather than the first run.
    /// </summary>
    public PatchEngine(
        IPatchManifestClient manifestClient,
        IPatchFileDownloader downloader,
        ICrc32Calculator crc32,
        ILzmaAloneExtractor extractor,
        IAtomicFileReplacer fileReplacer,
        ILauncherLogger logger)
    {
        _manifestClient = manifestClient ?? throw new ArgumentNullException(nameof(manifestClient));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _crc32 = crc32 ?? throw new ArgumentNullException(nameof(crc32));
        _extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
        _fileReplacer = fileReplacer ?? throw new ArgumentNullException(nameof(fileReplacer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Overall progress is split so that scanning fills 0–5% and the coordinator maps file work
    /// onto 5–100%. The method returns early without downloading when nothing is out of date, and
    /// on cancellation or failure it reports to the progress sink and then rethrows.
    /// </summary>
    public async Task<PatchResult> RunAsync(
        PatchRunOptions options,
        IProgress<PatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs before any network or disk work, so bad options fail before the manifest
        // is requested.
        options.Validate();

        // Elapsed time covers the whole run, scanning included, and is returned in PatchResult.
        var stopwatch = Stopwatch.StartNew();
        ReportSimple(progress, PatchOperation.LoadingManifest, 0, "Downloading patchlist.xml...");

        try
        {
            var manifest = await _manifestClient
                .GetManifestAsync(options.PatchListUri, cancellationToken)
                .ConfigureAwait(false);

            Directory.CreateDirectory(options.InstallationDirectory);
            // Archives are kept under CacheDirectory/Payloads so a later run can reuse them
            // through IsCachedArchiveValidAsync.
            var payloadCache = Path.Combine(options.CacheDirectory, "Payloads");
            Directory.CreateDirectory(payloadCache);

            var requiredEntries = new List<PatchEntry>();
            // An empty manifest skips this loop, so the division below never sees a zero count,
            // and the run ends in the all-current branch.
            for (var index = 0; index < manifest.Entries.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var entry = manifest.Entries[index];
                // Example: index 1 of 4 entries gives (2/4)*100 = 50 for the file percent,
                // reported as 2.5 overall because scanning is scaled into the first 5%.
                var scanPercent = (index + 1) / (double)manifest.Entries.Count * 100.0;
                ReportSimple(
                    progress,
                    PatchOperation.Scanning,
                    scanPercent * 0.05,
                    "Verifying " + entry.FileName + "...",
                    entry.FileName,
                    scanPercent,
                    index,
                    manifest.Entries.Count);

                // With ForceUpdate the && short-circuits, so no file is hashed and every entry
                // becomes required.
                var current = !options.ForceUpdate
                    && await IsCurrentAsync(options.InstallationDirectory, entry, cancellationToken)
                        .ConfigureAwait(false);

                if (!current)
                {
                    requiredEntries.Add(entry);
                }
            }

            if (requiredEntries.Count == 0)
            {
                ReportSimple(
                    progress,
                    PatchOperation.Completed,
                    100,
                    "Client verification completed. All files are current.",
                    null,
                    0,
                    manifest.Entries.Count,
                    manifest.Entries.Count);

                return new PatchResult(
                    manifest.Entries.Count,
                    0,
                    0,
                    manifest.Entries.Count,
                    0,
                    stopwatch.Elapsed);
            }

            await _logger.WriteAsync(
                LogLevel.Information,
                $"Patch run requires {requiredEntries.Count} of {manifest.Entries.Count} files. " +
                $"Force={options.ForceUpdate}, Repair={options.RepairClient}, " +
                $"Parallel={options.MaxParallelDownloads}.",
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // Only the required entries feed the weighted overall percentage, so files that are
            // already current do not dilute it.
            var coordinator = new PatchProgressCoordinator(requiredEntries, progress);
            // These locals are shared by all parallel bodies: writes go through Interlocked and
            // reads through Volatile, so each body sees current values without a lock.
            long downloadedBytes = 0;
            var activeDownloads = 0;
            var completedFiles = 0;
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = options.MaxParallelDownloads,
                CancellationToken = cancellationToken
            };

            // At most MaxParallelDownloads entries run at once. An exception from any entry ends
            // the loop and reaches the catch blocks below.
            await Parallel.ForEachAsync(
                    requiredEntries,
                    parallelOptions,
                    async (entry, token) =>
                    {
                        // The counters are passed as delegates because ref locals cannot be
                        // captured inside the async method; each call reads or changes the shared
                        // value at that moment.
                        var fileBytes = await ProcessEntryAsync(
                                entry,
                                options,
                                payloadCache,
                                coordinator,
                                () => Interlocked.Increment(ref activeDownloads),
                                () => Interlocked.Decrement(ref activeDownloads),
                                () => Volatile.Read(ref activeDownloads),
                                () => Volatile.Read(ref completedFiles),
                                token)
                            .ConfigureAwait(false);

                        Interlocked.Add(ref downloadedBytes, fileBytes);
                        // The incremented value is this entry's completion ordinal, which Complete
                        // reports as the completed-file count.
                        var completed = Interlocked.Increment(ref completedFiles);
                        coordinator.Complete(entry, completed, Volatile.Read(ref activeDownloads));
                    })
                .ConfigureAwait(false);

            ReportSimple(
                progress,
                PatchOperation.Completed,
                100,
                $"Update completed. {requiredEntries.Count} file(s) installed.",
                null,
                0,
                requiredEntries.Count,
                requiredEntries.Count);

            return new PatchResult(
                manifest.Entries.Count,
                requiredEntries.Count,
                requiredEntries.Count,
                manifest.Entries.Count,
                downloadedBytes,
                stopwatch.Elapsed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of the caller's own token is reported as Cancelled. An
            // OperationCanceledException from any other source falls through to the general
            // handler and is reported as Failed.
            ReportSimple(progress, PatchOperation.Cancelled, 0, "Update cancelled.");
            throw;
        }
        catch (Exception exception)
        {
            // Logging uses CancellationToken.None, so the failure is still written even if the
            // caller's token has since been cancelled.
            await _logger.WriteAsync(
                    LogLevel.Error,
                    "Patch engine run failed.",
                    exception,
        CancellationToken.None)
                .ConfigureAwait(false);
            // Only a PatchException's message reaches the progress sink; any other exception shows
            // a generic text, and the full details stay in the log.
            ReportSimple(
                progress,
                PatchOperation.Failed,
                0,
                exception is PatchException ? exception.Message : "Patch operation failed.");
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// A file counts as current only when it exists and its CRC32 matches entry.OriginalChecksum.
    /// Any doubt yields false, which schedules the entry for reinstall. Cancellation is not caught
    /// here and propagates.
    /// </summary>
    private async Task<bool> IsCurrentAsync(
        string installationDirectory,
        PatchEntry entry,
        CancellationToken cancellationToken)
    {
        var localFile = PatchPath.CombineUnderRoot(installationDirectory, entry.FileName);
        if (!File.Exists(localFile))
        {
            return false;
        }

        try
        {
            var checksum = await _crc32
                .ComputeAsync(localFile, cancellationToken)
                .ConfigureAwait(false);
            return LegacyChecksum.Matches(checksum, entry.OriginalChecksum);
        }
        catch (FileNotFoundException)
        {
            // The file can disappear between the Exists check and hashing; that is treated the
            // same as missing.
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A locked or unreadable file is logged rather than failing the scan, and is then
            // scheduled for repair.
            await _logger.WriteAsync(
                    LogLevel.Warning,
                    $"Could not verify local file '{entry.FileName}'; it will be repaired.",
                    exception,
                    cancellationToken)
                .ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Returns the bytes the downloader reported across all archive attempts, or 0 when a verified
    /// cached archive is reused. File work is laid out as: download 0–65, cache check 65, archive
    /// check 69–70, extraction 70–90, output check 93, replace 98, and Complete sets 100.
    /// </summary>
    private async Task<long> ProcessEntryAsync(
        PatchEntry entry,
        PatchRunOptions options,
        string payloadCache,
        PatchProgressCoordinator coordinator,
        Func<int> beginDownload,
        Func<int> endDownload,
        Func<int> getActiveDownloads,
        Func<int> getCompletedFiles,
        CancellationToken cancellationToken)
    {
        var archiveFile = PatchPath.CombineUnderRoot(payloadCache, entry.CompressedFileName);
        var targetFile = PatchPath.CombineUnderRoot(options.InstallationDirectory, entry.FileName);
        var targetDirectory = Path.GetDirectoryName(targetFile);

        // Path.GetDirectoryName yields null for a root path, and such an entry cannot be staged
        // beside its target.
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            throw new PatchException($"Could not resolve target directory for '{entry.FileName}'.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(archiveFile) ?? payloadCache);
        Directory.CreateDirectory(targetDirectory);

        long downloadedBytes = 0;
        var archiveReady = false;

        // ForceUpdate discards both the finished archive and any .part file, so the payload is
        // fetched from scratch.
        if (options.ForceUpdate)
        {
            TryDelete(archiveFile);
            TryDelete(archiveFile + ".part");
        }
        else
        {
            // The counters are read once here and used as a fixed snapshot in the cache-check
            // reports.
            archiveReady = await IsCachedArchiveValidAsync(
                    archiveFile,
                    entry,
                    coordinator,
                    getActiveDownloads(),
                    getCompletedFiles(),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // The loop ends as soon as an archive's CRC32 matches entry.Checksum, or throws on the
        // last mismatch.
        var archiveAttempt = 1;
        while (!archiveReady && archiveAttempt <= options.MaximumArchiveAttempts)
        {
            // Only the finished archive is removed before downloading; any .part file is left
            // untouched here, whereas a mismatch below removes both.
            TryDelete(archiveFile);
            // The active count is raised only around the network call, and the finally block
            // lowers it even when the download throws.
            _ = beginDownload();
            try
            {
                var downloadUri = PatchPath.BuildPayloadUri(options.PatchListUri, entry.CompressedFileName);
                // InlineProgress runs this callback on the downloader's thread, so each snapshot
                // reaches the coordinator immediately. Download percent is scaled by 0.65: for
                // example, 40% downloaded reports 26% of file work.
                var downloadProgress = new InlineProgress<DownloadProgress>(snapshot =>
                {
                    coordinator.Report(
                        entry,
                        PatchOperation.Downloading,
                        snapshot.Percent * 0.65,
                        snapshot.BytesReceived,
                        snapshot.TotalBytes,
                        snapshot.BytesPerSecond,
                        getActiveDownloads(),
                        getCompletedFiles(),
                        snapshot.WasResumed
                            ? "Resuming " + entry.CompressedFileName + "..."
                            : "Downloading " + entry.CompressedFileName + "...");
                });

                var download = await _downloader.DownloadAsync(
                        downloadUri,
                        archiveFile,
                        expectedSize: 0,
                        maximumAttempts: options.MaximumDownloadAttempts,
                        progress: downloadProgress,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                // Bytes accumulate across attempts, so a retried archive counts every download
                // made for it.
                downloadedBytes += download.DownloadedBytes;
            }
            finally
            {
                endDownload();
            }

            // 69 marks the archive hash step; the bytes fields reuse OriginalSize because there is
            // no byte count for hashing.
            coordinator.Report(
                entry,
                PatchOperation.VerifyingDownload,
                69,
                entry.OriginalSize,
                entry.OriginalSize,
                0,
                getActiveDownloads(),
                getCompletedFiles(),
                "Verifying archive CRC32 for " + entry.FileName + "...");

            var archiveChecksum = await _crc32
                .ComputeAsync(archiveFile, cancellationToken)
                .ConfigureAwait(false);
            archiveReady = LegacyChecksum.Matches(archiveChecksum, entry.Checksum);

            if (!archiveReady)
            {
                TryDelete(archiveFile);
                TryDelete(archiveFile + ".part");
                await _logger.WriteAsync(
                        LogLevel.Warning,
                        $"Compressed CRC mismatch for '{entry.FileName}' on archive attempt " +
                        $"{archiveAttempt}/{options.MaximumArchiveAttempts}. " +
                        $"Expected '{entry.Checksum}', actual '{LegacyChecksum.Format(archiveChecksum)}'.",
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                // Example: with a maximum of 3, mismatches on attempts 1 and 2 retry, and a
                // mismatch on the third throws instead of leaving the loop with an unverified
                // archive.
                if (archiveAttempt == options.MaximumArchiveAttempts)
                {
                    throw new PatchIntegrityException(
                        $"Compressed CRC32 verification failed for '{entry.FileName}'.");
                }
            }

            archiveAttempt++;
        }

        // The staged file sits in the target's own directory, which AtomicFileReplacer requires,
        // and the GUID suffix keeps concurrent or leftover stages from colliding.
        var stagedFile = targetFile + ".welbetor.new." + Guid.NewGuid().ToString("N");
        try
        {
            var extractionProgress = new InlineProgress<LzmaExtractionProgress>(snapshot =>
            {
                // Extraction maps 0–100% onto 70–90% of file work; for example, 50% extracted
                // reports 80.
                coordinator.Report(
                    entry,
                    PatchOperation.Extracting,
                    70 + snapshot.Percent * 0.2,
                    snapshot.BytesWritten,
                    snapshot.DeclaredOutputBytes ?? 0,
                    0,
                    getActiveDownloads(),
                    getCompletedFiles(),
                    "Extracting " + entry.FileName + "...");
            });

            coordinator.Report(
                entry,
                PatchOperation.Extracting,
                70,
                0,
                0,
                0,
                getActiveDownloads(),
                getCompletedFiles(),
                "Extracting " + entry.FileName + "...");

            var extraction = await _extractor.ExtractAsync(
                    archiveFile,
                    stagedFile,
                    options.MaximumExtractedFileBytes,
                    extractionProgress,
                    cancellationToken)
                .ConfigureAwait(false);

            coordinator.Report(
                entry,
                PatchOperation.VerifyingExtraction,
                93,
                extraction.BytesWritten,
                extraction.DeclaredOutputBytes ?? extraction.BytesWritten,
                0,
                getActiveDownloads(),
                getCompletedFiles(),
                "Verifying extracted CRC32 for " + entry.FileName + "...");

            // The size check is skipped when the manifest gives OriginalSize 0 or less; the CRC32
            // check below still applies.
            if (entry.OriginalSize > 0 && extraction.BytesWritten != entry.OriginalSize)
            {
                throw new PatchIntegrityException(
                    $"Extracted size mismatch for '{entry.FileName}'. " +
                    $"Expected {entry.OriginalSize:N0} byte(s), extracted {extraction.BytesWritten:N0}.");
            }

            var extractedChecksum = await _crc32
                .ComputeAsync(stagedFile, cancellationToken)
                .ConfigureAwait(false);

            if (!LegacyChecksum.Matches(extractedChecksum, entry.OriginalChecksum))
            {
                throw new PatchIntegrityException(
                    $"Extracted CRC32 verification failed for '{entry.FileName}'. " +
                    $"Expected '{entry.OriginalChecksum}', actual '{LegacyChecksum.Format(extractedChecksum)}'.");
            }

            coordinator.Report(
                entry,
                PatchOperation.Replacing,
                98,
                extraction.BytesWritten,
                extraction.BytesWritten,
                0,
                getActiveDownloads(),
                getCompletedFiles(),
                "Installing " + entry.FileName + " atomically...");

            // This is reached only after both the size and CRC32 checks pass.
            await _fileReplacer.ReplaceAsync(stagedFile, targetFile, cancellationToken)
                .ConfigureAwait(false);

            return downloadedBytes;
        }
        finally
        {
            // After a successful replace the staged file has already been moved, so this finds
            // nothing. On any failure it removes partial or rejected output.
            TryDelete(stagedFile);
        }
    }

    /// <summary>
    /// Reuses an archive left in the cache by an earlier run when it is non-empty and its CRC32
    /// matches entry.Checksum. An empty or mismatching file is deleted so the download loop starts
    /// clean.
    /// </summary>
    private async Task<bool> IsCachedArchiveValidAsync(
        string archiveFile,
        PatchEntry entry,
        PatchProgressCoordinator coordinator,
        int activeDownloads,
        int completedFiles,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(archiveFile))
        {
            return false;
        }

        var fileInfo = new FileInfo(archiveFile);
        if (fileInfo.Length <= 0)
        {
            TryDelete(archiveFile);
            return false;
        }

        coordinator.Report(
            entry,
            PatchOperation.CheckingCache,
            65,
            fileInfo.Length,
            fileInfo.Length,
            0,
            activeDownloads,
                completedFiles,
                "Checking cached archive for " + entry.FileName + "...");

        var checksum = await _crc32.ComputeAsync(archiveFile, cancellationToken).ConfigureAwait(false);
        if (!LegacyChecksum.Matches(checksum, entry.Checksum))
        {
            TryDelete(archiveFile);
            return false;
        }

        // Jumps straight to 70, where extraction begins, because no download or archive check is
        // needed.
        coordinator.Report(
            entry,
            PatchOperation.VerifyingDownload,
            70,
            fileInfo.Length,
            fileInfo.Length,
            0,
            activeDownloads,
                completedFiles,
                "Using verified cache for " + entry.FileName + ".");

        return true;
    }

    /// <summary>
    /// Builds a snapshot outside the coordinator for the manifest, scan and final stages. Bytes,
    /// active downloads and speed are always 0 here, and both percentages are clamped to 0–100.
    /// </summary>
    private static void ReportSimple(
        IProgress<PatchProgress>? progress,
        PatchOperation operation,
        double overallPercent,
        string message,
        string? file = null,
        double filePercent = 0,
        int completedFiles = 0,
        int totalFiles = 0)
    {
        progress?.Report(new PatchProgress(
            operation,
            file,
            Math.Clamp(filePercent, 0, 100),
            Math.Clamp(overallPercent, 0, 100),
            0,
            0,
            completedFiles,
            totalFiles,
            0,
            0,
            message));
    }

    /// <summary>
    /// Every exception is swallowed, so cleanup never replaces the result or exception of the step
    /// it follows.
    /// </summary>
    private static void TryDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
            // Cleanup is intentionally non-fatal.
        }
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts callbacks to a captured SynchronizationContext, this
    /// calls the action synchronously on the reporting thread.
    /// </summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;

        public InlineProgress(Action<T> report)
        {
            _report = report ?? throw new ArgumentNullException(nameof(report));
        }

        public void Report(T value)
        {
            _report(value);
        }
    }

    /// <summary>
    /// Combines per-file work into one overall percentage weighted by OriginalSize, and sums the
    /// current download speeds of all files.
    /// </summary>
    private sealed class PatchProgressCoordinator
    {
        private readonly IReadOnlyDictionary<string, long> _weights;
        private readonly Dictionary<string, double> _fileWork;
        /// <summary>
        /// Speeds are keyed by file name case-insensitively, matching the weights.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _speeds =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new();
        private readonly IProgress<PatchProgress>? _progress;
        private readonly long _totalWeight;
        private readonly int _totalFiles;

        public PatchProgressCoordinator(
            IReadOnlyCollection<PatchEntry> entries,
            IProgress<PatchProgress>? progress)
        {
            // Weights are at least 1, so a zero-size file still counts. Keys compare
            // case-insensitively, so two entries whose FileName differs only by case make
            // ToDictionary throw.
            _weights = entries.ToDictionary(
                entry => entry.FileName,
                entry => Math.Max(1L, entry.OriginalSize),
                StringComparer.OrdinalIgnoreCase);
            _fileWork = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _totalWeight = _weights.Values.Sum();
            _totalFiles = entries.Count;
            _progress = progress;

            foreach (var fileName in _weights.Keys)
            {
                _fileWork[fileName] = 0;
            }
        }

        public void Report(
            PatchEntry entry,
            PatchOperation operation,
            double fileWorkPercent,
            long currentBytes,
            long totalBytes,
            long bytesPerSecond,
            int activeDownloads,
            int completedFiles,
            string message)
        {
            PatchProgress progress;
            // The lock makes the max update, the weighted sum and the snapshot one consistent step
            // across parallel entries.
            lock (_gate)
            {
                var boundedFileWork = Math.Clamp(fileWorkPercent, 0, 100);
                // Max keeps a file's progress from moving backwards, for example when a retry
                // restarts its download at 0%.
                _fileWork[entry.FileName] = Math.Max(_fileWork[entry.FileName], boundedFileWork);
                // A positive speed is recorded. A zero speed keeps the last value while
                // downloading and clears it once the file reaches any other stage.
                if (bytesPerSecond > 0)
                {
                    _speeds[entry.FileName] = bytesPerSecond;
                }
                else if (operation != PatchOperation.Downloading)
                {
                    _speeds.TryRemove(entry.FileName, out _);
                }

                // Example: weights 100 and 300 with work 50 and 0 give 5000/400 = 12.5, so overall
                // is 5 + 12.5 × 0.95 = 16.875.
                var completedWeight = _fileWork.Sum(item => _weights[item.Key] * item.Value);
                // Each weight is at least 1, so the 5.0 fallback applies only when there are no
                // entries.
                var overall = _totalWeight <= 0
                    ? 5.0
                    : 5.0 + completedWeight / _totalWeight * 0.95;

                progress = new PatchProgress(
                    operation,
                    entry.FileName,
                    boundedFileWork,
                    Math.Clamp(overall, 0, 100),
                    currentBytes,
                    totalBytes,
                    completedFiles,
                    _totalFiles,
                    activeDownloads,
                    _speeds.Values.Sum(),
                    message);
            }

            // The sink is called outside the lock so its handler never runs while _gate is held;
            // as a result, snapshots from different threads may reach it out of order.
            _progress?.Report(progress);
        }

        /// <summary>
        /// Marks the file at 100% of its work, using the completion ordinal and active count read
        /// by the caller.
        /// </summary>
        public void Complete(PatchEntry entry, int completedFiles, int activeDownloads)
        {
            Report(
                entry,
                PatchOperation.Replacing,
                100,
                entry.OriginalSize,
                entry.OriginalSize,
                0,
                activeDownloads,
                completedFiles,
                "Installed " + entry.FileName + ".");
        }
    }
}
