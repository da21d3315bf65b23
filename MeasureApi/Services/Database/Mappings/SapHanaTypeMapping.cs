/*
 * Translates SAP HANA column type names into JavaScript type names ("number", "string", "boolean",
 * "Date", "Buffer", "Object"). It looks the name up first in a case-insensitive table, then runs
 * ordered substring tests, and otherwise returns "string".
 */
namespace MeasureApi.Services.Database.Mappings;

/// <summary>
/// Mapeamento de tipos de dados SAP HANA para JavaScript
/// </summary>
public static class SapHanaTypeMapping
{
    /// <summary>
    /// The table matches exact names only. TIME and SECONDTIME map to string, while date-bearing
    /// types map to Date.
    /// </summary>
    private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
    {
        // Inteiros
        { "TINYINT", "number" },
        { "SMALLINT", "number" },
        { "INTEGER", "number" },
        { "BIGINT", "number" },

        // Decimais
        { "DECIMAL", "number" },
        { "REAL", "number" },
        { "DOUBLE", "number" },
        { "BINARYFLOAT", "number" },
        { "BINARYDOUBLE", "number" },

        // Booleano (SAP HANA 2.0+)
        { "BOOLEAN", "boolean" },

        // Strings
        { "VARCHAR", "string" },
        { "NVARCHAR", "string" },
        { "NCHAR", "string" },
        { "ALPHANUM", "string" },
        { "SHORTTEXT", "string" },
        { "TEXT", "string" },
        { "CLOB", "string" },
        { "NCLOB", "string" },

        // Data e Hora
        { "DATE", "Date" },
        { "TIME", "string" },
        { "TIMESTAMP", "Date" },
        { "SECONDDATE", "Date" },
        { "SECONDTIME", "string" },
        { "LONGDATE", "Date" },

        // Binários
        { "BINARY", "Buffer" },
        { "VARBINARY", "Buffer" },
        { "BLOB", "Buffer" },

        // Espacial e Avançado
        { "ST_GEOMETRY", "Object" },
        { "ST_POINT", "Object" },
        { "JSON", "Object" }
    };

    /// <summary>
    /// Mapeia tipo SAP HANA para tipo JavaScript
    /// </summary>
    public static string MapToJsType(string hanaType)
    {
        // Null, empty or blank type names map to string.
        if (string.IsNullOrWhiteSpace(hanaType))
            return "string";

        // Uppercasing is needed for the Contains checks below, which compare case-sensitively,
        // unlike the table lookup.
        var normalizedType = hanaType.ToUpperInvariant();

        // An exact name such as "nvarchar" hits here. A parameterised name such as "DECIMAL(10,2)"
        // misses and goes on to the substring tests.
        if (TypeMapping.TryGetValue(normalizedType, out var jsType))
            return jsType;

        // Fallback: buscar por palavras-chave no tipo
        if (normalizedType.Contains("CHAR") || normalizedType.Contains("VARCHAR") ||
            normalizedType.Contains("TEXT") || normalizedType.Contains("CLOB"))
            return "string";

        // The character tests run first, so a name containing both CHAR and INT maps to string.
        // "DECIMAL(10,2)" reaches this test and maps to number.
        if (normalizedType.Contains("INT") || normalizedType.Contains("DECIMAL") ||
            normalizedType.Contains("REAL") || normalizedType.Contains("DOUBLE") ||
            normalizedType.Contains("FLOAT"))
            return "number";

        // DATE and TIMESTAMP are tested before TIME, so "TIMESTAMP(7)" maps to Date rather than
        // string.
        if (normalizedType.Contains("DATE") || normalizedType.Contains("TIMESTAMP"))
            return "Date";

        if (normalizedType.Contains("TIME"))
            return "string";

        // For example, "VARBINARY(16)" maps to Buffer here.
        if (normalizedType.Contains("BINARY") || normalizedType.Contains("BLOB"))
            return "Buffer";

        if (normalizedType.Contains("BOOLEAN"))
            return "boolean";

        // Anything that matches no table entry and no keyword, such as an unlisted spatial type,
        // maps to string.
        return "string"; // Fallback
    }
}
