/*
 * Runs ProductAssetSynchronizer against an in-memory HttpMessageHandler that serves two random
 * files and records every request, so tests can assert which downloads were made, if any. Each
 * test instance gets its own temporary install root and fresh payloads, and Dispose deletes the
 * root. The cases are a fresh install with the cache file and final progress totals, and a second
 * run that sends nothing. They also cover resuming a .dvpart file with a Range header, a digest
 * mismatch, manifests rejected before any request, and the install-root lookup for another
 * product.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ObroTia.Contracts;

namespace ObroTia.Loader.Tests;

public sealed class ProductAssetSynchronizerTests : IDisposable
{
    private const string ZeroHash = "0000000000000000000000000000000000000000000000000000000000000000";
    private const string DownloadPrefix = "/api/launch/assets/download/";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes under its own fresh folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "obrotia-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Random contents mean a matching digest is only reached by writing the exact bytes; 1,500,000
    /// bytes for the second file leaves room for the 400,000-byte partial in the resume test.
    /// </summary>
    private readonly byte[] _geometry = RandomNumberGenerator.GetBytes(300_000);
    private readonly byte[] _dynamics = RandomNumberGenerator.GetBytes(1_500_000);
    private readonly AssetServer _server = new();
    private readonly HttpClient _client;

    public ProductAssetSynchronizerTests()
    {
        _server.Files["a.dvgeom"] = _geometry;
        _server.Files["b.dvdyn"] = _dynamics;
        // All requests go to AssetServer; the base address lets the relative download URLs
        // resolve, and that host is never contacted.
        _client = new HttpClient(_server) { BaseAddress = new Uri("http://loader.test/") };
    }

    public void Dispose()
    {
        _client.Dispose();
        // The root may never have been created, for example when a manifest is rejected before
        // anything is written.
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public async Task FreshInstallWritesEveryFileAndTheCache()
    {
        var stages = new List<ProductAssetSyncProgress>();

        await SynchronizeAsync(Manifest(), stages.Add);

        Assert.Equal(_geometry, File.ReadAllBytes(Path.Combine(_root, "Geometry", "a.dvgeom")));
        Assert.Equal(_dynamics, File.ReadAllBytes(Path.Combine(_root, "Geometry", "b.dvdyn")));
        Assert.True(File.Exists(Path.Combine(_root, ".obrotia-assets-v1.json")));
        // One plain request per file, two in all.
        Assert.Equal(2, _server.Requests.Count);
        ProductAssetSyncProgress last = stages[^1];
        // The final report must be "finalize", with 300,000 + 1,500,000 = 1,800,000 completed
        // bytes, equal to the total.
        Assert.Equal("finalize", last.Stage);
        Assert.Equal(_geometry.Length + _dynamics.Length, last.CompletedBytes);
        Assert.Equal(last.TotalBytes, last.CompletedBytes);
    }

    [Fact]
    public async Task SecondRunOverUntouchedFilesSendsNoRequest()
    {
        await SynchronizeAsync(Manifest(), _ => { });
        // Clearing leaves only the second run's requests, so an empty list shows the installed
        // files and cache were enough to skip every download.
        _server.Requests.Clear();

        await SynchronizeAsync(Manifest(), _ => { });

        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task PartialDownloadIsResumedWithRange()
    {
        string destination = Path.Combine(_root, "Geometry", "b.dvdyn");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The first 400,000 bytes sit in the .dvpart file, so a resume should ask for bytes from
        // 400,000 on and receive the remaining 1,100,000.
        File.WriteAllBytes(destination + ".dvpart", _dynamics[..400_000]);

        await SynchronizeAsync(Manifest(), _ => { });

        Assert.Contains(_server.Requests, request => request is { Path: DownloadPrefix + "b.dvdyn", RangeFrom: 400_000 });
        Assert.Equal(_dynamics, File.ReadAllBytes(destination));
        Assert.False(File.Exists(destination + ".dvpart"));
    }

    [Fact]
    public async Task HashMismatchThrowsAndLeavesNoPartial()
    {
        // The size is right but the digest is not, so the download completes and must then be
        // rejected with neither the partial nor the final file left behind.
        LaunchAssetsResponse manifest = new("arc", [new LaunchAssetDto("Geometry/a.dvgeom", _geometry.Length, ZeroHash, DownloadPrefix + "a.dvgeom")]);

        await Assert.ThrowsAsync<CryptographicException>(() => SynchronizeAsync(manifest, _ => { }));

        Assert.False(File.Exists(Path.Combine(_root, "Geometry", "a.dvgeom.dvpart")));
        Assert.False(File.Exists(Path.Combine(_root, "Geometry", "a.dvgeom")));
    }

    /// <summary>
    /// Each row breaks one rule in the second asset: a folder other than Geometry, a ".." segment,
    /// a backslash and case variant of the first asset's path, a malformed digest, an absolute URL
    /// on another host, or a product id other than the "arc" passed to the call.
    /// </summary>
    [Theory]
    [InlineData("Data/b.dvdyn", null, DownloadPrefix + "b.dvdyn", "arc")]
    [InlineData("Geometry/../b.dvdyn", null, DownloadPrefix + "b.dvdyn", "arc")]
    [InlineData("geometry\\A.DVGEOM", null, DownloadPrefix + "b.dvdyn", "arc")]
    [InlineData("Geometry/b.dvdyn", "not-a-hash", DownloadPrefix + "b.dvdyn", "arc")]
    [InlineData("Geometry/b.dvdyn", null, "https://assets.invalid" + DownloadPrefix + "b.dvdyn", "arc")]
    [InlineData("Geometry/b.dvdyn", null, DownloadPrefix + "b.dvdyn", "dma")]
    public async Task UnsafeManifestIsRejectedBeforeAnyRequest(string relativePath, string? sha256, string downloadUrl, string productId)
    {
        // The first entry is valid, so the rejection must come from the second; an empty request
        // log shows the whole manifest is checked before any download starts.
        LaunchAssetsResponse manifest = new(productId,
        [
            Manifest().Assets[0],
            new LaunchAssetDto(relativePath, _dynamics.Length, sha256 ?? Sha256(_dynamics), downloadUrl)
        ]);

        await Assert.ThrowsAsync<InvalidDataException>(() => SynchronizeAsync(manifest, _ => { }));

        Assert.Empty(_server.Requests);
    }

    [Fact]
    public void InstallRootExistsOnlyForArc()
    {
        // Only "arc" has an install root; any other product id throws.
        Assert.Throws<InvalidDataException>(() => ProductAssetSynchronizer.GetInstallRoot("dma"));
    }

    private Task SynchronizeAsync(LaunchAssetsResponse manifest, Action<ProductAssetSyncProgress> reportProgress)
    {
        // Every test syncs product "arc" into its own _root, with no cancellation.
        return ProductAssetSynchronizer.SynchronizeAsync(_client, "arc", manifest, _root, reportProgress, CancellationToken.None);
    }

    private LaunchAssetsResponse Manifest()
    {
        return new LaunchAssetsResponse("arc",
        [
            new LaunchAssetDto("Geometry/a.dvgeom", _geometry.Length, Sha256(_geometry), DownloadPrefix + "a.dvgeom"),
            new LaunchAssetDto("Geometry/b.dvdyn", _dynamics.Length, Sha256(_dynamics), DownloadPrefix + "b.dvdyn")
        ]);
    }

    private static string Sha256(byte[] data)
    {
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    /// <summary>
    /// Serves the files under the download prefix, answers a Range request with 206 and a
    /// Content-Range, and records every request.
    /// </summary>
    private sealed class AssetServer : HttpMessageHandler
    {
        public Dictionary<string, byte[]> Files { get; } = [];

        public List<(string Path, long? RangeFrom)> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string path = request.RequestUri!.AbsolutePath;
            // Null when there is no Range header; otherwise the start of its one range.
            long? from = request.Headers.Range?.Ranges.Single().From;
            Requests.Add((path, from));
            // The request is logged before this check, so even paths that get a 404 show up in
            // Requests.
            if (!path.StartsWith(DownloadPrefix, StringComparison.Ordinal) ||
                !Files.TryGetValue(path[DownloadPrefix.Length..], out byte[]? data))
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            }

            // Without a Range header the whole file is sent with 200.
            if (from is not { } start)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(data) });
            }

            // For a start of 400,000 on 1,500,000 bytes, the body is the last 1,100,000 bytes and
            // the header reads bytes 400000-1499999/1500000.
            var content = new ByteArrayContent(data, (int)start, data.Length - (int)start);
            content.Headers.ContentRange = new ContentRangeHeaderValue(start, data.Length - 1, data.Length);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = content });
        }
    }
}
