/*
 * Converts a MySQL column type name to a JavaScript type name with one case-insensitive table
 * lookup, and returns "string" for anything not in the table.
 */
namespace MeasureApi.Services.Database.Mappings
{
    /// <summary>
    /// Maps MySQL type names by exact lowercase lookup. Suffixes such as "int(11)" or "unsigned" do
    /// not match and fall back to "string".
    /// </summary>
    public static class MySqlTypeMapping
    {
        /// <summary>
        /// Keys are compared ignoring case. "bit", "bool" and "boolean" map to "boolean", while
        /// "tinyint" maps to "number".
        /// </summary>
        private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
        {
            { "int", "number" },
            { "bigint", "number" },
            { "smallint", "number" },
            { "mediumint", "number" },
            { "tinyint", "number" },
            { "decimal", "number" },
            { "float", "number" },
            { "double", "number" },
            { "varchar", "string" },
            { "char", "string" },
            { "text", "string" },
            { "tinytext", "string" },
            { "mediumtext", "string" },
            { "longtext", "string" },
            { "date", "Date" },
            { "datetime", "Date" },
            { "timestamp", "Date" },
            { "time", "string" },
            { "year", "number" },
            { "enum", "string" },
            { "set", "string" },
            { "json", "Object" },
            { "blob", "Buffer" },
            { "longblob", "Buffer" },
            { "mediumblob", "Buffer" },
            { "tinyblob", "Buffer" },
            { "binary", "Buffer" },
            { "varbinary", "Buffer" },
            { "bit", "boolean" },
            { "boolean", "boolean" },
            { "bool", "boolean" }
        };

        /// <summary>
        /// Null, blank or unknown types return "string".
        /// </summary>
        public static string MapToJsType(string? mysqlType)
        {
            if (string.IsNullOrWhiteSpace(mysqlType))
            {
                return "string";
            }

            // The input is not trimmed, so " int" with a leading space misses the table and
            // returns "string", while "INT" returns "number".
            var normalized = mysqlType.ToLowerInvariant();
            if (!TypeMapping.TryGetValue(normalized, out var jsType))
            {
                // Unknown names return the same value as blank input, so a caller cannot tell them
                // apart from the result.
                return "string";
            }

            return jsType;
        }
    }
}
