/*
 * A string pair whose key and value both default to "" when absent from the JSON, never null.
 */
using Newtonsoft.Json;

namespace MeasureApi.Models;

public class KeyValueDto
{
    [JsonProperty("key")]
    [System.Text.Json.Serialization.JsonPropertyName("key")]
    public string Key { get; set; } = "";
    [JsonProperty("value")]
    [System.Text.Json.Serialization.JsonPropertyName("value")]
    public string Value { get; set; } = "";
}
