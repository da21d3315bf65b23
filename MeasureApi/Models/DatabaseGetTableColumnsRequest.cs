/*
 * Names one table to list columns for, with optional schema and database qualifiers.
 */
namespace MeasureApi.Models
{
    public class DatabaseGetTableColumnsRequest
    {
        public DbConnectionSettings? Settings { get; set; }
        public string? SchemaName { get; set; }   // SQL Server
        public string? TableName { get; set; }
        public string? DatabaseName { get; set; } // MySQL
    }
}
