/*
 * Reads webhook payload blobs for a token and cube, either with a storage connection string or
 * with a container SAS obtained from the backend API. GetContainerAsync picks the mode and returns
 * a container client plus the prefix that blob names must start with; the download methods enforce
 * that prefix. In backend mode, SAS results are cached per token and cube and shared by all calls
 * on this instance. Blobs are returned as text, and gzipped ones are decompressed first.
 */
using System.Collections.Concurrent;
using System.Text;
using Azure.Storage.Blobs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MeasureApi.Services.BiStudioWebhook;

public class BiStudioWebhookStorageServiceAdapter : IBiStudioWebhookStorageService
{
    private const string ContainerName = "bi-studio-webhooks";
    /// <summary>
    /// A cached SAS is replaced once this many minutes or fewer remain before it expires.
    /// </summary>
    private const int _sasRefreshMinutesBeforeExpiry = 5;

    /// <summary>
    /// Keyed by (token, cubeId), where a null token is a valid key part. Entries are only added or
    /// overwritten, never removed.
    /// </summary>
    private readonly ConcurrentDictionary<(string?, int), CachedSas> _sasCache = new();
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<BiStudioWebhookStorageServiceAdapter> _logger;
    private readonly string? _storageConnectionString;

    public BiStudioWebhookStorageServiceAdapter(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<BiStudioWebhookStorageServiceAdapter> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _storageConnectionString = configuration["AppConfiguration:AzureBlobStorageCN"];
    }

    private async Task<(BlobContainerClient container, string prefix)> GetContainerAsync(string? token, int cubeId, string? authToken, string? baseUrl)
    {
        // Modo direto: credenciais de Storage locais
        if (!string.IsNullOrWhiteSpace(_storageConnectionString))
        {
            var container = new BlobContainerClient(_storageConnectionString, ContainerName);
            // In direct mode the prefix is built locally; for example, token "abc" and cube 7 give
            // "abc/7/".
            return (container, BuildPrefix(token, cubeId));
        }

        // Modo backend: obtém SAS via backend
        var cacheKey = (token, cubeId);
        if (_sasCache.TryGetValue(cacheKey, out var cached))
        {
            // Reutiliza o cache, se ainda for válido, caso contrário, obtém um novo
            if (cached.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(_sasRefreshMinutesBeforeExpiry))
            {
                var containerClient = new BlobContainerClient(new Uri(cached.SasUri));
                return (containerClient, cached.Prefix);
            }
        }

        var fresh = await FetchSasFromBackendAsync(token, cubeId, authToken, baseUrl);
        _sasCache[cacheKey] = fresh;

        var newContainerClient = new BlobContainerClient(new Uri(fresh.SasUri));
        return (newContainerClient, fresh.Prefix);
    }

    private static string BuildPrefix(string? token, int cubeId) => $"{token}/{cubeId}/";

    private async Task<CachedSas> FetchSasFromBackendAsync(string? token, int cubeId, string? authToken, string? baseUrl)
    {
        // These values are checked only when no usable cached SAS exists, so a call that hits a
        // fresh cache entry succeeds without them.
        if (string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("AuthToken and BaseUrl are required for Webhook source without direct storage configuration");
        }

        var client = _httpClientFactory.CreateClient("ApiClient");

        var body = new { token, cubeId };
        var json = JsonConvert.SerializeObject(body);

        var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl.TrimEnd('/')}/api/services/app/generalBusinessIntegrator/GetWebhookContainerSasUri")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        request.Headers.Add("Authorization", $"Bearer {authToken}");

        var response = await client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError("Erro ao obter SAS para webhook: HTTP {Status} - {Error}", response.StatusCode, error);
            throw new InvalidOperationException($"Falha ao obter SAS URI para webhook: HTTP {(int)response.StatusCode}");
        }

        var responseBody = await response.Content.ReadAsStringAsync();
        // The backend supplies the prefix and the expiry. A missing expiresOn stays at
        // DateTimeOffset.MinValue, so that entry counts as expired on the next call.
        var wrapper = JsonConvert.DeserializeAnonymousType(
            responseBody,
            new { result = new { sasUri = "", prefix = "", expiresOn = DateTimeOffset.MinValue } });

        if (wrapper?.result is null || string.IsNullOrEmpty(wrapper.result.sasUri))
        {
            throw new InvalidOperationException("Resposta inválida ao obter SAS URI para webhook.");
        }

        return new CachedSas(wrapper.result.sasUri, wrapper.result.prefix, wrapper.result.expiresOn);
    }

    public async Task<string?> DownloadWebhookFileAsync(string? token, int cubeId, string blobName, string? authToken, string? baseUrl)
    {
        var (container, prefix) = await GetContainerAsync(token, cubeId, authToken, baseUrl);

        // A name outside the token and cube prefix is rejected before any request is sent to
        // storage.
        if (string.IsNullOrWhiteSpace(blobName) || !blobName.StartsWith(prefix))
        {
            throw new ArgumentException("Blob inválido para o cubo informado.");
        }

        var blobClient = container.GetBlobClient(blobName);
        // A missing blob throws FileNotFoundException rather than returning null.
        if (!await blobClient.ExistsAsync())
        {
            throw new FileNotFoundException("Arquivo não encontrado no Blob Storage.");
        }

        // The whole blob is buffered in memory, and GetBuffer reads its first bytes without
        // copying them.
        using var ms = new MemoryStream();
        await blobClient.DownloadToAsync(ms);
        ms.Position = 0;
        // 0x1F 0x8B are the gzip header bytes; they are checked here, while the blob is still
        // bytes, and a gzipped blob is decompressed before it is read as text.
        var isGzip = ms.Length >= 2 && ms.GetBuffer()[0] == 0x1F && ms.GetBuffer()[1] == 0x8B;
        using var sr = new StreamReader(isGzip ? new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress) : ms);
        return await sr.ReadToEndAsync();
    }

    /// <summary>
    /// Lists every blob under the prefix and keeps the one with the latest LastModified. Blobs
    /// without that value count as DateTimeOffset.MinValue, and on a tie the first one listed
    /// stays. Returns null when the prefix has no blobs.
    /// </summary>
    public async Task<string?> DownloadLatestWebhookFileAsync(string? token, int cubeId, string? authToken, string? baseUrl)
    {
        var (container, prefix) = await GetContainerAsync(token, cubeId, authToken, baseUrl);

        Azure.Storage.Blobs.Models.BlobItem? latest = null;
        await foreach (var blob in container.GetBlobsAsync(prefix: prefix))
        {
            if (latest is null || (blob.Properties.LastModified ?? DateTimeOffset.MinValue) > (latest.Properties.LastModified ?? DateTimeOffset.MinValue))
            {
                latest = blob;
            }
        }

        if (latest is null)
        {
            return null;
        }

        // The download resolves the container again, from configuration or the cache, and checks
        // the prefix again.
        return await DownloadWebhookFileAsync(token, cubeId, latest.Name, authToken, baseUrl);
    }

    /// <summary>
    /// Holds the container SAS URI, the prefix the backend assigned, and the SAS expiry.
    /// </summary>
    private record CachedSas(string SasUri, string Prefix, DateTimeOffset ExpiresOn);
}
