using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace ObroTia.Loader;

/// <summary>
/// CompletedBytes is measured against TotalBytes, FileIndex against FileCount.
/// </summary>
internal sealed record ProductAssetSyncProgress(
    string Stage,
    long CompletedBytes,
    long TotalBytes,
    string RelativePath,
    int FileIndex,
    int FileCount);
