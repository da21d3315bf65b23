/*
 * Reads a list of key/value pairs from either an array of key/value objects or a plain JSON
 * object, and always writes it back as an array. Both input shapes therefore end up as one List of
 * KeyValueDto, and a round trip turns the object form into the array form.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeasureApi.Models;

public class KeyValueListNewtonsoftConverter : JsonConverter<List<KeyValueDto>>
{
    public override List<KeyValueDto>? ReadJson(JsonReader reader, Type objectType, List<KeyValueDto>? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // A JSON null stays null rather than becoming an empty list.
        if (reader.TokenType == JsonToken.Null) return null;
        var list = new List<KeyValueDto>();

        if (reader.TokenType == JsonToken.StartArray)
        {
            foreach (var token in JArray.Load(reader))
            {
                // Array elements that are not objects are skipped. Lowercase "key"/"value" win
                // over "Key"/"Value", and a missing value becomes an empty string.
                if (token is not JObject element) continue;
                var key = (element["key"] ?? element["Key"])?.ToString() ?? "";
                var value = (element["value"] ?? element["Value"])?.ToString() ?? "";
                // Entries with a missing or empty key are dropped, so [{"value":"x"}] adds
                // nothing.
                if (!string.IsNullOrEmpty(key)) list.Add(new KeyValueDto { Key = key, Value = value });
            }
        }
        else if (reader.TokenType == JsonToken.StartObject)
        {
            // In the object form each property becomes one entry, so {"a":1} gives Key "a" and
            // Value "1".
            foreach (var prop in JObject.Load(reader).Properties())
                list.Add(new KeyValueDto { Key = prop.Name, Value = prop.Value?.ToString() ?? "" });
        }

        // An empty result reads as null. This covers an empty array, an array whose entries were
        // all dropped, and any other token type.
        return list.Count > 0 ? list : null;
    }

    public override void WriteJson(JsonWriter writer, List<KeyValueDto>? value, JsonSerializer serializer)
    {
        if (value == null) { writer.WriteNull(); return; }
        writer.WriteStartArray();
        foreach (var kv in value)
        {
            writer.WriteStartObject();
            // Names are written in lowercase whatever casing was read.
            writer.WritePropertyName("key"); writer.WriteValue(kv.Key);
            writer.WritePropertyName("value"); writer.WriteValue(kv.Value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}
