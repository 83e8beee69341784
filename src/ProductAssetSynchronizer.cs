/*
 * Brings a product's optional geometry files under an install root into line with a server
 * manifest. SynchronizeAsync first validates the manifest and loads a JSON cache of earlier
 * hashes, keyed by relative path. It then checks each file, trusting the cache only when size,
 * hash and write time all match, and rehashing the file otherwise. Files that are absent or do not
 * match are downloaded into a ".dvpart" file, resuming with an HTTP Range request where possible,
 * and are moved into place only after their SHA-256 matches. The cache is rewritten last, and
 * progress is reported through one callback in "verify", "download" and "finalize" stages.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using ObroTia.Contracts;

namespace ObroTia.Loader;

/// <summary>
/// Synchronizes large optional geometry files for a product.
/// The function reports bounded progress and never treats a partial download as installed.
/// </summary>
internal static class ProductAssetSynchronizer
{
    /// <summary>
    /// Only product id accepted by GetInstallRoot and SynchronizeAsync; both compare it ignoring
    /// case.
    /// </summary>
    private const string ArcProductId = "arc";
    /// <summary>
    /// Returned when SystemDrive is unset or yields no path root.
    /// </summary>
    private const string ArcFallbackInstallRoot = @"C:\DV\ARC";
    /// <summary>
    /// JSON cache kept in the install root; its per-file records let unchanged files skip
    /// rehashing.
    /// </summary>
    private const string CacheFileName = ".obrotia-assets-v1.json";
    /// <summary>
    /// Appended to the destination path to name the in-progress download, which reaches its final
    /// name only after its hash matches.
    /// </summary>
    private const string PartialSuffix = ".dvpart";
    private const int MaximumAssetCount = 128;
    /// <summary>
    /// 1 GiB per file.
    /// </summary>
    private const long MaximumAssetSize = 1024L * 1024L * 1024L;
    /// <summary>
    /// 8 GiB summed over the whole manifest.
    /// </summary>
    private const long MaximumAssetSetSize = 8L * 1024L * 1024L * 1024L;
    /// <summary>
    /// 1 MiB, used for the FileStream buffers and for the read buffers in hashing and downloading.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when the cache is
    /// read back.
    /// </summary>
    private static readonly JsonSerializerOptions CacheJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// LoadCache discards any cache whose Schema is not 1 or that holds more than MaximumAssetCount
    /// entries.
    /// </summary>
    private sealed class AssetCache
    {
        public int Schema { get; set; } = 1;
        public List<AssetCacheEntry> Files { get; set; } = [];
    }

    /// <summary>
    /// Trusted only while its size, hash and LastWriteUtcTicks all match both the manifest and the
    /// file on disk.
    /// </summary>
    private sealed class AssetCacheEntry
    {
        public string RelativePath { get; set; } = "";
        public long FileSize { get; set; }
        public string Sha256 { get; set; } = "";
        public long LastWriteUtcTicks { get; set; }
    }

    /// <summary>
    /// Manifest entry after ValidateManifest: path in canonical "Geometry/&lt;name&gt;" form,
    /// absolute destination under the root, and lowercased hash.
    /// </summary>
    private sealed record ValidatedAsset(
        string RelativePath,
        string DestinationPath,
        long FileSize,
        string Sha256,
        string DownloadUrl);

    /// <summary>
    /// Builds "&lt;system drive root&gt;\DV\ARC"; for example SystemDrive "D:" becomes "D:\" and
    /// then "D:\DV\ARC". Any product other than arc throws.
    /// </summary>
    public static string GetInstallRoot(string productId)
    {
        if (!productId.Equals(ArcProductId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Для продукта не задан каталог дополнительных файлов.");
        }

        string? systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
        if (!string.IsNullOrWhiteSpace(systemDrive))
        {
            // Without the separator, GetPathRoot("D:") gives the drive-relative "D:", and
            // Path.Combine would produce "D:DV\ARC", which is not absolute.
            string normalized = systemDrive.EndsWith(':')
                ? systemDrive + Path.DirectorySeparatorChar
                : systemDrive;
            string? root = Path.GetPathRoot(normalized);
            if (!string.IsNullOrWhiteSpace(root))
            {
                return Path.Combine(root, "DV", "ARC");
            }
        }

        return ArcFallbackInstallRoot;
    }

    /// <summary>
    /// Throws on a bad manifest, cancellation, a failed HTTP request or a hash mismatch. The cache
    /// is saved only after every file is good, so an earlier failure leaves the old cache file
    /// untouched.
    /// </summary>
    public static async Task SynchronizeAsync(
        HttpClient client,
        string productId,
        LaunchAssetsResponse manifest,
        string installRoot,
        Action<ProductAssetSyncProgress> reportProgress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(reportProgress);

        // Both the caller's id and the id echoed in the manifest must be arc.
        if (!productId.Equals(ArcProductId, StringComparison.OrdinalIgnoreCase) ||
            !manifest.ProductId.Equals(ArcProductId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Сервер вернул дополнительные файлы другого продукта.");
        }

        string root = Path.GetFullPath(installRoot);
        if (!Path.IsPathRooted(root))
        {
            throw new InvalidDataException("Каталог дополнительных файлов должен быть абсолютным.");
        }

        // Created before validation because ValidateManifest creates the Geometry subfolder, and
        // the cache file lives here.
        Directory.CreateDirectory(root);
        IReadOnlyList<ValidatedAsset> assets = ValidateManifest(manifest, root);
        string cachePath = Path.Combine(root, CacheFileName);
        AssetCache cache = LoadCache(cachePath);
        // Collects one cache entry for each file that ends up good; the case-insensitive key
        // matches the duplicate check in ValidateManifest.
        var verified = new Dictionary<string, AssetCacheEntry>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<ValidatedAsset>();

        // Counts every asset, including ones that are skipped or not read, so the verify stage
        // always reaches its total; for example files of 10, 20 and 30 bytes give a total of 60.
        long verificationTotal = assets.Sum(asset => asset.FileSize);
        long verificationCompleted = 0;
        for (int index = 0; index < assets.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ValidatedAsset asset = assets[index];
            FileInfo destination = new(asset.DestinationPath);
            // Linear search, bounded by the 128-entry cache limit.
            AssetCacheEntry? cached = cache.Files.FirstOrDefault(item =>
                item.RelativePath.Equals(asset.RelativePath, StringComparison.OrdinalIgnoreCase));

            // Fast path with no file read. Any change to the file's write time sends it to the
            // rehash below.
            if (destination.Exists &&
                destination.Length == asset.FileSize &&
                cached is not null &&
                cached.FileSize == asset.FileSize &&
                cached.Sha256.Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase) &&
                cached.LastWriteUtcTicks == destination.LastWriteTimeUtc.Ticks)
            {
                verified[asset.RelativePath] = cached;
                verificationCompleted += asset.FileSize;
                reportProgress(new ProductAssetSyncProgress(
                    "verify", verificationCompleted, verificationTotal, asset.RelativePath, index + 1, assets.Count));
                continue;
            }

            // Size matches but the cache is missing or stale, so the file is hashed. baseCompleted
            // is captured so the callback adds within-file bytes to the bytes of earlier files.
            if (destination.Exists && destination.Length == asset.FileSize)
            {
                long baseCompleted = verificationCompleted;
                string actualSha256 = await ComputeSha256Async(
                    asset.DestinationPath,
                    bytes => reportProgress(new ProductAssetSyncProgress(
                        "verify",
                        baseCompleted + bytes,
                        verificationTotal,
                        asset.RelativePath,
                        index + 1,
                        assets.Count)),
                    cancellationToken);
                // Advances by the full size whether or not the hash matches, so progress never
                // stalls.
                verificationCompleted += asset.FileSize;

                if (actualSha256.Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Refresh re-reads the file attributes, so the cache entry records the current
                    // write time.
                    destination.Refresh();
                    verified[asset.RelativePath] = CreateCacheEntry(asset, destination);
                    reportProgress(new ProductAssetSyncProgress(
                        "verify", verificationCompleted, verificationTotal, asset.RelativePath, index + 1, assets.Count));
                    continue;
                }
            }
            else
            {
                // An absent or wrong-size file is counted as checked without being read.
                verificationCompleted += asset.FileSize;
            }

            // Reached for an absent file, a wrong size or a hash mismatch. Any existing file stays
            // in place until the download's Move replaces it.
            missing.Add(asset);
            reportProgress(new ProductAssetSyncProgress(
                "verify", verificationCompleted, verificationTotal, asset.RelativePath, index + 1, assets.Count));
        }

        // Sums full sizes even when partial files exist; DownloadAssetAsync reports the absolute
        // position in each file, so resumed bytes count as already done.
        long downloadTotal = missing.Sum(asset => asset.FileSize);
        // Throws before any network traffic if the drive lacks room.
        EnsureFreeSpace(root, missing);
        long downloaded = 0;
        // 1 of 1 shows the download stage as complete when nothing needs fetching.
        if (missing.Count == 0)
        {
            reportProgress(new ProductAssetSyncProgress(
                "download", 1, 1, string.Empty, assets.Count, assets.Count));
        }
        for (int index = 0; index < missing.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ValidatedAsset asset = missing[index];
            // Per-file offset for the callback; for example, after files of 10 and 20 bytes, the
            // third file reports 30 plus its own bytes.
            long completedBeforeFile = downloaded;
            await DownloadAssetAsync(
                client,
                asset,
                bytes => reportProgress(new ProductAssetSyncProgress(
                    "download",
                    completedBeforeFile + bytes,
                    downloadTotal,
                    asset.RelativePath,
                    index + 1,
                    missing.Count)),
                cancellationToken);
            downloaded += asset.FileSize;
            // A fresh FileInfo after the Move picks up the final write time for the cache.
            FileInfo destination = new(asset.DestinationPath);
            verified[asset.RelativePath] = CreateCacheEntry(asset, destination);
            reportProgress(new ProductAssetSyncProgress(
                "download", downloaded, downloadTotal, asset.RelativePath, index + 1, missing.Count));
        }

        // Every asset has an entry here, because each one was either verified or downloaded, and
        // any failure has already thrown. Writing entries in manifest order drops records for
        // files no longer listed.
        List<AssetCacheEntry> orderedCache = assets
            .Select(asset => verified[asset.RelativePath])
            .ToList();
        await SaveCacheAsync(
            cachePath,
            new AssetCache { Schema = 1, Files = orderedCache },
            cancellationToken);
        // Finalize reports the full set size as both completed and total.
        reportProgress(new ProductAssetSyncProgress(
            "finalize",
            assets.Sum(asset => asset.FileSize),
            assets.Sum(asset => asset.FileSize),
            string.Empty,
            assets.Count,
            assets.Count));
    }

    /// <summary>
    /// Rejects the whole manifest on the first bad entry; nothing is downloaded unless every entry
    /// passes.
    /// </summary>
    private static IReadOnlyList<ValidatedAsset> ValidateManifest(
        LaunchAssetsResponse manifest,
        string root)
    {
        // Allows between 1 and 128 entries.
        if (manifest.Assets.Count is < 1 or > MaximumAssetCount)
        {
            throw new InvalidDataException("Сервер вернул недопустимое количество дополнительных файлов.");
        }

        // The trailing separator stops a sibling such as "C:\DV\ARC2" from passing the containment
        // check for "C:\DV\ARC".
        string rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var relativeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var assets = new List<ValidatedAsset>(manifest.Assets.Count);
        long totalSize = 0;

        foreach (LaunchAssetDto item in manifest.Assets)
        {
            // Backslashes become slashes and empty segments are dropped, so "Geometry//a.dvgeom"
            // splits into two segments.
            string relativePath = item.RelativePath.Replace('\\', '/').Trim();
            string[] segments = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Requires exactly a "Geometry" folder and one file name with an allowed extension; a
            // name that GetFileName would shorten is rejected. Segments such as ".." fail the
            // extension test.
            if (segments.Length != 2 ||
                !segments[0].Equals("Geometry", StringComparison.OrdinalIgnoreCase) ||
                segments[1] != Path.GetFileName(segments[1]) ||
                (!segments[1].EndsWith(".dvgeom", StringComparison.OrdinalIgnoreCase) &&
                 !segments[1].EndsWith(".dvdyn", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("Манифест содержит небезопасный путь дополнительного файла.");
            }

            // Canonical form, so entries that differ only in separators or in the folder's casing
            // count as duplicates.
            relativePath = "Geometry/" + segments[1];
            if (!relativeNames.Add(relativePath))
            {
                throw new InvalidDataException("Манифест содержит повторяющийся дополнительный файл.");
            }

            if (item.FileSize <= 0 || item.FileSize > MaximumAssetSize)
            {
                throw new InvalidDataException("Размер дополнительного файла недопустим.");
            }

            // checked throws OverflowException instead of wrapping.
            totalSize = checked(totalSize + item.FileSize);
            if (totalSize > MaximumAssetSetSize)
            {
                throw new InvalidDataException("Общий размер дополнительных файлов недопустим.");
            }

            // Needs 64 hex digits in either case; the hash is lowercased when stored.
            if (!IsSha256(item.Sha256))
            {
                throw new InvalidDataException("Контрольная сумма дополнительного файла недопустима.");
            }

            // Must be relative and start with the fixed download prefix. HttpClient resolves a
            // relative request URI against its BaseAddress when it sends the request.
            if (!Uri.TryCreate(item.DownloadUrl, UriKind.Relative, out _) ||
                !item.DownloadUrl.StartsWith("/api/launch/assets/download/", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Адрес дополнительного файла недопустим.");
            }

            // A second containment check on the fully resolved path.
            string destination = Path.GetFullPath(Path.Combine(
                root,
                relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Дополнительный файл выходит за пределы каталога продукта.");
            }

            // Creates the Geometry folder so downloads can create their partial files.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            assets.Add(new ValidatedAsset(
                relativePath,
                destination,
                item.FileSize,
                item.Sha256.ToLowerInvariant(),
                item.DownloadUrl));
        }

        return assets;
    }

    /// <summary>
    /// Any read, permission or parse failure, a "null" document, a schema mismatch or too many
    /// entries yields an empty cache. Every existing file is then rehashed instead of the sync
    /// failing.
    /// </summary>
    private static AssetCache LoadCache(string cachePath)
    {
        try
        {
            if (!File.Exists(cachePath))
            {
                return new AssetCache();
            }

            string json = File.ReadAllText(cachePath);
            AssetCache? cache = JsonSerializer.Deserialize<AssetCache>(json, CacheJsonOptions);
            return cache is { Schema: 1, Files: { Count: <= MaximumAssetCount } }
                ? cache
                : new AssetCache();
        }
        catch (IOException)
        {
            return new AssetCache();
        }
        catch (UnauthorizedAccessException)
        {
            return new AssetCache();
        }
        catch (JsonException)
        {
            return new AssetCache();
        }
    }

    /// <summary>
    /// Writes to ".tmp" and then moves it over the cache, so an interrupted write leaves the old
    /// cache intact. The finally block removes the temp file if the write or the move fails,
    /// including on cancellation.
    /// </summary>
    private static async Task SaveCacheAsync(string cachePath, AssetCache cache, CancellationToken cancellationToken)
    {
        string temporaryPath = cachePath + ".tmp";
        try
        {
            await File.WriteAllTextAsync(
                temporaryPath,
                JsonSerializer.Serialize(cache, CacheJsonOptions),
                cancellationToken);
            File.Move(temporaryPath, cachePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Needs the bytes still missing from each file plus 256 MiB; for example, a 100 MiB file with
    /// a 40 MiB partial needs 60 + 256 = 316 MiB. A partial larger than its file counts as zero
    /// remaining.
    /// </summary>
    private static void EnsureFreeSpace(string root, IReadOnlyCollection<ValidatedAsset> missing)
    {
        if (missing.Count == 0)
        {
            return;
        }

        // Without a path root, the check is skipped.
        string? driveRoot = Path.GetPathRoot(root);
        if (string.IsNullOrWhiteSpace(driveRoot))
        {
            return;
        }

        var drive = new DriveInfo(driveRoot);
        long requiredBytes = missing.Sum(asset =>
        {
            string partialPath = asset.DestinationPath + PartialSuffix;
            long partialLength = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
            return Math.Max(0, asset.FileSize - Math.Min(asset.FileSize, partialLength));
        });
        requiredBytes = checked(requiredBytes + 256L * 1024L * 1024L);
        if (drive.AvailableFreeSpace < requiredBytes)
        {
            throw new IOException("Недостаточно свободного места для геометрии ARC-DMA.");
        }
    }

    /// <summary>
    /// Resumes from an existing partial file when the server honours the Range request, and
    /// otherwise rewrites it from the start.
    /// </summary>
    private static async Task DownloadAssetAsync(
        HttpClient client,
        ValidatedAsset asset,
        Action<long> reportBytes,
        CancellationToken cancellationToken)
    {
        string partialPath = asset.DestinationPath + PartialSuffix;
        long partialLength = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        // A partial longer than the manifest size cannot be resumed.
        if (partialLength > asset.FileSize)
        {
            File.Delete(partialPath);
            partialLength = 0;
        }

        // A complete partial left by an earlier run is hashed and moved into place without any
        // network request.
        if (partialLength == asset.FileSize && partialLength > 0)
        {
            string partialSha256 = await ComputeSha256Async(partialPath, reportBytes, cancellationToken);
            if (partialSha256.Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Move(partialPath, asset.DestinationPath, overwrite: true);
                return;
            }

            File.Delete(partialPath);
            partialLength = 0;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, asset.DownloadUrl);
        if (partialLength > 0)
        {
            // Range "bytes=N-" asks for the rest of the file.
            request.Headers.Range = new RangeHeaderValue(partialLength, null);
        }

        using HttpResponseMessage response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // Appends only on a 206 reply. A 200 carries the whole body, so the position resets to
        // zero and FileMode.Create truncates the partial.
        bool append = partialLength > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (append)
        {
            // Content-Range must start at the partial length and state a full length equal to the
            // manifest size.
            if (response.Content.Headers.ContentRange is not { Unit: "bytes" } contentRange ||
                contentRange.From != partialLength ||
                contentRange.Length != asset.FileSize)
            {
                throw new InvalidDataException("Сервер вернул неверный диапазон дополнительного файла.");
            }
        }
        else
        {
            // Throws HttpRequestException on any non-success status.
            response.EnsureSuccessStatusCode();
            partialLength = 0;
        }

        long expectedTransferLength = asset.FileSize - partialLength;
        // Content-Length may be absent; when present it must equal the bytes still needed, for
        // example 60 for a 100-byte file with 40 already on disk.
        long? responseLength = response.Content.Headers.ContentLength;
        if (responseLength is { } length && length != expectedTransferLength)
        {
            throw new InvalidDataException("Размер дополнительного файла в ответе сервера не совпал.");
        }

        long position = partialLength;
        Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using (input)
        await using (var output = new FileStream(
            partialPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            byte[] buffer = new byte[BufferSize];
            // Reports resumed bytes at once, so progress starts at the offset.
            if (position > 0)
            {
                reportBytes(position);
            }

            try
            {
                while (true)
                {
                    int bytesRead = await input.ReadAsync(buffer, cancellationToken);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    position = checked(position + bytesRead);
                    // Aborts as soon as the stream exceeds the manifest size, before the excess is
                    // written.
                    if (position > asset.FileSize)
                    {
                        throw new InvalidDataException("Дополнительный файл превысил размер из манифеста.");
                    }

                    await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    reportBytes(position);
                }

                await output.FlushAsync(cancellationToken);
            }
            finally
            {
                // Clears the buffer whether the loop ends normally or throws.
                CryptographicOperations.ZeroMemory(buffer);
            }
        }

        // A short stream keeps the partial on disk, so the next run can resume it with a Range
        // request.
        if (position != asset.FileSize)
        {
            throw new EndOfStreamException("Загрузка дополнительного файла прервана.");
        }

        // Hashes the whole file without reporting progress. On a mismatch the partial is deleted,
        // so the next run starts from zero.
        string actualSha256 = await ComputeSha256Async(partialPath, _ => { }, cancellationToken);
        if (!actualSha256.Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partialPath);
            throw new CryptographicException("Контрольная сумма дополнительного файла не совпала.");
        }

        // The only point where the destination file is replaced.
        File.Move(partialPath, asset.DestinationPath, overwrite: true);
    }

    /// <summary>
    /// Streams the file in 1 MiB chunks and reports the cumulative byte count after each chunk. It
    /// returns lowercase hex, matching the lowercased manifest hash.
    /// </summary>
    private static async Task<string> ComputeSha256Async(
        string path,
        Action<long> reportBytes,
        CancellationToken cancellationToken)
    {
        await using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[BufferSize];
        long completed = 0;
        try
        {
            while (true)
            {
                int bytesRead = await input.ReadAsync(buffer, cancellationToken);
                if (bytesRead == 0)
                {
                    break;
                }

                hash.AppendData(buffer, 0, bytesRead);
                completed += bytesRead;
                reportBytes(completed);
            }

            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Size and hash come from the manifest rather than being recomputed. Callers must pass a
    /// FileInfo whose write time is current.
    /// </summary>
    private static AssetCacheEntry CreateCacheEntry(ValidatedAsset asset, FileInfo fileInfo)
    {
        return new AssetCacheEntry
        {
            RelativePath = asset.RelativePath,
            FileSize = asset.FileSize,
            Sha256 = asset.Sha256,
            LastWriteUtcTicks = fileInfo.LastWriteTimeUtc.Ticks
        };
    }

    /// <summary>
    /// Exactly 64 hex characters, the length of a hex-encoded 32-byte SHA-256 digest.
    /// </summary>
    private static bool IsSha256(string value)
    {
        return value.Length == 64 && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
    }
}
