/*
 * Reads a nullable bool from true/false, numbers, strings or null, and always writes a plain JSON
 * boolean or null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeasureApi.Models
{
    public class FlexibleNullableBoolConverter : JsonConverter<bool?>
    {
        /// <summary>
        /// Any nonzero whole number is true, so 2 gives true and 0 gives false; GetInt32 throws on
        /// 0.5.
        /// </summary>
        public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options) =>
            reader.TokenType switch
            {
                JsonTokenType.Null    => null,
                JsonTokenType.True    => true,
                JsonTokenType.False   => false,
                JsonTokenType.Number  => reader.GetInt32() != 0,
                JsonTokenType.String  => ParseString(reader.GetString()),
                _ => throw new JsonException(
                    $"Token {reader.TokenType} não pode ser convertido para bool.")
            };

        /// <summary>
        /// Blank text gives null; bool.TryParse ignores case, so "TRUE" works; "1" and "0" are
        /// accepted; anything else, such as "yes", throws JsonException.
        /// </summary>
        private static bool? ParseString(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            if (bool.TryParse(s, out var b))
                return b;
            if (s is "1" or "0")
                return s == "1";
            throw new JsonException($"Valor '{s}' não pode ser convertido para bool.");
        }
        
        public override void Write(Utf8JsonWriter writer, bool? value,
            JsonSerializerOptions options)
        {
            if (value is null)
                writer.WriteNullValue();
            else
                writer.WriteBooleanValue(value.Value);
        }
    }
}
