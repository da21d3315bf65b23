/*
 * Runs read-only SQL against PostgreSQL through Npgsql and returns the rows as a
 * DatabaseReadResult. ExecuteQueryAsync applies the query replacements, builds a connection string
 * and opens a new connection for each call. It then marks the session read-only and passes the
 * reader to the base class's ReadDataReaderAsync. Exceptions other than cancellation become a
 * result with Success false, with details from ExtractErrorDetails. ApplyLimit and BuildCountQuery
 * rewrite the query text for paging and for counting.
 */
using System.Data;
using MeasureApi.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace MeasureApi.Services.Database.Engines;

public class PostgresDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "postgresql";
    public override string DisplayName => "PostgreSQL";

    public PostgresDatabaseEngine(ILogger<PostgresDatabaseEngine> logger) : base(logger) { }

    /// <summary>
    /// A non-empty ConnectionString in settings wins outright and the individual fields are
    /// ignored; otherwise the Npgsql builder assembles one, with the port falling back to 5432 when
    /// unset.
    /// </summary>
    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        if (!string.IsNullOrEmpty(settings.ConnectionString))
        {
            return settings.ConnectionString;
        }

        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = settings.Host,
            Port = settings.Port ?? 5432,
            Database = settings.GetDatabaseName(),
            Username = settings.Username,
            Password = settings.Password
        };

        return builder.ConnectionString;
    }

    /// <summary>
    /// When the helper reports a LIMIT already at depth zero, the query is returned unchanged and
    /// the given limit is not applied. Otherwise surrounding whitespace and trailing semicolons are
    /// dropped before appending, e.g. "SELECT * FROM t; " with 100 gives "SELECT * FROM t LIMIT
    /// 100".
    /// </summary>
    public override string ApplyLimit(string query, int limit)
    {
        if (DatabaseQueryHelpers.HasLimitAtDepthZero(query))
            return query;

        return $"{query.Trim().TrimEnd(';')} LIMIT {limit}";
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings, 
        string query,
        Dictionary<string, string>? queryReplacements = null,
        CancellationToken cancellationToken = default)
    {
        var originalQuery = query; // Guardar query original
        
        try
        {
            // Aplicar query replacements antes de executar
            var finalQuery = ApplyQueryReplacements(query, queryReplacements);
            
            var connectionString = BuildConnectionString(settings);
            await using var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);
            
            await using var cmd = connection.CreateCommand();
            // Makes every later transaction on this session read-only, so the server rejects
            // writes in the user query; it has to run on the same connection before the query
            // does.
            cmd.CommandText = "SET SESSION CHARACTERISTICS AS TRANSACTION READ ONLY;";
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            
            cmd.CommandText = finalQuery;
            // With no command timeout, the cancellation token is the only way to stop a long
            // query.
            cmd.CommandTimeout = 0; // Sem timeout
            
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            return await ReadDataReaderAsync(reader, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown ahead of the general catch so cancellation reaches the caller instead of
            // being logged and turned into a failed result.
            throw; // Propagar cancelamento
        }
        catch (PostgresException ex)
        {
            Logger.LogError(ex, "Erro ao executar query PostgreSQL");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = errorDetails?.Message ?? $"Erro ao executar query PostgreSQL: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query PostgreSQL");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = errorDetails?.Message ?? $"Erro ao executar query PostgreSQL: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
    }

    /// <summary>
    /// Npgsql exceptions, both server errors (PostgresException) and other NpgsqlException, go to
    /// the PostgreSQL extractor; anything else gets the base class's generic details.
    /// </summary>
    protected override DatabaseErrorDetails? ExtractErrorDetails(Exception ex, string? originalQuery = null, string? modifiedQuery = null)
    {
        // Usar o extrator PostgreSQL para detalhar o erro
        if (ex is PostgresException pgEx)
        {
            return DatabaseErrorExtractor.ExtractPostgresError(pgEx, originalQuery, modifiedQuery);
        }
        else if (ex is NpgsqlException npgsqlEx)
        {
            return DatabaseErrorExtractor.ExtractPostgresError(npgsqlEx, originalQuery, modifiedQuery);
        }

        // Fallback para erro genérico
        return base.ExtractErrorDetails(ex, originalQuery, modifiedQuery);
    }

    /// <summary>
    /// If reading the type name or mapping it throws, the column is reported as "unknown" and
    /// treated as a JS "string".
    /// </summary>
    protected override (string originalDataType, string jsDataType) GetColumnTypeInfo(IDataReader reader, int columnIndex)
    {
        try
        {
            var dataTypeName = reader.GetDataTypeName(columnIndex);
            var jsType = Mappings.PostgresTypeMapping.MapToJsType(dataTypeName);
            return (dataTypeName, jsType);
        }
        catch
        {
            return ("unknown", "string");
        }
    }

    /// <summary>
    /// The query is wrapped as a subquery so COUNT(*) counts its rows; LIMIT, OFFSET and ORDER BY
    /// are stripped first so the count covers the whole result, e.g. "SELECT a FROM t ORDER BY a
    /// LIMIT 10;" becomes, once the helpers strip those clauses, "SELECT COUNT(*) as total_count
    /// FROM (SELECT a FROM t) AS count_query_wrapper".
    /// </summary>
    public override string BuildCountQuery(string originalQuery)
    {
        var query = originalQuery.Trim().TrimEnd(';');
        query = DatabaseQueryHelpers.StripLimitAtDepthZero(query);
        query = DatabaseQueryHelpers.StripOffsetAtDepthZero(query);
        query = DatabaseQueryHelpers.StripOrderBy(query);
        
        return $"SELECT COUNT(*) as total_count FROM ({query}) AS count_query_wrapper";
    }
}
