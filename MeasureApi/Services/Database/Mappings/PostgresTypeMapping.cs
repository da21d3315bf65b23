/*
 * Converts a PostgreSQL type name to a JavaScript type name. It lowercases the input, removes
 * parenthesized modifiers, trims the result and looks it up in a case-insensitive table. The table
 * holds short internal names such as "int4" and "bpchar" as well as full SQL names such as
 * "character varying". Names not in the table return "string".
 */
namespace MeasureApi.Services.Database.Mappings
{
    /// <summary>
    /// Maps PostgreSQL type names, including underscore-prefixed array names such as "_int4" which
    /// become "number[]".
    /// </summary>
    public static class PostgresTypeMapping
    {
        /// <summary>
        /// Only the array names listed here get an array result, so another one such as "_uuid" is
        /// unknown and returns "string". Geometric, range and JSON types map to "Object", and
        /// "bytea" maps to "Buffer".
        /// </summary>
        private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
        {
            { "int2", "number" },
            { "int4", "number" },
            { "int8", "number" },
            { "smallint", "number" },
            { "integer", "number" },
            { "bigint", "number" },
            { "real", "number" },
            { "double precision", "number" },
            { "float4", "number" },
            { "float8", "number" },
            { "numeric", "number" },
            { "decimal", "number" },
            { "money", "number" },
            { "char", "string" },
            { "bpchar", "string" },
            { "varchar", "string" },
            { "character", "string" },
            { "character varying", "string" },
            { "text", "string" },
            { "name", "string" },
            { "date", "Date" },
            { "time", "string" },
            { "timetz", "string" },
            { "timestamp", "Date" },
            { "timestamp without time zone", "Date" },
            { "timestamp with time zone", "Date" },
            { "timestamptz", "Date" },
            { "interval", "string" },
            { "bool", "boolean" },
            { "boolean", "boolean" },
            { "json", "Object" },
            { "jsonb", "Object" },
            { "uuid", "string" },
            { "_int2", "number[]" },
            { "_int4", "number[]" },
            { "_int8", "number[]" },
            { "_float4", "number[]" },
            { "_float8", "number[]" },
            { "_numeric", "number[]" },
            { "_varchar", "string[]" },
            { "_text", "string[]" },
            { "_bool", "boolean[]" },
            { "point", "Object" },
            { "line", "Object" },
            { "lseg", "Object" },
            { "box", "Object" },
            { "path", "Object" },
            { "polygon", "Object" },
            { "circle", "Object" },
            { "cidr", "string" },
            { "inet", "string" },
            { "macaddr", "string" },
            { "bit", "string" },
            { "varbit", "string" },
            { "xml", "string" },
            { "int4range", "Object" },
            { "numrange", "Object" },
            { "tsrange", "Object" },
            { "tstzrange", "Object" },
            { "daterange", "Object" },
            { "bytea", "Buffer" }
        };

        /// <summary>
        /// Lowercase lookup of the internal or display name with its modifiers stripped, so
        /// "character varying(20)" maps as "character varying". Null, blank and unknown names
        /// return "string".
        /// </summary>
        public static string MapToJsType(string? pgTypeName)
        {
            if (string.IsNullOrWhiteSpace(pgTypeName))
            {
                return "string";
            }

            // The lazy pattern removes each parenthesized group up to its first closing
            // parenthesis, so "numeric(10,2)" becomes "numeric" and maps to "number". An opening
            // parenthesis with no closing one is left in place, so "numeric(10" matches nothing.
            var normalized = System.Text.RegularExpressions.Regex.Replace(pgTypeName.ToLowerInvariant(), @"\(.*?\)", "").Trim();
            if (!TypeMapping.TryGetValue(normalized, out var jsType))
            {
                // Unknown names and blank input give the same result, so the result alone does not
                // show whether a type was recognized.
                return "string";
            }

            return jsType;
        }
    }
}
