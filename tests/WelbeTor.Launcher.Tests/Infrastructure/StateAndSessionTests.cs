/*
 * Exercises the launcher's JSON state store and session marker against files in a throwaway
 * folder, each test building fresh instances on the same path so a later instance sees only what
 * an earlier one wrote to disk. The store test runs defaults, save, reload and corruption recovery
 * in sequence on one file; the session test plays a crash by beginning a session and never
 * completing it.
 */
using System.Text.Json;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Infrastructure.Reliability;
using WelbeTor.Launcher.Infrastructure.State;

namespace WelbeTor.Launcher.Tests.Infrastructure;

public sealed class StateAndSessionTests
{
    [Fact]
    public async Task StateStoreWritesDefaultsSavesAndRecoversFromCorruption()
    {
        using var temp = new TempDirectory();
        var file = temp.Combine("state", "launcher_state.json");
        var logger = new ListLogger();
        var store = new JsonLauncherStateStore(file, logger);

        var first = await store.LoadAsync();
        Assert.True(File.Exists(file));
        Assert.Equal("en", first.PreferredLanguage);
        // A first load on a missing file is expected to write the defaults to disk, so the default
        // of 4 parallel downloads can be read straight from the JSON.
        Assert.Equal(4, JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("maxParallelDownloads").GetInt32());

        first.PreferredLanguage = "ru";
        first.MaxParallelDownloads = 2;
        await store.SaveAsync(first);
        // A new store instance proves the values came back from the file rather than from the
        // first instance's memory.
        var loaded = await new JsonLauncherStateStore(file, logger).LoadAsync();
        Assert.Equal(("ru", 2), (loaded.PreferredLanguage, loaded.MaxParallelDownloads));

        File.WriteAllText(file, "{ not json");
        var recovered = await store.LoadAsync();
        Assert.Equal("en", recovered.PreferredLanguage);
        // Recovery is expected to move the bad content aside under a corrupt-* suffix, rewrite the
        // defaults and log the JsonException as a warning.
        var corrupt = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!, "launcher_state.json.corrupt-*"));
        Assert.Equal("{ not json", File.ReadAllText(corrupt));
        Assert.Equal("en", JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("preferredLanguage").GetString());
        Assert.Contains(logger.Entries, entry => entry.Level == LogLevel.Warning && entry.Exception is JsonException);
    }

    [Fact]
    public async Task SessionLeftOpenIsReportedUncleanUntilCompleted()
    {
        using var temp = new TempDirectory();
        var marker = temp.Combine("launcher_session.json");
        var version = new Version(1, 2, 3);

        var crashed = new LauncherSessionTracker(marker, new ListLogger());
        // With no marker file yet there is no predecessor to report; leaving this session
        // uncompleted is what the next tracker must detect.
        Assert.False((await crashed.BeginSessionAsync(version)).PreviousSessionWasUnclean);

        var next = new LauncherSessionTracker(marker, new ListLogger());
        var start = await next.BeginSessionAsync(version);
        Assert.True(start.PreviousSessionWasUnclean);
        // Both trackers run inside this test process, so the recorded previous process id equals
        // the current one.
        Assert.Equal(Environment.ProcessId, start.PreviousProcessId);
        Assert.NotNull(start.PreviousSessionStartedUtc);

        await next.CompleteSessionAsync();
        Assert.False(File.Exists(marker));
        Assert.False((await new LauncherSessionTracker(marker, new ListLogger()).BeginSessionAsync(version)).PreviousSessionWasUnclean);
    }
}
