using MeasureApi.Models;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Classe base abstrata para fetchers de dados com suporte a cache
/// </summary>
public abstract class BaseDataFetcher
{
    protected readonly ICacheService? _cacheService;
    protected readonly Microsoft.Extensions.Logging.ILogger? _logger;

    /// <summary>
    /// Both parameters are optional; a null logger just skips logging.
    /// </summary>
    protected BaseDataFetcher(ICacheService? cacheService = null, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        _cacheService = cacheService;
        _logger = logger;
    }

    /// <summary>
    /// Executa a busca de dados com suporte a cache
    /// </summary>
    public async Task<DataFetchResult> FetchAsync(CubeProcessRequest request, CancellationToken cancellationToken = default)
    {
        // Se ForceRefresh está ativado, pula o cache e busca direto
        if (request.Options?.ForceRefresh == true)
        {
            _logger?.LogDebug("ForceRefresh ativado, pulando cache");
            // ForceRefresh skips reading the cache and also skips writing, so a forced result is
            // never stored.
            return await InternalFetchAsync(request, cancellationToken);
        }

        // Se não há cache service, executa sem cache
        if (_cacheService == null)
        {
            return await InternalFetchAsync(request, cancellationToken);
        }

        // Gera chave de cache
        var cacheKey = GenerateCacheKey(request);
        // The key is built before the TTL is checked, so GenerateCacheKey runs even when caching
        // turns out to be off.
        var ttlMs = GetCacheTtlMs(request);

        // Se TTL é 0 ou negativo, não usa cache
        if (ttlMs <= 0)
        {
            return await InternalFetchAsync(request, cancellationToken);
        }

        // Tenta buscar do cache
        var cachedResult = await _cacheService.GetAsync(cacheKey, ttlMs);
        // Only successful entries count as hits; anything else falls through to a fresh fetch.
        if (cachedResult != null && cachedResult.Success)
        {
            _logger?.LogDebug("Dados recuperados do cache: {CacheKey}", cacheKey);
            // A copy marked FromCache is returned; the cached object, which a caller of the miss may
            // still hold, is left as it is.
            return new DataFetchResult
            {
                Success = cachedResult.Success, Fields = cachedResult.Fields, Rows = cachedResult.Rows,
                PrebuiltRows = cachedResult.PrebuiltRows, Error = cachedResult.Error,
                ColumnDefinitions = cachedResult.ColumnDefinitions, TimeToGetData = cachedResult.TimeToGetData,
                FromCache = true
            };
        }

        // Cache miss - busca dados e salva no cache
        var result = await InternalFetchAsync(request, cancellationToken);
        
        // Só salva no cache se o resultado foi bem-sucedido
        if (result.Success)
        {
            // Failed results are never cached, so an error is retried on the next call.
            await _cacheService.SetAsync(cacheKey, result, ttlMs);
            _logger?.LogDebug("Dados salvos no cache: {CacheKey}", cacheKey);
        }

        return result;
    }

    /// <summary>
    /// Método que cada implementação concreta deve implementar para buscar os dados
    /// </summary>
    public abstract Task<DataFetchResult> InternalFetchAsync(CubeProcessRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gera chave de cache específica para o tipo de conexão
    /// </summary>
    protected abstract string GenerateCacheKey(CubeProcessRequest request);

    /// <summary>
    /// TTL do cache em milissegundos (pode ser sobrescrito por implementações)
    /// </summary>
    protected virtual int GetCacheTtlMs(CubeProcessRequest request)
    {
        // Por padrão, usa 1 hora
        return (int)TimeSpan.FromHours(1).TotalMilliseconds;
    }
}
