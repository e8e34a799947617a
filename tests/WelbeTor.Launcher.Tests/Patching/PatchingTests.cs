/*
 * Drives the patching stack end to end against a local HTTP server: PublishAsync writes LZMA
 * archives and a patchlist.xml under a served folder, Engine wires the real manifest client,
 * downloader, CRC calculator, extractor and replacer, and Options points a run at that server and
 * at per-test game and cache folders. The other tests call the parser, downloader, extractor and
 * checksum helper on their own. Payloads come from a generator seeded with their length, so each
 * size yields the same bytes in every run.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using SharpCompress.Compressors.LZMA;
using WelbeTor.Launcher.Patching.Compression;
using WelbeTor.Launcher.Patching.Download;
using WelbeTor.Launcher.Patching.Engine;
using WelbeTor.Launcher.Patching.Exceptions;
using WelbeTor.Launcher.Patching.Files;
using WelbeTor.Launcher.Patching.Integrity;
using WelbeTor.Launcher.Patching.Manifest;
using WelbeTor.Launcher.Patching.Models;

namespace WelbeTor.Launcher.Tests.Patching;

public sealed class PatchingTests
{
    [Fact]
    public async Task RunInstallsFilesThenFindsThemCurrentThenRepairsAChangedOne()
    {
        using var temp = new TempDirectory();
        var game = RandomBytes(300_000);
        var level = Encoding.UTF8.GetBytes("level one data");
        // 300,000 random bytes barely compress, so the first run downloads a sizeable archive; the
        // short text file sits in a nested folder that must be created.
        await PublishAsync(temp.Combine("www", "patch"), wrongArchiveCrc: false, ("Game.exe", game), ("Data/level1.pak", level));
        await using var server = await StaticFileServer.StartAsync(temp.Combine("www"));
        using var http = new HttpClient();
        var engine = Engine(http);
        var options = Options(server, temp);
        var progress = new Collect<PatchProgress>();

        var first = await engine.RunAsync(options, progress);
        Assert.Equal((2, 2), (first.ManifestFiles, first.UpdatedFiles));
        Assert.True(first.DownloadedBytes > 0);
        Assert.Equal(game, File.ReadAllBytes(temp.Combine("game", "Game.exe")));
        Assert.Equal(level, File.ReadAllBytes(temp.Combine("game", "Data", "level1.pak")));
        // A file may be reported more than once while it is replaced, hence Distinct before
        // comparing with the sorted manifest names.
        Assert.Equal(["Data/level1.pak", "Game.exe"], progress.Items.Where(p => p.Operation == PatchOperation.Replacing).Select(p => p.CurrentFile).Distinct().Order());
        Assert.Equal(PatchOperation.Completed, progress.Items.Last().Operation);

        var requestsBefore = server.Requests.Count;
        var second = await engine.RunAsync(options);
        Assert.True(second.WasAlreadyCurrent);
        Assert.Equal(0, second.DownloadedBytes);
        // A run that finds every file current must fetch only the manifest, so any .lzma request
        // after the snapshot fails the test.
        Assert.DoesNotContain(server.Requests.Skip(requestsBefore), request => request.Path.EndsWith(".lzma"));

        // Overwriting one file makes it differ from the manifest, so the third run is expected to
        // replace exactly that one and restore its bytes.
        File.WriteAllText(temp.Combine("game", "Data", "level1.pak"), "changed");
        var third = await engine.RunAsync(options);
        Assert.Equal(1, third.UpdatedFiles);
        Assert.Equal(level, File.ReadAllBytes(temp.Combine("game", "Data", "level1.pak")));
    }

    [Fact]
    public async Task ArchiveFailingItsCrcEndsTheRunAfterAllAttemptsAndLeavesTheInstalledFile()
    {
        using var temp = new TempDirectory();
        await PublishAsync(temp.Combine("www", "patch"), wrongArchiveCrc: true, ("Game.exe", RandomBytes(1000)));
        Directory.CreateDirectory(temp.Combine("game"));
        File.WriteAllText(temp.Combine("game", "Game.exe"), "installed");
        await using var server = await StaticFileServer.StartAsync(temp.Combine("www"));
        using var http = new HttpClient();

        // The flipped checksum makes every download fail verification; with two attempts allowed
        // the server must see exactly two archive requests and the installed file keeps its old
        // text.
        await Assert.ThrowsAsync<PatchIntegrityException>(() => Engine(http).RunAsync(Options(server, temp, archiveAttempts: 2)));
        Assert.Equal("installed", File.ReadAllText(temp.Combine("game", "Game.exe")));
        Assert.Equal(2, server.Requests.Count(request => request.Path.EndsWith(".lzma")));
    }

    [Theory]
    [InlineData("""<p><archive filename="Data/a.dat" checksum="1" original="2" size="3"/><archive filename="Data\a.dat" checksum="1" original="2" size="3"/></p>""")]
    [InlineData("""<p><archive filename="a.dat" checksum="1" size="3"/></p>""")]
    [InlineData("""<p><archive filename="../a.dat" checksum="1" original="2" size="3"/></p>""")]
    [InlineData("""<p><file filename="a.dat" checksum="1" original="2" size="3"/></p>""")]
    public async Task ParserRefusesDuplicateIncompleteUnsafeOrEmptyManifests(string xml) =>
        await Assert.ThrowsAsync<PatchManifestException>(() => new LegacyPatchManifestParser().ParseAsync(new MemoryStream(Encoding.UTF8.GetBytes(xml))));

    [Fact]
    public async Task DownloaderResumesAPartFileWithARangeRequest()
    {
        using var temp = new TempDirectory();
        var data = RandomBytes(200_000);
        Directory.CreateDirectory(temp.Combine("www"));
        File.WriteAllBytes(temp.Combine("www", "file.bin"), data);
        var target = temp.Combine("file.bin");
        // The .part holds the first 100,000 of 200,000 bytes, so one request for bytes=100000- is
        // expected and only the remaining 100,000 count as downloaded.
        File.WriteAllBytes(target + ".part", data[..100_000]);
        await using var server = await StaticFileServer.StartAsync(temp.Combine("www"));
        using var http = new HttpClient();
        var progress = new Collect<DownloadProgress>();

        var result = await new ResumableHttpDownloader(http, new ListLogger()).DownloadAsync(server.Url("file.bin"), target, data.Length, 1, progress);

        Assert.Equal(data, File.ReadAllBytes(target));
        Assert.Equal(100_000, result.DownloadedBytes);
        Assert.Equal("bytes=100000-", server.Requests.Single().Headers["Range"].ToString());
        Assert.All(progress.Items, item => Assert.True(item.WasResumed));
        Assert.False(File.Exists(target + ".part"));
    }

    [Theory]
    [InlineData(true, 1_000, false)]
    [InlineData(false, 1_000, false)]
    [InlineData(true, 100_000, true)]
    public async Task ExtractorRefusesOversizedOrTruncatedArchives(bool sizeKnown, long limit, bool truncate)
    {
        using var temp = new TempDirectory();
        var archive = Lzma(RandomBytes(10_000), sizeKnown);
        File.WriteAllBytes(temp.Combine("a.lzma"), truncate ? archive[..(archive.Length / 2)] : archive);

        await Assert.ThrowsAsync<PatchArchiveException>(() => new LzmaAloneExtractor().ExtractAsync(temp.Combine("a.lzma"), temp.Combine("out"), limit));
    }

    [Theory]
    [InlineData("0xCBF43926", true)]
    [InlineData("cbf43926", true)]
    [InlineData("3421780262", true)]
    [InlineData("-873187034", true)]
    [InlineData("0xCBF43927", false)]
    public void LegacyChecksumAcceptsEachFormOfOneCrc(string expected, bool matches) =>
        Assert.Equal(matches, LegacyChecksum.Matches(0xCBF43926, expected));

    /// <summary>Joined exactly as LauncherBootstrapper joins it.</summary>
    private static PatchEngine Engine(HttpClient http)
    {
        var logger = new ListLogger();
        return new PatchEngine(new HttpPatchManifestClient(http, new LegacyPatchManifestParser(), logger), new ResumableHttpDownloader(http, logger), new Crc32Calculator(), new LzmaAloneExtractor(), new AtomicFileReplacer(), logger);
    }

    private static PatchRunOptions Options(StaticFileServer server, TempDirectory temp, int archiveAttempts = 3) => new()
    {
        PatchListUri = server.Url("patch/patchlist.xml"),
        InstallationDirectory = temp.Combine("game"),
        CacheDirectory = temp.Combine("cache"),
        MaximumArchiveAttempts = archiveAttempts,
    };

    /// <summary>Writes each payload as the server keeps it (xz-style, size unknown) and a patchlist.xml naming them.</summary>
    private static async Task PublishAsync(string folder, bool wrongArchiveCrc, params (string Name, byte[] Data)[] files)
    {
        var crc = new Crc32Calculator();
        var xml = new StringBuilder("<patchlist>");
        foreach (var (name, data) in files)
        {
            var archive = Lzma(data, sizeKnown: false);
            var path = Path.Combine(folder, name + ".lzma");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, archive);
            // The checksum attribute is the archive's CRC as an unsigned decimal, and XOR with 1
            // flips its lowest bit when a wrong value is wanted; original instead goes through
            // LegacyChecksum.Format on the payload's CRC.
            var archiveCrc = await crc.ComputeAsync(new MemoryStream(archive)) ^ (wrongArchiveCrc ? 1u : 0u);
            xml.Append($"""<archive filename="{name}" checksum="{archiveCrc}" original="{LegacyChecksum.Format(await crc.ComputeAsync(new MemoryStream(data)))}" size="{data.Length}"/>""");
        }

        File.WriteAllText(Path.Combine(folder, "patchlist.xml"), xml.Append("</patchlist>").ToString());
    }

    /// <summary>An LZMA-alone archive; with the size unknown the header says -1 and the data ends with a marker.</summary>
    private static byte[] Lzma(byte[] data, bool sizeKnown)
    {
        using var body = new MemoryStream();
        byte[] properties;
        // The encoder is disposed before the body is read so its final bytes, including the end
        // marker when the size is unknown, reach the stream.
        using (var encoder = new LzmaStream(new LzmaEncoderProperties(!sizeKnown), false, body))
        {
            encoder.Write(data);
            properties = encoder.Properties;
        }

        // The header is the 5 properties bytes followed by the uncompressed size as 8
        // little-endian bytes, 13 in all; -1 writes every bit set.
        var header = new byte[13];
        properties.CopyTo(header, 0);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(5), sizeKnown ? data.Length : -1);
        return [.. header, .. body.ToArray()];
    }

    private static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        // Seeding with the length gives the same bytes for the same size, which keeps failures
        // reproducible.
        new Random(length).NextBytes(bytes);
        return bytes;
    }

    private sealed class Collect<T> : IProgress<T>
    {
        /// <summary>
        /// A concurrent queue lets Report run on other threads while a test enumerates Items.
        /// </summary>
        private readonly ConcurrentQueue<T> _items = new();

        public IEnumerable<T> Items => _items;

        public void Report(T value) => _items.Enqueue(value);
    }
}
