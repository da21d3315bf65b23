/*
 * Carries a query, its connection settings, paging position and text replacements for one
 * paginated query run.
 */
namespace MeasureApi.Models
{
    public class DatabaseExecutePaginatedQueryRequest
    {
        public DbConnectionSettings? Settings { get; set; }
        public string? Query { get; set; }
        /// <summary>
        /// When the client omits them, the request defaults to page 1 with 10 rows.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 10;
        public Dictionary<string, string>? QueryReplacements { get; set; }
    }
}
