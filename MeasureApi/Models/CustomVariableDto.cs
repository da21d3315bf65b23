/*
 * Describes in JSON a named variable that points at data, value and group field names, with a raw
 * integer aggregation type and a list of filter groups. Both serializers read every key the same
 * way.
 */
using Newtonsoft.Json;

namespace MeasureApi.Models;

/// <summary>
/// A measure of a cube.
/// </summary>
public class CustomVariableDto
{
    [JsonProperty("id")]
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public int? Id { get; set; }
    [JsonProperty("name")]
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonProperty("dataFieldName")]
    [System.Text.Json.Serialization.JsonPropertyName("dataFieldName")]
    public string? DataFieldName { get; set; }
    [JsonProperty("valueFieldName")]
    [System.Text.Json.Serialization.JsonPropertyName("valueFieldName")]
    public string? ValueFieldName { get; set; }
    [JsonProperty("groupFieldName")]
    [System.Text.Json.Serialization.JsonPropertyName("groupFieldName")]
    public string? GroupFieldName { get; set; }
    /// <summary>
    /// Holds a raw integer, not an enum.
    /// </summary>
    [JsonProperty("aggregationType")]
    [System.Text.Json.Serialization.JsonPropertyName("aggregationType")]
    public int? AggregationType { get; set; }
    [JsonProperty("filters")]
    [System.Text.Json.Serialization.JsonPropertyName("filters")]
    public List<FilterDto>? Filters { get; set; }
}
