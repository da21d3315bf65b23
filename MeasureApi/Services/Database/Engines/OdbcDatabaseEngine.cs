/*
 * Runs SQL text through any ODBC driver and returns the rows as a DatabaseReadResult, adjusting
 * row-limit syntax for the driver that is actually in use. BuildConnectionString feeds both
 * ExecuteQueryAsync and ResolveConnectionStringForMetadata. When the string or the opened driver
 * looks like SAP HANA, compatibility keywords are appended and a leading SELECT TOP becomes a
 * trailing LIMIT. SQL Anywhere gets the reverse rewrite, from LIMIT/OFFSET to TOP ... START AT.
 * ApplyLimit and ApplyPagination only ever append LIMIT/OFFSET, and the SQL Anywhere rewrite at
 * execution is what turns such a trailing clause into TOP form. A HANA protocol error 1033 diverts
 * to RetryWithHanaFixesAsync, which tries alternate connection strings before returning a
 * descriptive failure.
 */
using System.Data;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using MeasureApi.Models;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Database.Engines;

/// <summary>
/// Engine para bancos de dados via ODBC (genérico para qualquer banco com driver ODBC)
/// </summary>
public class OdbcDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "odbc";
    public override string DisplayName => "ODBC";

    public OdbcDatabaseEngine(ILogger<OdbcDatabaseEngine> logger) : base(logger)
    {
    }

    /// <summary>
    /// Connection string completa para exibição em preview/teste de conexão
    /// (inclui UID/PWD e parâmetros extras do driver HANA, quando aplicáveis).
    /// </summary>
    public string ResolveConnectionStringForMetadata(DbConnectionSettings settings)
    {
        // Uses the same builder as query execution, so the preview shows the DSN/UID/PWD string
        // plus any HANA defaults that execution would also add.
        var baseConnectionString = BuildConnectionString(settings);
        if (IsHanaOdbcConnectionString(baseConnectionString))
        {
            return ApplyHanaOdbcDefaults(baseConnectionString);
        }
        return baseConnectionString;
    }

    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        // Joins the base (the caller's full connection string or DSN=Name) with optional UID and
        // PWD using semicolons. For example, Name "Prod", Username "u", Password "p" and no
        // ConnectionString give "DSN=Prod;UID=u;PWD=p". An empty or null username or password adds
        // nothing, which leaves credentials to the DSN or to the supplied string.
        var parts = new List<string>();

        // Se a connection string completa foi fornecida, usa ela
        if (string.IsNullOrEmpty(settings.ConnectionString))
        {
            // Na maioria dos casos, o 'name' salvo no banco é o nome do DSN no Windows
            // Então usamos DSN=Name como padrão se nenhuma connection string foi fornecida
            parts.Add($"DSN={settings.Name}");
        }
        else
        {
            parts.Add(settings.ConnectionString);
        }

        if (!string.IsNullOrEmpty(settings.Username))
        {
            parts.Add($"UID={settings.Username}");
        }

        if (!string.IsNullOrEmpty(settings.Password))
        {
            parts.Add($"PWD={settings.Password}");
        }

        return string.Join(";", parts);
    }

    public override string ApplyLimit(string query, int limit)
    {
        // When HasLimitAtDepthZero or HasTopAtDepthZero returns true, the query is returned
        // untouched, so the caller's own cap is kept and no second one is appended.
        if (DatabaseQueryHelpers.HasLimitAtDepthZero(query) || DatabaseQueryHelpers.HasTopAtDepthZero(query))
        {
            return query;
        }

        // Trailing semicolons are removed first so the clause lands inside the statement. For
        // example, "SELECT a FROM t;" with limit 100 becomes "SELECT a FROM t LIMIT 100".
        return $"{query.Trim().TrimEnd(';')} LIMIT {limit}";
    }

    public override string ApplyPagination(string query, int pageNumber, int pageSize)
    {
        // Pages are 1-based: page 1 gives offset 0, and page 3 with size 20 gives offset 40.
        var offset = (pageNumber - 1) * pageSize;
        query = query.Trim().TrimEnd(';');

        // Only the top level counts: a LIMIT or ORDER BY inside a subquery stays the user's.
        if (DatabaseQueryHelpers.HasOffsetAtDepthZero(query))
        {
            return query;
        }

        // Any existing top-level LIMIT is dropped so the page size appended below is the only cap.
        query = DatabaseQueryHelpers.StripLimitAtDepthZero(query);

        if (!DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
        {
            // An explicit ordering by the first column is added when none exists, so OFFSET walks
            // the rows in a defined order.
            query += " ORDER BY 1";
        }

        // For example, page 3 with size 20 ends in "ORDER BY 1 LIMIT 20 OFFSET 40".
        return $"{query} LIMIT {pageSize} OFFSET {offset}";
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(DbConnectionSettings settings, string query, Dictionary<string, string>? queryReplacements = null, CancellationToken cancellationToken = default)
    {
        // Kept untouched for error reporting, and also passed to the HANA retry.
        var originalQuery = query;

        try
        {
            // Aplica substituições de placeholders ANTES da query ser modificada
            var finalQuery = ApplyQueryReplacements(query, queryReplacements);

            // Remove ponto e vírgula final se houver
            finalQuery = finalQuery.TrimEnd(';');

            // Built before Task.Run so HANA defaults can be chosen from the string alone; the
            // driver name is only known after Open.
            var connectionString = BuildConnectionString(settings);

            // Verifica se é SAP HANA ODBC e ajusta a connection string
            var isHanaOdbc = IsHanaOdbcConnectionString(connectionString);
            // SQL Anywhere is recognised either here, from names and connection string text, or
            // later from the driver name; either one is enough.
            var isSqlAnywhereOdbc = IsSqlAnywhereOdbcSettings(settings);

            if (isHanaOdbc)
            {
                connectionString = ApplyHanaOdbcDefaults(connectionString);
                Logger.LogDebug("SAP HANA ODBC detectado. Connection string ajustada com parâmetros de compatibilidade.");
            }

            // The OdbcConnection calls are synchronous, so they run on a pool thread. Cancelling
            // the token closes the connection from the registration callback. A token that is
            // already cancelled before the task starts cancels the task instead of running it.
            return await Task.Run(() =>
            {
                using var connection = new OdbcConnection(connectionString);

                using var registration = cancellationToken.Register(() =>
                {
                    try { connection.Close(); } catch { }
                });

                connection.Open();

                var driverName = connection.Driver ?? "";

                if (!isHanaOdbc)
                {
                    // A string that did not look like HANA can still be detected from the driver
                    // reported after Open. This only changes the query rewrite, because the
                    // connection string is already in use.
                    isHanaOdbc = IsHanaOdbcDriver(driverName);
                }

                var queryToExecute = finalQuery;

                if (isHanaOdbc)
                {
                    // HANA takes precedence over SQL Anywhere through the else branch, so a query
                    // never gets both rewrites.
                    queryToExecute = ConvertTopToHanaLimit(queryToExecute);
                    Logger.LogDebug("SAP HANA ODBC detectado (driver: {Driver}). Query ajustada: {Query}", driverName, queryToExecute);
                }
                else if (isSqlAnywhereOdbc || IsSqlAnywhereOdbcDriver(driverName))
                {
                    // For example, "SELECT a FROM t ORDER BY 1 LIMIT 20 OFFSET 40" becomes "SELECT
                    // TOP 20 START AT 41 a FROM t ORDER BY 1".
                    queryToExecute = ConvertLimitOffsetToSqlAnywhereTop(queryToExecute);
                    Logger.LogDebug("SQL Anywhere ODBC detectado (driver: {Driver}). Query ajustada: {Query}", driverName, queryToExecute);
                }

                using var command = connection.CreateCommand();
                command.CommandText = queryToExecute;
                // Zero removes the command timeout, so long queries run until they finish or the
                // token closes the connection.
                command.CommandTimeout = 0;

                using var reader = command.ExecuteReader();

                // The async reader helper is awaited synchronously because this lambda already
                // runs on its own pool thread.
                return ReadDataReaderAsync(reader, cancellationToken).GetAwaiter().GetResult();
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being turned into a failed result.
            throw;
        }
        catch (OdbcException ex) when (IsHanaProtocolError(ex))
        {
            // Erro do driver HANA ODBC: retry com parâmetros alternativos
            Logger.LogWarning(ex, "Erro de protocolo HANA ODBC (1033), tentando reconectar com parâmetros alternativos");
            // Passes the pre-replacement query, because the retry re-applies replacements itself.
            // Exceptions thrown from here are not handled by the sibling catch clauses below and
            // reach the caller.
            return await RetryWithHanaFixesAsync(settings, query, queryReplacements, originalQuery, cancellationToken);
        }
        catch (OdbcException ex)
        {
            Logger.LogError(ex, "Erro ao executar query ODBC");
            // The error text prefers the extracted details message and falls back to the raw
            // driver message.
            var details = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = details?.Message ?? $"Erro ao executar query ODBC: {ex.Message}",
                ErrorDetails = details
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query ODBC");
            // Unlike the OdbcException branch, the error text here always carries the exception
            // message, even when details were extracted.
            var details = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = $"Erro ao executar query ODBC: {ex.Message}",
                ErrorDetails = details
            };
        }
    }

    /// <summary>
    /// Verifica se o driver ODBC é do SAP HANA (HDBODBC)
    /// </summary>
    private static bool IsHanaOdbcDriver(string driverName)
    {
        // Case-insensitive substring test on the name returned by OdbcConnection.Driver; an empty
        // name matches nothing.
        var upper = driverName.ToUpperInvariant();
        return upper.Contains("HDBODBC") || upper.Contains("SAP HANA") || upper.Contains("HANAODBC");
    }

    public static bool IsSqlAnywhereOdbcDriver(string driverName)
    {
        var upper = driverName.ToUpperInvariant();
        return upper.Contains("SQL ANYWHERE") || upper.Contains("SQLANYWHERE") || upper.Contains("SQLANY");
    }

    public static bool IsSqlAnywhereOdbcSettings(DbConnectionSettings settings)
    {
        // Concatenates the non-blank naming fields with spaces and reuses the driver-name test.
        // For example, a DSN named "sqlany_prod" counts as SQL Anywhere through the SQLANY token.
        var hints = string.Join(" ", new[] { settings.DatabaseName, settings.Database, settings.Name, settings.ConnectionString }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        return IsSqlAnywhereOdbcDriver(hints);
    }

    /// <summary>
    /// Verifica se a connection string é para SAP HANA ODBC
    /// </summary>
    private static bool IsHanaOdbcConnectionString(string connectionString)
    {
        // Only the literal text is inspected, so a DSN whose name lacks these tokens is recognised
        // later from the driver name instead.
        var upper = connectionString.ToUpperInvariant();
        return upper.Contains("HDBODBC") || upper.Contains("HANAODBC") || upper.Contains("SAP HANA");
    }

    /// <summary>
    /// Verifica se o erro é o conhecido erro 1033 "error while parsing protocol" do HANA ODBC
    /// </summary>
    private static bool IsHanaProtocolError(OdbcException ex)
    {
        var message = ex.Message ?? "";
        // Both conditions must hold: the digits 1033 appear anywhere in the message, and the
        // phrase "parsing protocol" appears in any casing.
        return message.Contains("1033") && message.Contains("parsing protocol", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adiciona parâmetros de compatibilidade à connection string do HANA ODBC.
    /// O driver HDBODBC pode ter problemas com TLS quando o servidor exige.
    /// </summary>
    private static string ApplyHanaOdbcDefaults(string connectionString)
    {
        var upper = connectionString.ToUpperInvariant();
        // Each keyword is appended only when its name followed by '=' is absent, so values already
        // in the string take precedence. For example, "DRIVER=HDBODBC;SERVERNODE=h:30015" gains
        // ENCRYPT=TRUE, sslValidateCertificate=false, CHAR_AS_UTF8=1, CONNECTTIMEOUT=0 and
        // COMMUNICATIONTIMEOUTMS=0.
        var parts = new List<string> { connectionString.TrimEnd(';') };

        // Adiciona ENCRYPT=TRUE se não estiver presente
        if (!upper.Contains("ENCRYPT="))
        {
            parts.Add("ENCRYPT=TRUE");
        }

        // Adiciona sslValidateCertificate=false se não estiver presente
        if (!upper.Contains("SSLVALIDATECERTIFICATE="))
        {
            parts.Add("sslValidateCertificate=false");
        }

        // Adiciona CHAR_AS_UTF8=1 se não estiver presente
        if (!upper.Contains("CHAR_AS_UTF8="))
        {
            parts.Add("CHAR_AS_UTF8=1");
        }

        // Garante timeouts mais generosos
        if (!upper.Contains("CONNECTTIMEOUT="))
        {
            // Zero values are appended for both timeouts unless the string already sets them.
            parts.Add("CONNECTTIMEOUT=0");
        }

        if (!upper.Contains("COMMUNICATIONTIMEOUTMS="))
        {
            parts.Add("COMMUNICATIONTIMEOUTMS=0");
        }

        return string.Join(";", parts);
    }

    /// <summary>
    /// Tenta reconectar ao HANA ODBC com diferentes estratégias de connection string
    /// quando o erro 1033 (error while parsing protocol) ocorre.
    /// </summary>
    private async Task<DatabaseReadResult> RetryWithHanaFixesAsync(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string>? queryReplacements,
        string originalQuery,
        CancellationToken cancellationToken = default)
    {
        // Rebuilt from settings, so the defaults that ExecuteQueryAsync added are not carried into
        // either strategy.
        var originalConnStr = BuildConnectionString(settings).TrimEnd(';');
        var upperOriginal = originalConnStr.ToUpperInvariant();

        // Estratégias de connection string em ordem de preferência
        var fallbackStrategies = new List<(string Label, string ConnectionString)>();
        var baseParts = new List<string> { originalConnStr };

        // Estratégia A: Original + ENCRYPT=FALSE (SSL desabilitado)
        if (!upperOriginal.Contains("ENCRYPT="))
        {
            baseParts.Add("ENCRYPT=FALSE");
        }
        else
        {
            // Substitui ENCRYPT existente por FALSE
            baseParts[0] = Regex.Replace(originalConnStr, @"ENCRYPT\s*=\s*\w+", "ENCRYPT=FALSE", RegexOptions.IgnoreCase);
        }

        // These three are appended regardless of what the original string already sets.
        baseParts.Add("CHAR_AS_UTF8=1");
        baseParts.Add("CONNECTTIMEOUT=0");
        baseParts.Add("COMMUNICATIONTIMEOUTMS=0");
        fallbackStrategies.Add(("ENCRYPT=FALSE", string.Join(";", baseParts)));

        // Estratégia B: Original sem parâmetros extras (última tentativa)
        fallbackStrategies.Add(("original sem extras", originalConnStr));

        // Strategies run in list order and the first success is returned. Only an OdbcException
        // moves on to the next strategy; any other exception, including cancellation, leaves the
        // method.
        foreach (var (label, connStr) in fallbackStrategies)
        {
            try
            {
                Logger.LogDebug("Tentando reconexão HANA ODBC com estratégia: {Strategy}", label);

                // Replacements, semicolon trimming and the TOP-to-LIMIT rewrite are redone for
                // each attempt from the original query text. The SQL Anywhere rewrite is never
                // applied here.
                var finalQuery = ApplyQueryReplacements(query, queryReplacements);
                finalQuery = finalQuery.TrimEnd(';');
                finalQuery = ConvertTopToHanaLimit(finalQuery);

                var result = await Task.Run(() =>
                {
                    using var connection = new OdbcConnection(connStr);

                    using var registration = cancellationToken.Register(() =>
                    {
                        try { connection.Close(); } catch { }
                    });

                    connection.Open();

                    using var command = connection.CreateCommand();
                    command.CommandText = finalQuery;
                    command.CommandTimeout = 0;

                    using var reader = command.ExecuteReader();

                    return ReadDataReaderAsync(reader, cancellationToken).GetAwaiter().GetResult();
                }, cancellationToken);

                Logger.LogInformation("Reconexão HANA ODBC bem-sucedida com estratégia: {Strategy}", label);
                return result;
            }
            catch (OdbcException retryEx)
            {
                Logger.LogDebug(retryEx, "Estratégia '{Strategy}' também falhou", label);
            }
        }

        // Todas as estratégias falharam - retorna erro amigável
        var friendlyError = "Falha ao conectar ao SAP HANA via ODBC. " +
            "O driver HDBODBC retornou erro 1033 (error while parsing protocol). " +
            "Verifique: (1) se o DSN está configurado com ENCRYPT=TRUE ou ENCRYPT=FALSE de acordo com o servidor; " +
            "(2) se a versão do driver HDBODBC é compatível com o servidor SAP HANA; " +
            "(3) tente adicionar 'ENCRYPT=TRUE;sslValidateCertificate=false' ou 'ENCRYPT=FALSE' à connection string.";

        // Reached only when every strategy threw an OdbcException. The result carries a fixed
        // message and suggestion rather than the driver's error.
        return new DatabaseReadResult
        {
            Success = false,
            Error = friendlyError,
            ErrorDetails = new DatabaseErrorDetails
            {
                Message = friendlyError,
                ErrorType = "HanaOdbcProtocolError",
                Suggestion = "Adicione ENCRYPT=TRUE;sslValidateCertificate=false ou ENCRYPT=FALSE à sua connection string ODBC, " +
                             "ou atualize o driver SAP HANA ODBC (HDBODBC)."
            }
        };
    }

    private static string ConvertTopToHanaLimit(string query)
    {
        // Matches only a TOP directly after the opening SELECT, optionally preceded by DISTINCT or
        // ALL. For example, "SELECT DISTINCT TOP 10 a FROM t" yields modifier "DISTINCT ", limit
        // "10" and rest "a FROM t", which produces "SELECT DISTINCT a FROM t LIMIT 10".
        var topMatch = System.Text.RegularExpressions.Regex.Match(
            query,
            @"^\s*(SELECT)\s+((?:DISTINCT|ALL)\s+)?TOP\s+(\d+)\s+",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        if (!topMatch.Success)
            return query;

        var modifier = topMatch.Groups[2].Value;
        var limitValue = topMatch.Groups[3].Value;
        var restOfQuery = query.Substring(topMatch.Length);

        // The LIMIT is appended at the very end, after any ORDER BY in the rest of the query.
        return $"SELECT {modifier}{restOfQuery} LIMIT {limitValue}".TrimEnd(';');
    }

    public static string ConvertLimitOffsetToSqlAnywhereTop(string query)
    {
        // Matches only a LIMIT n, with an optional OFFSET m, at the end of the text, optionally
        // followed by one semicolon. A query that already has a top-level TOP is left as it is.
        var match = Regex.Match(
            query,
            @"\s+LIMIT\s+(\d+)(?:\s+OFFSET\s+(\d+))?\s*;?\s*$",
            RegexOptions.IgnoreCase);

        if (!match.Success || DatabaseQueryHelpers.HasTopAtDepthZero(query))
        {
            return query;
        }

        var limitValue = match.Groups[1].Value;
        var offsetValue = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0;
        // START AT is 1-based, hence offset + 1. An offset of 0, or no offset at all, adds no
        // START AT.
        var startAt = offsetValue > 0 ? $" START AT {offsetValue + 1}" : "";
        var withoutLimit = query.Substring(0, match.Index).TrimEnd();

        // The anchored pattern replaces only the leading SELECT, inserting TOP and any START AT
        // directly after it.
        return Regex.Replace(withoutLimit, @"^\s*SELECT\s+", $"SELECT TOP {limitValue}{startAt} ", RegexOptions.IgnoreCase);
    }

    protected override (string originalDataType, string jsDataType) GetColumnTypeInfo(IDataReader reader, int columnIndex)
    {
        try
        {
            var dbTypeName = reader.GetDataTypeName(columnIndex);

            // A blank type name or the literal "unknown" falls back to string.
            if (!string.IsNullOrWhiteSpace(dbTypeName) && dbTypeName != "unknown")
            {
                var upperType = dbTypeName.ToUpperInvariant();

                // The substring checks run in this order and the first hit wins, so DATETIME maps
                // to Date through TIME and BIGINT maps to number through INT. A name that matches
                // none of them is still reported as string.
                if (upperType.Contains("INT") || upperType.Contains("NUMBER") ||
                    upperType.Contains("DECIMAL") || upperType.Contains("NUMERIC") ||
                    upperType.Contains("FLOAT") || upperType.Contains("DOUBLE") ||
                    upperType.Contains("REAL") || upperType.Contains("MONEY"))
                {
                    return (dbTypeName, "number");
                }
                if (upperType.Contains("CHAR") || upperType.Contains("VARCHAR") ||
                    upperType.Contains("TEXT") || upperType.Contains("CLOB") ||
                    upperType.Contains("STRING"))
                {
                    return (dbTypeName, "string");
                }
                if (upperType.Contains("DATE") || upperType.Contains("TIME") ||
                    upperType.Contains("TIMESTAMP"))
                {
                    return (dbTypeName, "Date");
                }
                if (upperType.Contains("BINARY") || upperType.Contains("BLOB") ||
                    upperType.Contains("IMAGE"))
                {
                    return (dbTypeName, "Buffer");
                }
                if (upperType.Contains("BOOLEAN") || upperType.Contains("BIT"))
                {
                    return (dbTypeName, "boolean");
                }

                return (dbTypeName, "string");
            }

            return ("unknown", "string");
        }
        catch
        {
            // Any reader failure also degrades to an unknown string column instead of failing the
            // whole read.
            return ("unknown", "string");
        }
    }

    public override string BuildCountQuery(string originalQuery)
    {
        try
        {
            // LIMIT, OFFSET, TOP, FIRST/SKIP and ORDER BY are stripped in turn so the count covers
            // all rows, not just one page.
            var cleanQuery = originalQuery.Trim().TrimEnd(';');
            cleanQuery = DatabaseQueryHelpers.StripLimitAtDepthZero(cleanQuery);
            cleanQuery = DatabaseQueryHelpers.StripOffsetAtDepthZero(cleanQuery);
            cleanQuery = DatabaseQueryHelpers.StripTopAtDepthZero(cleanQuery);
            cleanQuery = DatabaseQueryHelpers.StripFirstSkipAtDepthZero(cleanQuery);
            cleanQuery = DatabaseQueryHelpers.StripOrderBy(cleanQuery);

            return $"SELECT COUNT(*) as total_count FROM ({cleanQuery}) AS count_query_wrapper";
        }
        catch
        {
            // If stripping throws, the unmodified query is wrapped, including any trailing
            // semicolon or row cap it carries.
            return $"SELECT COUNT(*) as total_count FROM ({originalQuery}) AS count_query_wrapper";
        }
    }
}
