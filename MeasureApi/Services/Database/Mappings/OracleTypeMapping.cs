/*
 * Translates an Oracle column type name into a JavaScript type name ("number", "string", "Date" or
 * "Buffer") through a case-insensitive lookup table. Blank input and any name missing from the
 * table both fall back to "string", so the method never fails and never returns null.
 */
namespace MeasureApi.Services.Database.Mappings
{
    public static class OracleTypeMapping
    {
        /// <summary>
        /// Keys are compared ignoring case and hold only bare type names; a precision or length in
        /// the input is stripped before lookup.
        /// </summary>
        private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
        {
            { "NUMBER", "number" },
            { "INTEGER", "number" },
            { "INT", "number" },
            { "SMALLINT", "number" },
            { "BINARY_FLOAT", "number" },
            { "BINARY_DOUBLE", "number" },
            { "FLOAT", "number" },
            { "REAL", "number" },
            { "DECIMAL", "number" },
            { "NUMERIC", "number" },
            { "VARCHAR2", "string" },
            { "VARCHAR", "string" },
            { "CHAR", "string" },
            { "NCHAR", "string" },
            { "NVARCHAR2", "string" },
            { "CLOB", "string" },
            { "NCLOB", "string" },
            { "LONG", "string" },
            { "DATE", "Date" },
            { "TIMESTAMP", "Date" },
            { "TIMESTAMP WITH TIME ZONE", "Date" },
            { "TIMESTAMP WITH LOCAL TIME ZONE", "Date" },
            { "INTERVAL YEAR TO MONTH", "string" },
            { "INTERVAL DAY TO SECOND", "string" },
            { "BLOB", "Buffer" },
            { "BFILE", "Buffer" },
            { "RAW", "Buffer" },
            { "LONG RAW", "Buffer" },
            { "XMLTYPE", "string" },
            { "ROWID", "string" },
            { "UROWID", "string" }
        };

        public static string MapToJsType(string? oracleType)
        {
            if (string.IsNullOrWhiteSpace(oracleType))
            {
                return "string";
            }

            // Drops everything from the first '(' on, so "NUMBER(10,2)" becomes "NUMBER" and
            // "TIMESTAMP(6) WITH TIME ZONE" becomes "TIMESTAMP", both still found. "INTERVAL
            // DAY(2) TO SECOND(6)" becomes "INTERVAL DAY", which is not a key, and ends up as
            // "string" through the fallback.
            var normalized = oracleType.ToUpperInvariant().Split('(')[0].Trim();
            if (!TypeMapping.TryGetValue(normalized, out var jsType))
            {
                return "string";
            }

            return jsType;
        }
    }
}
