/*
 * Lenient converters for the nullable PaginationType enum, one for each serializer, with string
 * input for both going through ParsePaginationType. A number that is not a defined member reads as
 * null, while an unknown string or any other token throws. Writing always produces the camelCased
 * member name, so a value received as a number goes back out as a string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeasureApi.Models
{
    public class FlexiblePaginationTypeJsonConverter : JsonConverter<PaginationType?>
    {
        public override PaginationType? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Null:
                    return null;
                case JsonTokenType.Number:
                    int intVal = reader.GetInt32();
                    // Enum.IsDefined turns unnamed values such as 99 into null instead of casting
                    // them.
                    if (!Enum.IsDefined(typeof(PaginationType), intVal))
                        return null;
                    return (PaginationType)intVal;
                case JsonTokenType.String:
                    return ParsePaginationType(reader.GetString());
                default:
                    throw new System.Text.Json.JsonException($"Token {reader.TokenType} não pode ser convertido para PaginationType.");
            }
        }

        public override void Write(Utf8JsonWriter writer, PaginationType? value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            // Converts enum member to camelCase string
            string name = value.Value.ToString();
            // The camelCase policy lowers the leading capital, so LinkInHeader is written as
            // "linkInHeader".
            writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(name));
        }

        /// <summary>
        /// Shared by both converters; blank text gives null, and the alias "linkHeader" in any
        /// casing maps to LinkInHeader before ordinary name parsing runs.
        /// </summary>
        internal static PaginationType? ParsePaginationType(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Map custom values explicitly
            if (text.Equals("linkHeader", StringComparison.OrdinalIgnoreCase))
                return PaginationType.LinkInHeader;

            // Try to parse using Enum parsing (case-insensitive)
            if (Enum.TryParse<PaginationType>(text, ignoreCase: true, out var result))
                return result;

            // This throws System.Text.Json's exception type even when it is called from the
            // Newtonsoft converter.
            throw new System.Text.Json.JsonException($"Valor '{text}' não é um PaginationType válido.");
        }
    }

    // Newtonsoft.Json counterpart
    public class FlexiblePaginationTypeNewtonsoftConverter : Newtonsoft.Json.JsonConverter<PaginationType?>
    {
        public override PaginationType? ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, PaginationType? existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            if (reader.TokenType == Newtonsoft.Json.JsonToken.Null)
                return null;

            if (reader.TokenType == Newtonsoft.Json.JsonToken.Integer)
            {
                // The same defined-member check as the System.Text.Json reader, so undefined
                // numbers become null.
                int intVal = Convert.ToInt32(reader.Value);
                if (!Enum.IsDefined(typeof(PaginationType), intVal))
                    return null;
                return (PaginationType)intVal;
            }

            if (reader.TokenType == Newtonsoft.Json.JsonToken.String)
            {
                // The shared parser throws System.Text.Json's JsonException; it is rewrapped so
                // Newtonsoft callers get their own exception type, with the original as its inner
                // exception.
                try
                {
                    // Re-use the same parsing logic for strings
                    return FlexiblePaginationTypeJsonConverter.ParsePaginationType(reader.Value?.ToString());
                }
                catch (System.Text.Json.JsonException ex)
                {
                    throw new Newtonsoft.Json.JsonException(ex.Message, ex);
                }
            }

            // Booleans, floats and other tokens throw instead of being ignored.
            throw new Newtonsoft.Json.JsonException($"Token {reader.TokenType} não pode ser convertido para PaginationType.");
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, PaginationType? value, Newtonsoft.Json.JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            string name = value.Value.ToString();
            // Lowering only the first character gives the same text as the System.Text.Json writer
            // for names with one leading capital, such as LinkInHeader.
            writer.WriteValue(char.ToLowerInvariant(name[0]) + name.Substring(1));
        }
    }
}
