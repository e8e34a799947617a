/*
 * Persists the launcher's LauncherState as an indented JSON file. LoadAsync creates and saves a
 * default state when the file is missing. When the JSON cannot be parsed, it moves the bad file
 * aside under a timestamped name, logs a warning and writes a fresh default. A single-slot
 * semaphore guards both public methods, and SaveCoreAsync is the shared writer they call while
 * holding it.
 */
using System.Text.Json;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Infrastructure.State;

public sealed class JsonLauncherStateStore : ILauncherStateStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _stateFile;
    private readonly ILauncherLogger _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonLauncherStateStore(string stateFile, ILauncherLogger logger)
    {
        // A null stateFile makes Path.GetFullPath throw before the logger argument is checked.
        _stateFile = Path.GetFullPath(stateFile);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
    }

    public async Task<LauncherState> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // On a first run a default state is written to disk at once, so the next load finds a
            // file.
            if (!File.Exists(_stateFile))
            {
                var initialState = new LauncherState();
                await SaveCoreAsync(initialState, cancellationToken).ConfigureAwait(false);
                return initialState;
            }

            try
            {
                await using var stream = new FileStream(
                    _stateFile,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 16 * 1024,
                    useAsync: true);

                var state = await JsonSerializer.DeserializeAsync<LauncherState>(
                    stream,
                    SerializerOptions,
                    cancellationToken).ConfigureAwait(false);

                // A file holding only the JSON literal null yields a default state here without
                // rewriting the file.
                return state ?? new LauncherState();
            }
            catch (JsonException exception)
            {
                // Only parse failures lead here; I/O errors while reading propagate to the caller.
                // The aside copy keeps the original name plus a UTC timestamp to the second.
                var corruptCopy = $"{_stateFile}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
                File.Move(_stateFile, corruptCopy, overwrite: true);
                await _logger.WriteAsync(
                    LogLevel.Warning,
                    $"Corrupt launcher state moved to '{corruptCopy}'. A new state file will be created.",
                    exception,
                    cancellationToken).ConfigureAwait(false);

                // Saving the default right away means the next LoadAsync reads a valid file
                // instead of hitting the same parse error.
                var recoveredState = new LauncherState();
                await SaveCoreAsync(recoveredState, cancellationToken).ConfigureAwait(false);
                return recoveredState;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(LauncherState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await SaveCoreAsync(state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SaveCoreAsync(LauncherState state, CancellationToken cancellationToken)
    {
        // SaveCoreAsync takes no lock itself. Its callers hold _gate, which also keeps two writers
        // from sharing this one .tmp path.
        var temporaryFile = $"{_stateFile}.tmp";

        await using (var stream = new FileStream(
            temporaryFile,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 16 * 1024,
            useAsync: true))
        {
            await JsonSerializer.SerializeAsync(stream, state, SerializerOptions, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        // The move replaces the state file in one step, so an interrupted save leaves the previous
        // file intact. A stale .tmp left behind is truncated by FileMode.Create on the next save.
        File.Move(temporaryFile, _stateFile, overwrite: true);
    }
}
