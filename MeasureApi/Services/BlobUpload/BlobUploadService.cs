/*
 * Publishes processed cube rows through a back-end service and Azure Blob Storage.
 * GetBlobSasUrlAsync asks the back end for a blob URL and key. UploadDataAsync writes the rows as
 * gzip-compressed JSON lines to a temporary file and uploads that file to the URL.
 * NotifyConnectorJobProcessAsync then tells the back end that the upload for the project is
 * finished. Both back-end calls use the same named HTTP client and send the caller's token as a
 * Bearer header. Every method logs its failures and returns them as values instead of throwing.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;
using MeasureApi.Models;

namespace MeasureApi.Services.BlobUpload;

/// <summary>
/// Serviço para gerenciar upload de dados processados para Azure Blob Storage
/// Usa streaming para minimizar uso de memória
/// </summary>
public class BlobUploadService : IBlobUploadService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<BlobUploadService> _logger;

    public BlobUploadService(
        IHttpClientFactory httpClientFactory,
        ILogger<BlobUploadService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns a tuple instead of throwing. On success it gives the URL and key with a null error.
    /// On any failure it gives an empty URL, a null key and an error message, so callers must test
    /// error rather than blobUrl for null.
    /// </summary>
    public async Task<(string blobUrl, string? blobKey, string? error)> GetBlobSasUrlAsync(
        int companyId,
        int cubeId,
        int projectId,
        string authToken,
        string baseUrl)
    {
        try
        {
            var httpClient = _httpClientFactory.CreateClient("ApiClient");
            var requestBody = new
            {
                companyId = companyId,
                cubeId = cubeId,
                projectId = projectId
            };

            // A trailing slash on baseUrl is dropped so the path joins with exactly one slash. If
            // baseUrl is null, only the relative path remains.
            var request = new HttpRequestMessage(HttpMethod.Post,
                $"{baseUrl?.TrimEnd('/')}/api/services/app/generalBusinessIntegrator/GenerateAzureForCubeBlobKey")
            {
                Content = new StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(requestBody),
                    Encoding.UTF8,
                    "application/json")
            };
            request.Headers.Add("Authorization", $"Bearer {authToken}");

            var response = await httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Erro ao obter URL SAS: HTTP {StatusCode} - {Error}", response.StatusCode, error);
                // Both the status and the raw response body go into the error text, so the caller
                // sees the server's own reason.
                return (string.Empty, null, $"HTTP {response.StatusCode}: {error}");
            }

            var sasResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<BlobSasUrlResponse>(
                await response.Content.ReadAsStringAsync());

            // A reply with no Result object, or an empty body that deserializes to null, is
            // reported here. A body that is not valid JSON throws instead and ends up in the catch
            // below.
            if (sasResponse?.Result == null)
            {
                return (string.Empty, null, "Resposta inválida do servidor");
            }



            return (sasResponse.Result.BlobUrl, sasResponse.Result.BlobKey, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao obter URL SAS para cubo {CubeId}", cubeId);
            return (string.Empty, null, ex.Message);
        }
    }

    /// <summary>
    /// Faz upload dos dados processados para Azure Blob usando streaming e compressão GZIP
    /// </summary>
    public async Task<BlobUploadResult> UploadDataAsync(
        string sasUrl,
        List<Dictionary<string, object>> data)
    {
        // The outer try turns every failure into a failed BlobUploadResult: a null data list
        // (data.Count throws), a malformed SAS URL, a compression error or an upload error.
        // BlobKey is never filled in by this method.
        try
        {
            _logger.LogInformation(
                "Iniciando upload de {RowCount} linhas para Azure Blob",
                data.Count);

            // Criar arquivo temporário para processar em streaming sem estourar RAM
            var tempFilePath = Path.Combine(
                Path.GetTempPath(),
                $"cube_data_{Guid.NewGuid()}.json.gz");

            // This inner try/finally removes the temporary file whether compression or upload
            // failed. The outer catch then reports the error.
            try
            {
                // Comprimir e salvar em arquivo temporário (streaming, sem estourar RAM)
                await CompressDataToFileAsync(data, tempFilePath);

                // Fazer upload do arquivo usando streaming
                var blobClient = new BlobClient(new Uri(sasUrl));

                // The file is opened for reading only after CompressDataToFileAsync has returned.
                // By then its streams are disposed and the gzip trailer is written, so the upload
                // sees a complete archive.
                await using var fileStream = File.OpenRead(tempFilePath);
                // overwrite: true replaces any blob already at this URL instead of failing.
                await blobClient.UploadAsync(fileStream, overwrite: true);

                _logger.LogInformation("Upload concluído com sucesso");

                return new BlobUploadResult { Success = true };
            }
            finally
            {
                // Sempre remover o arquivo temporário, sucesso ou falha
                if (File.Exists(tempFilePath))
                {
                    // A failed delete is only logged as a warning, so cleanup problems never
                    // change the upload result.
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch (Exception deleteEx)
                    {
                        _logger.LogWarning(deleteEx, "Falha ao remover arquivo temporário: {Path}", tempFilePath);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao fazer upload para Azure Blob");
            return new BlobUploadResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Notifica que o upload do Blob foi finalizado para um projeto
    /// </summary>
    public async Task<bool> NotifyConnectorJobProcessAsync(
        int projectId,
        string authToken,
        string baseUrl)
    {
        // Returns true only when the back end answers with a success status. A non-success status
        // is logged as a warning and an exception as an error, and both return false.
        try
        {
            var httpClient = _httpClientFactory.CreateClient("ApiClient");
            var requestBody = new { projectId = projectId };

            var request = new HttpRequestMessage(HttpMethod.Post,
                $"{baseUrl?.TrimEnd('/')}/api/services/app/generalBusinessIntegrator/ScheduleConnectorJobProcess")
            {
                Content = new StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(requestBody),
                    Encoding.UTF8,
                    "application/json")
            };
            request.Headers.Add("Authorization", $"Bearer {authToken}");

            var response = await httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogWarning(
                    "Erro ao notificar processamento do conector {ProjectId}: {Error}",
                    projectId,
                    error);
                return false;
            }

            _logger.LogInformation(
                "Notificação de processamento enviada para projeto {ProjectId}",
                projectId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao notificar processamento do conector {ProjectId}", projectId);
            return false;
        }
    }

    /// <summary>
    /// Serializes each row separately and writes it as one line of JSON into a gzip stream on disk,
    /// so only one row's JSON text is held in memory at a time. For example, two rows produce two
    /// newline-terminated objects. File.Create overwrites any existing file at outputPath. The
    /// using declarations dispose in reverse order: the writer flushes into the gzip stream, the
    /// gzip stream writes its trailer, and then the file closes.
    /// </summary>
    private async Task CompressDataToFileAsync(
        List<Dictionary<string, object>> data,
        string outputPath)
    {
        await using var fileStream = File.Create(outputPath);
        await using var gzipStream = new System.IO.Compression.GZipStream(
            fileStream,
            System.IO.Compression.CompressionLevel.Optimal);
        await using var writer = new StreamWriter(gzipStream, Encoding.UTF8);

        foreach (var item in data)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(item);
            await writer.WriteLineAsync(json);
        }
    }
}

/// <summary>
/// Outcome of UploadDataAsync. Error holds the exception message when Success is false.
/// </summary>
public class BlobUploadResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? BlobKey { get; set; }
}
