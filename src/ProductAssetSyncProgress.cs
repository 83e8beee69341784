/*
 * Immutable snapshot of asset sync progress: stage, bytes, current file position.
 */
namespace ObroTia.Loader;

internal sealed record ProductAssetSyncProgress(
    string Stage,
    long CompletedBytes,
    long TotalBytes,
    string RelativePath,
    int FileIndex,
    int FileCount);
