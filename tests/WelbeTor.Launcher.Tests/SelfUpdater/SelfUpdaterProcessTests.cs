/*
 * Starts the SelfUpdater as a separate dotnet process on a transaction file laid out as the
 * launcher would write it, then checks the exit code, the updater's log and whether the installed
 * launcher kept its bytes. The constructor builds an install folder with the updater beside the
 * launcher and a data folder holding Candidates and Transactions; WriteTransaction adds a
 * transaction whose staged file fails its hash, and RunAsync launches the updater with
 * XDG_DATA_HOME aimed at that data folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Updating.Models;

namespace WelbeTor.Launcher.Tests.SelfUpdater;

/// <summary>
/// Runs a copy of the SelfUpdater's build output from &lt;install&gt;/Updater, with its
/// LocalApplicationData pointed into the test folder, on a transaction laid out as the launcher
/// writes it.
/// </summary>
public sealed class SelfUpdaterProcessTests : IDisposable
{
    private static readonly byte[] InstalledLauncher = [1, 2, 3, 4];
    private readonly TempDirectory _temp = new();

    public SelfUpdaterProcessTests()
    {
        Directory.CreateDirectory(Updater);
        // The test project references the SelfUpdater, so its output sits beside the tests'.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "WELBETOR.SelfUpdater.*")
                     .Append(typeof(SelfUpdateTransaction).Assembly.Location)
                     .Append(typeof(LauncherState).Assembly.Location))
        {
            // The updater's own files plus the assemblies holding SelfUpdateTransaction and
            // LauncherState are copied so the updater copy has them beside it in the Updater
            // folder.
            File.Copy(file, Path.Combine(Updater, Path.GetFileName(file)));
        }

        File.WriteAllBytes(_temp.Combine("install", "WELBETORLauncher.exe"), InstalledLauncher);
        Directory.CreateDirectory(Path.Combine(SelfUpdate, "Candidates"));
        Directory.CreateDirectory(Path.Combine(SelfUpdate, "Transactions"));
    }

    private string Updater => _temp.Combine("install", "Updater");

    private string DataHome => _temp.Combine("data");

    private string SelfUpdate => Path.Combine(DataHome, "WELBETOR", "Launcher", "SelfUpdate");

    private string Log => Path.Combine(DataHome, "WELBETOR", "Launcher", "Logs", "self-updater.log");

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// The staged file holds other bytes than the ones its name and the transaction's SHA-256 promise.
    /// </summary>
    private string WriteTransaction(int parentProcessId, Action<SelfUpdateTransaction>? change = null)
    {
        // The file name and ExpectedSha256 are the hash of 16 zero bytes while the file holds 16
        // bytes of 7, so the 16-byte size check passes and only the hash check can fail.
        var sha256 = Convert.ToHexString(SHA256.HashData(new byte[16]));
        var staged = Path.Combine(SelfUpdate, "Candidates", sha256 + ".exe");
        File.WriteAllBytes(staged, Enumerable.Repeat((byte)7, 16).ToArray());
        var transaction = new SelfUpdateTransaction
        {
            SchemaVersion = 1,
            TransactionId = Guid.NewGuid().ToString("N"),
            ParentProcessId = parentProcessId,
            TargetExecutable = _temp.Combine("install", "WELBETORLauncher.exe"),
            StagedExecutable = staged,
            WorkingDirectory = SelfUpdate,
            LogFile = Log,
            ExpectedSha256 = sha256,
            ExpectedSize = 16,
            NewVersion = "2.0.0.0",
            HealthCheckSeconds = 12,
            CreatedUtc = DateTimeOffset.UtcNow
        };
        // The callback runs before serialization, so a test can break one field of an otherwise
        // well-formed transaction.
        change?.Invoke(transaction);
        var file = Path.Combine(SelfUpdate, "Transactions", transaction.TransactionId + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(transaction, SelfUpdateJson.Options));
        return file;
    }

    private async Task<int> RunAsync(params string[] arguments)
    {
        // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise dotnet is
        // looked up on the path.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = Updater,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(Updater, "WELBETOR.SelfUpdater.dll"));
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, so the updater resolves its
        // SelfUpdate and Logs folders under DataHome.
        start.Environment["XDG_DATA_HOME"] = DataHome;

        using var process = Process.Start(start)!;
        // Standard error is drained to the end before waiting so a full pipe cannot stall the
        // child; its text is discarded.
        _ = await process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        // After one minute the token cancels the wait and the test fails with an exception instead
        // of hanging.
        await process.WaitForExitAsync(timeout.Token);
        return process.ExitCode;
    }

    [Theory]
    [InlineData("no arguments", 64)]
    [InlineData("unknown switch", 64)]
    [InlineData("expired", 65)]
    [InlineData("target not beside Updater", 65)]
    public async Task WrongArgumentsOrInvalidTransactionAreRefused(string fault, int exitCode)
    {
        // The launcher has already exited (no process has this id), so no wait for it.
        var file = WriteTransaction(int.MaxValue, transaction =>
        {
            // Backdating CreatedUtc by 25 hours gives the expired case; a launcher path outside
            // the install folder gives the other.
            if (fault == "expired")
                transaction.CreatedUtc = DateTimeOffset.UtcNow.AddHours(-25);
            if (fault == "target not beside Updater")
                transaction.TargetExecutable = _temp.Combine("elsewhere", "WELBETORLauncher.exe");
        });

        var result = await RunAsync(fault switch
        {
            "no arguments" => [],
            "unknown switch" => ["--install", file],
            _ => ["--apply", file]
        });

        Assert.Equal(exitCode, result);
        if (exitCode == 65)
            Assert.Contains("Self-update validation failed.", File.ReadAllText(Log));
        Assert.Equal(InstalledLauncher, File.ReadAllBytes(_temp.Combine("install", "WELBETORLauncher.exe")));
    }

    [Fact]
    public async Task StagedFileFailingItsHashLeavesTheRunningLauncherUntouched()
    {
        // The test's own process id makes the parent look alive, so the log is expected to say no
        // recovery restart was made.
        var file = WriteTransaction(Environment.ProcessId);

        Assert.Equal(70, await RunAsync("--apply", file));

        Assert.Equal(InstalledLauncher, File.ReadAllBytes(_temp.Combine("install", "WELBETORLauncher.exe")));
        // Only the Updater folder and the untouched launcher may remain, so no staged copy or
        // backup is left behind in the install folder.
        Assert.Equal(["Updater", "WELBETORLauncher.exe"], Directory.GetFileSystemEntries(_temp.Combine("install")).Select(Path.GetFileName).Order());
        var log = File.ReadAllText(Log);
        Assert.Contains("SHA-256 mismatch", log);
        Assert.Contains("still running; no recovery restart", log);
    }
}
