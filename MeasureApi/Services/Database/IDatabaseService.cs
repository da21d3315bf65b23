/*
 * Defines the database operations callers run against a DbConnectionSettings: queries with
 * optional string replacements and a row cap, paged queries, connection tests and schema reads.
 * Every call takes the settings itself, with no separate open step.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.Database;

public interface IDatabaseService
{
    /// <summary>
    /// limitDataCount caps the rows returned; null means no cap.
    /// </summary>
    Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string>? queryReplacements = null,
        int? limitDataCount = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the two query methods, this takes no CancellationToken, so a slow connection test
    /// can't be cancelled through this signature.
    /// </summary>
    Task<DatabaseTestConnectionResponse> TestConnectionAsync(
        DbConnectionSettings settings);

    /// <summary>
    /// pageNumber starts at 1; the defaults return the first 10 rows.
    /// </summary>
    Task<DatabaseExecutePaginatedQueryResponse> ExecutePaginatedQueryAsync(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string>? queryReplacements = null,
        int pageNumber = 1,
        int pageSize = SqlQuerySecurity.DefaultPageSize,
        CancellationToken cancellationToken = default);

    Task<DatabaseGetStructureResponse> GetDatabaseStructureAsync(
        DbConnectionSettings settings);

    /// <summary>
    /// The schema and table are passed as separate names, not as one qualified name.
    /// </summary>
    Task<DatabaseGetTableColumnsResponse> GetTableColumnsAsync(
        DbConnectionSettings settings,
        string schemaName,
        string tableName);
}
