/*
 * Holds one field description found in an API response body, shaped for JSON transport. Each
 * property carries both a Newtonsoft.Json and a System.Text.Json name attribute, so either
 * serializer reads and writes the same camelCase keys.
 */
using Newtonsoft.Json;

namespace MeasureApi.Services.Api;

/// <summary>
/// A field found in an API response body by <see cref="IApiResponseFieldExtractor"/>.
/// </summary>
public class ApiExtractedFieldDto
{
    /// <summary>
    /// String properties start as empty strings rather than null, so a new instance has no null
    /// text unless a caller or a JSON payload sets null explicitly.
    /// </summary>
    [JsonProperty("id")]
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = "";
    [JsonProperty("name")]
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonProperty("userFriendlyName")]
    [System.Text.Json.Serialization.JsonPropertyName("userFriendlyName")]
    public string UserFriendlyName { get; set; } = "";
    [JsonProperty("description")]
    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public string Description { get; set; } = "";
    [JsonProperty("fieldType")]
    [System.Text.Json.Serialization.JsonPropertyName("fieldType")]
    public string FieldType { get; set; } = "";
    [JsonProperty("fieldValueType")]
    [System.Text.Json.Serialization.JsonPropertyName("fieldValueType")]
    public string FieldValueType { get; set; } = "";
    [JsonProperty("fieldCommonType")]
    [System.Text.Json.Serialization.JsonPropertyName("fieldCommonType")]
    public string FieldCommonType { get; set; } = "";
    /// <summary>
    /// Both flags are false when their keys are missing from the JSON.
    /// </summary>
    [JsonProperty("isHidden")]
    [System.Text.Json.Serialization.JsonPropertyName("isHidden")]
    public bool IsHidden { get; set; }
    [JsonProperty("isSelected")]
    [System.Text.Json.Serialization.JsonPropertyName("isSelected")]
    public bool IsSelected { get; set; }
}
