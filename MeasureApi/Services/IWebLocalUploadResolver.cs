using System.Diagnostics.CodeAnalysis;

namespace MeasureApi.Services;

/// <summary>
/// Resolves a serverUploadId to an absolute host path when the BiStudio API happens
/// to be co-located with the measure-api. Returns false when the host is not co-located
/// or does not have a FileConnection uploads root, so the caller can return a structured error.
/// </summary>
public interface IWebLocalUploadResolver
{
    /// <summary>
    /// When it returns true, both the id and the resolved path are non-null.
    /// </summary>
    bool TryResolveServerUpload([NotNullWhen(true)] string serverUploadId, [NotNullWhen(true)] out string? absolutePathOnServer);
}
