/*
 * Asset manifest shapes: each file's relative path, byte size, SHA-256 and download URL.
 */
namespace ObroTia.Contracts;

public sealed record LaunchAssetsResponse(string ProductId, IReadOnlyList<LaunchAssetDto> Assets);

public sealed record LaunchAssetDto(string RelativePath, long FileSize, string Sha256, string DownloadUrl);
