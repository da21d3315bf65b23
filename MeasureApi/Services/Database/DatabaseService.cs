/*
 * Exposes read-only database operations (ad-hoc queries, connection tests, paginated queries with
 * a cached row count, schema trees and table column and foreign-key listings) and turns most
 * failures into response objects with Success and Error instead of throwing. Every public method
 * follows the same order: check the settings, then the optional outbound network policy, then its
 * own inputs, and only then use the engine that DatabaseEngineFactory resolves for the settings'
 * type. ODBC metadata reads the driver's schema collections on a thread-pool thread, and helpers
 * there cope with column names that differ between drivers. Paginated row counts are cached under
 * a key built from the connection settings and the query.
 */
using System.Data;
using System.Diagnostics;
using System.Text.Json;
using MeasureApi.Models;
using MeasureApi.Services.Security;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.Database.Engines;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Database;

/// <summary>
/// Holds no per-request state: the three injected fields are read-only, and the engines and the
/// network policy are resolved from the provider on each call.
/// </summary>
public class DatabaseService : IDatabaseService
{
    /// <summary>
    /// Used both to look up the optional OutboundNetworkPolicy and to pass to
    /// DatabaseEngineFactory.Get on every engine lookup.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<DatabaseService> _logger;
    /// <summary>
    /// Optional; when null, ExecutePaginatedQueryAsync neither reads nor writes the count cache and
    /// runs the COUNT query on every call.
    /// </summary>
    private readonly ICacheService? _cacheService;
    /// <summary>
    /// Passed to both GetIntAsync and SetIntAsync, so reads and writes of a count entry share one
    /// lifetime.
    /// </summary>
    private const int COUNT_CACHE_TTL_MS = 300000; // 5 minutos

    public DatabaseService(IServiceProvider serviceProvider, ILogger<DatabaseService> logger, ICacheService? cacheService)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _cacheService = cacheService;
    }

    /// <summary>
    /// Returns a blocking message, or null when the request may proceed; when no
    /// OutboundNetworkPolicy is registered, the check is skipped and null comes back at once. Every
    /// public method calls this before validating its other inputs, so a blocked target is reported
    /// even when the query or names are also missing.
    /// </summary>
    private Task<string?> CheckNetworkPolicyAsync(DbConnectionSettings settings, CancellationToken cancellationToken = default)
    {
        var policy = _serviceProvider.GetService<OutboundNetworkPolicy>();
        if (policy == null)
            return Task.FromResult<string?>(null);
        return policy.CheckDatabaseAsync(settings, cancellationToken);
    }

    /// <summary>
    /// Runs one query through the engine for the settings' type, optionally wrapped in that
    /// engine's limit syntax. Unlike the paginated method, cancellation is rethrown to the caller
    /// rather than turned into a failed result, while any other exception becomes Success = false.
    /// </summary>
    public async Task<DatabaseReadResult> ExecuteQueryAsync(DbConnectionSettings settings, string query, Dictionary<string, string>? queryReplacements = null, int? limitDataCount = null, CancellationToken cancellationToken = default)
    {
        if (settings == null)
        {
            return new DatabaseReadResult { Success = false, Error = "Configurações de banco de dados não fornecidas" };
        }

        var networkError = await CheckNetworkPolicyAsync(settings, cancellationToken);
        if (networkError != null)
        {
            return new DatabaseReadResult { Success = false, Error = networkError };
        }

        if (string.IsNullOrEmpty(query))
        {
            return new DatabaseReadResult { Success = false, Error = "Query SQL não fornecida" };
        }

        try
        {
            var engine = DatabaseEngineFactory.Get(settings.DatabaseType, _serviceProvider);
            var queryToExecute = query;
            // Only a positive limit is applied: null, 0 or -5 all run the query unchanged, while
            // 100 hands the text to ApplyLimit for that engine.
            if (limitDataCount.HasValue && limitDataCount.Value > 0)
            {
                queryToExecute = engine.ApplyLimit(query, limitDataCount.Value);
            }
            // queryReplacements go to the engine exactly as the caller gave them.
            return await engine.ExecuteQueryAsync(settings, queryToExecute, queryReplacements, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("ExecuteQueryAsync cancelada.");
            throw;
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "Tipo de banco de dados não suportado: {DatabaseType}", settings.DatabaseType);
            return new DatabaseReadResult { Success = false, Error = ex.Message };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao executar query no banco de dados");
            return new DatabaseReadResult { Success = false, Error = $"Erro ao executar query: {ex.Message}" };
        }
    }


    /// <summary>
    /// Checks only that a connection can run a trivial probe query; it takes no cancellation token,
    /// so the network check and engine call run without one.
    /// </summary>
    public async Task<DatabaseTestConnectionResponse> TestConnectionAsync(DbConnectionSettings settings)
    {
        if (settings == null)
        {
            return new DatabaseTestConnectionResponse { Success = false, Error = "Configurações de banco de dados não fornecidas" };
        }

        var networkError = await CheckNetworkPolicyAsync(settings);
        if (networkError != null)
        {
            return new DatabaseTestConnectionResponse { Success = false, Error = networkError };
        }

        // ODBC can connect through a full connection string or through a DSN name alone, so it
        // needs just one of them; every other type needs Host, Port and Username, and no other
        // field is checked here.
        if (settings.DatabaseType == DatabaseType.Odbc)
        {
            if (string.IsNullOrWhiteSpace(settings.ConnectionString) && string.IsNullOrWhiteSpace(settings.Name))
            {
                return new DatabaseTestConnectionResponse { Success = false, Error = "Para ODBC informe connectionString ou name (DSN)" };
            }
        }
        else
        {
            if (string.IsNullOrEmpty(settings.Host) || settings.Port == null || string.IsNullOrEmpty(settings.Username))
            {
                return new DatabaseTestConnectionResponse { Success = false, Error = "Host, Port e Username são obrigatórios" };
            }
        }

        try
        {
            var engine = DatabaseEngineFactory.Get(settings.DatabaseType, _serviceProvider);
            // The probe calls the engine directly, not ExecuteQueryAsync above, so no limit is
            // applied and the network check is not repeated.
            var testQuery = GetTestQuery(settings.DatabaseType);
            var result = await engine.ExecuteQueryAsync(settings, testQuery);

            if (result.Success)
            {
                return new DatabaseTestConnectionResponse
                {
                    Success = true,
                    Message = "Conexão estabelecida com sucesso"
                };
            }

            // An engine failure that carries no message still yields a non-empty error.
            return new DatabaseTestConnectionResponse
            {
                Success = false,
                Error = result.Error ?? "Falha ao testar conexão"
            };
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "Tipo de banco de dados não suportado: {DatabaseType}", settings.DatabaseType);
            return new DatabaseTestConnectionResponse
            {
                Success = false,
                Error = ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao testar conexão com banco de dados");
            return new DatabaseTestConnectionResponse
            {
                Success = false,
                Error = $"Erro ao conectar: {ex.Message}"
            };
        }
    }


    /// <summary>
    /// Runs a user query one page at a time. It validates and normalizes the query, gets the total
    /// row count from the cache or a COUNT query, and runs the paginated form. If that fails, it
    /// re-runs the plain query to tell a pagination error from an error in the query itself.
    /// </summary>
    public async Task<DatabaseExecutePaginatedQueryResponse> ExecutePaginatedQueryAsync(DbConnectionSettings settings, string query, Dictionary<string, string>? queryReplacements = null, int pageNumber = 1, int pageSize = SqlQuerySecurity.DefaultPageSize, CancellationToken cancellationToken = default)
    {
        // Started before any check, so ExecutionTimeMs on every returned response covers
        // validation, the count and any diagnostic re-run, not just the page query.
        var stopwatch = Stopwatch.StartNew();

        if (settings == null)
        {
            return new DatabaseExecutePaginatedQueryResponse { Success = false, Error = "Configurações de banco de dados não fornecidas", ExecutionTimeMs = stopwatch.ElapsedMilliseconds };
        }

        // The network check and the validation below run outside the try, so an exception from
        // either, including cancellation, reaches the caller instead of becoming a failed
        // response.
        var networkError = await CheckNetworkPolicyAsync(settings, cancellationToken);
        if (networkError != null)
        {
            return new DatabaseExecutePaginatedQueryResponse { Success = false, Error = networkError, ExecutionTimeMs = stopwatch.ElapsedMilliseconds };
        }

        // Defesa em profundidade: paginação segura no backend (allowlist, normalização de params, remoção de ; e query vazia).
        var queryValidation = SqlQuerySecurity.ValidateReadOnlyQuery(query, queryReplacements);
        if (!queryValidation.IsValid)
        {
            return new DatabaseExecutePaginatedQueryResponse { Success = false, Error = queryValidation.Error, ExecutionTimeMs = stopwatch.ElapsedMilliseconds };
        }

        // From here on, the normalized query is the only query text used and replacements are
        // cleared, so the count, page and diagnostic calls and the cache key all see null
        // replacements.
        query = queryValidation.NormalizedQuery!;
        queryReplacements = null;
        // The normalized page number and size are the values the success response echoes back as
        // CurrentPage and PageSize.
        pageNumber = SqlQuerySecurity.NormalizePageNumber(pageNumber);
        pageSize = SqlQuerySecurity.NormalizePageSize(pageSize);

        try
        {
            var engine = DatabaseEngineFactory.Get(settings.DatabaseType, _serviceProvider);

            // -1 marks the count as unknown: it triggers the COUNT attempt below and is returned
            // to the client as-is if no count can be obtained.
            int totalRowCount = -1;
            string? countCacheKey = null;

            // Tentar obter totalRowCount do cache
            if (_cacheService != null)
            {
                // The key is derived from database type, host, port, database name, connection
                // string, DSN name, user and the trimmed query.
                countCacheKey = GenerateCountCacheKey(settings, query, queryReplacements);
                // A cached 0 is a real hit and skips the COUNT query, since only -1 triggers it;
                // this method never stores -1 because only counts of zero or more are written.
                var cachedTotalRowCount = await _cacheService.GetIntAsync(countCacheKey, COUNT_CACHE_TTL_MS);
                if (cachedTotalRowCount.HasValue)
                {
                    totalRowCount = cachedTotalRowCount.Value;
                    _logger.LogDebug("TotalRowCount obtido do cache: {Count}", totalRowCount);
                }
            }

            // Se não encontrou no cache, executar query de contagem (opcional - não falha se der erro)
            if (totalRowCount == -1)
            {
                try
                {
                    // The engine builds the COUNT form of the normalized query; any failure in
                    // this block only leaves the count unknown and never stops the page query.
                    var countQuery = engine.BuildCountQuery(query);
                    var countResult = await engine.ExecuteQueryAsync(settings, countQuery, queryReplacements, cancellationToken);

                    // Only the first cell of the first row is read; a successful result with no
                    // rows or no columns leaves -1 without any warning.
                    if (countResult.Success && countResult.Rows.Count > 0 && countResult.Rows[0].Count > 0)
                    {
                        var totalRowCountValue = countResult.Rows[0][0];
                        if (totalRowCountValue != null)
                        {
                            // A value that does not fit in an int, or cannot be converted, throws
                            // before the assignment, so the catch below leaves totalRowCount at
                            // -1.
                            totalRowCount = Convert.ToInt32(totalRowCountValue);

                            // Salvar no cache
                            if (_cacheService != null && countCacheKey != null && totalRowCount >= 0)
                            {
                                // The key includes neither page number nor size, so every page of
                                // the same query and connection reuses this one entry until it
                                // expires.
                                await _cacheService.SetIntAsync(countCacheKey, totalRowCount, COUNT_CACHE_TTL_MS);
                                _logger.LogDebug("TotalRowCount salvo no cache: {Count}", totalRowCount);
                            }
                        }
                    }
                    else if (!countResult.Success)
                    {
                        // Se a query COUNT falhar, log mas continua sem totalRowCount
                        _logger.LogWarning("Erro ao executar query COUNT, continuando sem totalRowCount: {Error}", countResult.Error);
                        // totalRowCount permanece -1, indicando que não foi possível obter
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation escapes the best-effort catch below and reaches the outer
                    // handler, which returns a cancelled response.
                    throw;
                }
                catch (Exception countEx)
                {
                    // Capturar qualquer exceção na query COUNT (mesmo erros de parsing/validação)
                    _logger.LogWarning(countEx, "Erro ao executar query COUNT, continuando sem totalRowCount");
                    // totalRowCount permanece -1 - não impedir a execução da query principal
                }
            }

            // Continuar com a query paginada independente do COUNT
            var paginatedQuery = engine.ApplyPagination(query, pageNumber, pageSize);
            // Runs whether or not the count succeeded; paginatedQuery is kept because the
            // diagnostics below report it as ModifiedQuery.
            var result = await engine.ExecuteQueryAsync(settings, paginatedQuery, queryReplacements, cancellationToken);

            // Se a query paginada falhar, tentar executar a query original para verificar se o erro é da query do usuário ou da paginação
            if (!result.Success)
            {
                // The diagnostic re-run executes the whole normalized query with no page bound,
                // only to classify the failure.
                _logger.LogDebug("Query paginada falhou, testando query original para diagnóstico");
                try
                {
                    var originalQueryResult = await engine.ExecuteQueryAsync(settings, query, queryReplacements, cancellationToken);

                    // Se a query original funcionar mas a paginada não, é erro de paginação
                    if (originalQueryResult.Success)
                    {
                        _logger.LogWarning("Query original executa com sucesso, mas paginação gerou erro. Erro: {Error}", result.Error);
                        // Criar ErrorDetails para erro de paginação
                        if (result.ErrorDetails != null)
                        {
                            // The paginated result's own details are reused and marked as a
                            // pagination error with both query texts recorded; the message prefers
                            // the driver's OriginalMessage and falls back to the plain Error.
                            result.ErrorDetails.IsPaginationError = true;
                            result.ErrorDetails.OriginalQuery = query;
                            result.ErrorDetails.ModifiedQuery = paginatedQuery;
                            result.ErrorDetails.Message = $"Erro ao aplicar paginação na query. A query original executa com sucesso, mas a paginação gerou erro: {result.ErrorDetails.OriginalMessage ?? result.Error}";
                            result.ErrorDetails.Suggestion = "A query não possui ORDER BY, que é necessário para paginação. Adicione uma cláusula ORDER BY à sua query.";
                        }
                        else
                        {
                            // When the engine gave no details, a full PaginationError record is
                            // built, keeping the engine's message as OriginalMessage.
                            result.ErrorDetails = new DatabaseErrorDetails
                            {
                                Message = $"Erro ao aplicar paginação na query. A query original executa com sucesso, mas a paginação gerou erro.",
                                OriginalMessage = result.Error,
                                IsPaginationError = true,
                                OriginalQuery = query,
                                ModifiedQuery = paginatedQuery,
                                ErrorType = "PaginationError",
                                Suggestion = "A query não possui ORDER BY, que é necessário para paginação. Adicione uma cláusula ORDER BY à sua query."
                            };
                        }
                        // In both branches Error is replaced by the composed message, and that
                        // text is what reaches the caller.
                        result.Error = result.ErrorDetails.Message;
                    }
                    else
                    {
                        _logger.LogDebug("Query original também falha, erro é da query do usuário");
                        // The plain query's own failure replaces the paginated one, so the caller
                        // sees the error without any pagination wording.
                        result = originalQueryResult; // Usar o erro da query original (mais preciso)
                        // Garantir que ErrorDetails indica que não é erro de paginação
                        if (result.ErrorDetails != null)
                        {
                            // Reused details are marked as not a pagination error, and
                            // ModifiedQuery is left as the engine set it.
                            result.ErrorDetails.IsPaginationError = false;
                            result.ErrorDetails.OriginalQuery = query;
                        }
                        else
                        {
                            // Without engine details, a SyntaxError record is built from the plain
                            // query's message, with a generic text when that message is null.
                            result.ErrorDetails = new DatabaseErrorDetails
                            {
                                Message = result.Error ?? "Erro na query",
                                OriginalMessage = result.Error,
                                IsPaginationError = false,
                                OriginalQuery = query,
                                ErrorType = "SyntaxError"
                            };
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception testEx)
                {
                    // If the diagnostic run throws, result is still the paginated failure, so its
                    // error is returned unchanged.
                    _logger.LogWarning(testEx, "Erro ao testar query original para diagnóstico, usando erro da query paginada");
                    // Manter o erro original se não conseguir testar a query original
                }

                stopwatch.Stop();
                // Only Error is copied into the response, so the ErrorDetails adjusted above reach
                // the caller solely through that message text.
                return new DatabaseExecutePaginatedQueryResponse
                {
                    Success = false,
                    Error = result.Error,
                    ExecutionTimeMs = stopwatch.ElapsedMilliseconds
                };
            }

            stopwatch.Stop();

            // TotalRowCount may still be -1 here even though the page itself succeeded.
            return new DatabaseExecutePaginatedQueryResponse
            {
                Success = true,
                Fields = result.Fields,
                Rows = result.Rows,
                ColumnDefinitions = result.ColumnDefinitions,
                TotalRowCount = totalRowCount,
                CurrentPage = pageNumber,
                PageSize = pageSize,
                ExecutionTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
        catch (OperationCanceledException)
        {
            // Unlike ExecuteQueryAsync, cancellation raised inside the try is reported as a failed
            // response rather than rethrown.
            _logger.LogInformation("ExecutePaginatedQueryAsync cancelada (RequestAborted ou token).");
            stopwatch.Stop();
            return new DatabaseExecutePaginatedQueryResponse { Success = false, Error = "Operação cancelada.", ExecutionTimeMs = stopwatch.ElapsedMilliseconds };
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "Tipo de banco de dados não suportado: {DatabaseType}", settings.DatabaseType);
            stopwatch.Stop();
            return new DatabaseExecutePaginatedQueryResponse
            {
                Success = false,
                Error = ex.Message,
                ExecutionTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao executar query paginada no banco de dados");
            stopwatch.Stop();
            return new DatabaseExecutePaginatedQueryResponse
            {
                Success = false,
                Error = $"Erro ao executar query: {ex.Message}",
                ExecutionTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Builds a tree of schemas and their tables. ODBC reads driver metadata; other types run the
    /// engine's visualization query and group its rows.
    /// </summary>
    public async Task<DatabaseGetStructureResponse> GetDatabaseStructureAsync(DbConnectionSettings settings)
    {
        if (settings == null)
        {
            return new DatabaseGetStructureResponse { Success = false, Error = "Configurações de banco de dados não fornecidas" };
        }

        var networkError = await CheckNetworkPolicyAsync(settings);
        if (networkError != null)
        {
            return new DatabaseGetStructureResponse { Success = false, Error = networkError };
        }

        // The ODBC branch runs before the try below, but GetOdbcDatabaseStructureAsync has its own
        // catch-all, so its errors still come back as a failed response.
        if (settings.DatabaseType == DatabaseType.Odbc)
        {
            if (string.IsNullOrWhiteSpace(settings.ConnectionString) && string.IsNullOrWhiteSpace(settings.Name))
                return new DatabaseGetStructureResponse { Success = false, Error = "Para ODBC informe connectionString ou name (DSN)" };

            return await GetOdbcDatabaseStructureAsync(settings);
        }

        try
        {
            // An empty query means this type has no structure query, and that is reported as a
            // failure rather than as an empty tree.
            var structureQuery = DatabaseQueryHelpers.GetVisualizationTreeQuery(settings.DatabaseType);
            if (string.IsNullOrEmpty(structureQuery))
            {
                return new DatabaseGetStructureResponse { Success = false, Error = "Query de estrutura não disponível para este tipo de banco" };
            }

            var engine = DatabaseEngineFactory.Get(settings.DatabaseType, _serviceProvider);
            var result = await engine.ExecuteQueryAsync(settings, structureQuery);

            if (!result.Success)
            {
                return new DatabaseGetStructureResponse { Success = false, Error = result.Error };
            }

            // Keyed by exact schema name with the default case-sensitive comparer, unlike the
            // case-insensitive dictionary in the ODBC path.
            var schemaDict = new Dictionary<string, List<TableEntryInfo>>();

            foreach (var row in result.Rows)
            {
                // Rows are read by position: column 0 is the schema, 1 the table, and an optional
                // 2 the object type, which defaults to TABLE. Shorter rows and rows with an empty
                // schema or table name are dropped.
                if (row.Count >= 2)
                {
                    var schemaName = row[0]?.ToString() ?? "";
                    var tableName = row[1]?.ToString();
                    var tableType = row.Count > 2 ? (row[2]?.ToString() ?? "TABLE") : "TABLE";

                    if (!string.IsNullOrEmpty(schemaName) && !string.IsNullOrEmpty(tableName))
                    {
                        if (!schemaDict.ContainsKey(schemaName))
                        {
                            schemaDict[schemaName] = new List<TableEntryInfo>();
                        }

                        // Duplicates are removed by table name only, so the first row wins:
                        // ('dbo','Orders','view') followed by ('dbo','Orders','TABLE') yields one
                        // Orders entry with type VIEW.
                        if (!schemaDict[schemaName].Any(t => t.Name == tableName))
                        {
                            schemaDict[schemaName].Add(new TableEntryInfo
                            {
                                Name = tableName,
                                ObjectType = tableType.ToUpperInvariant()
                            });
                        }
                    }
                }
            }

            // Both levels are sorted by name, so the tree order does not depend on the query's row
            // order.
            var schemas = schemaDict.Select(kvp => new DatabaseSchemaInfo
            {
                SchemaName = kvp.Key,
                Tables = kvp.Value.OrderBy(t => t.Name).ToList() // Preserva Name + ObjectType (TABLE/VIEW)
            }).OrderBy(s => s.SchemaName).ToList();

            return new DatabaseGetStructureResponse
            {
                Success = true,
                Schemas = schemas
            };
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "Tipo de banco de dados não suportado: {DatabaseType}", settings.DatabaseType);
            return new DatabaseGetStructureResponse
            {
                Success = false,
                Error = ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar estrutura do banco de dados");
            return new DatabaseGetStructureResponse
            {
                Success = false,
                Error = $"Erro ao buscar estrutura: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Lists a table's columns and, on a best-effort basis, its foreign keys. ODBC reads driver
    /// metadata; other types run helper queries built from schemaName, tableName and the settings'
    /// database name.
    /// </summary>
    public async Task<DatabaseGetTableColumnsResponse> GetTableColumnsAsync(DbConnectionSettings settings, string schemaName, string tableName)
    {
        if (settings == null)
        {
            return new DatabaseGetTableColumnsResponse { Success = false, Error = "Configurações de banco de dados não fornecidas" };
        }

        var networkError = await CheckNetworkPolicyAsync(settings);
        if (networkError != null)
        {
            return new DatabaseGetTableColumnsResponse { Success = false, Error = networkError };
        }

        if (string.IsNullOrEmpty(schemaName) || string.IsNullOrEmpty(tableName))
        {
            return new DatabaseGetTableColumnsResponse { Success = false, Error = "SchemaName e TableName são obrigatórios" };
        }

        if (settings.DatabaseType == DatabaseType.Odbc)
        {
            if (string.IsNullOrWhiteSpace(settings.ConnectionString) && string.IsNullOrWhiteSpace(settings.Name))
                return new DatabaseGetTableColumnsResponse { Success = false, Error = "Para ODBC informe connectionString ou name (DSN)" };

            return await GetOdbcTableColumnsAsync(settings, schemaName, tableName);
        }

        try
        {
            var databaseName = settings.GetDatabaseName();
            var fieldsQuery = DatabaseQueryHelpers.GetFieldsQuery(settings.DatabaseType, schemaName, tableName, databaseName);

            var engine = DatabaseEngineFactory.Get(settings.DatabaseType, _serviceProvider);
            var result = await engine.ExecuteQueryAsync(settings, fieldsQuery);

            if (!result.Success)
            {
                return new DatabaseGetTableColumnsResponse { Success = false, Error = result.Error };
            }

            var columns = new List<TableColumnInfo>();

            foreach (var row in result.Rows)
            {
                // The fields query is read by position: 2 is the name and 3 the data type, then
                // optional 4 nullable, 5 ordinal, 6 description and 7 primary-key flag. Rows with
                // fewer than four cells are skipped.
                if (row.Count >= 4)
                {
                    var columnName = row[2]?.ToString() ?? "";
                    var dataType = row[3]?.ToString() ?? "";
                    // Only YES or TRUE, in any case, mean nullable here; 'Y' or 1 give false, a
                    // narrower rule than the one ParseOdbcNullable applies to ODBC.
                    var isNullable = row.Count > 4 && (row[4]?.ToString()?.ToUpperInvariant() == "YES" || row[4]?.ToString()?.ToUpperInvariant() == "TRUE");
                    // Without an ordinal cell, the position comes from arrival order, so the third
                    // accepted column gets 3; a null cell converts to 0.
                    var ordinalPosition = row.Count > 5 ? Convert.ToInt32(row[5] ?? 0) : columns.Count + 1;
                    var description = row.Count > 6 ? row[6]?.ToString() : null;
                    // The flag is decoded by IsPrimaryKeyColumnValue at the end of the class.
                    var isPrimaryKey = row.Count > 7 && IsPrimaryKeyColumnValue(row[7]);

                    columns.Add(new TableColumnInfo
                    {
                        Name = columnName,
                        DataType = dataType,
                        Nullable = isNullable,
                        OrdinalPosition = ordinalPosition,
                        Description = description,
                        IsPrimaryKey = isPrimaryKey
                    });
                }
            }

            // Foreign keys never fail the call: an exception is logged and a non-success result is
            // silently ignored, both leaving the list empty. Accepted rows need six cells, read as
            // FK schema, table and column, then PK schema, table and column.
            var foreignKeys = new List<ForeignKeyInfo>();
            try
            {
                var fkQuery = DatabaseQueryHelpers.GetForeignKeysQuery(settings.DatabaseType, schemaName, tableName, databaseName);
                var fkResult = await engine.ExecuteQueryAsync(settings, fkQuery);
                if (fkResult.Success)
                {
                    foreach (var row in fkResult.Rows)
                    {
                        if (row.Count >= 6)
                        {
                            foreignKeys.Add(new ForeignKeyInfo
                            {
                                FkSchema = row[0]?.ToString() ?? "",
                                FkTable = row[1]?.ToString() ?? "",
                                FkColumn = row[2]?.ToString() ?? "",
                                PkSchema = row[3]?.ToString() ?? "",
                                PkTable = row[4]?.ToString() ?? "",
                                PkColumn = row[5]?.ToString() ?? ""
                            });
                        }
                    }
                }
            }
            catch (Exception fkEx)
            {
                _logger.LogWarning(fkEx, "Não foi possível carregar foreign keys para {Schema}.{Table}", schemaName, tableName);
            }

            // Columns are returned in ordinal order, not in the order the query produced them.
            return new DatabaseGetTableColumnsResponse
            {
                Success = true,
                Columns = columns.OrderBy(c => c.OrdinalPosition).ToList(),
                ForeignKeys = foreignKeys
            };
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "Tipo de banco de dados não suportado: {DatabaseType}", settings.DatabaseType);
            return new DatabaseGetTableColumnsResponse
            {
                Success = false,
                Error = ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar colunas da tabela");
            return new DatabaseGetTableColumnsResponse
            {
                Success = false,
                Error = $"Erro ao buscar colunas: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Runs synchronous ODBC metadata calls on a thread-pool thread through Task.Run. The engine is
    /// used only to resolve the connection string, and every exception, including one from Open,
    /// becomes a failed response.
    /// </summary>
    private async Task<DatabaseGetStructureResponse> GetOdbcDatabaseStructureAsync(DbConnectionSettings settings)
    {
        return await Task.Run(() =>
        {
            try
            {
                if (DatabaseEngineFactory.Get(DatabaseType.Odbc, _serviceProvider) is not OdbcDatabaseEngine engine)
                    return new DatabaseGetStructureResponse { Success = false, Error = "Motor ODBC não disponível" };

                var connStr = engine.ResolveConnectionStringForMetadata(settings);
                using var conn = new System.Data.Odbc.OdbcConnection(connStr);
                conn.Open();

                // Case-insensitive keys merge schemas that the driver reports with differing case
                // into a single entry.
                var schemaDict = new Dictionary<string, List<TableEntryInfo>>(StringComparer.OrdinalIgnoreCase);

                // Só TABLE/VIEW (views devem aparecer na listagem)
                try
                {
                    // The unrestricted Tables collection is tried first, and
                    // AddTableVisualizationRows keeps only TABLE and VIEW rows from it.
                    var tablesSchema = conn.GetSchema(System.Data.Odbc.OdbcMetaDataCollectionNames.Tables);
                    AddTableVisualizationRows(tablesSchema, schemaDict);
                }
                catch (Exception ex)
                {
                    // On failure, the collection is requested once per type, with the type in the
                    // fourth restriction slot. A type that also fails is skipped, so the call can
                    // still report success with only tables, only views or an empty tree.
                    _logger.LogWarning(ex, "ODBC GetSchema(Tables) sem restrição falhou; tentando TABLE/VIEW");
                    foreach (var tableType in new[] { "TABLE", "VIEW" })
                    {
                        try
                        {
                            var tablesSchema = conn.GetSchema(System.Data.Odbc.OdbcMetaDataCollectionNames.Tables, new[] { null, null, null, tableType });
                            AddTableVisualizationRows(tablesSchema, schemaDict);
                        }
                        catch (Exception typeEx)
                        {
                            _logger.LogDebug(typeEx, "ODBC GetSchema(Tables) com TABLE_TYPE={Type} falhou", tableType);
                        }
                    }
                }

                var schemas = schemaDict.Select(kvp => new DatabaseSchemaInfo
                {
                    SchemaName = kvp.Key,
                    Tables = kvp.Value.OrderBy(t => t.Name).ToList()
                }).OrderBy(s => s.SchemaName).ToList();

                return new DatabaseGetStructureResponse { Success = true, Schemas = schemas };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar estrutura ODBC");
                return new DatabaseGetStructureResponse { Success = false, Error = $"Erro ao buscar estrutura ODBC: {ex.Message}" };
            }
        });
    }

    /// <summary>
    /// Uses the same Task.Run and connection setup as the structure method. Primary and foreign
    /// keys are best-effort, while a failure to read Columns fails the whole call with empty lists.
    /// </summary>
    private async Task<DatabaseGetTableColumnsResponse> GetOdbcTableColumnsAsync(DbConnectionSettings settings, string schemaName, string tableName)
    {
        return await Task.Run(() =>
        {
            try
            {
                if (DatabaseEngineFactory.Get(DatabaseType.Odbc, _serviceProvider) is not OdbcDatabaseEngine engine)
                    return new DatabaseGetTableColumnsResponse { Success = false, Error = "Motor ODBC não disponível" };

                var connStr = engine.ResolveConnectionStringForMetadata(settings);
                using var conn = new System.Data.Odbc.OdbcConnection(connStr);
                conn.Open();

                // Particionamento por dimensão pode passar "default" como catálogo/schema lógico quando o driver não fornece TABLE_SCHEM;
                // no metadata ODBC a chave é null/vazio no filtro TABLE_SCHEM — enviar "default" zera resultados no Firebird, Sybase, etc.
                var odbcSchemaKey = string.Equals(schemaName, "default", StringComparison.OrdinalIgnoreCase) ? null : schemaName;

                // PrimaryKeys (COLUMN_NAME ou PKCOLUMN_NAME conforme o driver)
                var pkSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The filter is odbcSchemaKey, not schemaName: AddTableVisualizationRows files
                // blank-schema tables under 'default', and that name becomes a null filter here. A
                // failure leaves pkSet empty, so every column reports IsPrimaryKey false.
                try
                {
                    // Restrictions are catalog, schema and table, with the catalog left null.
                    var pkSchema = conn.GetSchema("PrimaryKeys", new[] { null, odbcSchemaKey, tableName });
                    foreach (System.Data.DataRow r in pkSchema.Rows)
                    {
                        // Drivers name this column differently, so both spellings are tried; a
                        // DBNull value turns into an empty string and is skipped.
                        var col = GetOdbcRowString(r, "COLUMN_NAME", "PKCOLUMN_NAME");
                        if (!string.IsNullOrEmpty(col))
                            pkSet.Add(col);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "ODBC PrimaryKeys indisponível ou erro do driver");
                }

                DataTable colSchema;
                try
                {
                    // Restrictions are catalog, schema, table and column, and the final null asks
                    // for all columns.
                    colSchema = conn.GetSchema(System.Data.Odbc.OdbcMetaDataCollectionNames.Columns, new[] { null, odbcSchemaKey, tableName, null });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "ODBC GetSchema(Columns) falhou");
                    return new DatabaseGetTableColumnsResponse
                    {
                        Success = false,
                        Error = ex.Message,
                        Columns = new List<TableColumnInfo>(),
                        ForeignKeys = new List<ForeignKeyInfo>()
                    };
                }

                var columns = new List<TableColumnInfo>();
                foreach (System.Data.DataRow r in colSchema.Rows)
                {
                    // Rows without a column name are skipped, and a DBNull name reads as an empty
                    // string.
                    var columnName = GetOdbcRowString(r, "COLUMN_NAME");
                    if (string.IsNullOrEmpty(columnName))
                        continue;

                    // TYPE_NAME is preferred; when it is empty, the raw DATA_TYPE value is used as
                    // text.
                    var dataType = GetOdbcRowString(r, "TYPE_NAME");
                    if (string.IsNullOrEmpty(dataType))
                        dataType = GetOdbcRowObject(r, "DATA_TYPE")?.ToString() ?? "";

                    // NULLABLE is tried before IS_NULLABLE, each first by exact name and then
                    // case-insensitively.
                    var isNullable = ParseOdbcNullable(GetOdbcRowObject(r, "NULLABLE", "IS_NULLABLE"));
                    var ordinalPosRaw = GetOdbcRowObject(r, "ORDINAL_POSITION");
                    // A missing or non-integer ordinal falls back to arrival order, as in the
                    // non-ODBC path.
                    var ordinalPosition = ordinalPosRaw != null && int.TryParse(ordinalPosRaw.ToString(), out var op)
                        ? op
                        : columns.Count + 1;

                    // The primary-key lookup is case-insensitive, so a key reported as 'ID' marks
                    // a column named 'id'.
                    columns.Add(new TableColumnInfo
                    {
                        Name = columnName,
                        DataType = dataType,
                        Nullable = isNullable,
                        OrdinalPosition = ordinalPosition,
                        IsPrimaryKey = pkSet.Contains(columnName)
                    });
                }

                var foreignKeys = new List<ForeignKeyInfo>();
                try
                {
                    // Filtros por tabela FK (muitos drivers ignoram extras; FK_TABLE_SCHEM no layout ODBC é o 5º elemento)
                    var fkSchema = conn.GetSchema("ForeignKeys", new[] { null, null, null, null, odbcSchemaKey, tableName });
                    // Each field accepts both the FK_/PK_ and the FKTABLE_/PKTABLE_ spellings.
                    // Rows missing the FK column, PK table or PK column are skipped, while an
                    // empty FK schema or FK table is kept.
                    foreach (System.Data.DataRow r in fkSchema.Rows)
                    {
                        var fkSch = GetOdbcRowString(r, "FK_TABLE_SCHEM", "FKTABLE_SCHEM") ?? "";
                        var fkTbl = GetOdbcRowString(r, "FK_TABLE_NAME", "FKTABLE_NAME") ?? "";
                        var fkCol = GetOdbcRowString(r, "FK_COLUMN_NAME", "FKCOLUMN_NAME") ?? "";
                        var pkSch = GetOdbcRowString(r, "PK_TABLE_SCHEM", "PKTABLE_SCHEM") ?? "";
                        var pkTbl = GetOdbcRowString(r, "PK_TABLE_NAME", "PKTABLE_NAME") ?? "";
                        var pkCol = GetOdbcRowString(r, "PK_COLUMN_NAME", "PKCOLUMN_NAME") ?? "";
                        if (string.IsNullOrEmpty(fkCol) || string.IsNullOrEmpty(pkTbl) || string.IsNullOrEmpty(pkCol))
                            continue;
                        foreignKeys.Add(new ForeignKeyInfo
                        {
                            FkSchema = fkSch,
                            FkTable = fkTbl,
                            FkColumn = fkCol,
                            PkSchema = pkSch,
                            PkTable = pkTbl,
                            PkColumn = pkCol
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "ODBC ForeignKeys indisponível ou erro do driver");
                }

                // Columns are sorted by ordinal, as in the non-ODBC path.
                return new DatabaseGetTableColumnsResponse
                {
                    Success = true,
                    Columns = columns.OrderBy(c => c.OrdinalPosition).ToList(),
                    ForeignKeys = foreignKeys
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar colunas ODBC");
                return new DatabaseGetTableColumnsResponse
                {
                    Success = false,
                    Error = $"Erro ao buscar colunas ODBC: {ex.Message}",
                    Columns = new List<TableColumnInfo>(),
                    ForeignKeys = new List<ForeignKeyInfo>()
                };
            }
        });
    }

    /// <summary>
    /// Valor bruto de uma coluna do DataTable ODBC (metadata).
    /// Tenta os nomes exatos e depois comparação case-insensitive por coluna do DataTable.
    /// </summary>
    private static object? GetOdbcRowObject(System.Data.DataRow row, params string[] columnNames)
    {
        // Names are tried in the order given, each first as an exact column and then
        // case-insensitively, so a case-insensitive match on the first name beats an exact match
        // on the second. A present column holding a database null returns DBNull.Value; null means
        // none of the names exist.
        foreach (var cn in columnNames)
        {
            if (row.Table.Columns.Contains(cn))
                return row[cn];
            var col = row.Table.Columns.Cast<System.Data.DataColumn>()
                .FirstOrDefault(c => string.Equals(c.ColumnName, cn, StringComparison.OrdinalIgnoreCase));
            if (col != null)
                return row[col];
        }
        return null;
    }

    private static string? GetOdbcRowString(System.Data.DataRow row, params string[] columnNames)
    {
        // DBNull.Value becomes an empty string here, so callers test with IsNullOrEmpty, and the
        // ?? fallbacks at the call sites apply only when no named column exists.
        return GetOdbcRowObject(row, columnNames)?.ToString();
    }

    /// <summary>
    /// Drivers/linked servers (ex.: Firebird) podem retornar NULLABLE como boolean, YES/NO, true/FALSE ou 1/0.
    /// Omitido ou ambíguo → true (não marcar NOT NULL falsamente ao gerar DDL).
    /// </summary>
    private static bool ParseOdbcNullable(object? v)
    {
        // A missing column gives true; a DBNull value ends up as an empty string, fails every
        // match and the int parse, and also gives true.
        if (v == null)
            return true;
        if (v is bool b)
            return b;
        // Text is trimmed and upper-cased first, so ' no ' gives false.
        var s = v.ToString()?.Trim().ToUpperInvariant();
        if (s is "YES" or "Y" or "TRUE" or "1")
            return true;
        if (s is "NO" or "N" or "FALSE" or "0")
            return false;
        // Other numbers are nullable unless they equal 0 (ODBC SQL_NO_NULLS), so 2
        // (SQL_NULLABLE_UNKNOWN) gives true. Non-numeric text such as "UNKNOWN" gives true.
        return !int.TryParse(s, out var i) || i != 0;
    }

    /// <summary>
    /// Adds TABLE and VIEW rows to the schema map; other types such as 'SYSTEM TABLE' are dropped,
    /// and a missing TABLE_TYPE is treated as TABLE.
    /// </summary>
    private static void AddTableVisualizationRows(System.Data.DataTable tables, Dictionary<string, List<TableEntryInfo>> schemaDict)
    {
        foreach (System.Data.DataRow r in tables.Rows)
        {
            var tableType = (GetOdbcRowString(r, "TABLE_TYPE") ?? "TABLE").ToUpperInvariant();
            if (tableType != "TABLE" && tableType != "VIEW") continue;

            var tblSchema = GetOdbcRowString(r, "TABLE_SCHEM", "TABLE_SCHEMA") ?? "";
            var tblName = GetOdbcRowString(r, "TABLE_NAME");
            if (string.IsNullOrEmpty(tblName)) continue;

            // Tables with a blank schema are filed under 'default', which GetOdbcTableColumnsAsync
            // turns back into a null schema filter.
            var schemaKey = string.IsNullOrWhiteSpace(tblSchema) ? "default" : tblSchema;
            if (!schemaDict.ContainsKey(schemaKey))
                schemaDict[schemaKey] = new List<TableEntryInfo>();
            var objectType = tableType == "VIEW" ? "VIEW" : "TABLE";
            // Duplicates are judged by name and type, so a table and a view with the same name
            // both stay. This also stops repeats when the fallback in
            // GetOdbcDatabaseStructureAsync re-reads rows that were added before a failure.
            if (schemaDict[schemaKey].Any(t => t.Name == tblName && t.ObjectType == objectType))
                continue;
            schemaDict[schemaKey].Add(new TableEntryInfo { Name = tblName, ObjectType = objectType });
        }
    }

    /// <summary>
    /// Picks a one-row probe each dialect accepts: OracleDB selects from DUAL, Firebird from
    /// RDB$DATABASE and SAPHANA from DUMMY. A null or any other type uses plain SELECT 1.
    /// </summary>
    private string GetTestQuery(DatabaseType? databaseType)
    {
        return databaseType switch
        {
            DatabaseType.SQLServer => "SELECT 1",
            DatabaseType.PostgreSQL => "SELECT 1",
            DatabaseType.MySQL => "SELECT 1",
            DatabaseType.OracleDB => "SELECT 1 FROM DUAL",
            DatabaseType.Firebird => "SELECT 1 FROM RDB$DATABASE",
            DatabaseType.SAPHANA => "SELECT 1 FROM DUMMY",
            DatabaseType.Odbc => "SELECT 1",
            _ => "SELECT 1"
        };
    }

    /// <summary>
    /// Serializes an anonymous object to compact JSON; its fixed property order keeps the text
    /// stable and null properties are left out. Replacements are sorted by key, so their insertion
    /// order cannot change the key. Trimming means 'SELECT 1 ' and 'SELECT 1' share an entry.
    /// </summary>
    private string GenerateCountCacheKey(DbConnectionSettings settings, string query, Dictionary<string, string>? queryReplacements)
    {
        var keyData = new
        {
            Type = "db_count",
            DatabaseType = settings.DatabaseType?.ToString(),
            Host = settings.Host,
            Port = settings.Port,
            DatabaseName = settings.GetDatabaseName(),
            settings.ConnectionString,
            settings.Name,
            settings.Username,
            Query = query.Trim(),
            Replacements = queryReplacements?.OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
        };
        return CacheKeyGenerator.GenerateKey(JsonSerializer.Serialize(keyData, new JsonSerializerOptions { WriteIndented = false, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }));
    }

    /// <summary>
    /// Accepts YES, TRUE, 1, Y or T after trimming, in any case; anything else, including null,
    /// DBNull, 'PK' or 2, gives false.
    /// </summary>
    internal static bool IsPrimaryKeyColumnValue(object? v)
    {
        if (v == null)
            return false;
        var s = v.ToString()?.Trim().ToUpperInvariant();
        return s == "YES" || s == "TRUE" || s == "1" || s == "Y" || s == "T";
    }
}
