/*
 * Fetches rows for database cubes by running the cube's SQL query through the database service and
 * wrapping its fields, rows and column names in a DataFetchResult. The base class's FetchAsync
 * calls InternalFetchAsync on a cache miss, keyed by GenerateCacheKey with the 30-minute TTL set
 * here. Missing settings, a failed query or an exception come back through DataFetchResult.Fail,
 * and the base class stores only successful results.
 */
using MeasureApi.Models;
using MeasureApi.Services.Database;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Fetcher para buscar dados de bancos de dados (SQL Server, PostgreSQL, MySQL, Oracle, etc.)
/// </summary>
public class DatabaseDataFetcher : BaseDataFetcher, IDataFetcher
{
    private readonly IDatabaseService _databaseService;
    /// <summary>
    /// Hides the base logger with a typed one; the constructor passes the same instance to both.
    /// </summary>
    private new readonly ILogger<DatabaseDataFetcher> _logger;

    public ConnectionType ConnectionType => ConnectionType.Database;

    public DatabaseDataFetcher(
        IDatabaseService databaseService,
        ILogger<DatabaseDataFetcher> logger,
        ICacheService? cacheService = null)
        : base(cacheService, logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    public override async Task<DataFetchResult> InternalFetchAsync(CubeProcessRequest request, CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;
        
        try
        {
            var dbSettings = request.Profile?.DbConnectionSettings;
            if (dbSettings == null)
            {
                return DataFetchResult.Fail("Configurações de banco de dados não encontradas");
            }

            // The null-conditional also rejects a missing cube, so request.Cube.Query below is
            // non-null.
            if (string.IsNullOrEmpty(request.Cube?.Query))
            {
                return DataFetchResult.Fail("Query SQL não fornecida no cubo");
            }

            // Executa query usando serviço de banco de dados
            var parameters = new Dictionary<string, string>();
            // The query runs with an empty parameter map; a null LimitDataCount is passed on when
            // the request has no options.
            var result = await _databaseService.ExecuteQueryAsync(dbSettings, request.Cube.Query, parameters, request.Options?.LimitDataCount, default);

            if (!result.Success)
            {
                return DataFetchResult.Fail(result.Error ?? "Erro ao executar query no banco de dados");
            }

            // Measured right after the query returns, so it covers the settings checks and the
            // query but not building the result.
            var elapsedTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            
            _logger.LogDebug("Query executada: {RowCount} linhas, {ColumnCount} colunas em {Time}ms",
                result.Rows.Count, result.Fields.Count, elapsedTime);

            // Column definitions keep only the name; a null list from the service stays null.
            return new DataFetchResult
            {
                Success = true,
                Fields = result.Fields,
                Rows = result.Rows,
                ColumnDefinitions = result.ColumnDefinitions?
                    .Select(c => new ColumnDefinitionDto { Name = c.Name })
                    .ToList(),
                TimeToGetData = elapsedTime
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar dados do banco de dados");
            return DataFetchResult.Fail($"Erro ao processar banco de dados: {ex.Message}");
        }
    }

    /// <summary>
    /// Gera chave de cache baseada nos parâmetros da requisição de banco de dados
    /// </summary>
    protected override string GenerateCacheKey(CubeProcessRequest request)
    {
        // Serialized to JSON with null members dropped, then hashed to 32 hex characters.
        // Identical query text, server, database, profile and limit share one entry.
        var keyData = new
        {
            ConnectionType = ConnectionType.ToString(),
            DatabaseType = request.Profile?.DbConnectionSettings?.DatabaseType?.ToString(),
            Database = request.Profile?.DbConnectionSettings?.GetDatabaseName(),
            Host = request.Profile?.DbConnectionSettings?.Host,
            Port = request.Profile?.DbConnectionSettings?.Port,
            Query = request.Cube?.Query,
            LimitDataCount = request.Options?.LimitDataCount,
            ProfileId = request.Profile?.Id
        };

        return CacheKeyGenerator.GenerateKey(keyData);
    }

    /// <summary>
    /// TTL do cache para banco de dados (30 minutos por padrão, queries podem ser mais voláteis)
    /// </summary>
    protected override int GetCacheTtlMs(CubeProcessRequest request)
    {
        // 30 minutes is 1,800,000 ms.
        return (int)TimeSpan.FromMinutes(30).TotalMilliseconds;
    }
}
