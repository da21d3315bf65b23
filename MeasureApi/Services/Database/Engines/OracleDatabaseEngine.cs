/*
 * Runs read-only queries against Oracle through ODP.NET and maps the results and errors into
 * DatabaseReadResult. Connection settings expand into an ordered list of candidate strings: a
 * supplied string, then Easy Connect with service name, then host:port:SID.
 * GetConnectionWithFallback opens the first candidate that works. ExecuteQueryAsync runs every
 * query inside a READ ONLY transaction, and failures become friendly messages through
 * ExtractErrorDetails or HandleConnectionError. ApplyLimit, ApplyPagination and BuildCountQuery
 * rewrite SQL with OFFSET/FETCH row-limiting clauses, adding ORDER BY 1 when no top-level ordering
 * exists.
 */
using System.Data;
using MeasureApi.Models;
using MeasureApi.Services.Database.Mappings;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;

namespace MeasureApi.Services.Database.Engines;

/// <summary>
/// Engine para bancos Oracle
/// </summary>
public class OracleDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "oracledb";
    public override string DisplayName => "Oracle";

    public OracleDatabaseEngine(ILogger<OracleDatabaseEngine> logger) : base(logger)
    {
    }

    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        // Este método é mantido para compatibilidade, mas o código usa BuildConnectionStrings()
        // que retorna uma lista de connection strings para tentar
        var connectionStrings = BuildConnectionStrings(settings);
        // Returns only the first candidate, or an empty string when the settings yield none; the
        // full list is used only by GetConnectionWithFallback.
        return connectionStrings.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Constrói uma lista de connection strings para tentar, incluindo fallback para diferentes formatos.
    /// </summary>
    private List<string> BuildConnectionStrings(DbConnectionSettings settings)
    {
        // The order of this list is the order in which connections are attempted.
        var connectionStrings = new List<string>();

        // Se a connection string completa foi fornecida, usa ela como primeira opção
        // Formato: User Id=usuario;Password=senha;Data Source=host:porta/servicename
        if (!string.IsNullOrEmpty(settings.ConnectionString))
        {
            var providedString = settings.ConnectionString.Trim();
            if (providedString.Length > 0)
            {
                // Se a connection string fornecida já contém User Id e Password, usa ela diretamente
                if (providedString.Contains("User Id=", StringComparison.OrdinalIgnoreCase) ||
                    providedString.Contains("User=", StringComparison.OrdinalIgnoreCase))
                {
                    connectionStrings.Add(providedString);
                }
                else
                {
                    // Se não tem User Id e Password, adiciona no início
                    var fullConnectionString = $"User Id={settings.Username};Password={settings.Password};{providedString}";
                    connectionStrings.Add(fullConnectionString);
                }
            }
        }

        // Se host, port e database foram fornecidos, cria as connection strings alternativas
        if (!string.IsNullOrEmpty(settings.Host))
        {
            // Lógica de fallback específica do Oracle
            if (settings.Port.HasValue && !string.IsNullOrEmpty(settings.GetDatabaseName()))
            {
                var host = settings.Host;
                var port = settings.Port.Value;
                var databaseName = settings.GetDatabaseName();

                // Padrão 1: Easy Connect com Service Name
                connectionStrings.Add($"User Id={settings.Username};Password={settings.Password};Data Source={host}:{port}/{databaseName}");

                // Padrão 2: Easy Connect com SID
                connectionStrings.Add($"User Id={settings.Username};Password={settings.Password};Data Source={host}:{port}:{databaseName}");
            }
        }

        return connectionStrings
            .Where(cs => !string.IsNullOrEmpty(cs))
            .ToList(); // Remove entradas vazias
    }

    /// <summary>
    /// Tenta obter conexão com fallback automático para diferentes formatos de connection string.
    /// Funcionalidade específica do Oracle: tenta múltiplas connection strings automaticamente.
    /// </summary>
    private async Task<OracleConnection> GetConnectionWithFallback(DbConnectionSettings settings, CancellationToken cancellationToken = default)
    {
        var connectionStrings = BuildConnectionStrings(settings);
        Exception? lastException = null;

        foreach (var connectionString in connectionStrings)
        {
            try
            {
                var connection = new OracleConnection(connectionString);
                // The first string that opens wins, and the open connection is handed to the
                // caller, which disposes it.
                await connection.OpenAsync(cancellationToken);
                return connection;
            }
            catch (Exception ex)
            {
                lastException = ex;
                // When a password is set, the log line replaces each occurrence of the password
                // text with ***.
                Logger.LogDebug(ex, "Falha ao conectar com connection string: {ConnectionString}",
                    string.IsNullOrEmpty(settings.Password) ? connectionString : connectionString.Replace(settings.Password, "***"));
            }
        }

        // The last failure is rethrown, so the caller sees the error from the final candidate. An
        // empty list throws InvalidOperationException.
        throw lastException ?? new InvalidOperationException("Nenhuma connection string disponível para tentar conexão");
    }

    public override string ApplyLimit(string query, int limit)
    {
        // An existing top-level FETCH FIRST keeps the query unchanged.
        if (DatabaseQueryHelpers.HasFetchFirstAtDepthZero(query))
        {
            return query;
        }

        if (DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
        {
            return $"{query.Trim().TrimEnd(';')} FETCH FIRST {limit} ROWS ONLY";
        }

        // With no top-level ordering, ORDER BY 1 is inserted ahead of the clause. For example,
        // "SELECT a FROM t" with limit 5 becomes "SELECT a FROM t ORDER BY 1 FETCH FIRST 5 ROWS
        // ONLY".
        return $"{query.Trim().TrimEnd(';')} ORDER BY 1 FETCH FIRST {limit} ROWS ONLY";
    }

    public override string ApplyPagination(string query, int pageNumber, int pageSize)
    {
        // Pages are 1-based, so page 2 with size 50 gives offset 50.
        var offset = (pageNumber - 1) * pageSize;
        query = query.Trim().TrimEnd(';');

        if (DatabaseQueryHelpers.HasOffsetAtDepthZero(query))
        {
            return query;
        }

        // A prior FETCH FIRST is removed so it cannot combine with the page's own FETCH NEXT.
        query = DatabaseQueryHelpers.StripFetchFirstAtDepthZero(query);

        if (!DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
        {
            query += " ORDER BY 1";
        }

        // OFFSET must come before FETCH in Oracle's row-limiting clause. For example, page 2 with
        // size 50 ends in "OFFSET 50 ROWS FETCH NEXT 50 ROWS ONLY".
        return $"{query} OFFSET {offset} ROWS FETCH NEXT {pageSize} ROWS ONLY";
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(DbConnectionSettings settings, string query, Dictionary<string, string>? queryReplacements = null, CancellationToken cancellationToken = default)
    {
        var originalQuery = query;

        try
        {
            // Aplica substituições de placeholders ANTES da query ser modificada
            var finalQuery = ApplyQueryReplacements(query, queryReplacements);

            // Remove ponto e vírgula final se houver (Oracle não aceita ponto e vírgula no final)
            finalQuery = finalQuery.TrimEnd(';');

            // If every candidate fails, the last exception lands in the catch clauses below.
            using var connection = await GetConnectionWithFallback(settings, cancellationToken);
            // Sem transação explícita o driver faz autocommit e encerra a transação read-only antes da query.
            using var transaction = connection.BeginTransaction();

            using var command = connection.CreateCommand();
            // Runs as the first statement of the transaction so the query that follows cannot
            // change data. The same command object is then reused for the query.
            command.CommandText = "SET TRANSACTION READ ONLY";
            await command.ExecuteNonQueryAsync(cancellationToken);

            command.CommandText = finalQuery;

            command.CommandTimeout = 0;
            // A value of -1 makes ODP.NET fetch LOB contents in full together with the rows.
            command.InitialLOBFetchSize = -1;

            using var reader = await command.ExecuteReaderAsync(cancellationToken);

            // The transaction is never committed; disposing it at the end closes the read-only
            // transaction.
            return await ReadDataReaderAsync(reader, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (OracleException ex)
        {
            Logger.LogError(ex, "Erro ao executar query Oracle");
            var details = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = details?.Message ?? HandleConnectionError(ex),
                ErrorDetails = details
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query Oracle");
            var details = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = details?.Message ?? HandleConnectionError(ex),
                ErrorDetails = details
            };
        }
    }

    /// <summary>
    /// Extrai detalhes do erro Oracle
    /// </summary>
    protected override DatabaseErrorDetails? ExtractErrorDetails(Exception ex, string? originalQuery = null, string? modifiedQuery = null)
    {
        if (ex is OracleException oracleEx)
        {
            // OracleException gets Oracle-specific extraction, and every other exception uses the
            // base behaviour.
            return DatabaseErrorExtractor.ExtractOracleError(oracleEx, originalQuery, modifiedQuery);
        }
        return base.ExtractErrorDetails(ex, originalQuery, modifiedQuery);
    }

    /// <summary>
    /// Trata erros de conexão e query de forma amigável.
    /// Trata Oracle.ManagedDataAccess.Client.OracleException especificamente.
    /// </summary>
    private string HandleConnectionError(Exception ex)
    {
        if (ex is OracleException oracleEx)
        {
            // Known Oracle error numbers map directly to a message, for example 1017 to the
            // invalid-credentials text. Other numbers fall through to the message checks below.
            var knownError = oracleEx.Number switch
            {
                1017 => "Usuário ou senha inválidos para o banco de dados Oracle.",
                12541 => "Nenhum \"listener\" TNS foi encontrado no endereço de host e porta fornecidos.",
                12514 => "O serviço (nome do banco) não foi encontrado no listener do Oracle. Verifique o \"Service Name\".",
                12505 => "O listener não reconhece o SID informado. Tente usar \"host:porta:SID\" ou verifique o SID correto.",
                12154 => "TNS: não foi possível resolver o identificador de conexão especificado. Verifique o `connectString`.",
                933 => "Erro de sintaxe SQL. Verifique a query executada.",
                _ => null
            };

            if (knownError != null)
            {
                return knownError;
            }
        }

        var message = ex.Message ?? "";
        var lower = message.ToLowerInvariant();
        // The message checks run in order on the lowercased text: Thick-mode markers first, then
        // timeout, then refused connection, then ORA-00933.
        if (lower.Contains("njs-138", StringComparison.OrdinalIgnoreCase) ||
            lower.Contains("ora-12547", StringComparison.OrdinalIgnoreCase) ||
            lower.Contains("tns-12547", StringComparison.OrdinalIgnoreCase))
        {
            return "Este servidor Oracle requer modo Thick. Instale o Instant Client 64-bit (11.2+), defina `ORACLE_CLIENT_LIB_DIR` ou adicione o diretório do Instant Client ao PATH e reinicie o aplicativo.";
        }

        // Erros de conexão/timeout
        if (lower.Contains("timeout") || lower.Contains("timed out"))
        {
            return "A conexão expirou. Verifique a rede e as configurações de firewall.";
        }

        if (lower.Contains("econnrefused") || lower.Contains("connection refused"))
        {
            return "A conexão foi recusada pelo servidor. Verifique o host e a porta.";
        }

        // Erro de sintaxe SQL
        if (lower.Contains("ora-00933"))
        {
            return "Erro de sintaxe SQL. Verifique a query executada.";
        }

        // Anything unmatched returns a generic connection message with the raw exception text
        // appended.
        return $"Não foi possível conectar ao banco de dados. Verifique todos os dados de conexão e a disponibilidade do servidor. Detalhes: {message}";
    }

    protected override (string originalDataType, string jsDataType) GetColumnTypeInfo(IDataReader reader, int columnIndex)
    {
        try
        {
            var dbTypeName = reader.GetDataTypeName(columnIndex);
            // Type mapping is delegated to OracleTypeMapping, and a reader failure yields an
            // unknown string column.
            var jsType = OracleTypeMapping.MapToJsType(dbTypeName);
            return (dbTypeName, jsType);
        }
        catch
        {
            return ("unknown", "string");
        }
    }

    public override string BuildCountQuery(string originalQuery)
    {
        // A leading WITH clause is split off so it stays at the front, and only the main SELECT is
        // wrapped in the count subquery.
        var (cteClause, mainQueryStripped) = DatabaseQueryHelpers.SplitCTEAndMainQuery(
            originalQuery.Trim().TrimEnd(';'));

        // OFFSET and ORDER BY are stripped from the main query so the count is not reduced to a
        // single page.
        mainQueryStripped = DatabaseQueryHelpers.StripOffsetAtDepthZero(mainQueryStripped);
        mainQueryStripped = DatabaseQueryHelpers.StripOrderBy(mainQueryStripped);

        if (!string.IsNullOrEmpty(cteClause))
        {
            // The alias has no AS because Oracle does not accept AS before a table alias. For
            // example, "WITH c AS (...) SELECT * FROM c" becomes "WITH c AS (...) SELECT COUNT(*)
            // total_count FROM (SELECT * FROM c) count_query_wrapper".
            return $"{cteClause} SELECT COUNT(*) total_count FROM ({mainQueryStripped}) count_query_wrapper";
        }

        return $"SELECT COUNT(*) total_count FROM ({mainQueryStripped}) count_query_wrapper";
    }
}
