/*
 * Detects whether the previous launcher run ended without a clean shutdown by keeping a small JSON
 * marker file on disk for the length of a session. BeginSessionAsync reads any leftover marker,
 * treats its presence as an unclean previous session, and writes a fresh marker with the current
 * process id, start time and version. CompleteSessionAsync deletes that marker again. A
 * single-slot semaphore serializes both calls, and the _sessionStarted flag makes completion do
 * nothing unless this instance began a session. Marker writes go to a temporary file that is then
 * moved over the real one.
 */
using System.Text.Json;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Infrastructure.Reliability;

public sealed class LauncherSessionTracker : ILauncherSessionTracker
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _markerFile;
    private readonly ILauncherLogger _logger;
    /// <summary>
    /// Both public methods hold this for their whole body, including logging, so beginning and
    /// completing a session cannot interleave on the marker file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _sessionStarted;

    public LauncherSessionTracker(string markerFile, ILauncherLogger logger)
    {
        _markerFile = string.IsNullOrWhiteSpace(markerFile)
            ? throw new ArgumentException("Session marker path is required.", nameof(markerFile))
            : Path.GetFullPath(markerFile);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // The marker's folder is created up front so the first write in WriteMarkerAsync does not
        // fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(_markerFile)!);
    }

    public async Task<LauncherSessionStartResult> BeginSessionAsync(Version launcherVersion, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(launcherVersion);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var previous = await TryReadMarkerAsync(cancellationToken).ConfigureAwait(false);
            // A marker that exists but cannot be parsed still counts as unclean, because
            // TryReadMarkerAsync returns null for it and the File.Exists check catches that case.
            // For example, a truncated marker gives previous == null but previousWasUnclean ==
            // true, and the log then reports the PID as unknown.
            var previousWasUnclean = previous is not null || File.Exists(_markerFile);

            var current = new SessionMarker
            {
                ProcessId = Environment.ProcessId,
                StartedUtc = DateTimeOffset.UtcNow,
                LauncherVersion = launcherVersion.ToString()
            };

            // The flag is set only after the new marker is written, so if writing throws,
            // _sessionStarted stays false and CompleteSessionAsync leaves the file alone.
            await WriteMarkerAsync(current, cancellationToken).ConfigureAwait(false);
            _sessionStarted = true;

            await _logger.WriteAsync(
                previousWasUnclean ? LogLevel.Warning : LogLevel.Information,
                previousWasUnclean
                    ? $"Detected an unclean previous launcher session (PID {previous?.ProcessId.ToString() ?? "unknown"})."
                    : "Launcher session marker initialized.",
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // StartedUtc and ProcessId are null whenever the previous marker was missing or
            // unreadable, even when the session is reported as unclean.
            return new LauncherSessionStartResult(previousWasUnclean, previous?.StartedUtc, previous?.ProcessId);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task CompleteSessionAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Without a successful BeginSessionAsync on this instance there is no marker of its
            // own to remove, so the call returns without logging.
            if (!_sessionStarted)
            {
                return;
            }

            try
            {
                File.Delete(_markerFile);
            }
            catch(FileNotFoundException)
            {
                // Already absent.
            }

            // Clearing the flag turns a second CompleteSessionAsync call into a no-op.
            _sessionStarted = false;
            await _logger.WriteAsync(
                LogLevel.Information,
                "Launcher session completed cleanly.",
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SessionMarker?> TryReadMarkerAsync(CancellationToken cancellationToken)
    {
        // A missing marker is the usual state after a clean shutdown and yields null without
        // logging.
        if (!File.Exists(_markerFile))
        {
            return null;
        }

        try
        {
            // Sharing read, write and delete lets this open succeed even while another handle has
            // the file open for those uses.
            await using var stream = new FileStream(
                _markerFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 8 * 1024,
                useAsync: true);

            // A file that holds only the JSON literal null deserializes to null, which the caller
            // treats the same as an unreadable marker.
            return await JsonSerializer.DeserializeAsync<SessionMarker>(
                stream,
                SerializerOptions,
                cancellationToken).ConfigureAwait(false);
        }
        catch(Exception exception) when(exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors reach this point; cancellation and other exceptions
            // still propagate to BeginSessionAsync.
            await _logger.WriteAsync(
                LogLevel.Warning,
                "The previous launcher session marker could not be read and will be replaced.",
                exception,
                cancellationToken).ConfigureAwait(false);

            return null;
        }
    }

    private async Task WriteMarkerAsync(SessionMarker marker, CancellationToken cancellationToken)
    {
        // Serializing into a sibling .tmp file and then moving it over the marker means a reader
        // sees either the old complete marker or the new one, never a half-written file.
        var temporaryFile = $"{_markerFile}.tmp";

        await using (var stream = new FileStream(
            temporaryFile,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 8 * 1024,
            useAsync: true))
        {
            await JsonSerializer.SerializeAsync(stream, marker, SerializerOptions, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        File.Move(temporaryFile, _markerFile, overwrite: true);
    }

    /// <summary>
    /// Shape of the JSON marker. LauncherVersion defaults to an empty string, so a marker without
    /// that property still gives a non-null value.
    /// </summary>
    private sealed class SessionMarker
    {
        public int ProcessId { get; init; }

        public DateTimeOffset StartedUtc { get; init; }

        public string LauncherVersion { get; init; } = string.Empty;
    }
}
