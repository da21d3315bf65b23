/*
 * Reads blobs from a fixed container with a storage connection string from configuration, without
 * any SAS request. IsConfigured tells callers whether this path can be used, and
 * DownloadToFileAsync refuses to run without it.
 */
using Azure.Storage.Blobs;
using Microsoft.Extensions.Configuration;

namespace MeasureApi.Services.BiStudioLocalFiles;

public sealed class BiStudioLocalFileDirectBlobClient : IBiStudioLocalFileDirectBlobClient
{
    private const string ContainerName = "bi-studio-local-files";
    private readonly string? _storageConnectionString;

    public BiStudioLocalFileDirectBlobClient(IConfiguration configuration)
    {
        _storageConnectionString = configuration["AppConfiguration:AzureBlobStorageCN"];
    }

    /// <summary>
    /// A whitespace-only setting counts as not configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_storageConnectionString);

    public async Task DownloadToFileAsync(string blobName, string destinationPath, CancellationToken ct)
    {
        if (!IsConfigured)
            throw new InvalidOperationException("Conexão direta com o Blob Storage não configurada.");

        // The container client is built on each call, and the blob name is used exactly as given.
        var container = new BlobContainerClient(_storageConnectionString, ContainerName);
        var blob = container.GetBlobClient(blobName);
        await blob.DownloadToAsync(destinationPath, ct);
    }
}
