/*
 * Runs DirectExecutableSelfUpdateService.CheckAsync against a local static server that serves the
 * bytes of the Updating assembly as WELBETORLauncher.exe, so the remote version is that assembly's
 * file version and the expected SHA-256 comes from the same bytes. Options builds each check from
 * an installed version and, where a test needs them, an earlier check result, a quarantined hash,
 * a signing demand and a size cap. Each test gets its own temp folder and server through
 * IAsyncLifetime, torn down in DisposeAsync.
 */
using System.Reflection;
using System.Security.Cryptography;
using WelbeTor.Launcher.Updating.Exceptions;
using WelbeTor.Launcher.Updating.Models;
using WelbeTor.Launcher.Updating.Network;
using WelbeTor.Launcher.Updating.Security;

namespace WelbeTor.Launcher.Tests.Updating;

/// <summary>
/// Serves this solution's Updating assembly, whose file version is known, as the launcher build.
/// </summary>
public sealed class DirectExecutableSelfUpdateServiceTests : IAsyncLifetime
{
    private static readonly Assembly Served = typeof(SelfUpdateOptions).Assembly;
    /// <summary>
    /// The file-version attribute, not the assembly version, is what the service is expected to
    /// report as RemoteVersion.
    /// </summary>
    private static readonly Version ServedVersion = new(Served.GetCustomAttribute<AssemblyFileVersionAttribute>()!.Version);
    private readonly TempDirectory _temp = new();
    private readonly HttpClient _http = new();
    private StaticFileServer _server = null!;
    private byte[] _bytes = null!;

    private string WorkingDirectory => _temp.Combine("SelfUpdate");

    private string Sha256 => Convert.ToHexString(SHA256.HashData(_bytes));

    public async Task InitializeAsync()
    {
        _bytes = File.ReadAllBytes(Served.Location);
        _server = await StaticFileServer.StartAsync(_temp.Combine("www"));
        File.WriteAllBytes(Path.Combine(_server.Root, "WELBETORLauncher.exe"), _bytes);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _http.Dispose();
        _temp.Dispose();
    }

    /// <summary>
    /// A cached result supplies the ETag, version and hash of an earlier check; the last failure is
    /// set an hour back, and the default cap of 536,870,912 bytes is 512 MiB.
    /// </summary>
    private SelfUpdateOptions Options(
        Version current, SelfUpdateCheckResult? cached = null, string? failedSha256 = null, bool requireSigned = false, long cap = 536870912) => new()
    {
        UpdaterUri = _server.Url("WELBETORLauncher.exe"),
        CurrentVersion = current,
        WorkingDirectory = WorkingDirectory,
        CachedETag = cached?.ETag,
        CachedRemoteVersion = cached?.RemoteVersion?.ToString(),
        CachedRemoteSha256 = cached?.Sha256,
        LastFailedRemoteSha256 = failedSha256,
        LastFailedSelfUpdateUtc = DateTimeOffset.UtcNow.AddHours(-1),
        RequireSignedUpdater = requireSigned,
        MaximumDownloadBytes = cap,
        RetryCount = 2
    };

    private Task<SelfUpdateCheckResult> CheckAsync(SelfUpdateOptions options)
        => new DirectExecutableSelfUpdateService(_http, new ListLogger(), new WindowsAuthenticodeVerifier()).CheckAsync(options);

    [Fact]
    public async Task NewerBuildIsStagedAndAnUnchangedServerReusesTheStagedCandidate()
    {
        var first = await CheckAsync(Options(new Version(0, 9)));

        Assert.True(first.UpdateAvailable);
        Assert.True(first.WasDownloaded);
        Assert.Equal(ServedVersion, first.RemoteVersion);
        Assert.Equal(Path.Combine(WorkingDirectory, "Candidates", Sha256 + ".exe"), first.StagedExecutable);
        Assert.Equal(_bytes, File.ReadAllBytes(first.StagedExecutable));
        Assert.Equal((Sha256, (long?)_bytes.Length), (first.Sha256, first.Size));
        Assert.NotNull(first.ETag);
        // Only the Candidates subfolder may remain in the working directory; a leftover .part or
        // sidecar file would fail this.
        Assert.Empty(Directory.GetFiles(WorkingDirectory));

        var second = await CheckAsync(Options(new Version(0, 9), first));

        // Passing the first result as cache must send its ETag as If-None-Match; the unchanged
        // server then lets the staged candidate be reused with no download.
        Assert.Equal(first.ETag, _server.Requests.Last().Headers.IfNoneMatch.ToString());
        Assert.True(second.UpdateAvailable);
        Assert.False(second.WasDownloaded);
        Assert.Equal((first.StagedExecutable, first.Sha256), (second.StagedExecutable, second.Sha256));
    }

    [Theory]
    [InlineData(0, "Launcher is current.")]
    [InlineData(1, "is older than installed version")]
    public async Task BuildThatIsNotNewerIsNoUpdate(int majorAboveServed, string status)
    {
        // Zero adds nothing, so the versions are equal; one makes the installed build a major
        // version ahead of the served one.
        var result = await CheckAsync(Options(new Version(ServedVersion.Major + majorAboveServed, ServedVersion.Minor, ServedVersion.Build, ServedVersion.Revision)));

        Assert.False(result.UpdateAvailable);
        Assert.Contains(status, result.StatusMessage);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task QuarantinedBuildIsNoUpdate(bool serverAnswersNotModified)
    {
        // With a cached result the server can answer Not Modified, so quarantine is checked on
        // that path as well as after a fresh download.
        var cached = serverAnswersNotModified ? await CheckAsync(Options(new Version(0, 9))) : null;

        var result = await CheckAsync(Options(new Version(0, 9), cached, failedSha256: Sha256));

        Assert.False(result.UpdateAvailable);
        Assert.Null(result.StagedExecutable);
        Assert.Contains("previously failed its health check", result.StatusMessage);
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public async Task UnsignedBuildWhenSigningIsRequiredOrBuildOverTheSizeCapIsRefused(bool requireSigned, int capBelowLength)
    {
        // The first case demands a signature with a cap equal to the file length; the second drops
        // signing but caps one byte below the length.
        var options = Options(new Version(0, 9), requireSigned: requireSigned, cap: _bytes.Length - capBelowLength);

        await Assert.ThrowsAsync<SelfUpdateSecurityException>(() => CheckAsync(options));

        Assert.Empty(Directory.GetFileSystemEntries(WorkingDirectory));
    }

    /// <summary>
    /// A kept .part is resumed with Range; one at or past the file's end is refused (416) and
    /// the download starts over.
    /// </summary>
    [Theory]
    [InlineData(1000, "bytes=1000-", 1)]
    [InlineData(-1, null, 2)]
    public async Task KeptPartialDownloadIsResumedOrStartedOver(int partLength, string? firstRange, int requests)
    {
        Directory.CreateDirectory(WorkingDirectory);
        var part = Path.Combine(WorkingDirectory, "launcher-update.part");
        // With -1 the part is one byte longer than the file, so for a file of N bytes the first
        // request asks bytes=N+1-, the server refuses it and a second full request follows; with
        // 1000 one ranged request finishes the file.
        File.WriteAllBytes(part, partLength < 0 ? [.. _bytes, 0] : _bytes[..partLength]);
        // The sidecar records the source URI, tying the part file to the same download address.
        File.WriteAllText(part + ".json", $$"""{ "sourceUri": "{{_server.Url("WELBETORLauncher.exe").AbsoluteUri}}" }""");

        var result = await CheckAsync(Options(new Version(0, 9)));

        Assert.Equal((true, Sha256), (result.UpdateAvailable, result.Sha256));
        Assert.Equal(_bytes, File.ReadAllBytes(result.StagedExecutable));
        Assert.Equal(firstRange ?? $"bytes={_bytes.Length + 1}-", _server.Requests.First().Headers.Range.ToString());
        Assert.Equal(requests, _server.Requests.Count);
        Assert.Empty(Directory.GetFiles(WorkingDirectory));
    }

    /// <summary>
    /// Only a transient status is retried; the last attempt's exception reaches the caller.
    /// </summary>
    [Theory]
    [InlineData(404, 1, typeof(SelfUpdateException))]
    [InlineData(503, 2, typeof(HttpRequestException))]
    public async Task FailureStatusFailsTheCheckAndOnlyATransientOneIsRetried(int status, int requests, Type thrown)
    {
        // Every request now gets this status; with RetryCount 2 a 503 is expected twice and a 404
        // only once.
        _server.FailWithStatus = status;

        var exception = await Assert.ThrowsAnyAsync<Exception>(() => CheckAsync(Options(new Version(0, 9))));

        Assert.Equal((thrown, requests), (exception.GetType(), _server.Requests.Count));
        Assert.Contains(status.ToString(), exception.Message);
    }
}
