using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeasureApi.Models
{
    /// <summary>
    /// Serializa e desserializa <see cref="List{T}"/> de <see cref="KeyValueDto"/> como **JSON em array de objetos**:
    /// <c>[{"key":"a","value":"b"},...]</c>.
    /// Aceita também entrada como **objeto** do tipo <c>{"k1":"v1","k2":"v2"}</c> — neste caso, a chave do JSON
    /// vira o valor de <see cref="KeyValueDto.Key"/> e o valor vira o de <see cref="KeyValueDto.Value"/>.
    /// </summary>
    public class KeyValueListJsonConverter : JsonConverter<List<KeyValueDto>?>
    {
        /// <summary>
        /// Lê uma raiz (array de objetos) ou, para entrada legada, um **objeto** onde cada
        /// par `campoJSON => valor` representa uma entrada.
        /// </summary>
        public override List<KeyValueDto>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null stays null rather than an empty list.
            if (reader.TokenType == JsonTokenType.Null) return null;
            var result = new List<KeyValueDto>();

            // Preferred form: an array of {"key","value"} objects.
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndArray) break;
                    // Non-object elements are skipped, so stray values in the array do not fail
                    // the read.
                    if (reader.TokenType != JsonTokenType.StartObject) continue;

                    var entry = new KeyValueDto();
                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonTokenType.EndObject) break;
                        if (reader.TokenType != JsonTokenType.PropertyName) continue;

                        // Lower-casing makes "Key" and "KEY" match as well.
                        var prop = reader.GetString()?.ToLowerInvariant();
                        reader.Read();
                        // A number or boolean is kept as its text, as in the object form; a JSON
                        // null becomes "", and GetString throws for a nested object or array.
                        var val = reader.TokenType switch
                        {
                            JsonTokenType.Number => reader.TryGetInt64(out var n) ? n.ToString() : reader.GetDouble().ToString(CultureInfo.InvariantCulture),
                            JsonTokenType.True   => "true",
                            JsonTokenType.False  => "false",
                            _                    => reader.GetString() ?? ""
                        };

                        if (prop == "key")         entry.Key = val;
                        else if (prop == "value")  entry.Value = val;
                    }
                    // Entries without a key are dropped.
                    if (!string.IsNullOrEmpty(entry.Key))
                        result.Add(entry);
                }
                // An empty array reads back as null, not as an empty list.
                return result.Count > 0 ? result : null;
            }

            // formato incorreto: { "campoChave": "valor", … }
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndObject) break;
                    if (reader.TokenType != JsonTokenType.PropertyName) continue;

                    // Legacy object form: each property becomes one entry, e.g. {"a":1} gives Key
                    // "a", Value "1".
                    var propName = reader.GetString() ?? "";
                    reader.Read();

                    string propValue;
                    switch (reader.TokenType)
                    {
                        case JsonTokenType.String:          propValue = reader.GetString() ?? ""; break;
                        // Integers keep exact digits; other numbers go through double and are
                        // written with a dot, whatever the server's culture.
                        case JsonTokenType.Number:          propValue = reader.TryGetInt64(out var l) ? l.ToString() : reader.GetDouble().ToString(CultureInfo.InvariantCulture); break;
                        case JsonTokenType.True:            propValue = "true"; break;
                        case JsonTokenType.False:           propValue = "false"; break;
                        case JsonTokenType.Null:            propValue = ""; break;
                        // Nested arrays or objects are skipped whole and stored as "".
                        default:                            reader.Skip(); propValue = ""; break;
                    }

                    if (!string.IsNullOrEmpty(propName))
                        result.Add(new KeyValueDto { Key = propName, Value = propValue });
                }
                return result.Count > 0 ? result : null;
            }

            // Any other root token, such as a bare string, reads as null.
            return null;
        }

        /// <summary>
        /// Sempre usa o formato correto: array de objetos `[{"key":"a","value":"b"}]`.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, List<KeyValueDto>? value, JsonSerializerOptions options)
        {
            // Write always emits the array form, even for input read as an object.
            if (value == null) { writer.WriteNullValue(); return; }
            writer.WriteStartArray();
            foreach (var entry in value)
            {
                writer.WriteStartObject();
                writer.WriteString("key", entry.Key);
                writer.WriteString("value", entry.Value);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }
}
