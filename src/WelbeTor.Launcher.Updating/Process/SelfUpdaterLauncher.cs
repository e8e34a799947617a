using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Updating.Abstractions;
using WelbeTor.Launcher.Updating.Exceptions;
using WelbeTor.Launcher.Updating.Models;

namespace WelbeTor.Launcher.Updating.Process;

public sealed class SelfUpdaterLauncher : ISelfUpdaterLauncher
{
    /// <summary>
    /// Native error code matched on the Win32Exception from Process.Start, so that a declined
    /// administrator prompt becomes an unsuccessful result instead of an exception.
    /// </summary>
    private const int UacCancelledErrorCode = 1223;

    private readonly ILauncherLogger _logger;
    private readonly IAuthenticodeVerifier _authenticodeVerifier;

    public SelfUpdaterLauncher(ILauncherLogger logger, IAuthenticodeVerifier authenticodeVerifier)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _authenticodeVerifier = authenticodeVerifier ?? throw new ArgumentNullException(nameof(authenticodeVerifier));
    }

    /// <summary>
    /// A missing helper and a cancelled elevation prompt come back as unsuccessful results. A
    /// rejected signature, an invalid request or any other start failure is thrown instead.
    /// </summary>
    public async Task<SelfUpdaterLaunchResult> LaunchAsync(SelfUpdateLaunchRequest request, CancellationToken cancellationToken = default)
    {
        ValidateRequest(request);
        cancellationToken.ThrowIfCancellationRequested();

        // The absolute path is used for the existence check, the signature check and the process
        // start, so all three refer to the same file whatever the current directory is.
        string updaterExecutable = Path.GetFullPath(request.SelfUpdaterExecutablePath);
        if (!File.Exists(updaterExecutable))
        {
            return new SelfUpdaterLaunchResult(false, false, $"Self-updater executable was not found at '{updaterExecutable}'.");
        }

        // Verification runs even when it is not required, so that an untrusted helper allowed in
        // compatibility mode can still be logged below.
        AuthenticodeVerificationResult updaterSignature = await _authenticodeVerifier
            .VerifyAsync(updaterExecutable, request.TrustedPublisherThumbprint, cancellationToken)
            .ConfigureAwait(false);
        // For example, with RequireSignedUpdater false and no thumbprint, an untrusted helper
        // falls through to the warning. A non-blank thumbprint makes the same helper throw, even
        // when RequireSignedUpdater is false.
        if ((request.RequireSignedUpdater || !string.IsNullOrWhiteSpace(request.TrustedPublisherThumbprint))
            && !updaterSignature.IsTrusted)
        {
            throw new SelfUpdateSecurityException("The local self-updater helper was rejected: " + updaterSignature.Description);
        }

        if (!updaterSignature.IsTrusted)
        {
            await _logger.WriteAsync(LogLevel.Warning,
                "The local self-updater helper is unsigned/untrusted, but compatibility mode permits it. " + updaterSignature.Description,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        string transactionDirectory = Path.Combine(request.WorkingDirectory, "Transactions");
        Directory.CreateDirectory(transactionDirectory);
        // The "N" format gives 32 hex digits without hyphens, so each launch gets its own
        // transaction file name.
        string transactionId = Guid.NewGuid().ToString("N");
        string transactionFile = Path.Combine(transactionDirectory, transactionId + ".json");
        // Every path is made absolute because the helper runs with its own working directory. The
        // null-forgiving operators rely on ValidateRequest having checked those members.
        SelfUpdateTransaction transaction = new()
        {
            SchemaVersion = 1,
            TransactionId = transactionId,
            ParentProcessId = Environment.ProcessId,
            TargetExecutable = Path.GetFullPath(request.CurrentExecutablePath),
            StagedExecutable = Path.GetFullPath(request.PreparedUpdate.StagedExecutable!),
            WorkingDirectory = Path.GetFullPath(request.WorkingDirectory),
            LogFile = Path.GetFullPath(request.LogFile),
            ExpectedSha256 = request.PreparedUpdate.Sha256!,
            ExpectedSize = request.PreparedUpdate.Size!.Value,
            NewVersion = request.PreparedUpdate.RemoteVersion!.ToString(),
            RestartArguments = request.RestartArguments.ToArray(),
            HealthCheckSeconds = Math.Clamp(request.HealthCheckSeconds, 5, 60),
            CreatedUtc = DateTimeOffset.UtcNow
        };

        // The file must be complete on disk before the helper starts, because the helper's only
        // argument is its path.
        await WriteTransactionAsync(transactionFile, transaction, cancellationToken).ConfigureAwait(false);

        string installationDirectory = Path.GetDirectoryName(transaction.TargetExecutable)
                                       ?? throw new SelfUpdateException("Launcher installation directory could not be resolved.");
        // Elevation is decided by a real write probe rather than by inspecting permissions.
        bool elevationRequired = !CanWriteDirectory(installationDirectory);
        // Windows needs UseShellExecute to honour the runas verb. CreateNoWindow only takes effect
        // when the shell is not used, so it is set only on the non-elevated path.
        ProcessStartInfo startInfo = new()
        {
            FileName = updaterExecutable,
            WorkingDirectory = Path.GetDirectoryName(updaterExecutable) ?? installationDirectory,
            UseShellExecute = elevationRequired,
            CreateNoWindow = !elevationRequired,
            WindowStyle = ProcessWindowStyle.Hidden,
            Arguments = "--apply " + QuoteArgument(transactionFile)
        };

        if (elevationRequired)
        {
            startInfo.Verb = "runas";
        }

        try
        {
            using System.Diagnostics.Process? updaterProcess = System.Diagnostics.Process.Start(startInfo);
            // Process.Start can return null when no new process is started, which is treated as a
            // failed start.
            if (updaterProcess is null)
            {
                SafeDelete(transactionFile);
                return new SelfUpdaterLaunchResult(false, elevationRequired, "Windows did not start the self-updater process.");
            }

            // The helper is running and needs its transaction file, so neither the caller's token
            // nor a failed log entry may turn this start into a failure.
            try
            {
                await _logger.WriteAsync(LogLevel.Information,
                    $"Self-update transaction '{transactionId}' started for version {transaction.NewVersion}. " +
                    $"Elevation requested: {elevationRequired}.",
                    cancellationToken: CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // The start itself succeeded.
            }

            return new SelfUpdaterLaunchResult(true, elevationRequired, elevationRequired
                ? "The updater started with administrator approval."
                : "The updater started successfully.");
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == UacCancelledErrorCode)
        {
            SafeDelete(transactionFile);
            // CancellationToken.None keeps caller cancellation from replacing the cancel result
            // with an exception.
            await _logger.WriteAsync(LogLevel.Warning, "The user cancelled the self-update administrator prompt.", exception,
                CancellationToken.None).ConfigureAwait(false);
            return new SelfUpdaterLaunchResult(false, true, "Administrator approval was cancelled. The current launcher will continue to run.");
        }
        catch (Exception exception)
        {
            SafeDelete(transactionFile);
            throw new SelfUpdateException("The self-updater process could not be started.", exception);
        }
    }

    /// <summary>
    /// The JSON is written to a ".tmp" sibling and then renamed over the final name, so a reader of
    /// the final path never sees a partially written transaction.
    /// </summary>
    private static async Task WriteTransactionAsync(string transactionFile, SelfUpdateTransaction transaction, CancellationToken cancellationToken)
    {
        string temporaryFile = transactionFile + ".tmp";
        await using (FileStream stream = new(temporaryFile, FileMode.Create, FileAccess.Write, FileShare.None, 16 * 1024,
                   FileOptions.Asynchronous))
        {
            await JsonSerializer.SerializeAsync(stream, transaction, SelfUpdateJson.Options, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            // FlushAsync empties the stream's buffer; Flush(flushToDisk: true) also asks the OS to
            // write its cache to the device before the rename.
            stream.Flush(flushToDisk: true);
        }

        File.Move(temporaryFile, transactionFile, overwrite: true);
    }

    /// <summary>
    /// Guarantees every member that LaunchAsync later dereferences with "!" is present.
    /// </summary>
    private static void ValidateRequest(SelfUpdateLaunchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.PreparedUpdate);
        // "Size is not > 0" rejects null, zero and negative sizes alike.
        if (!request.PreparedUpdate.UpdateAvailable
            || string.IsNullOrWhiteSpace(request.PreparedUpdate.StagedExecutable)
            || string.IsNullOrWhiteSpace(request.PreparedUpdate.Sha256)
            || request.PreparedUpdate.Size is not > 0
            || request.PreparedUpdate.RemoteVersion is null)
        {
            throw new ArgumentException("PreparedUpdate does not contain an installable launcher package.", nameof(request));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(request.CurrentExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SelfUpdaterExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.WorkingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.LogFile);
    }

    /// <summary>
    /// The probe is opened with CreateNew and DeleteOnClose under a unique name, so an existing
    /// file is never overwritten. Access-denied and I/O errors, such as a missing or read-only
    /// directory, mean "not writable"; other exceptions propagate.
    /// </summary>
    private static bool CanWriteDirectory(string directory)
    {
        string probe = Path.Combine(directory, ".welbetor-write-probe-" + Guid.NewGuid().ToString("N"));
        try
        {
            using FileStream stream = new(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        finally
        {
            // Removes the probe if DeleteOnClose did not already remove it.
            SafeDelete(probe);
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes any embedded quotes, so a path with
    /// spaces such as C:\My Games\t.json stays one argument.
    /// </summary>
    private static string QuoteArgument(string value)
        => "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Swallows every exception, so cleanup can never replace the result or exception the caller is
    /// already producing.
    /// </summary>
    private static void SafeDelete(string filePath)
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
            // Cleanup failures do not hide the original launch state.
        }
    }
}
