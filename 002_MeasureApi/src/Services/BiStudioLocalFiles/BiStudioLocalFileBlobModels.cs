namespace MeasureApi.Services.BiStudioLocalFiles;

public interface IBiStudioBlobTransferClient
{
    Task UploadAsync(string sasUrl, Stream content, string contentType, CancellationToken ct);
    Task DownloadToFileAsync(string sasUrl, string destinationPath, CancellationToken ct);
}

public interface IBiStudioLocalFileBlobService
{
    Task<BiStudioLocalFileUploadResult> UploadAsync(
        Stream content,
        string fileName,
        long fileSize,
        string contentType,
        string authToken,
        string? previousBlobName,
        CancellationToken ct);

    Task<string> DownloadToTempFileAsync(string blobName, string authToken, CancellationToken ct);
}

public interface IBiStudioLocalFileDirectBlobClient
{
    bool IsConfigured { get; }
    Task DownloadToFileAsync(string blobName, string destinationPath, CancellationToken ct);
}

public sealed class BiStudioLocalFileUploadResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public Guid? UploadId { get; set; }
    public string? BlobName { get; set; }
    public string? FileName { get; set; }
    public string? FileType { get; set; }
}
