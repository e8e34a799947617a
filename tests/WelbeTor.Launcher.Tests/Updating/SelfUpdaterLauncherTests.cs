/*
 * Tests that SelfUpdaterLauncher turns a prepared update into a JSON transaction file in the
 * working directory's Transactions folder and starts the helper with "--apply" and that file's
 * path. They also test that nothing is started or written when the helper file is absent. A shared
 * request builder places every path under a temporary directory. The first test uses a shell
 * script as the helper so the arguments it received can be read back.
 */
using System.Text.Json;
using WelbeTor.Launcher.Updating.Models;
using WelbeTor.Launcher.Updating.Process;
using WelbeTor.Launcher.Updating.Security;

namespace WelbeTor.Launcher.Tests.Updating;

public sealed class SelfUpdaterLauncherTests
{
    private static SelfUpdateLaunchRequest Request(TempDirectory temp, string helper, int healthSeconds) => new()
    {
        PreparedUpdate = new SelfUpdateCheckResult
        {
            UpdateAvailable = true,
            RemoteVersion = new Version(2, 1, 0, 0),
            StagedExecutable = temp.Combine("SelfUpdate", "Candidates", new string('A', 64) + ".exe"),
            Sha256 = new string('A', 64),
            Size = 4096
        },
        CurrentExecutablePath = temp.Combine("install", "WELBETORLauncher.exe"),
        SelfUpdaterExecutablePath = helper,
        WorkingDirectory = temp.Combine("SelfUpdate"),
        LogFile = temp.Combine("Logs", "self-updater.log"),
        RestartArguments = ["--lang", "en us"],
        HealthCheckSeconds = healthSeconds
    };

    /// <summary>
    /// The helper is a script that records the arguments it was started with.
    /// </summary>
    [Theory]
    [InlineData(1, 5)]
    [InlineData(300, 60)]
    public async Task PreparedUpdateIsWrittenAsTransactionAndHandedToTheHelper(int requestedSeconds, int writtenSeconds)
    {
        using var temp = new TempDirectory();
        Directory.CreateDirectory(temp.Combine("install"));
        var helper = temp.Combine("install", "Updater", "helper.sh");
        Directory.CreateDirectory(Path.GetDirectoryName(helper)!);
        // The script writes one argument per line to args.tmp and then renames it to args.txt, so
        // the polling loop below never reads a half-written file.
        File.WriteAllText(helper, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.tmp\"\nmv \"$(dirname \"$0\")/args.tmp\" \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var request = Request(temp, helper, requestedSeconds);

        var result = await new SelfUpdaterLauncher(new ListLogger(), new WindowsAuthenticodeVerifier()).LaunchAsync(request);

        Assert.True(result.Started, result.Message);
        Assert.False(result.ElevationRequested);
        var file = Assert.Single(Directory.GetFiles(temp.Combine("SelfUpdate", "Transactions")));
        var transaction = JsonSerializer.Deserialize<SelfUpdateTransaction>(File.ReadAllText(file), SelfUpdateJson.Options)!;
        // The transaction's file name without its extension must equal its TransactionId.
        Assert.Equal(Path.GetFileNameWithoutExtension(file), transaction.TransactionId);
        Assert.Equal(
            (1, request.CurrentExecutablePath, request.PreparedUpdate.StagedExecutable, request.WorkingDirectory, request.LogFile),
            (transaction.SchemaVersion, transaction.TargetExecutable, transaction.StagedExecutable, transaction.WorkingDirectory, transaction.LogFile));
        Assert.Equal((new string('A', 64), 4096L, "2.1.0.0"), (transaction.ExpectedSha256, transaction.ExpectedSize, transaction.NewVersion));
        Assert.Equal(["--lang", "en us"], transaction.RestartArguments);
        // The theory data pairs each requested value with the one written, so 1 becomes 5 and 300
        // becomes 60. ParentProcessId must be this test process.
        Assert.Equal((writtenSeconds, Environment.ProcessId), (transaction.HealthCheckSeconds, transaction.ParentProcessId));

        var arguments = temp.Combine("install", "Updater", "args.txt");
        // The helper runs on its own, so this polls up to 100 times at 100 ms, about ten seconds
        // in all.
        for (var wait = 0; wait < 100 && !File.Exists(arguments); wait++)
            await Task.Delay(100);
        // The helper gets exactly two arguments: "--apply" and the transaction file's full path.
        Assert.Equal(["--apply", file], File.ReadAllLines(arguments));
    }

    [Fact]
    public async Task MissingHelperIsNotStarted()
    {
        using var temp = new TempDirectory();

        var result = await new SelfUpdaterLauncher(new ListLogger(), new WindowsAuthenticodeVerifier())
            .LaunchAsync(Request(temp, temp.Combine("Updater", "WELBETOR.SelfUpdater"), 12));

        Assert.False(result.Started);
        // No Transactions folder is created, so the missing helper is caught before any
        // transaction is written.
        Assert.False(Directory.Exists(temp.Combine("SelfUpdate", "Transactions")));
    }
}
