using MeasureApi.Models;

namespace MeasureApi.Services;

/// <summary>
/// Resolves a file upload call to their blob (webhook local files).
/// Implemented by the BiStudio API host — this plugin must never touch their local storage.
/// </summary>
public interface IWebLocalBlobUploadResolver
{
    /// <summary>
    /// Uploads a local file to their blob and returns the blob name.
    /// </summary>
    Task<string> ResolveBlobUploadAsync(
        LocalFileConnectionSettings settings,
        string authToken,
        CancellationToken ct);
}
