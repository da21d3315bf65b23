/*
 * Holds one variable's measured result: its id, name and value, an optional report period, numeric
 * maps per category, and raw rows. The aliases at the top make the unqualified JsonProperty and
 * JsonConverter attributes Newtonsoft's, so every System.Text.Json attribute needs its prefix.
 */
using Newtonsoft.Json;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;
using JsonConverterAttribute = Newtonsoft.Json.JsonConverterAttribute;
using JsonConverter = Newtonsoft.Json.JsonConverter;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using JsonWriter = Newtonsoft.Json.JsonWriter;
using JsonReader = Newtonsoft.Json.JsonReader;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

using SystemTextJson    = System.Text.Json;
using SystemTextJsonSer = System.Text.Json.Serialization;

namespace MeasureApi.Models
{
    /// <summary>
    /// Id and Name are sent as variableId and variableName by both serializers; the other
    /// properties keep their own names.
    /// </summary>
    public class MeasureDataDto
    {
        // Variable attributes
        [JsonProperty("variableId")]
        [SystemTextJsonSer.JsonPropertyName("variableId")]
        public int Id { get; set; }

        [JsonProperty("variableName")]
        [SystemTextJsonSer.JsonPropertyName("variableName")]
        public string? Name { get; set; }

        /// <summary>
        /// Typed object, so System.Text.Json binds incoming values as JsonElement while Newtonsoft
        /// produces JToken values.
        /// </summary>
        public object? Value { get; set; }

        // Period and category organization

        [JsonConverter(typeof(NewtonsoftNumberEnumConverterNullable<EReportPeriod>))]
        [SystemTextJsonSer.JsonConverter(typeof(JsonNumberEnumConverterNullable<EReportPeriod>))]
        public EReportPeriod? Period { get; set; }

        /// <summary>
        /// Each outer key maps to numbers whose keys stay sorted by the default string comparer.
        /// </summary>
        public Dictionary<string, SortedDictionary<string, double>>? Categories { get; set; }

        // Raw measurement data

        public List<object>? VariableRawData { get; set; }
    }
}
