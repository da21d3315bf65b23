/*
 * Bundles the outcome of a read: a success flag with optional error text and details, or the field
 * names, rows of nullable cell values and optional column definitions.
 */
namespace MeasureApi.Services.Database
{
    public class DatabaseReadResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public DatabaseErrorDetails? ErrorDetails { get; set; }
        public List<string> Fields { get; set; } = new();
        public List<List<object?>> Rows { get; set; } = new();
        public List<MeasureApi.Models.ColumnDefinitionDto>? ColumnDefinitions { get; set; }
    }
}
