using MeasureApi.Models;
using MeasureApi.Services.BiStudioLocalFiles;

namespace MeasureApi.Services;

/// <summary>
/// Caches downloaded blobs by name and auth token for two hours, so a token reuses only a download
/// the blob service authorized for it; a hit is reused only while unexpired and the temp file still
/// exists on disk.
/// </summary>
public sealed class BlobWebLocalUploadResolver : IWebLocalBlobUploadResolver
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(2);

    private readonly IBiStudioLocalFileBlobService _blobService;
    private readonly Dictionary<(string BlobName, string? AuthToken), CachedBlob> _cache = new();

    public BlobWebLocalUploadResolver(IBiStudioLocalFileBlobService blobService)
    {
        _blobService = blobService;
    }

    public async Task<string?> ResolveBlobUploadAsync(
        LocalFileConnectionSettings settings,
        string? authToken,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.BlobName))
            return null;

        lock (_cache)
        {
            if (_cache.TryGetValue((settings.BlobName, authToken), out var cached)
                && DateTime.UtcNow <= cached.ExpiresUtc
                && File.Exists(cached.FullPath))
            {
                return cached.FullPath;
            }
        }

        // The download runs outside the lock, so two concurrent misses for one blob both download
        // and the later write wins the cache entry.
        var path = await _blobService.DownloadToTempFileAsync(settings.BlobName, authToken, ct);
        lock (_cache)
        {
            _cache[(settings.BlobName, authToken)] = new CachedBlob(path, DateTime.UtcNow.Add(CacheTtl));
        }

        return path;
    }

    private sealed record CachedBlob(string FullPath, DateTime ExpiresUtc);
}
