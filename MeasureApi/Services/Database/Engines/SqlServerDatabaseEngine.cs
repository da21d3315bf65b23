/*
 * Implements the SQL Server dialect of the database engine. It builds connection strings, rewrites
 * queries for row limits, paging and counts, and runs queries into a DatabaseReadResult. The
 * rewrites use DatabaseQueryHelpers checks named for depth zero, so clauses inside subqueries are
 * not meant to count. ExecuteQueryAsync applies replacements, sets session options, then reads
 * rows through the base class; errors become failed results, while cancellation is rethrown.
 */
using Microsoft.Data.SqlClient;
using MeasureApi.Models;
using MeasureApi.Services.Database.Mappings;
using System.Data;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Database.Engines;

/// <summary>
/// Engine de banco de dados para SQL Server
/// </summary>
public class SqlServerDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "sqlserver";
    public override string DisplayName => "SQL Server";

    public SqlServerDatabaseEngine(ILogger<SqlServerDatabaseEngine> logger) : base(logger)
    {
    }

    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        // A full connection string in settings wins, and the host, port and credentials are then
        // ignored.
        if (!string.IsNullOrEmpty(settings.ConnectionString))
        {
            return settings.ConnectionString;
        }

        // The port defaults to 1433, giving a data source such as "host,1433"; a missing database
        // name becomes an empty catalog.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"{settings.Host},{settings.Port ?? 1433}",
            InitialCatalog = settings.GetDatabaseName() ?? "",
            UserID = settings.Username,
            Password = settings.Password,
            Encrypt = settings.Encrypt ?? true, // Padrão true para SQL Server moderno
            TrustServerCertificate = true
        };

        return builder.ConnectionString;
    }

    /// <summary>
    /// A top-level TOP already in the query is kept and the limit is ignored; otherwise a TOP with
    /// the limit is placed after the first SELECT.
    /// </summary>
    public override string ApplyLimit(string query, int limit)
    {
        // Remover ponto e vírgula final se existir
        query = query.Trim().TrimEnd(';');

        if (DatabaseQueryHelpers.HasTopAtDepthZero(query))
        {
            return query;
        }

        // SQL Server usa TOP logo após SELECT.
        return DatabaseQueryHelpers.AddTopAfterFirstSelect(query, limit);
    }

    public override string ApplyPagination(string query, int pageNumber, int pageSize)
    {
        // Pages are 1-based: page 3 with size 50 skips (3 - 1) * 50 = 100 rows, and page 1 gives
        // offset 0.
        var offset = (pageNumber - 1) * pageSize;

        // Remover ponto e vírgula final se existir
        query = query.Trim().TrimEnd(';');

        // Guard: se já há OFFSET no nível zero, retorna a query inalterada.
        if (DatabaseQueryHelpers.HasOffsetAtDepthZero(query))
        {
            return query;
        }

        // SQL Server does not allow TOP in the same query as OFFSET/FETCH, so a top-level TOP is
        // removed first.
        query = DatabaseQueryHelpers.StripTopAtDepthZero(query);

        // Adicionar OFFSET FETCH NEXT (equivalente ao LIMIT/OFFSET)
        // SQL Server requer ORDER BY para OFFSET FETCH NEXT.
        if (!DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
        {
            // ORDER BY (SELECT NULL) satisfies the syntax without imposing any order, so the rows
            // on a page are not guaranteed to stay the same between calls.
            query += " ORDER BY (SELECT NULL)";
        }
        return $@"{query} OFFSET {offset} ROWS FETCH NEXT {pageSize} ROWS ONLY";
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string>? queryReplacements = null,
        CancellationToken cancellationToken = default)
    {
        string? originalQuery = query;
        try
        {
            string finalQuery = ApplyQueryReplacements(query, queryReplacements);
            var connectionString = BuildConnectionString(settings);
            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);

            using var cmd = connection.CreateCommand();
            // The session options run as a separate batch on the same connection, so they stay in
            // effect for the query that follows on this command.
            cmd.CommandText = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED; SET ARITHABORT ON;";
            await cmd.ExecuteNonQueryAsync(cancellationToken);

            cmd.CommandText = finalQuery;
            cmd.CommandTimeout = 0; // Timeout 0 = infinito

            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            return await ReadDataReaderAsync(reader, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of being turned into a failed
            // result by the catch blocks below.
            throw;
        }
        catch (SqlException ex)
        {
            Logger.LogError(ex, "Erro ao executar query SQL Server");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = errorDetails?.Message ?? $"Erro ao executar query SQL Server: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query SQL Server");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = errorDetails?.Message ?? $"Erro ao executar query SQL Server: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
    }

    /// <summary>
    /// A SqlException gets SQL Server specific details; any other exception uses the base
    /// extraction.
    /// </summary>
    protected override DatabaseErrorDetails? ExtractErrorDetails(Exception ex, string? originalQuery = null, string? modifiedQuery = null)
    {
        if (ex is SqlException sqlEx)
        {
            return DatabaseErrorExtractor.ExtractSqlServerError(sqlEx, originalQuery, modifiedQuery);
        }

        return base.ExtractErrorDetails(ex, originalQuery, modifiedQuery);
    }

    /// <summary>
    /// The provider's type name is mapped through SqlServerTypeMapping; if reading it fails, the
    /// column is reported as "unknown" and handled as a string.
    /// </summary>
    protected override (string originalDataType, string jsDataType) GetColumnTypeInfo(IDataReader reader, int columnIndex)
    {
        try
        {
            var dataType = reader.GetDataTypeName(columnIndex);
            var inferredType = SqlServerTypeMapping.MapToJsType(dataType);
            return (dataType, inferredType);
        }
        catch
        {
            return ("unknown", "string");
        }
    }

    /// <summary>
    /// Gera query de contagem para SQL Server (OFFSET FETCH NEXT)
    /// </summary>
    /// <param name="originalQuery">Query original</param>
    /// <returns>Query de contagem usando COUNT(*)</returns>
    public override string BuildCountQuery(string originalQuery)
    {
        // The query is wrapped as a subquery for COUNT(*). A leading CTE is split off and kept in
        // front, because a WITH clause cannot sit inside the derived table.
        var trimmedQuery = originalQuery.Trim().TrimEnd(';');

        // Separar CTE da query principal usando método auxiliar
        var (cteClause, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(trimmedQuery);
        // OFFSET/FETCH is removed so the count covers all rows, not a single page.
        mainQuery = DatabaseQueryHelpers.StripOffsetAtDepthZero(mainQuery);
        // SQL Server proíbe ORDER BY em subconsultas sem TOP. Como o count
        // envolve a query original em uma subquery, deve ser removido antes do wrap.
        mainQuery = DatabaseQueryHelpers.StripOrderBy(mainQuery);

        // Para SQL Server, usar COUNT(*) com subconsulta.
        if (!string.IsNullOrEmpty(cteClause))
        {
            // For example, "WITH c AS (...) SELECT * FROM c" becomes "WITH c AS (...) SELECT
            // COUNT(*) as total_count FROM (SELECT * FROM c) AS count_query_wrapper".
            return cteClause + " SELECT COUNT(*) as total_count FROM (" + mainQuery + ") AS count_query_wrapper";
        }
        else
        {
            return "SELECT COUNT(*) as total_count FROM (" + mainQuery + ") AS count_query_wrapper";
        }
    }
}
