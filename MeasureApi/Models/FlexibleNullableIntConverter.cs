/*
 * Reads a nullable int from a JSON number, a numeric string or null, and always writes a plain
 * number or null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeasureApi.Models
{
    public class FlexibleNullableIntConverter : JsonConverter<int?>
    {
        public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Null:
                    return null;

                // número válido
                case JsonTokenType.Number:
                    // A number that is not an Int32 goes through GetDouble, and the cast drops the
                    // fraction toward zero: 3.7 gives 3 and -3.7 gives -3.
                    return reader.TryGetInt32(out var intVal)
                        ? intVal
                        : (int)reader.GetDouble();

                // possível corrupção em forma de string
                case JsonTokenType.String:
                    var text = reader.GetString();
                    // Text made only of spaces counts as absent.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return null;            // "", " " → null
                    }

                    // A decimal string such as "12.5" fails here and throws, although the same
                    // value sent as a JSON number would be truncated to 12.
                    if (int.TryParse(text.Trim(), out var parsed))
                    {
                        return parsed;
                    }

                    // não dá para converter (ex.: nome)
                    throw new JsonException($"Valor '{text}' não pode ser convertido para int.");

                // Booleans, objects and arrays cannot become an int and throw.
                default:
                    throw new JsonException($"Token {reader.TokenType} não pode ser convertido para int.");
            }
        }

        public override void Write(Utf8JsonWriter writer, int? value,
                                    JsonSerializerOptions options)
        {
            if (value.HasValue)
            {
                writer.WriteNumberValue(value.Value);
            }
            else
            {
                writer.WriteNullValue();
            }
        }
    }
}
