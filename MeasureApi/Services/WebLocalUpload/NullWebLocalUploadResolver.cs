/*
 * Never resolves a server upload: it sets the output path to null and returns false for any id.
 */
using System.Diagnostics.CodeAnalysis;

namespace MeasureApi.Services.WebLocalUpload;

public sealed class NullWebLocalUploadResolver : IWebLocalUploadResolver
{
    public bool TryResolveServerUpload([NotNullWhen(true)] string? serverUploadId, [NotNullWhen(true)] out string? absolutePathOnServer)
    {
        absolutePathOnServer = null;
        return false;
    }
}
