namespace MeasureApi.Services.Database.Mappings;

/// <summary>
/// Maps SQL Server type names (as given by SqlDataReader.GetDataTypeName) to JS type names.
/// </summary>
public static class SqlServerTypeMapping
{
    private static readonly Dictionary<string, string> TypeMapping = new(StringComparer.OrdinalIgnoreCase)
    {
        { "tinyint", "number" },
        { "smallint", "number" },
        { "int", "number" },
        { "bigint", "number" },
        { "decimal", "number" },
        { "numeric", "number" },
        { "money", "number" },
        { "smallmoney", "number" },
        { "float", "number" },
        { "real", "number" },
        { "bit", "boolean" },
        { "char", "string" },
        { "varchar", "string" },
        { "nchar", "string" },
        { "nvarchar", "string" },
        { "text", "string" },
        { "ntext", "string" },
        { "sysname", "string" },
        { "uniqueidentifier", "string" },
        { "xml", "string" },
        { "time", "string" },
        { "date", "Date" },
        { "datetime", "Date" },
        { "datetime2", "Date" },
        { "smalldatetime", "Date" },
        { "datetimeoffset", "Date" },
        { "binary", "Buffer" },
        { "varbinary", "Buffer" },
        { "image", "Buffer" },
        // "timestamp" is SQL Server's rowversion, an 8-byte binary, not a date.
        { "timestamp", "Buffer" },
        { "rowversion", "Buffer" },
        { "sql_variant", "Object" },
        { "json", "Object" },
        { "geography", "Object" },
        { "geometry", "Object" },
        { "hierarchyid", "Object" }
    };

    /// <summary>
    /// Exact, case-insensitive lookup. Null, blank or unknown names return "string".
    /// </summary>
    public static string MapToJsType(string? sqlServerType)
    {
        if (string.IsNullOrWhiteSpace(sqlServerType))
        {
            return "string";
        }

        return TypeMapping.TryGetValue(sqlServerType.Trim(), out var jsType) ? jsType : "string";
    }
}
