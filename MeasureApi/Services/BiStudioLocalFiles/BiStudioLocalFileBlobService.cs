/*
 * Handles CSV and Excel uploads. An upload is validated, the configured API is asked for a write
 * SAS, the file is streamed to that blob URL, and then the caller's earlier blob is removed.
 * Download fetches such blobs into temporary files: it uses the direct blob client when storage is
 * configured and otherwise asks the same API for a read SAS. Both SAS requests go through
 * PostForSasAsync, which unwraps the API's result envelope. Validation problems come back as a
 * failed result, while SAS and transfer failures propagate as exceptions.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MeasureApi.Services.BiStudioLocalFiles;

public sealed class BiStudioLocalFileBlobService : IBiStudioLocalFileBlobService
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes; this is compared with the caller-supplied fileSize, not
    /// with the bytes actually read from the stream.
    /// </summary>
    public const long MaxUploadBytes = 4 * 1024 * 1024;
    /// <summary>
    /// The set is case-insensitive, so "DATA.CSV" and "data.Xlsx" both match; upload rejects any
    /// other extension, and download falls back to .csv.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csv", ".xlsx", ".xls"
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IBiStudioBlobTransferClient _transferClient;
    private readonly IBiStudioLocalFileDirectBlobClient _directBlobClient;
    private readonly ILogger<BiStudioLocalFileBlobService> _logger;
    private readonly string _hubCountBaseUrl;

    public BiStudioLocalFileBlobService(
        IHttpClientFactory httpClientFactory,
        IBiStudioBlobTransferClient transferClient,
        IBiStudioLocalFileDirectBlobClient directBlobClient,
        ILogger<BiStudioLocalFileBlobService> logger,
        IConfiguration configuration)
    {
        _httpClientFactory = httpClientFactory;
        _transferClient = transferClient;
        _directBlobClient = directBlobClient;
        _logger = logger;
        // Trailing slashes are stripped so endpoint paths can be appended. A missing setting
        // becomes an empty string, which both upload validation and the SAS download path reject.
        _hubCountBaseUrl = (configuration["HubCountApi:BaseUrl"] ?? "").TrimEnd('/');
    }

    public async Task<BiStudioLocalFileUploadResult> UploadAsync(
        Stream content,
        string fileName,
        long fileSize,
        string contentType,
        string authToken,
        string? previousBlobName,
        CancellationToken ct)
    {
        // All checks run before any network call; a failure returns Success false with the message
        // instead of throwing.
        var validationError = ValidateUpload(fileName, fileSize, authToken, _hubCountBaseUrl);
        if (validationError is not null)
            return new BiStudioLocalFileUploadResult { Success = false, Error = validationError };

        // The API receives the name, size and content type and returns the blob name and URL to
        // use, so the stored name comes from the API, not from fileName.
        var sas = await RequestUploadSasAsync(
            fileName, fileSize, contentType, authToken, _hubCountBaseUrl, ct);

        await _transferClient.UploadAsync(sas.BlobUrl, content, contentType, ct);

        // The old blob is deleted only after the new upload finished. It is skipped when the API
        // returned the same name (compared case-insensitively), because deleting it would remove
        // the file just written.
        if (!string.IsNullOrWhiteSpace(previousBlobName) &&
            !string.Equals(previousBlobName, sas.BlobName, StringComparison.OrdinalIgnoreCase))
        {
            await TryDeletePreviousAsync(previousBlobName, authToken, _hubCountBaseUrl, ct);
        }

        // UploadId is a new GUID on every call. FileType is the lower-cased extension without its
        // dot; for example, "Report.XLSX" gives "xlsx".
        return new BiStudioLocalFileUploadResult
        {
            Success = true,
            UploadId = Guid.NewGuid(),
            BlobName = sas.BlobName,
            FileName = fileName,
            FileType = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant()
        };
    }

    public async Task<string> DownloadToTempFileAsync(string blobName, string authToken, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(blobName))
            throw new InvalidOperationException("Blob não informado.");

        // A missing or unsupported extension becomes .csv, so "abc.txt" is saved as a .csv temp
        // file.
        var extension = Path.GetExtension(blobName);
        if (string.IsNullOrWhiteSpace(extension) || !SupportedExtensions.Contains(extension))
            extension = ".csv";

        // Each download gets a unique GUID file name under a shared subfolder of the system temp
        // path; nothing here deletes the file later.
        var filePath = Path.Combine(
            Path.GetTempPath(),
            "hubcount-web-uploads",
            $"{Guid.NewGuid():N}{extension}");

        var directory = Path.GetDirectoryName(filePath)!;
        // CreateDirectory does nothing when the folder already exists, so repeated downloads can
        // reuse it.
        Directory.CreateDirectory(directory);

        // Direct storage access wins when it is configured; the token and base URL are then
        // neither checked nor used.
        if (_directBlobClient.IsConfigured)
        {
            await _directBlobClient.DownloadToFileAsync(blobName, filePath, ct);
            return filePath;
        }

        if (string.IsNullOrWhiteSpace(authToken))
            throw new InvalidOperationException("Token HubCount não informado.");

        if (string.IsNullOrWhiteSpace(_hubCountBaseUrl))
            throw new InvalidOperationException("URL da API HubCount não configurada.");

        var sas = await RequestReadSasAsync(blobName, authToken, _hubCountBaseUrl, ct);
        await _transferClient.DownloadToFileAsync(sas.BlobUrl, filePath, ct);
        return filePath;
    }

    /// <summary>
    /// Returns the message of the first failing rule, or null. The order matters: an oversized file
    /// is reported before a missing token or a bad extension. With MaxUploadBytes, the size message
    /// reads 4 MB.
    /// </summary>
    private static string? ValidateUpload(string fileName, long fileSize, string authToken, string hubCountBaseUrl)
    {
        if (fileSize > MaxUploadBytes)
            return $"Arquivo excede o limite de {MaxUploadBytes / 1024 / 1024} MB";

        if (string.IsNullOrWhiteSpace(authToken))
            return "Token HubCount não informado.";

        if (string.IsNullOrWhiteSpace(hubCountBaseUrl))
            return "URL da API HubCount não configurada.";

        var extension = Path.GetExtension(fileName);
        if (string.IsNullOrWhiteSpace(extension))
            return "Extensão do arquivo não identificada";

        if (!SupportedExtensions.Contains(extension))
            return "Tipo de arquivo não suportado. Use CSV ou Excel.";

        return null;
    }

    private async Task<BlobSasResponse> RequestUploadSasAsync(
        string fileName,
        long fileSize,
        string contentType,
        string authToken,
        string hubCountBaseUrl,
        CancellationToken ct)
    {
        var url = $"{hubCountBaseUrl.TrimEnd('/')}/api/services/app/generalBusinessIntegrator/GenerateBiStudioLocalFileUploadSas";
        var body = new { fileName, fileSize, contentType };
        return await PostForSasAsync(url, body, authToken, ct);
    }

    private async Task<BlobSasResponse> RequestReadSasAsync(
        string blobName,
        string authToken,
        string hubCountBaseUrl,
        CancellationToken ct)
    {
        var url = $"{hubCountBaseUrl.TrimEnd('/')}/api/services/app/generalBusinessIntegrator/GetBiStudioLocalFileReadSas";
        var body = new { blobName };
        return await PostForSasAsync(url, body, authToken, ct);
    }

    /// <summary>
    /// Posts the body as JSON with a bearer token through the "ApiClient" named client and expects
    /// the SAS under a top-level result property. A non-success status throws with the status code
    /// and the raw response body.
    /// </summary>
    private async Task<BlobSasResponse> PostForSasAsync(
        string url,
        object body,
        string authToken,
        CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient("ApiClient");
        var json = JsonConvert.SerializeObject(body);
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        request.Headers.Add("Authorization", $"Bearer {authToken}");

        using var response = await client.SendAsync(request, ct);
        var responseBody = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Falha ao obter SAS: HTTP {(int)response.StatusCode}: {responseBody}");
        }

        // Only the template's shape is used. Newtonsoft matches property names case-insensitively,
        // so "blobUrl" and "blobName" in the response fill BlobSasResponse.
        var wrapper = JsonConvert.DeserializeAnonymousType(
            responseBody,
            new { result = new BlobSasResponse() });

        if (wrapper?.result is null || string.IsNullOrWhiteSpace(wrapper.result.BlobUrl))
            throw new InvalidOperationException("Resposta inválida ao obter SAS.");

        return wrapper.result;
    }

    /// <summary>
    /// Cleanup is best effort: an HTTP failure or any exception, including cancellation, is logged
    /// as a warning and swallowed, so a finished upload is never reported as failed because of it.
    /// </summary>
    private async Task TryDeletePreviousAsync(
        string previousBlobName,
        string authToken,
        string hubCountBaseUrl,
        CancellationToken ct)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("ApiClient");
            var url = $"{hubCountBaseUrl.TrimEnd('/')}/api/services/app/generalBusinessIntegrator/DeleteBiStudioLocalFileBlob";
            var body = new { blobName = previousBlobName };
            var json = JsonConvert.SerializeObject(body);
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Authorization", $"Bearer {authToken}");

            using var response = await client.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(ct);
                _logger.LogWarning(
                    "Falha ao excluir blob antigo {BlobName}: HTTP {Status} - {Error}",
                    previousBlobName,
                    response.StatusCode,
                    error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao excluir blob antigo {BlobName}", previousBlobName);
        }
    }

    /// <summary>
    /// The string properties default to empty, so a field missing from the response leaves empty
    /// text; an empty BlobUrl is rejected in PostForSasAsync.
    /// </summary>
    private sealed class BlobSasResponse
    {
        public string BlobName { get; set; } = "";
        public string BlobUrl { get; set; } = "";
        public DateTimeOffset ExpiresOn { get; set; }
    }
}
