/*
 * Converts a Firebird column type name into a JavaScript type name in three stages: an exact,
 * case-insensitive dictionary lookup, then a prefix match against the dictionary keys with the
 * longest key first, then a chain of substring checks. The prefix stage handles sizes and suffixes
 * such as "VARCHAR(50)". The substring stage handles names that start with no known key. A name
 * that passes all three stages returns "string". The only state is the read-only table, so calls
 * do not affect each other.
 */
namespace MeasureApi.Services.Database.Mappings
{
    /// <summary>
    /// Maps Firebird type names to JS type names. Unknown or empty input becomes "string".
    /// </summary>
    public static class FirebirdTypeMapping
    {
        /// <summary>
        /// Keys are compared without regard to case. Both the exact lookup and the prefix loop read
        /// this one table, so adding a key changes both stages.
        /// </summary>
        private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
        {
            { "SMALLINT", "number" },
            { "INTEGER", "number" },
            { "BIGINT", "number" },
            { "FLOAT", "number" },
            { "DOUBLE PRECISION", "number" },
            { "DECIMAL", "number" },
            { "NUMERIC", "number" },
            { "REAL", "number" },
            { "CHAR", "string" },
            { "VARCHAR", "string" },
            { "CHARACTER VARYING", "string" },
            { "NCHAR", "string" },
            { "NCHAR VARYING", "string" },
            { "NATIONAL CHARACTER", "string" },
            { "NATIONAL CHARACTER VARYING", "string" },
            { "TEXT", "string" },
            { "BLOB SUB_TYPE TEXT", "string" },
            { "DATE", "Date" },
            { "TIME", "string" },
            { "TIMESTAMP", "Date" },
            { "TIME WITH TIME ZONE", "string" },
            { "TIMESTAMP WITH TIME ZONE", "Date" },
            { "BOOLEAN", "boolean" },
            { "BLOB", "Buffer" },
            { "BLOB SUB_TYPE BINARY", "Buffer" },
            { "ARRAY", "Array" },
            { "DECFLOAT", "number" },
            { "INT128", "number" }
        };

        public static string MapToJsType(string? firebirdType)
        {
            if (string.IsNullOrWhiteSpace(firebirdType))
            {
                return "string";
            }

            // The exact match runs first so multi-word types like "TIME WITH TIME ZONE" are not
            // caught by a shorter key.
            var normalized = firebirdType.Trim().ToUpperInvariant();
            // The lookup uses the trimmed text, so "  integer " returns "number".
            if (TypeMapping.TryGetValue(normalized, out var jsType))
            {
                return jsType;
            }

            // Longer keys are tried first, so "TIMESTAMP(3)" matches "TIMESTAMP" and becomes "Date"
            // rather than "TIME" and "string".
            foreach (var mapping in TypeMapping.OrderByDescending(m => m.Key.Length))
            {
                // The sorted order is rebuilt on every call that gets this far. Example: "BLOB
                // SUB_TYPE 1" does not start with either of the longer BLOB keys, then matches
                // "BLOB" and returns "Buffer".
                if (normalized.StartsWith(mapping.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return mapping.Value;
                }
            }

            // Substring fallbacks are checked in order. DATE and TIMESTAMP come before TIME so
            // timestamps map to "Date".
            if (normalized.Contains("INT", StringComparison.OrdinalIgnoreCase))
            {
                // Only names that start with no key reach this point. Any of them that contains
                // INT is a number, so "UNSIGNED BIGINT" returns "number".
                return "number";
            }

            if (normalized.Contains("DECIMAL", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("NUMERIC", StringComparison.OrdinalIgnoreCase))
            {
                return "number";
            }

            if (normalized.Contains("FLOAT", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("DOUBLE", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("REAL", StringComparison.OrdinalIgnoreCase))
            {
                // "DOUBLE" on its own lands here because no key is a prefix of it: "DOUBLE
                // PRECISION" is longer than the input.
                return "number";
            }

            if (normalized.Contains("CHAR", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("VARCHAR", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("TEXT", StringComparison.OrdinalIgnoreCase))
            {
                return "string";
            }

            if (normalized.Contains("DATE", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("TIMESTAMP", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "LOCAL TIMESTAMP" matches no prefix and none of the checks above, so it
                // returns "Date" here. "LOCAL TIME" instead goes on to the TIME check and returns
                // "string".
                return "Date";
            }

            if (normalized.Contains("TIME", StringComparison.OrdinalIgnoreCase))
            {
                return "string";
            }

            if (normalized.Contains("BLOB", StringComparison.OrdinalIgnoreCase))
            {
                return "Buffer";
            }

            if (normalized.Contains("BOOLEAN", StringComparison.OrdinalIgnoreCase))
            {
                return "boolean";
            }

            // A name such as "CSTRING" passes every check and ends here.
            return "string";
        }
    }
}
