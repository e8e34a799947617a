using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Updating.Integrity;
using WelbeTor.Launcher.Updating.Models;
using WelbeTor.Launcher.Updating.Security;
using WelbeTor.Launcher.Updating.Versioning;

namespace WelbeTor.Launcher.SelfUpdater;

/// <summary>
/// Runs as a single pass with no shared mutable state; the only values carried between steps are
/// the ValidatedTransaction record, the log instance and the local flags inside ApplyAsync.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Exit codes returned by Main: 0 after a committed update, 64 for bad command-line arguments,
    /// 65 for an unreadable or rejected transaction, 70 when applying failed but the launcher was
    /// left or put back in its prior state, and 71 when rollback itself failed.
    /// </summary>
    private const int SuccessExitCode = 0;
    private const int InvalidArgumentsExitCode = 64;
    private const int ValidationFailureExitCode = 65;
    private const int ApplyFailureExitCode = 70;
    private const int RollbackFailureExitCode = 71;
    /// <summary>
    /// File name of the launcher that the transaction must target; its expected location is always
    /// the parent of the Updater directory this program runs from.
    /// </summary>
    private const string LauncherExecutableName = "WELBETORLauncher.exe";

    /// <summary>
    /// Reads and validates the transaction, then hands off to ApplyAsync, whose result becomes the
    /// exit code; only validation failures are handled here, because ApplyAsync catches its own
    /// failures.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Exactly two arguments are accepted, and the "--apply" switch is matched
        // case-insensitively, so "--APPLY x.json" also passes.
        if (args.Length != 2 || !string.Equals(args[0], "--apply", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("Usage: WELBETOR.SelfUpdater.exe --apply <transaction.json>");
            return InvalidArgumentsExitCode;
        }

        // No log file exists yet at this point, so read and parse errors go to standard error only
        // and do not trigger a launcher restart.
        string transactionFile;
        SelfUpdateTransaction transaction;
        try
        {
            // The full path is kept because ValidateTransaction later checks its file name and
            // that it sits under the Transactions directory.
            transactionFile = Path.GetFullPath(args[1]);
            await using FileStream stream = File.OpenRead(transactionFile);
            // A JSON "null" body deserializes to null and is turned into an exception, so every
            // parse problem leaves through the same catch and returns 65.
            transaction = await JsonSerializer.DeserializeAsync<SelfUpdateTransaction>(
                stream,
                SelfUpdateJson.Options).ConfigureAwait(false) ?? throw new InvalidDataException("The self-update transaction is empty.");
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Invalid self-update transaction: " + exception.Message);
            return ValidationFailureExitCode;
        }

        // Log to the default location until validation proves the transaction's log path. Then
        // switch to the transaction's own log file.
        var log = new UpdaterLog(GetDefaultLogFile());

        // Any exception from validation, from switching the log, or escaping ApplyAsync ends here,
        // logs the failure, and tries to bring back the launcher found beside the Updater
        // directory.
        try
        {
            ValidatedTransaction validated = ValidateTransaction(transactionFile, transaction);
            // If creating the log at the validated path throws, the variable still holds the
            // default-location log, so the catch below writes there instead.
            log = new UpdaterLog(validated.LogFile);
            await log.WriteAsync(
                $"Transaction {transaction.TransactionId} accepted. Target version: {transaction.NewVersion}.")
                .ConfigureAwait(false);

            return await ApplyAsync(validated, log).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await log.WriteAsync("Self-update validation failed.", exception).ConfigureAwait(false);
            // The transaction is untrusted at this point, so only its parent process ID is used;
            // the restarted executable is derived from this updater's own location.
            await RestartFixedLauncherAfterFailureAsync(transaction.ParentProcessId, log).ConfigureAwait(false);
            return ValidationFailureExitCode;
        }
    }

    /// <summary>
    /// Carries out the update once validation passed. The swapped flag splits failure handling:
    /// before the swap the installed executable is untouched, so only the candidate copy is
    /// removed; after it, the backup must be restored. parentExited lets the recovery path skip a
    /// liveness check on a process ID that is already known to be gone.
    /// </summary>
    private static async Task<int> ApplyAsync(ValidatedTransaction validated, UpdaterLog log)
    {
        SelfUpdateTransaction transaction = validated.Transaction;
        // TransactionId is a 32-digit hex GUID, so each run gets its own side files; for a target
        // C:\App\L.exe and ID abc…, the candidate copy is C:\App\L.exe.welbetor.new.abc… in the
        // same directory.
        string transactionSuffix = "." + transaction.TransactionId;
        string sameDirectoryCandidate = validated.TargetExecutable + ".welbetor.new" + transactionSuffix;
        string backupExecutable = validated.TargetExecutable + ".welbetor.rollback" + transactionSuffix;
        string failedExecutable = validated.TargetExecutable + ".welbetor.failed" + transactionSuffix;
        // The health signal is expected next to the transaction file, named
        // "<TransactionId>.healthy"; the working directory is used only if the transaction path
        // has no directory part.
        string healthSignalFile = Path.Combine(
            Path.GetDirectoryName(validated.TransactionFile) ?? transaction.WorkingDirectory,
            transaction.TransactionId + ".healthy");
        bool swapped = false;
        bool parentExited = false;

        try
        {
            // The staged file is checked again here, not only at validation, so that a change
            // between validation and apply is caught before anything is copied.
            await VerifyFileAsync(validated.StagedExecutable, transaction.ExpectedSize, transaction.ExpectedSha256, log)
                .ConfigureAwait(false);
            await VerifyCandidatePolicyAsync(validated, log).ConfigureAwait(false);

            // The candidate is copied into the target's own directory so the later replace or move
            // stays within one volume, then verified again to detect a bad copy before the
            // installed file is touched.
            await CopyWithFlushAsync(validated.StagedExecutable, sameDirectoryCandidate).ConfigureAwait(false);
            await VerifyFileAsync(sameDirectoryCandidate, transaction.ExpectedSize, transaction.ExpectedSha256, log)
                .ConfigureAwait(false);

            await log.WriteAsync($"Waiting for launcher process {transaction.ParentProcessId} to exit...")
                .ConfigureAwait(false);
            // Windows does not allow a running executable image to be overwritten, so the swap
            // waits up to 90 seconds for the launcher that started this updater; a timeout throws
            // and leaves the installation untouched.
            await WaitForProcessExitAsync(transaction.ParentProcessId, TimeSpan.FromSeconds(90)).ConfigureAwait(false);
            parentExited = true;

            // The read-only attribute is removed first so that it does not block replacing or
            // moving the target.
            ClearReadOnly(validated.TargetExecutable);
            AtomicSwap(sameDirectoryCandidate, validated.TargetExecutable, backupExecutable);
            swapped = true;

            await log.WriteAsync("Launcher executable replaced. Starting health check...").ConfigureAwait(false);
            // A stale signal file from an earlier attempt is removed so that only a signal written
            // after this restart can pass the health check.
            SafeDelete(healthSignalFile);
            Process? restartedProcess = await StartLauncherAsync(
                validated.TargetExecutable,
                transaction.RestartArguments,
                log).ConfigureAwait(false);

            // The health window comes from the transaction and was limited to 5–60 seconds during
            // validation.
            if (!await WaitForHealthyProcessAsync(
                    restartedProcess,
                    healthSignalFile,
                    transaction,
                    TimeSpan.FromSeconds(transaction.HealthCheckSeconds),
                    log).ConfigureAwait(false))
            {
                throw new InvalidOperationException("The updated launcher did not remain running during the health-check window.");
            }

            // The commit cleanup runs only after the health check passed; from here the backup is
            // gone and rollback is no longer possible.
            SafeDelete(backupExecutable);
            SafeDelete(failedExecutable);
            SafeDelete(healthSignalFile);
            SafeDelete(validated.StagedExecutable);
            SafeDelete(validated.TransactionFile);
            await log.WriteAsync("Self-update committed successfully.").ConfigureAwait(false);
            return SuccessExitCode;
        }
        catch (Exception exception)
        {
            await log.WriteAsync("Self-update apply failed.", exception).ConfigureAwait(false);
            // The signal file is removed on every failure path so that it cannot satisfy a later
            // check.
            SafeDelete(healthSignalFile);

            if (swapped)
            {
                // Quarantine is recorded before rollback; RecordFailedBuildAsync never throws, so
                // rollback is attempted even when the state file cannot be written.
                await RecordFailedBuildAsync(validated, log).ConfigureAwait(false);
                SafeDelete(validated.StagedExecutable);

                try
                {
                    await RollbackAsync(
                        validated.TargetExecutable,
                        backupExecutable,
                        failedExecutable,
                        transaction.RestartArguments,
                        log).ConfigureAwait(false);
                    // A successful rollback still returns 70 because the update itself did not
                    // take effect.
                    return ApplyFailureExitCode;
                }
                catch (Exception rollbackException)
                {
                    await log.WriteAsync("Automatic rollback failed.", rollbackException).ConfigureAwait(false);
                    return RollbackFailureExitCode;
                }
            }

            // Before the swap only the same-directory candidate exists as a new file; the staged
            // executable and the transaction stay in place.
            SafeDelete(sameDirectoryCandidate);
            await EnsureOriginalLauncherRunningAsync(
                transaction.ParentProcessId,
                validated.TargetExecutable,
                transaction.RestartArguments,
                parentExited,
                log).ConfigureAwait(false);
            return ApplyFailureExitCode;
        }
    }

    /// <summary>
    /// Checks every field of the transaction and returns full paths, of which the target and log
    /// paths are recomputed from fixed locations rather than taken from the transaction. Each
    /// failed rule throws InvalidDataException, or FileNotFoundException for the staged file, which
    /// Main turns into exit code 65.
    /// </summary>
    private static ValidatedTransaction ValidateTransaction(
        string transactionFile,
        SelfUpdateTransaction transaction)
    {
        if (transaction.SchemaVersion != 1)
            throw new InvalidDataException($"Unsupported transaction schema {transaction.SchemaVersion}.");

        // Only the 32-digit "N" format without hyphens is accepted, which also keeps the ID safe
        // to append to file names.
        if (!Guid.TryParseExact(transaction.TransactionId, "N", out _))
            throw new InvalidDataException("TransactionId is invalid.");
        // ExpectedSize may be at most 512 MiB (536,870,912 bytes), and HealthCheckSeconds must lie
        // from 5 through 60 inclusive.
        if (transaction.ParentProcessId <= 0 ||
            transaction.ExpectedSize <= 0 ||
            transaction.ExpectedSize > 512L * 1024L * 1024L ||
            transaction.HealthCheckSeconds is < 5 or > 60)
        {
            throw new InvalidDataException("Transaction limits are invalid.");
        }

        // The hash must be exactly 64 hexadecimal characters, in either case.
        if (string.IsNullOrWhiteSpace(transaction.ExpectedSha256) ||
            transaction.ExpectedSha256.Length != 64 ||
            transaction.ExpectedSha256.Any(static character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("Expected SHA-256 is invalid.");
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The transaction is accepted only if created at most 24 hours ago and at most 2 minutes
        // in the future; one stamped 3 minutes ahead of this machine's clock is rejected.
        if (now - transaction.CreatedUtc > TimeSpan.FromHours(24) ||
            transaction.CreatedUtc - now > TimeSpan.FromMinutes(2))
        {
            throw new InvalidDataException("The self-update transaction has expired or has an invalid timestamp.");
        }

        // Restart arguments are limited to 32 entries of at most 2048 characters each, and a null
        // entry is rejected.
        if (!Version.TryParse(transaction.NewVersion, out _) ||
            transaction.RestartArguments is null ||
            transaction.RestartArguments.Length > 32 ||
            transaction.RestartArguments.Any(static argument => argument is null || argument.Length > 2048))
        {
            throw new InvalidDataException("Transaction version or restart arguments are invalid.");
        }

        // AppContext.BaseDirectory ends with a separator, which is trimmed so that
        // DirectoryInfo.Name yields the last folder; for C:\App\Updater\ the name is Updater and
        // the expected target is C:\App\ plus the launcher file name.
        var updaterDirectory = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        if (!string.Equals(updaterDirectory.Name, "Updater", StringComparison.OrdinalIgnoreCase) ||
            updaterDirectory.Parent is null)
        {
            throw new InvalidDataException("The self-updater must run from the launcher's Updater subdirectory.");
        }

        string expectedTargetExecutable = Path.GetFullPath(Path.Combine(
            updaterDirectory.Parent.FullName,
            LauncherExecutableName));
        // The target from the transaction must resolve to the same full path, compared
        // case-insensitively; the computed path, not the transaction's string, is what the rest of
        // the run uses.
        string targetExecutable = Path.GetFullPath(transaction.TargetExecutable);
        if (!string.Equals(expectedTargetExecutable, targetExecutable, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The transaction target does not match the launcher beside the Updater directory.");

        // The working directory must end in three fixed folder names (the last being SelfUpdate,
        // its parent Launcher); see IsCanonicalSelfUpdateDirectory.
        string workingDirectory = Path.GetFullPath(transaction.WorkingDirectory);
        if (!IsCanonicalSelfUpdateDirectory(workingDirectory))
            throw new InvalidDataException("The transaction working directory is not a canonical WELBETOR self-update directory.");

        // The data directory is the parent of the SelfUpdate directory, for example
        // …\WELBETOR\Launcher. The log must be Logs\self-updater.log under it.
        string? dataDirectory = Directory.GetParent(workingDirectory)?.FullName;
        if (dataDirectory is null)
            throw new InvalidDataException("Launcher data directory is unavailable.");
        // Only a log path equal to Logs\self-updater.log under the data directory is accepted, so
        // the transaction cannot point logging anywhere else.
        string expectedLogFile = Path.GetFullPath(Path.Combine(dataDirectory, "Logs", "self-updater.log"));
        if (!string.Equals(Path.GetFullPath(transaction.LogFile), expectedLogFile, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The transaction log path is invalid.");

        string stagedExecutable = Path.GetFullPath(transaction.StagedExecutable);
        string fullTransactionFile = Path.GetFullPath(transactionFile);
        // The transaction file must be named after its own ID, such as abc….json for ID abc…,
        // tying the file to the data inside it.
        if (!string.Equals(
                Path.GetFileName(fullTransactionFile),
                transaction.TransactionId + ".json",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Transaction filename does not match TransactionId.");
        }

        string candidatesDirectory = Path.Combine(workingDirectory, "Candidates");
        string transactionsDirectory = Path.Combine(workingDirectory, "Transactions");
        // Candidates and transactions must each lie inside their own subdirectory of the working
        // directory; paths that climb out with ".." or sit on another drive are rejected.
        if (!IsUnderRoot(stagedExecutable, candidatesDirectory) ||
            !IsUnderRoot(fullTransactionFile, transactionsDirectory))
        {
            throw new InvalidDataException("Staged executables and transactions are outside their dedicated self-update directories.");
        }

        // The staged file's name must be the expected hash plus ".exe", compared
        // case-insensitively, so its name and content hash have to agree.
        string expectedCandidateName = transaction.ExpectedSha256.ToUpperInvariant() + ".exe";
        if (!string.Equals(Path.GetFileName(stagedExecutable), expectedCandidateName, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(stagedExecutable), ".exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(stagedExecutable))
        {
            throw new FileNotFoundException("The staged launcher executable is missing or invalid.", stagedExecutable);
        }

        return new ValidatedTransaction(
            transaction,
            fullTransactionFile,
            expectedTargetExecutable,
            stagedExecutable,
            expectedLogFile);
    }

    /// <summary>
    /// Checks the size first, which is cheap and avoids hashing a file that is already known to be
    /// wrong, then compares the SHA-256 case-insensitively so the hex letter case on either side
    /// does not matter.
    /// </summary>
    private static async Task VerifyFileAsync(
        string filePath,
        long expectedSize,
        string expectedSha256,
        UpdaterLog log)
    {
        long actualSize = new FileInfo(filePath).Length;
        if (actualSize != expectedSize)
            throw new InvalidDataException($"Size mismatch for '{filePath}'. Expected {expectedSize:N0}, got {actualSize:N0}.");

        var calculator = new Sha256FileCalculator();
        string actualSha256 = await calculator.ComputeAsync(filePath).ConfigureAwait(false);
        if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"SHA-256 mismatch for '{filePath}'.");

        await log.WriteAsync($"Verified '{Path.GetFileName(filePath)}' ({actualSize:N0} bytes, SHA-256 {actualSha256}).")
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Enforces three rules on the staged executable: its embedded version equals the
    /// transaction's, it is strictly newer than the installed launcher if one exists, and it meets
    /// the publisher policy read from config.json beside the target. Any rule failing throws, which
    /// ApplyAsync treats as a failure before the swap.
    /// </summary>
    private static async Task VerifyCandidatePolicyAsync(
        ValidatedTransaction validated,
        UpdaterLog log)
    {
        SelfUpdateTransaction transaction = validated.Transaction;
        var versionReader = new ExecutableVersionReader();
        Version candidateVersion = versionReader.Read(validated.StagedExecutable);
        if (!Version.TryParse(transaction.NewVersion, out Version? expectedVersion) ||
            candidateVersion != expectedVersion)
        {
            throw new InvalidDataException(
                $"Candidate version {candidateVersion} does not match transaction version '{transaction.NewVersion}'.");
        }

        // With no installed executable there is nothing to compare against, and only the
        // exact-version rule applies.
        if (File.Exists(validated.TargetExecutable))
        {
            Version installedVersion = versionReader.Read(validated.TargetExecutable);
            if (candidateVersion <= installedVersion)
            {
                throw new InvalidDataException(
                    $"Candidate version {candidateVersion} is not newer than installed version {installedVersion}.");
            }
        }

        string installDirectory = Path.GetDirectoryName(validated.TargetExecutable)
            ?? throw new InvalidDataException("Launcher installation directory is unavailable.");
        string configurationFile = Path.Combine(installDirectory, "config.json");
        if (!File.Exists(configurationFile))
            throw new FileNotFoundException("config.json is required for the final self-update security check.", configurationFile);

        await using FileStream stream = File.OpenRead(configurationFile);
        LauncherConfiguration configuration = await JsonSerializer.DeserializeAsync<LauncherConfiguration>(
            stream,
            SelfUpdateJson.Options).ConfigureAwait(false) ?? throw new InvalidDataException("config.json is empty.");
        configuration.Validate();

        var verifier = new WindowsAuthenticodeVerifier();
        AuthenticodeVerificationResult verification = await verifier.VerifyAsync(
            validated.StagedExecutable,
            configuration.TrustedPublisherThumbprint).ConfigureAwait(false);
        // The signature is verified in every case, but a failing result rejects the candidate only
        // when signing is required or a publisher thumbprint is configured; otherwise the result
        // is only logged.
        bool enforcePublisher = configuration.RequireSignedUpdater ||
                                !string.IsNullOrWhiteSpace(configuration.TrustedPublisherThumbprint);
        if (enforcePublisher && !verification.IsTrusted)
            throw new InvalidDataException("The elevated updater rejected the candidate publisher: " + verification.Description);

        await log.WriteAsync(enforcePublisher
                ? "Elevated Authenticode policy passed. " + verification.Description
                : "Compatibility security mode is active. " + verification.Description)
            .ConfigureAwait(false);
        await log.WriteAsync(
                $"Candidate version {candidateVersion} is newer than the installed launcher.")
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces any existing destination and copies with write-through plus a final flush to disk,
    /// so the copy is on disk before the following hash check and swap. CreateNew makes the open
    /// fail if the file reappears between the delete and the open.
    /// </summary>
    private static async Task CopyWithFlushAsync(string sourceFile, string destinationFile)
    {
        SafeDelete(destinationFile);
        await using FileStream source = new(
            sourceFile,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using FileStream destination = new(
            destinationFile,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        await source.CopyToAsync(destination).ConfigureAwait(false);
        await destination.FlushAsync().ConfigureAwait(false);
        destination.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Returns when the process is gone or exits, and throws TimeoutException when it is still
    /// running after the timeout. GetProcessById throws ArgumentException when no process has that
    /// ID, which counts as already exited.
    /// </summary>
    private static async Task WaitForProcessExitAsync(int processId, TimeSpan timeout)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            if (process.HasExited)
                return;

            using var timeoutCancellation = new CancellationTokenSource(timeout);
            try
            {
                await process.WaitForExitAsync(timeoutCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException($"Launcher process {processId} did not exit within {timeout.TotalSeconds:0} seconds.");
            }
        }
        catch (ArgumentException)
        {
            // The original process has already exited.
        }
    }

    /// <summary>
    /// Puts the candidate in place of the target and keeps the old file at the backup path. When no
    /// target exists the candidate is just moved in and no backup is made, which later makes
    /// RollbackAsync fail for lack of a backup.
    /// </summary>
    private static void AtomicSwap(string candidateExecutable, string targetExecutable, string backupExecutable)
    {
        SafeDelete(backupExecutable);
        if (!File.Exists(targetExecutable))
        {
            File.Move(candidateExecutable, targetExecutable);
            return;
        }

        try
        {
            // File.Replace swaps the files and writes the backup in one call; ignoreMetadataErrors
            // lets it go on when attributes or security settings cannot be carried over.
            File.Replace(candidateExecutable, targetExecutable, backupExecutable, ignoreMetadataErrors: true);
        }
        catch (Exception exception) when (
            exception is PlatformNotSupportedException or IOException)
        {
            // Fallback in two moves: the target goes to the backup path first, and if moving the
            // candidate in fails, the backup is moved back so the target path is not left empty.
            File.Move(targetExecutable, backupExecutable, overwrite: true);
            try
            {
                File.Move(candidateExecutable, targetExecutable, overwrite: true);
            }
            catch
            {
                File.Move(backupExecutable, targetExecutable, overwrite: true);
                throw;
            }
        }
    }

    /// <summary>
    /// Records the failed version and upper-case hash in launcher_state.json in the data directory,
    /// keeping all other fields read from the existing file. The file is written to a .tmp sibling
    /// with write-through and then moved over the original, so a crash mid-write leaves the old
    /// state file whole. Every error is logged and swallowed.
    /// </summary>
    private static async Task RecordFailedBuildAsync(ValidatedTransaction validated, UpdaterLog log)
    {
        try
        {
            string? dataDirectory = Directory.GetParent(validated.Transaction.WorkingDirectory)?.FullName;
            if (dataDirectory is null)
                throw new InvalidDataException("Launcher data directory is unavailable.");
            string stateFile = Path.Combine(dataDirectory, "launcher_state.json");

            var state = new LauncherState();
            if (File.Exists(stateFile))
            {
                await using FileStream readStream = new(
                    stateFile,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    16 * 1024,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                state = await JsonSerializer.DeserializeAsync<LauncherState>(
                    readStream,
                    SelfUpdateJson.Options).ConfigureAwait(false) ?? new LauncherState();
            }

            // The schema version is raised to at least 3 and never lowered; an existing file at
            // schema 5 stays at 5.
            state.SchemaVersion = Math.Max(state.SchemaVersion, 3);
            state.LastFailedSelfUpdateUtc = DateTimeOffset.UtcNow;
            state.LastFailedRemoteLauncherVersion = validated.Transaction.NewVersion;
            state.LastFailedRemoteLauncherSha256 = validated.Transaction.ExpectedSha256.ToUpperInvariant();

            string temporaryFile = stateFile + ".tmp";
            Directory.CreateDirectory(dataDirectory);
            await using (FileStream writeStream = new(
                temporaryFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                16 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(
                    writeStream,
                    state,
                    SelfUpdateJson.Options).ConfigureAwait(false);
                await writeStream.FlushAsync().ConfigureAwait(false);
                writeStream.Flush(flushToDisk: true);
            }

            File.Move(temporaryFile, stateFile, overwrite: true);
            await log.WriteAsync("The failed launcher SHA-256 was quarantined for the next startup cycle.")
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await log.WriteAsync("Could not persist the failed-build quarantine state.", exception).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Restarts the installed launcher after a failure before the swap, unless the original process
    /// is still running. When the parent's exit was already observed, its ID is not checked again,
    /// so a later process that happens to reuse that ID is not taken for the launcher.
    /// </summary>
    private static async Task EnsureOriginalLauncherRunningAsync(
        int parentProcessId,
        string targetExecutable,
        IReadOnlyList<string> restartArguments,
        bool parentWasObservedExiting,
        UpdaterLog log)
    {
        bool parentIsRunning = !parentWasObservedExiting && IsProcessAlive(parentProcessId);
        if (parentIsRunning)
        {
            await log.WriteAsync("The original launcher process is still running; no recovery restart is required.")
                .ConfigureAwait(false);
            return;
        }

        if (!File.Exists(targetExecutable))
        {
            await log.WriteAsync("The original launcher executable is unavailable for recovery restart.")
                .ConfigureAwait(false);
            return;
        }

        await StartLauncherAsync(targetExecutable, restartArguments, log).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing process ID makes GetProcessById throw ArgumentException, which is reported as not
    /// alive.
    /// </summary>
    private static bool IsProcessAlive(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Restores the backup over the failed executable and restarts the launcher. The failed
    /// executable is moved aside first instead of being deleted, so that if restoring fails it can
    /// be moved back and the directory still holds an executable. The original failure is always
    /// rethrown, which ApplyAsync turns into exit code 71.
    /// </summary>
    private static async Task RollbackAsync(
        string targetExecutable,
        string backupExecutable,
        string failedExecutable,
        IReadOnlyList<string> restartArguments,
        UpdaterLog log)
    {
        if (!File.Exists(backupExecutable))
            throw new FileNotFoundException("The rollback executable is missing.", backupExecutable);

        SafeDelete(failedExecutable);
        bool movedTargetAway = false;
        if (File.Exists(targetExecutable))
        {
            File.Move(targetExecutable, failedExecutable, overwrite: true);
            movedTargetAway = true;
        }

        try
        {
            File.Move(backupExecutable, targetExecutable, overwrite: true);
        }
        catch (Exception exception)
        {
            await log.WriteAsync(
                    "Restoring the previous launcher executable failed; attempting to avoid leaving the installation directory with no executable at all.",
                    exception)
                .ConfigureAwait(false);

            if (movedTargetAway && !File.Exists(targetExecutable) && File.Exists(failedExecutable))
            {
                try
                {
                    File.Move(failedExecutable, targetExecutable, overwrite: true);
                }
                catch
                {
                    // If even this emergency return fails, the original failure is rethrown below.
                }
            }

            // Rethrows the restore failure, not any failure from the emergency move, so the log
            // records the primary cause.
            throw;
        }

        SafeDelete(failedExecutable);
        await log.WriteAsync("Previous launcher executable restored.").ConfigureAwait(false);
        await StartLauncherAsync(targetExecutable, restartArguments, log).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the launcher from its own directory and returns the started process, or null when
    /// none is found. When this updater is elevated, the start goes through explorer.exe so the
    /// launcher does not run with the elevated token, and the new process is then searched for by
    /// path and start time. The caller takes ownership of the returned process.
    /// </summary>
    private static async Task<Process?> StartLauncherAsync(
        string targetExecutable,
        IReadOnlyList<string> restartArguments,
        UpdaterLog log)
    {
        string workingDirectory = Path.GetDirectoryName(targetExecutable) ?? AppContext.BaseDirectory;
        // The threshold is two seconds before this call, so a process whose recorded start time is
        // slightly earlier than now still counts as the one started here.
        DateTimeOffset startThreshold = DateTimeOffset.UtcNow.AddSeconds(-2);

        if (IsProcessElevated())
        {
            // Start through the Windows shell so the launcher does not inherit
            // this updater's elevated token, then locate the new process.
            var shellStartInfo = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = QuoteArgument(targetExecutable),
                UseShellExecute = true,
                WorkingDirectory = workingDirectory
            };

            using Process? broker = Process.Start(shellStartInfo);
            // The explorer process is only a broker and is disposed at the end of this block; the
            // launcher is located separately within 20 seconds.
            await log.WriteAsync("Restart requested through the Windows shell to avoid keeping the launcher elevated.")
                .ConfigureAwait(false);
            return await FindLauncherProcessAsync(targetExecutable, startThreshold, TimeSpan.FromSeconds(20)).ConfigureAwait(false);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = targetExecutable,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false
        };
        // ArgumentList passes each argument as a separate entry, so the runtime handles quoting
        // and spaces inside an argument stay intact.
        foreach (string argument in restartArguments)
            startInfo.ArgumentList.Add(argument);

        Process? process = Process.Start(startInfo);
        await log.WriteAsync(process is null
                ? "Windows returned no process after restart."
                : $"Restarted launcher as process {process.Id}.")
            .ConfigureAwait(false);
        return process;
    }

    /// <summary>
    /// Polls every 250 ms until the timeout for a process with the launcher's name whose main
    /// module path equals the target and whose start time is at or after the threshold. Processes
    /// that do not match are disposed; the first match is returned without disposing it.
    /// </summary>
    private static async Task<Process?> FindLauncherProcessAsync(
        string targetExecutable,
        DateTimeOffset startThreshold,
        TimeSpan timeout)
    {
        string processName = Path.GetFileNameWithoutExtension(targetExecutable);
        DateTimeOffset deadline = DateTimeOffset.UtcNow + timeout;

        while (DateTimeOffset.UtcNow < deadline)
        {
            foreach (Process candidate in Process.GetProcessesByName(processName))
            {
                try
                {
                    // Reading MainModule or StartTime can throw for processes this account cannot
                    // inspect; those are skipped by the catch below.
                    string actualFile = candidate.MainModule?.FileName ?? string.Empty;
                    DateTimeOffset startedUtc = candidate.StartTime.ToUniversalTime();
                    if (string.Equals(Path.GetFullPath(actualFile), Path.GetFullPath(targetExecutable), StringComparison.OrdinalIgnoreCase) &&
                        startedUtc >= startThreshold)
                    {
                        return candidate;
                    }

                    candidate.Dispose();
                }
                catch
                {
                    candidate.Dispose();
                    // Some system processes and access-denied processes cannot be inspected.
                }
            }

            await Task.Delay(250).ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>
    /// Decides whether the restarted launcher may be kept: it fails at once when no process was
    /// found, when the process exits at any point, or when no valid signal arrives before the
    /// deadline. After a valid signal the deadline no longer applies, and success needs the process
    /// to stay alive 2 more seconds; with a 10-second window and a signal at 3 s, success comes at
    /// about 5 s. The process is disposed on every path.
    /// </summary>
    private static async Task<bool> WaitForHealthyProcessAsync(
        Process? process,
        string healthSignalFile,
        SelfUpdateTransaction transaction,
        TimeSpan healthWindow,
        UpdaterLog log)
    {
        if (process is null)
        {
            await log.WriteAsync("The restarted launcher process could not be located.").ConfigureAwait(false);
            return false;
        }

        try
        {
            // A launcher process that merely remains alive is not enough to commit
            // the replacement. The new launcher must write a valid health signal for
            // this transaction and process, and then stay running for a short
            // stabilization window measured from that signal.
            DateTimeOffset deadline = DateTimeOffset.UtcNow + healthWindow;
            DateTimeOffset? validSignalObservedUtc = null;

            while (true)
            {
                process.Refresh();
                if (process.HasExited)
                {
                    await log.WriteAsync($"Updated launcher exited early with code {process.ExitCode}.")
                        .ConfigureAwait(false);
                    return false;
                }

                // Once a valid signal has been seen, the file is not read again; the observed time
                // alone drives the stabilization check.
                if (validSignalObservedUtc is null &&
                    await IsValidHealthSignalAsync(healthSignalFile, transaction, process.Id).ConfigureAwait(false))
                {
                    validSignalObservedUtc = DateTimeOffset.UtcNow;
                    await log.WriteAsync("The updated WPF launcher reported successful bootstrap.")
                        .ConfigureAwait(false);
                }

                if (validSignalObservedUtc is { } signalObservedUtc &&
                    DateTimeOffset.UtcNow - signalObservedUtc >= TimeSpan.FromSeconds(2))
                {
                    await log.WriteAsync("Launcher health handshake and stabilization window passed.")
                        .ConfigureAwait(false);
                    return true;
                }

                if (validSignalObservedUtc is null && DateTimeOffset.UtcNow >= deadline)
                    break;

                await Task.Delay(250).ConfigureAwait(false);
            }

            await log.WriteAsync($"No valid launcher health signal was received within {healthWindow.TotalSeconds:0} seconds.")
                .ConfigureAwait(false);
            return false;
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// Accepts the signal file only when it parses and names schema 1, the restarted process ID,
    /// this transaction ID and a version equal to the transaction's, with a report time no more
    /// than 2 minutes old and no more than 1 minute ahead. Read and parse errors return false, so a
    /// half-written file simply fails this poll and is read again on the next.
    /// </summary>
    private static async Task<bool> IsValidHealthSignalAsync(
        string signalFile,
        SelfUpdateTransaction transaction,
        int expectedProcessId)
    {
        if (!File.Exists(signalFile))
            return false;

        try
        {
            // FileShare.ReadWrite lets the file be read while the launcher still holds it open for
            // writing.
            await using FileStream stream = new(
                signalFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: 16 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            SelfUpdateHealthSignal? signal = await JsonSerializer.DeserializeAsync<SelfUpdateHealthSignal>(
                stream,
                SelfUpdateJson.Options).ConfigureAwait(false);
            return signal is not null &&
                   signal.SchemaVersion == 1 &&
                   signal.ProcessId == expectedProcessId &&
                   string.Equals(
                       signal.TransactionId,
                       transaction.TransactionId,
                       StringComparison.OrdinalIgnoreCase) &&
                   Version.TryParse(signal.LauncherVersion, out Version? signaledVersion) &&
                   Version.TryParse(transaction.NewVersion, out Version? expectedVersion) &&
                   signaledVersion == expectedVersion &&
                   DateTimeOffset.UtcNow - signal.ReportedUtc <= TimeSpan.FromMinutes(2) &&
                   signal.ReportedUtc - DateTimeOffset.UtcNow <= TimeSpan.FromMinutes(1);
        }
        catch (JsonException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Restarts the launcher found beside the Updater directory, with no arguments, after
    /// validation failed. It first waits up to 15 seconds for the calling process to exit; if that
    /// times out, the TimeoutException lands in the catch and no restart happens.
    /// </summary>
    private static async Task RestartFixedLauncherAfterFailureAsync(int parentProcessId, UpdaterLog log)
    {
        try
        {
            if (parentProcessId > 0)
                await WaitForProcessExitAsync(parentProcessId, TimeSpan.FromSeconds(15)).ConfigureAwait(false);

            string updaterDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            string? installationRoot = Directory.GetParent(updaterDirectory)?.FullName;
            if (installationRoot is null) return;
            string fixedLauncher = Path.Combine(installationRoot, LauncherExecutableName);
            if (File.Exists(fixedLauncher))
                await StartLauncherAsync(fixedLauncher, Array.Empty<string>(), log).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await log.WriteAsync("Could not automatically restart the fixed launcher after validation failure.", exception)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Default data directory under the user's local application data, used only to place the log
    /// before validation has produced one.
    /// </summary>
    private static string GetDefaultDataDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELBETOR", "Launcher");
    }

    private static string GetDefaultLogFile()
    {
        string dataDirectory = GetDefaultDataDirectory();
        return Path.GetFullPath(Path.Combine(dataDirectory, "Logs", "self-updater.log"));
    }

    /// <summary>
    /// Checks membership in the built-in Administrators role of the current token, which decides
    /// whether the launcher is restarted through the shell.
    /// </summary>
    private static bool IsProcessElevated()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// True only when the path's last three folder names match the fixed layout, compared
    /// case-insensitively; what lies above the third folder is not checked.
    /// </summary>
    private static bool IsCanonicalSelfUpdateDirectory(string path)
    {
        var directory = new DirectoryInfo(Path.GetFullPath(path));
        DirectoryInfo? parent = directory.Parent;
        DirectoryInfo? grandparent = parent?.Parent;
        return string.Equals(directory.Name, "SelfUpdate", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(parent?.Name, "Launcher", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(grandparent?.Name, "WELBETOR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the relative path from root to path: one that is rooted (another drive) or starts with
    /// ".." lies outside. For root C:\A\Candidates, C:\A\Candidates\x.exe gives "x.exe" and passes,
    /// while C:\A\Other\x.exe gives "..\Other\x.exe" and fails.
    /// </summary>
    private static bool IsUnderRoot(string path, string root)
    {
        string relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        // Both separator forms are checked, and a name such as "..x" that merely starts with two
        // dots is not mistaken for a parent step.
        return !Path.IsPathRooted(relative) &&
               relative != ".." &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// A missing file is ignored; otherwise only the ReadOnly bit is cleared and the other
    /// attributes stay as they were.
    /// </summary>
    private static void ClearReadOnly(string filePath)
    {
        if (!File.Exists(filePath)) return;
        FileAttributes attributes = File.GetAttributes(filePath);
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes any embedded quote with a backslash; C:\My
    /// App\L.exe becomes "C:\My App\L.exe".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Deletes the file if present and ignores every error, so callers can use it in cleanup and
    /// failure paths without a failure there hiding the real one.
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
            // Temporary files are not part of correctness.
        }
    }

    /// <summary>
    /// Full paths settled by validation; TargetExecutable and LogFile are the recomputed expected
    /// values, not the raw strings from the transaction.
    /// </summary>
    private sealed record ValidatedTransaction(
        SelfUpdateTransaction Transaction,
        string TransactionFile,
        string TargetExecutable,
        string StagedExecutable,
        string LogFile);

    /// <summary>
    /// Appends timestamped single-line entries to one file, opening it on each write so no handle
    /// is held between entries.
    /// </summary>
    private sealed class UpdaterLog
    {
        private readonly string _filePath;

        public UpdaterLog(string filePath)
        {
            string defaultLogDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WELBETOR",
                "Launcher",
                "Logs");
            // A blank path falls back to the default log location; the log directory is created
            // here, so the constructor itself can throw on an unusable path.
            _filePath = string.IsNullOrWhiteSpace(filePath)
                ? Path.Combine(defaultLogDirectory, "self-updater.log")
                : Path.GetFullPath(filePath);
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath) ?? defaultLogDirectory);
        }

        /// <summary>
        /// Each entry is a round-trip UTC timestamp, the message, and the exception's full text
        /// after " | ", with line breaks turned into spaces so one entry is always one line; the
        /// text is written as UTF-8 without a byte-order mark.
        /// </summary>
        public async Task WriteAsync(string message, Exception? exception = null)
        {
            var content = new StringBuilder();
            content.Append(DateTimeOffset.UtcNow.ToString("O"))
                .Append(' ')
                .Append(message.ReplaceLineEndings(" "));
            if (exception is not null)
                content.Append(" | ").Append(exception.ToString().ReplaceLineEndings(" "));
            content.AppendLine();

            await File.AppendAllTextAsync(_filePath, content.ToString(), new UTF8Encoding(false)).ConfigureAwait(false);
        }
    }
}
