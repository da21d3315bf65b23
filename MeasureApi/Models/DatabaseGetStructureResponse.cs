namespace MeasureApi.Models
{
    /// <summary>
    /// Schemas starts empty so a failed lookup still returns an array.
    /// </summary>
    public class DatabaseGetStructureResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }

        public List<DatabaseSchemaInfo> Schemas { get; set; } = new List<DatabaseSchemaInfo>();
    }

    /// <summary>
    /// One table or view inside a schema; ObjectType defaults to "TABLE".
    /// </summary>
    public class TableEntryInfo
    {
        // Table name — e.g. "orders"
        public string Name { get; set; } = string.Empty;

        // Object type as returned by the driver — "TABLE", "VIEW", etc.
        public string ObjectType { get; set; } = "TABLE";
    }

    /// <summary>
    /// Groups the tables that share one schema name.
    /// </summary>
    public class DatabaseSchemaInfo
    {
        public string SchemaName { get; set; } = string.Empty;
        public List<TableEntryInfo> Tables { get; set; } = [];
    }
}
