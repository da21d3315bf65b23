/*
 * Runs read-only SQL against MySQL or MariaDB and adapts queries for row limits and counting.
 * ExecuteQueryAsync applies text replacements, builds the connection string, opens a connection
 * and first tries to make the session read-only. Only when the server rejects that with the
 * unknown-variable error does it fall back to scanning the query with
 * ForbiddenWriteCommandPatterns. The query then runs with no timeout, and its reader goes to
 * ReadDataReaderAsync, which asks GetColumnTypeInfo for each column's type. Every failure except
 * cancellation becomes an unsuccessful DatabaseReadResult, with MySqlException details built by
 * DatabaseErrorExtractor.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using MeasureApi.Models;
using MeasureApi.Services.Database.Mappings;

namespace MeasureApi.Services.Database.Engines;

/// <summary>
/// Engine para MySQL / MariaDB
/// </summary>
public class MySqlDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "mysql";
    public override string DisplayName => "MySQL";

    public MySqlDatabaseEngine(ILogger<MySqlDatabaseEngine> logger)
        : base(logger)
    {
    }

    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        // A non-empty explicit connection string wins, and Host, Port and the other fields are
        // ignored.
        if (!string.IsNullOrEmpty(settings.ConnectionString))
            return settings.ConnectionString;

        // Only the port has a default, so a null Port gives 3306, while a null Host, database,
        // user or password is passed to the builder as is.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = settings.Host,
            Port = (uint)(settings.Port ?? 3306),
            Database = settings.GetDatabaseName(),
            UserID = settings.Username,
            Password = settings.Password
        };

        return builder.ConnectionString;
    }

    public override string ApplyLimit(string query, int limit)
    {
        // Example: limit 100 on "SELECT * FROM t;" gives "SELECT * FROM t LIMIT 100", because the
        // trailing semicolon is trimmed before LIMIT is appended.
        if (DatabaseQueryHelpers.HasLimitAtDepthZero(query))
            return query;

        // Appends LIMIT at the end, so the query must not already end in something that cannot be
        // followed by LIMIT; queries that already have a top-level LIMIT are left as is.
        return $"{query.Trim().TrimEnd(';')} LIMIT {limit}";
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
            // Replacements are applied before the forbidden-command check, so the check sees the
            // same text that is sent to the server.
            var finalQuery = ApplyQueryReplacements(query, queryReplacements);

            var connectionString = BuildConnectionString(settings);

            using var connection = new MySqlConnector.MySqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);

            // One command serves both the SET SESSION statement and the user query, so the
            // read-only setting applies to the same session the query runs in.
            using var cmd = connection.CreateCommand();

            // Sets the session read-only before the query runs, so the server itself rejects
            // writes.
            var readOnlyEnforced = await TrySetReadOnlySessionAsync(cmd, cancellationToken);
            // The regex check is only the fallback when the server refuses read-only mode; it is
            // skipped when read-only mode succeeds.
            if (!readOnlyEnforced && ContainsForbiddenWriteCommand(finalQuery))
            {
                // In this case the query never reaches the server, and no ErrorDetails is set on
                // the result.
                return new DatabaseReadResult
                {
                    Success = false,
                    Error = "Apenas consultas de leitura são permitidas. O servidor MySQL não suporta sessão read-only, e a query contém comando de escrita ou administração."
                };
            }

            // The same command object is reused, so CommandText is overwritten after the SET
            // SESSION statement.
            cmd.CommandText = finalQuery;
            // Zero disables the command timeout, so a query ends only on completion, cancellation
            // or a server error.
            cmd.CommandTimeout = 0;

            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            return await ReadDataReaderAsync(reader, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller as an exception instead of a failed result, and this
            // also covers cancellation during the read-only setup.
            throw;
        }
        catch (MySqlException mysqlEx)
        {
            // Server errors are logged and returned as a failed result, and the Error text prefers
            // the extracted message over the raw exception text.
            Logger.LogError(mysqlEx, "Erro ao executar query MySQL");
            var errorDetails = ExtractErrorDetails(mysqlEx, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = errorDetails?.Message ?? $"Erro ao executar query MySQL: {mysqlEx.Message}",
                ErrorDetails = errorDetails
            };
        }
        catch (Exception ex)
        {
            // Any non-MySQL exception is returned the same way, and the ExtractErrorDetails
            // override passes it on to the base extractor.
            Logger.LogError(ex, "Erro ao executar query MySQL");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = errorDetails?.Message ?? $"Erro ao executar query MySQL: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
    }

    /// <summary>
    /// Returns true once the session is read-only and false only for the unknown-variable case. Any
    /// other exception propagates to ExecuteQueryAsync's handlers and fails the whole query.
    /// </summary>
    private async Task<bool> TrySetReadOnlySessionAsync(MySqlConnector.MySqlCommand cmd, CancellationToken cancellationToken)
    {
        try
        {
            cmd.CommandText = "SET SESSION TRANSACTION READ ONLY;";
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            return true;
        }
        catch (MySqlException ex) when (IsUnsupportedReadOnlySessionError(ex))
        {
            Logger.LogWarning(ex, "Servidor MySQL nao suporta SET SESSION TRANSACTION READ ONLY; continuando sem sessao read-only.");
            return false;
        }
    }

    /// <summary>
    /// Patterns match the raw text, including string literals and comments. For example, "SELECT *
    /// FROM t WHERE note = 'set'" matches the set/use pattern and is rejected, but only when
    /// read-only mode could not be enabled.
    /// </summary>
    private static bool ContainsForbiddenWriteCommand(string query)
    {
        foreach (var pattern in ForbiddenWriteCommandPatterns)
        {
            // Stops at the first match, so the order of the patterns affects only speed and not
            // the result.
            if (pattern.IsMatch(query)) return true;
        }
        return false;
    }

    private static bool IsUnsupportedReadOnlySessionError(MySqlException ex)
    {
        // Needs both the error number and the word TRANSACTION, so that a 1193 about some other
        // variable is not taken as read-only mode being unsupported.
        return ex.Number == (int)MySqlErrorCode.UnknownSystemVariable && ex.Message.Contains("TRANSACTION", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only MySqlException gets the MySQL-specific extractor, and every other exception goes to the
    /// base version.
    /// </summary>
    protected override DatabaseErrorDetails ExtractErrorDetails(Exception ex, string originalQuery = null, string modifiedQuery = null)
    {
        if (ex is MySqlException mysqlEx)
        {
            return DatabaseErrorExtractor.ExtractMySqlError(mysqlEx, originalQuery, modifiedQuery);
        }
        return base.ExtractErrorDetails(ex, originalQuery, modifiedQuery);
    }

    protected override (string originalDataType, string jsDataType) GetColumnTypeInfo(IDataReader reader, int columnIndex)
    {
        try
        {
            var dbType = reader.GetDataTypeName(columnIndex);
            // MySqlTypeMapping turns the server's type name into the JavaScript type name reported
            // for the column.
            var jsType = MySqlTypeMapping.MapToJsType(dbType);
            return (dbType, jsType);
        }
        catch
        {
            // A failed type lookup is reported as unknown/string instead of throwing, so the rows
            // can still be read.
            return ("unknown", "string");
        }
    }

    public override string BuildCountQuery(string originalQuery)
    {
        // The semicolon is trimmed first because it cannot sit inside the derived table that wraps
        // the query.
        var baseQuery = originalQuery.Trim().TrimEnd(';');
        // LIMIT, OFFSET and ORDER BY are removed so the count covers the full result and not only
        // one page.
        baseQuery = DatabaseQueryHelpers.StripLimitAtDepthZero(baseQuery);
        baseQuery = DatabaseQueryHelpers.StripOffsetAtDepthZero(baseQuery);
        baseQuery = DatabaseQueryHelpers.StripOrderBy(baseQuery);

        // CTEs are not split out here; MySQL accepts a WITH query inside the derived table.
        return $"SELECT COUNT(*) as total_count FROM ({baseQuery}) AS count_query_wrapper";
    }

    // ============================================================
    // Padrões de comandos proibidos
    // ============================================================
    private static readonly Regex[] ForbiddenWriteCommandPatterns =
    {
        // DML
        new("\\binsert\\s+into\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\bupdate\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\bdelete\\s+from\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\bmerge\\s+into\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\bupsert\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\breplace\\s+into\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),

        // DDL
        new("\\bcreate\\s+(table|index|view|database)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\bdrop\\s+(table|view|database)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\balter\\s+(table|database)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\brename\\s+table\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\btruncate\\s+table\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),

        // DCL/Transaction control
        new("\\bselect\\s+.*\\s+into\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline),
        new("\\bselect\\s+.*\\s+for\\s+update\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline),
        new("\\b(begin|commit|rollback|savepoint)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\bstart\\s+transaction\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\brelease\\s+savepoint\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),

        // Execution / administration / state commands
        new("\\b(exec|execute|call|grant|revoke|set|use)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),

        // Bulk / lock operations
        new("\\bload\\s+data\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new("\\b(un)?lock\\s+tables\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),

        // Recursive CTE
        new("\\bwith\\s+recursive\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)
    };
}
