/*
 * Describes one failed formula evaluation: the row and field where it failed, the message, the
 * formula text and the variable values it used. Names are set to the same camelCase keys for both
 * serializers.
 */
using Newtonsoft.Json;

using SystemTextJsonSer = System.Text.Json.Serialization;

namespace MeasureApi.Models
{
    public class FormulaErrorDto
    {
        [JsonProperty("rowIndex")]
        [SystemTextJsonSer.JsonPropertyName("rowIndex")]
        public int RowIndex { get; set; }
        [JsonProperty("fieldName")]
        [SystemTextJsonSer.JsonPropertyName("fieldName")]
        public string? FieldName { get; set; }
        [JsonProperty("error")]
        [SystemTextJsonSer.JsonPropertyName("error")]
        public string? Error { get; set; }
        [JsonProperty("formula")]
        [SystemTextJsonSer.JsonPropertyName("formula")]
        public string? Formula { get; set; }
        [JsonProperty("usedVariables")]
        [SystemTextJsonSer.JsonPropertyName("usedVariables")]
        public List<UsedVariableDto>? UsedVariables { get; set; }
    }

    /// <summary>
    /// Name defaults to an empty string rather than null, and Value is typed object so any JSON
    /// value can be carried.
    /// </summary>
    public class UsedVariableDto
    {
        [JsonProperty("value")]
        [SystemTextJsonSer.JsonPropertyName("value")]
        public object? Value { get; set; }
        [JsonProperty("name")]
        [SystemTextJsonSer.JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;
    }
}
