namespace MeasureApi.Models
{
    /// <summary>
    /// Column list and outgoing foreign keys of one table; both lists start empty rather than null.
    /// </summary>
    public class DatabaseGetTableColumnsResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }

        public List<TableColumnInfo> Columns { get; set; } = new List<TableColumnInfo>();

        // Foreign keys defined in this table (outgoing)
        public List<ForeignKeyInfo> ForeignKeys { get; set; } = new List<ForeignKeyInfo>();
    }

    /// <summary>
    /// One foreign-key column mapping; a composite key appears as several entries with the same
    /// table pair.
    /// </summary>
    public class ForeignKeyInfo
    {
        // Columns in the current table that are part of the FK
        public string FkSchema  { get; set; } = string.Empty;
        /// <summary>
        /// Strings default to empty so consumers never see null names.
        /// </summary>
        public string FkTable   { get; set; } = string.Empty;
        public string FkColumn  { get; set; } = string.Empty;

        // Referenced columns in the parent table
        public string PkSchema  { get; set; } = string.Empty;
        /// <summary>
        /// Pk members name the referenced parent table and column.
        /// </summary>
        public string PkTable   { get; set; } = string.Empty;
        public string PkColumn  { get; set; } = string.Empty;
    }

    /// <summary>
    /// One column of a table as reported by the driver.
    /// </summary>
    public class TableColumnInfo
    {
        public string Name { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public bool Nullable { get; set; }
        /// <summary>
        /// Position of the column within the table, as reported by the driver.
        /// </summary>
        public int OrdinalPosition { get; set; }
        public string? Description { get; set; }

        // Whether this column belongs to the table's primary key.
        // Supported on: SQL Server, MySQL, ODBC, Firebird. Always false on SQLite/Excel.
        public bool IsPrimaryKey { get; set; }
    }
}
