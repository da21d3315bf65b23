/*
 * Describes in JSON how to call one API endpoint, which /send hands to the configured-request
 * service as is. Method and BodyFormat use string-enum converters for both serializers, so they
 * appear as member names rather than numbers. Header and parameter lists go through custom
 * key-value converters, one per library. Everything is nullable, so a partial endpoint
 * deserializes without error.
 */
using Newtonsoft.Json;

namespace MeasureApi.Models;

/// <summary>
/// One API endpoint of a connection: path, method, paging and payload.
/// </summary>
public class EndpointDto
{
    [JsonProperty("id")]
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public int? Id { get; set; }
    [JsonProperty("baseUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; set; }
    [JsonProperty("urlPath")]
    [System.Text.Json.Serialization.JsonPropertyName("urlPath")]
    public string? UrlPath { get; set; }
    /// <summary>
    /// Because of the converters, a numeric method value in JSON is written back as the member
    /// name.
    /// </summary>
    [JsonProperty("method")]
    [System.Text.Json.Serialization.JsonPropertyName("method")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public ApiHttpMethod? Method { get; set; }
    [JsonProperty("dontUseGlobalBaseUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("dontUseGlobalBaseUrl")]
    public bool? DontUseGlobalBaseUrl { get; set; }
    /// <summary>
    /// /send applies this path to a successful response body to produce ExtractedFields.
    /// </summary>
    [JsonProperty("dataExtractionPath")]
    [System.Text.Json.Serialization.JsonPropertyName("dataExtractionPath")]
    public string? DataExtractionPath { get; set; }
    [JsonProperty("maxRequestsPerMinute")]
    [System.Text.Json.Serialization.JsonPropertyName("maxRequestsPerMinute")]
    public int? MaxRequestsPerMinute { get; set; }
    [JsonProperty("paginationSettings")]
    [System.Text.Json.Serialization.JsonPropertyName("paginationSettings")]
    public PaginationSettingsDto? PaginationSettings { get; set; }
    [JsonProperty("payloadSettings")]
    [System.Text.Json.Serialization.JsonPropertyName("payloadSettings")]
    public EndpointPayloadSettingsDto? PayloadSettings { get; set; }
}

public class EndpointPayloadSettingsDto
{
    [JsonProperty("bodyFormat")]
    [System.Text.Json.Serialization.JsonPropertyName("bodyFormat")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public BodyFormat? BodyFormat { get; set; }
    /// <summary>
    /// Both libraries have a converter here, and the two must keep accepting the same JSON for
    /// headers; Params below follows the same rule.
    /// </summary>
    [JsonProperty("headers")]
    [System.Text.Json.Serialization.JsonPropertyName("headers")]
    [JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? Headers { get; set; }
    [JsonProperty("params")]
    [System.Text.Json.Serialization.JsonPropertyName("params")]
    [JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? Params { get; set; }
    /// <summary>
    /// The body is a raw string, stored exactly as sent.
    /// </summary>
    [JsonProperty("body")]
    [System.Text.Json.Serialization.JsonPropertyName("body")]
    public string? Body { get; set; }
}
