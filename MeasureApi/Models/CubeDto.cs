/*
 * Describes a cube in JSON. Paired attributes give every property the same key under both
 * Newtonsoft.Json and System.Text.Json, so either serializer reads and writes identical JSON.
 * Every member is nullable, so missing keys deserialize to null rather than failing. Type holds a
 * raw integer rather than the enum it refers to.
 */
using Newtonsoft.Json;

namespace MeasureApi.Models;

public class CubeDto
{
    /// <summary>
    /// Each serializer reads only its own attribute, so changing one name of a pair without the
    /// other makes the two libraries disagree on the JSON key.
    /// </summary>
    [JsonProperty("id")]
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public int? Id { get; set; }
    [JsonProperty("name")]
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }
    /// <summary>
    /// A <see cref="ConnectionType"/> number.
    /// </summary>
    [JsonProperty("type")]
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public int? Type { get; set; }
    [JsonProperty("query")]
    [System.Text.Json.Serialization.JsonPropertyName("query")]
    public string? Query { get; set; }
    [JsonProperty("generalBusinessIntegratorCubeFields")]
    [System.Text.Json.Serialization.JsonPropertyName("generalBusinessIntegratorCubeFields")]
    public List<CubeFieldDto>? GeneralBusinessIntegratorCubeFields { get; set; }
    [JsonProperty("generalBusinessIntegratorCubeSheet")]
    [System.Text.Json.Serialization.JsonPropertyName("generalBusinessIntegratorCubeSheet")]
    public CubeSheetDto? GeneralBusinessIntegratorCubeSheet { get; set; }
    [JsonProperty("generalBusinessIntegratorEndpoint")]
    [System.Text.Json.Serialization.JsonPropertyName("generalBusinessIntegratorEndpoint")]
    public EndpointDto? GeneralBusinessIntegratorEndpoint { get; set; }
    /// <summary>
    /// The cube's measures.
    /// </summary>
    [JsonProperty("generalBusinessConnectorConfigCustomVariables")]
    [System.Text.Json.Serialization.JsonPropertyName("generalBusinessConnectorConfigCustomVariables")]
    public List<CustomVariableDto>? GeneralBusinessConnectorConfigCustomVariables { get; set; }
}
