namespace MeasureApi.Models
{
    /// <summary>
    /// One page of query results; Fields and Rows start empty so they serialize as arrays, never
    /// null.
    /// </summary>
    public class DatabaseExecutePaginatedQueryResponse
    {
        public bool Success { get; set; }

        public List<string> Fields { get; set; } = [];

        /// <summary>
        /// Each inner list holds one row's values in the order of Fields.
        /// </summary>
        public List<List<object>> Rows { get; set; } = [];

        /// <summary>
        /// Column definitions with type metadata — populated by all connector types (SQL, ODBC, Excel)
        /// from a single execution, so that column lists can be derived without re-running the query.
        /// </summary>
        public List<ColumnDefinitionDto>? ColumnDefinitions { get; set; }

        /// <summary>
        /// Row count across all pages, not just this one.
        /// </summary>
        public int TotalRowCount { get; set; }

        public int CurrentPage { get; set; }

        public int PageSize { get; set; }

        public string? Error { get; set; }

        public long ExecutionTimeMs { get; set; }
    }
}
