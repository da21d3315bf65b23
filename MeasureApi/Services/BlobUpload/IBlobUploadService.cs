/*
 * Declares the blob upload steps: getting a SAS URL for a company, cube and project, uploading row
 * dictionaries to a SAS URL, and notifying the server about a project's upload. The SAS call
 * returns a tuple whose blob key and error may be null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeasureApi.Services.BlobUpload;

public interface IBlobUploadService
{
    /// <summary>
    /// Obtém SAS URL para upload de blob
    /// </summary>
    Task<(string blobUrl, string? blobKey, string? error)> GetBlobSasUrlAsync(
        int companyId,
        int cubeId,
        int projectId,
        string authToken,
        string baseUrl);

    /// <summary>
    /// Faz upload dos dados para o blob
    /// </summary>
    Task<BlobUploadResult> UploadDataAsync(string sasUrl, List<Dictionary<string, object>> data);

    /// <summary>
    /// Notifica o servidor sobre o upload do cubo
    /// </summary>
    Task<bool> NotifyConnectorJobProcessAsync(int projectId, string authToken, string baseUrl);
}
