namespace MeasureApi.Models
{
    /// <summary>
    /// Column metadata from a query result; every member is nullable because connectors report
    /// different subsets.
    /// </summary>
    public class ColumnDefinitionDto
    {
        public string? Name { get; set; }
        public string? DataTypeName { get; set; }
        public string? OriginalDataType { get; set; }
        public int? Length { get; set; }
        public int? Precision { get; set; }
        public int? Scale { get; set; }
        /// <summary>
        /// Null means the connector did not report nullability, not that the column forbids nulls.
        /// </summary>
        public bool? Nullable { get; set; }

        // Table name from which this column originates. Populated only when real schema metadata is
        // used (e.g. SQL, ODBC); null for COUNT(*) and synthetic EXCEL_RowNum queries.
        public string? TableName { get; set; }
    }
}
