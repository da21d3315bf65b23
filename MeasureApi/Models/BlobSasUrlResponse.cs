using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace MeasureApi.Models;

/// <summary>
/// Resposta do endpoint POST /local-files/blob-sas-url.
/// Similar ao formato de upload_file do cubov5.
/// </summary>
public class BlobSasUrlResponse
{
    /// <summary>
    /// A missing "result" deserializes to null rather than to an empty result.
    /// </summary>
    [JsonProperty("result")]
    [JsonPropertyName("result")]
    public BlobSasUrlResult? Result { get; set; }
}

/// <summary>
/// Resultado contendo a SAS URL para download/upload do blob.
/// </summary>
public class BlobSasUrlResult
{
    /// <summary>
    /// May be null. BlobUrl, in contrast, defaults to an empty string.
    /// </summary>
    [JsonProperty("blobKey")]
    [JsonPropertyName("blobKey")]
    public string? BlobKey { get; set; }

    /// <summary>
    /// URL completa com SAS token para acesso direto ao blob no Azure Storage.
    /// </summary>
    [JsonProperty("blobUrl")]
    [JsonPropertyName("blobUrl")]
    public string BlobUrl { get; set; } = "";
}
