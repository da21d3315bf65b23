using MeasureApi.Models;

namespace MeasureApi.Services;

/// <summary>
/// Resolves a file upload call to their blob (webhook local files).
/// Implemented by the BiStudio API host — this plugin must never touch their local storage.
/// </summary>
public interface IWebLocalBlobUploadResolver
{
    /// <summary>
    /// Downloads the uploaded file's blob and returns the path of the local copy.
    /// </summary>
    Task<string> ResolveBlobUploadAsync(
        LocalFileConnectionSettings settings,
        string authToken,
        CancellationToken ct);
}
