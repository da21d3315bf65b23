/*
 * Moves blob content over shared access signature URLs; each call builds a new BlobClient from the
 * SAS URL alone, so that URL must carry both the blob address and its access grant.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

namespace MeasureApi.Services.BiStudioLocalFiles;

public sealed class BiStudioBlobTransferClient : IBiStudioBlobTransferClient
{
    public async Task UploadAsync(string sasUrl, Stream content, string contentType, CancellationToken ct)
    {
        var client = new BlobClient(new Uri(sasUrl));
        // The given content type is stored as the blob's HTTP content type header.
        await client.UploadAsync(content, new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders { ContentType = contentType }
        }, cancellationToken: ct);
    }

    public async Task DownloadToFileAsync(string sasUrl, string destinationPath, CancellationToken ct)
    {
        var client = new BlobClient(new Uri(sasUrl));
        await client.DownloadToAsync(destinationPath, ct);
    }
}
