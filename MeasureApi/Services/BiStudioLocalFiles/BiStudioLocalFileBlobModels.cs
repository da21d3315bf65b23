/*
 * Holds the outcome of a local file upload: Success with Error when rejected, or the stored blob
 * name and file details when accepted.
 */
namespace MeasureApi.Services.BiStudioLocalFiles;

public sealed class BiStudioLocalFileUploadResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public Guid? UploadId { get; set; }
    public string? BlobName { get; set; }
    public string? FileName { get; set; }
    public string? FileType { get; set; }
}
