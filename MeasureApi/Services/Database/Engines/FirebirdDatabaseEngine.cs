/*
 * Adapts the shared engine base to Firebird: it builds connection strings, rewrites SQL text for
 * row limits, paging and counting, runs queries and maps column types. ExecuteQueryAsync applies
 * replacements, builds the connection string and runs the query through
 * ExecuteQueryWithConnectionStringAsync. If the exception chain reports that the UTF8 character
 * set is not defined, it retries once with Charset=NONE. The limit, paging and count rewrites work
 * on the SQL text through DatabaseQueryHelpers and use Firebird's FIRST/SKIP rather than
 * LIMIT/OFFSET. Failures other than cancellation are logged and returned as an unsuccessful
 * DatabaseReadResult rather than thrown.
 */
using System.Data;
using Microsoft.Extensions.Logging;
using FirebirdSql.Data.FirebirdClient;
using MeasureApi.Models;
using MeasureApi.Services.Database.Mappings;

namespace MeasureApi.Services.Database.Engines;

/// <summary>
/// Engine para Firebird
/// </summary>
public class FirebirdDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "firebird";
    public override string DisplayName => "Firebird";

    public FirebirdDatabaseEngine(ILogger<FirebirdDatabaseEngine> logger)
        : base(logger)
    {
    }

    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        // A non-empty explicit connection string takes precedence, so host, port and credentials
        // are ignored. The charset retry then edits that same string.
        if (!string.IsNullOrEmpty(settings.ConnectionString))
            return settings.ConnectionString;

        // Missing fields fall back to localhost and port 3050, while database, user and password
        // become empty strings.
        var builder = new FbConnectionStringBuilder
        {
            DataSource = settings.Host ?? "localhost",
            Port = settings.Port ?? 3050,
            Database = settings.GetDatabaseName() ?? "",
            UserID = settings.Username ?? "",
            Password = settings.Password ?? ""
        };

        return builder.ConnectionString;
    }

    public override string ApplyLimit(string query, int limit)
    {
        // A query that already carries its own FIRST/SKIP is returned unchanged, so the requested
        // limit is not applied to it.
        if (DatabaseQueryHelpers.HasFirstSkipAtDepthZero(query))
            return query;

        // A skip of 0 takes the first `limit` rows.
        return DatabaseQueryHelpers.AddFirstSkipAfterFirstSelect(query, limit, 0);
    }

    public override string ApplyPagination(string query, int pageNumber, int pageSize)
    {
        // For example, page 3 with a page size of 20 gives an offset of 40, which becomes SKIP 40.
        int offset = (pageNumber - 1) * pageSize;

        // The trailing semicolon is removed because the text is either wrapped in a derived table
        // or extended with ORDER BY.
        query = query.Trim().TrimEnd(';');

        // A query that already has a FIRST and SKIP pair is treated as paged already and is
        // returned as is.
        if (DatabaseQueryHelpers.HasFirstSkipPairClause(query))
            return query;

        // Any remaining FIRST/SKIP is removed so the inserted clause does not sit next to an
        // existing one.
        query = DatabaseQueryHelpers.StripFirstSkipAtDepthZero(query);

        // Firebird nao aceita UNION ALL dentro de subquery derivada; mover CTEs para o topo.
        // FIRST/SKIP after the first SELECT would page only the first branch of any UNION.
        if (DatabaseQueryHelpers.HasUnionAtDepthZero(query))
        {
            // The WITH part stays at the top level, and only the remaining query goes into the
            // derived table.
            var (withClause, queryWithoutCTE) = DatabaseQueryHelpers.SplitCTEAndMainQuery(query);
            // The query's own ORDER BY moves from inside to the wrapper; without one the wrapper
            // sorts by the first column, so pages stay in a stable order.
            var withoutOrderBy = DatabaseQueryHelpers.StripOrderBy(queryWithoutCTE);
            // A shorter stripped text means a trailing ORDER BY existed, and that tail is cut from
            // the unstripped text. For example, "SELECT a FROM t UNION SELECT a FROM u ORDER BY a"
            // gives the wrapper "ORDER BY a".
            var orderBy = withoutOrderBy.Length < queryWithoutCTE.Length ? queryWithoutCTE[withoutOrderBy.Length..].Trim() : "ORDER BY 1";
            queryWithoutCTE = withoutOrderBy;

            // Firebird nao suporta LIMIT/OFFSET nativo; usa SELECT FIRST N SKIP M na query externa.
            var paginatedQuery = $"SELECT FIRST {pageSize} SKIP {offset} * FROM ({queryWithoutCTE}) AS paginated_wrapper {orderBy}";

            // The CTE is put back in front of the outer paging SELECT.
            return !string.IsNullOrEmpty(withClause)
                ? $"{withClause} {paginatedQuery}"
                : paginatedQuery;
        }

        // Without an ORDER BY, ORDER BY 1 is appended so that successive pages keep a stable
        // order.
        if (!DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
            query += " ORDER BY 1";

        return DatabaseQueryHelpers.AddFirstSkipAfterFirstSelect(query, pageSize, offset);
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string> queryReplacements = null,
        CancellationToken cancellationToken = default)
    {
        var originalQuery = query;
        try
        {
            var finalQuery = ApplyQueryReplacements(query, queryReplacements);
            var connectionString = BuildConnectionString(settings);

            try
            {
                return await ExecuteQueryWithConnectionStringAsync(connectionString, finalQuery, cancellationToken);
            }
            catch (Exception ex) when (IsUnsupportedUtf8CharsetError(ex))
            {
                // Servidor Firebird nao reconhece CHARACTER SET UTF8; reconecta forcando Charset=NONE.
                Logger.LogWarning(ex,
                    "Servidor Firebird nao reconhece CHARACTER SET UTF8; tentando reconectar com Charset=NONE.");
                // The retry keeps every other connection setting and overrides only Charset. If it
                // also fails, that exception reaches the outer catch and becomes the error result.
                var noneCharsetConnectionString = BuildConnectionStringWithCharset(connectionString, "NONE");
                return await ExecuteQueryWithConnectionStringAsync(noneCharsetConnectionString, finalQuery, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, not turned into a failed result, so callers can tell it
            // apart from a query error.
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query Firebird");
            // The message comes from the extracted details when there are any; otherwise it is a
            // generic message with the exception text.
            var errorDetails = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = errorDetails?.Message ?? $"Erro ao executar query Firebird: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
    }

    private async Task<DatabaseReadResult> ExecuteQueryWithConnectionStringAsync(string connectionString, string query, CancellationToken cancellationToken)
    {
        // Each call opens its own connection. The connection, command and reader are disposed only
        // after ReadDataReaderAsync has consumed the reader.
        using var connection = new FbConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        using var cmd = connection.CreateCommand();
        cmd.CommandText = query;
        // In ADO.NET a timeout of 0 means no limit, so only the cancellation token can stop a long
        // query.
        cmd.CommandTimeout = 0;

        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        return await ReadDataReaderAsync(reader, cancellationToken);
    }

    private static string BuildConnectionStringWithCharset(string connectionString, string charset)
    {
        var builder = new FbConnectionStringBuilder(connectionString)
        {
            Charset = charset
        };
        return builder.ConnectionString;
    }

    private static bool IsUnsupportedUtf8CharsetError(Exception ex)
    {
        // The whole inner-exception chain is searched because the driver may wrap the server
        // error. A match needs both phrases, compared case-insensitively.
        for (var current = ex; current != null; current = current.InnerException)
        {
            var message = current.Message;
            if (message.Contains("CHARACTER SET UTF8", StringComparison.OrdinalIgnoreCase) &&
                message.Contains("not defined", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    protected override (string originalDataType, string jsDataType) GetColumnTypeInfo(IDataReader reader, int columnIndex)
    {
        try
        {
            // Any failure while reading or mapping the type yields ("unknown", "string"), so one
            // column cannot fail the whole read.
            var dbType = reader.GetDataTypeName(columnIndex);
            var jsType = FirebirdTypeMapping.MapToJsType(dbType);
            return (dbType, jsType);
        }
        catch
        {
            return ("unknown", "string");
        }
    }

    public override string BuildCountQuery(string originalQuery)
    {
        // FIRST/SKIP and ORDER BY are removed so that the count covers every row, not just one
        // page.
        var baseQuery = originalQuery.Trim().TrimEnd(';');
        baseQuery = DatabaseQueryHelpers.StripFirstSkipAtDepthZero(baseQuery);
        baseQuery = DatabaseQueryHelpers.StripOrderBy(baseQuery);

        // As with paging, the WITH part stays outside the derived table. Without a CTE, the whole
        // stripped query is wrapped.
        var (withClause, queryWithoutCTE) = DatabaseQueryHelpers.SplitCTEAndMainQuery(baseQuery);
        if (!string.IsNullOrEmpty(withClause))
            return $"{withClause} SELECT COUNT(*) as total_count FROM ({queryWithoutCTE}) AS count_query_wrapper";

        return $"SELECT COUNT(*) as total_count FROM ({baseQuery}) AS count_query_wrapper";
    }
}
