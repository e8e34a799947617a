/*
 * Exercises GameProcessLauncher, LauncherMaintenanceService and LauncherDiagnosticsService against
 * real files in a TempDirectory. The game tests run a shell script to prove the working folder and
 * argument splitting. They also check that backslash paths resolve, that a missing file throws
 * FileNotFoundException, and that a path leaving the install root throws ArgumentException. The
 * maintenance test checks storage totals across the cache and temp folders, and that clearing them
 * leaves both folders in place. The diagnostics test checks the archive's location, size, entry
 * list and file count, including a log that is still open for writing.
 */
using System.IO.Compression;
using System.Runtime.Versioning;
using WelbeTor.Launcher.Infrastructure.Diagnostics;
using WelbeTor.Launcher.Infrastructure.Game;
using WelbeTor.Launcher.Infrastructure.Maintenance;

namespace WelbeTor.Launcher.Tests.Infrastructure;

public sealed class GameAndMaintenanceTests
{
    [Fact]
    [UnsupportedOSPlatform("windows")]
    public async Task GameStartsInItsFolderWithTheConfiguredArguments()
    {
        using var temp = new TempDirectory();
        var game = temp.Combine("Bin", "game.sh");
        Directory.CreateDirectory(Path.GetDirectoryName(game)!);
        // The script writes run.tmp and then renames it to run.txt, so run.txt appears only once
        // complete. The first line is the working directory, and each argument follows on its own
        // line.
        File.WriteAllText(game, "#!/bin/sh\npwd > run.tmp\nprintf '%s\\n' \"$@\" >> run.tmp\nmv run.tmp run.txt\n");
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var launcher = new GameProcessLauncher(temp.Path, new ListLogger());

        Assert.True(launcher.Exists("Bin\\game.sh"));
        await launcher.LaunchAsync("Bin\\game.sh", "-windowed \"two words\"");

        var record = temp.Combine("Bin", "run.txt");
        // The loop polls for up to 100 × 100 ms, waiting for the script's output to appear.
        for (var wait = 0; wait < 100 && !File.Exists(record); wait++)
        {
            await Task.Delay(100);
        }

        // "two words" stays a single argument, which shows that quotes in the argument string are
        // honoured.
        Assert.Equal([Path.GetDirectoryName(game)!, "-windowed", "two words"], File.ReadAllLines(record));
    }

    [Fact]
    public async Task MissingGameIsReportedAndEscapingPathIsRefused()
    {
        using var temp = new TempDirectory();
        File.WriteAllText(temp.Combine("outside.sh"), "");
        // The install root is a subfolder, so outside.sh sits just beyond it and both "../" and
        // "..\\" forms must be refused.
        var launcher = new GameProcessLauncher(temp.Combine("Install"), new ListLogger());

        Assert.False(launcher.Exists("Bin/Game.exe"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => launcher.LaunchAsync("Bin/Game.exe"));
        Assert.Throws<ArgumentException>(() => launcher.Exists("../outside.sh"));
        await Assert.ThrowsAsync<ArgumentException>(() => launcher.LaunchAsync("..\\outside.sh"));
    }

    [Fact]
    public async Task CacheSummaryCountsFilesAndClearingKeepsTheFolders()
    {
        using var temp = new TempDirectory();
        var cache = temp.Combine("Cache");
        var tempFolder = temp.Combine("Temp");
        Directory.CreateDirectory(Path.Combine(cache, "patch"));
        Directory.CreateDirectory(tempFolder);
        File.WriteAllBytes(Path.Combine(cache, "patch", "a.lzma"), new byte[100]);
        File.WriteAllBytes(Path.Combine(cache, "b.part"), new byte[20]);
        File.WriteAllBytes(Path.Combine(tempFolder, "c.tmp"), new byte[3]);
        var service = new LauncherMaintenanceService(temp.Path, cache, tempFolder, temp.Combine("Logs"), new ListLogger());

        // The expected sizes are 100 + 20 + 3 = 123 bytes in 3 files, counting both the cache and
        // the temp folder.
        Assert.Equal(new(123, 3), await service.GetStorageSummaryAsync());
        await service.ClearDownloadCacheAsync();

        // GetFileSystemEntries would throw if the folder were gone, so these assertions also prove
        // the folders survive clearing.
        Assert.Empty(Directory.GetFileSystemEntries(cache));
        Assert.Empty(Directory.GetFileSystemEntries(tempFolder));
        Assert.Equal(new(0, 0), await service.GetStorageSummaryAsync());
    }

    [Fact]
    public async Task BundleHoldsConfigStateLogsAndCrashReports()
    {
        using var temp = new TempDirectory();
        string[] folders = ["Logs", "Crashes", "Diagnostics"];
        foreach (var folder in folders)
        {
            Directory.CreateDirectory(temp.Combine(folder));
        }

        File.WriteAllText(temp.Combine("config.json"), "{}");
        File.WriteAllText(temp.Combine("launcher_state.json"), "{}");
        File.WriteAllText(temp.Combine("Crashes", "crash-1.txt"), "crash");
        File.WriteAllText(temp.Combine("Logs", "self-updater.log"), "old");
        // Today's log stays open for writing while the bundle is made.
        using var openLog = new FileStream(temp.Combine("Logs", "launcher-today.log"), FileMode.Create, FileAccess.Write, FileShare.Read);
        openLog.Write("line\n"u8);
        openLog.Flush();
        var service = new LauncherDiagnosticsService(
            temp.Path, temp.Combine("config.json"), temp.Combine("launcher_state.json"),
            temp.Combine("Logs"), temp.Combine("Crashes"), temp.Combine("Diagnostics"), new ListLogger());

        var result = await service.CreateBundleAsync();

        Assert.Equal(temp.Combine("Diagnostics"), Path.GetDirectoryName(result.ArchivePath));
        Assert.Equal(new FileInfo(result.ArchivePath).Length, result.ArchiveSizeBytes);
        using var archive = ZipFile.OpenRead(result.ArchivePath);
        var entries = archive.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal).ToArray();
        // Ordinal order puts the capitalised folder names before the lowercase file names.
        Assert.Equal(["Crashes/crash-1.txt", "Logs/launcher-today.log", "Logs/self-updater.log", "config.json", "launcher_state.json"], entries);
        Assert.Equal(entries.Length, result.IncludedFileCount);
        using var log = new StreamReader(archive.GetEntry("Logs/launcher-today.log")!.Open());
        Assert.Equal("line\n", log.ReadToEnd());
    }
}
