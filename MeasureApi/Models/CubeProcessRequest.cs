/*
 * Carries in one JSON body everything needed to process a cube: the cube and its connection
 * profile, options, related cubes keyed by string, filter values, the week start day, runtime
 * variables and several token and API overrides. Every member except UserContext uses paired
 * attributes for both serializers. UserContext is ignored by both, so it stays null after
 * deserialization until server code sets it.
 */
using Newtonsoft.Json;

namespace MeasureApi.Models;

/// <summary>
/// One cube to process: the cube itself, its connection profile and the per-run options.
/// </summary>
public class CubeProcessRequest
{
    /// <summary>
    /// Declared non-nullable but initialised to null!. The annotation is only a compile-time
    /// marker, so a body without "cube" still leaves this null.
    /// </summary>
    [JsonProperty("cube")]
    [System.Text.Json.Serialization.JsonPropertyName("cube")]
    public CubeDto Cube { get; set; } = null!;
    [JsonProperty("profile")]
    [System.Text.Json.Serialization.JsonPropertyName("profile")]
    public ProfileConnectionConfig? Profile { get; set; }
    [JsonProperty("options")]
    [System.Text.Json.Serialization.JsonPropertyName("options")]
    public ProcessingOptions? Options { get; set; }
    /// <summary>
    /// The dictionary keys are plain strings taken as they appear in the JSON.
    /// </summary>
    [JsonProperty("cubesWithRelationship")]
    [System.Text.Json.Serialization.JsonPropertyName("cubesWithRelationship")]
    public Dictionary<string, RelationshipCubeWithProfile>? CubesWithRelationship { get; set; }
    [JsonProperty("filteringData")]
    [System.Text.Json.Serialization.JsonPropertyName("filteringData")]
    public List<FilterCubeValue>? FilteringData { get; set; }
    [JsonProperty("weekStartDay")]
    [System.Text.Json.Serialization.JsonPropertyName("weekStartDay")]
    public EWeekStartDay? WeekStartDay { get; set; }
    [JsonProperty("runtimeVariables")]
    [System.Text.Json.Serialization.JsonPropertyName("runtimeVariables")]
    public Dictionary<string, string>? RuntimeVariables { get; set; }
    /// <summary>
    /// PreRequestToken and AuthToken are separate, independent inputs, and either may be absent.
    /// </summary>
    [JsonProperty("preRequestToken")]
    [System.Text.Json.Serialization.JsonPropertyName("preRequestToken")]
    public string? PreRequestToken { get; set; }
    [JsonProperty("authToken")]
    [System.Text.Json.Serialization.JsonPropertyName("authToken")]
    public string? AuthToken { get; set; }
    [JsonProperty("baseUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; set; }
    [JsonProperty("apiConfig")]
    [System.Text.Json.Serialization.JsonPropertyName("apiConfig")]
    public ApiConfig? ApiConfig { get; set; }
    /// <summary>
    /// Resolved on the server from the HTTP call; never read from the request JSON.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public UserContext? UserContext { get; set; }
}
