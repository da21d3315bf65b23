/*
 * Four JSON converters write enums as their integer value and read them leniently, one plain and
 * one nullable converter for each of System.Text.Json and Newtonsoft.Json. Reading accepts a JSON
 * number, a member name in any casing, or a digit string such as "2". Input matching none of these
 * does not throw: the plain converters return default(TEnum) and the nullable ones return null.
 * Integers are cast through Enum.ToObject, so a number with no named member, such as 99, still
 * comes back as an enum holding 99.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeasureApi.Models
{
    // Converter para enums numéricos em System.Text.Json (ASP.NET Core)
    public class JsonNumberEnumConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
    {
        /// <summary>
        /// GetInt32 throws when the number is not a whole value that fits in Int32, for example
        /// 1.5.
        /// </summary>
        public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                int intValue = reader.GetInt32();
                return (TEnum)Enum.ToObject(typeof(TEnum), intValue);
            }
            else if (reader.TokenType == JsonTokenType.String)
            {
                string? strValue = reader.GetString();
                // Names match ignoring case, so a member's name in upper or lower case gives the
                // same value.
                if (Enum.TryParse<TEnum>(strValue, true, out var result))
                    return result;
                // Aceita "0", "1", etc como string
                if (int.TryParse(strValue, out int intValue))
                    return (TEnum)Enum.ToObject(typeof(TEnum), intValue);
            }
            // Reached for a null, a boolean or a string that matches nothing; default(TEnum) is
            // the value 0.
            return default;
        }

        /// <summary>
        /// Written as a number, so renaming an enum member does not change the JSON that is sent.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
        {
            // Sempre serializa como número
            writer.WriteNumberValue(Convert.ToInt32(value));
        }
    }

    // Versão para enums nullable
    public class JsonNumberEnumConverterNullable<TEnum> : JsonConverter<TEnum?> where TEnum : struct, Enum
    {
        public override TEnum? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // JSON null is handled first, so it never reaches the number or string branches.
            if (reader.TokenType == JsonTokenType.Null)
                return null;
            
            if (reader.TokenType == JsonTokenType.Number)
            {
                int intValue = reader.GetInt32();
                return (TEnum)Enum.ToObject(typeof(TEnum), intValue);
            }
            else if (reader.TokenType == JsonTokenType.String)
            {
                string? strValue = reader.GetString();
                // An empty string counts as absent and gives null, where the plain converter would
                // give default(TEnum).
                if (string.IsNullOrEmpty(strValue))
                    return null;
                if (Enum.TryParse<TEnum>(strValue, true, out var result))
                    return result;
                // Aceita "0", "1", etc como string
                if (int.TryParse(strValue, out int intValue))
                    return (TEnum)Enum.ToObject(typeof(TEnum), intValue);
            }
            // Unreadable input gives null rather than an exception.
            return null;
        }

        public override void Write(Utf8JsonWriter writer, TEnum? value, JsonSerializerOptions options)
        {
            // A missing value is written as JSON null rather than 0.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            // Sempre serializa como número
            writer.WriteNumberValue(Convert.ToInt32(value.Value));
        }
    }

    // Converter para enums numéricos em Newtonsoft.Json
    public class NewtonsoftNumberEnumConverter<TEnum> : Newtonsoft.Json.JsonConverter<TEnum> where TEnum : struct, Enum
    {
        /// <summary>
        /// Newtonsoft's Integer token holds a boxed long, which Convert.ToInt32 narrows; values
        /// outside Int32 range throw OverflowException.
        /// </summary>
        public override TEnum ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, TEnum existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            if (reader.TokenType == Newtonsoft.Json.JsonToken.Integer)
            {
                int intValue = Convert.ToInt32(reader.Value);
                return (TEnum)Enum.ToObject(typeof(TEnum), intValue);
            }
            else if (reader.TokenType == Newtonsoft.Json.JsonToken.String)
            {
                // String input follows the same two steps as the System.Text.Json version: name
                // first, then digits.
                string? strValue = reader.Value?.ToString();
                if (Enum.TryParse<TEnum>(strValue, true, out var result))
                    return result;

                if (int.TryParse(strValue, out int intValue))
                    return (TEnum)Enum.ToObject(typeof(TEnum), intValue);
            }

            // Any other token or unmatched string gives default(TEnum), which is 0.
            return default;
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, TEnum value, Newtonsoft.Json.JsonSerializer serializer)
        {
            // Writes the underlying integer, never the member name.
            writer.WriteValue(Convert.ToInt32(value));
        }
    }

    // Versão para enums nullable em Newtonsoft.Json
    public class NewtonsoftNumberEnumConverterNullable<TEnum> : Newtonsoft.Json.JsonConverter<TEnum?> where TEnum : struct, Enum
    {
        public override TEnum? ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, TEnum? existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            // JSON null maps straight to null.
            if (reader.TokenType == Newtonsoft.Json.JsonToken.Null)
                return null;

            if (reader.TokenType == Newtonsoft.Json.JsonToken.Integer)
            {
                int intValue = Convert.ToInt32(reader.Value);
                return (TEnum)Enum.ToObject(typeof(TEnum), intValue);
            }
            else if (reader.TokenType == Newtonsoft.Json.JsonToken.String)
            {
                string? strValue = reader.Value?.ToString();
                // An empty string is treated as no value.
                if (string.IsNullOrEmpty(strValue))
                    return null;
                if (Enum.TryParse<TEnum>(strValue, true, out var result))
                    return result;

                if (int.TryParse(strValue, out int intValue))
                    return (TEnum)Enum.ToObject(typeof(TEnum), intValue);
            }
            // Unmatched input becomes null rather than an error.
            return null;
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, TEnum? value, Newtonsoft.Json.JsonSerializer serializer)
        {
            // A null value is written as JSON null.
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            writer.WriteValue(Convert.ToInt32(value.Value));
        }
    }
}
