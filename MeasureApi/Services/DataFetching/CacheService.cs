using MeasureApi.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Implementação de cache usando IMemoryCache do ASP.NET Core
/// </summary>
public class CacheService : ICacheService
{
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<CacheService> _logger;
    /// <summary>
    /// Tracks the keys this service stored so ClearAsync can remove them; IMemoryCache offers no
    /// enumeration.
    /// </summary>
    private readonly HashSet<string> _cacheKeys = new();
    private readonly object _keysLock = new();

    public CacheService(IMemoryCache memoryCache, ILogger<CacheService> logger)
    {
        _memoryCache = memoryCache;
        _logger = logger;
    }

    /// <summary>
    /// ttlMs is unused here; expiry is set only when the entry is written.
    /// </summary>
    public Task<DataFetchResult?> GetAsync(string cacheKey, int ttlMs)
    {
        if (_memoryCache.TryGetValue<DataFetchResult>(cacheKey, out var result))
        {
            _logger.LogDebug("Cache hit para chave: {CacheKey}", cacheKey);
            return Task.FromResult(result);
        }

        _logger.LogDebug("Cache miss para chave: {CacheKey}", cacheKey);
        return Task.FromResult<DataFetchResult?>(null);
    }

    /// <summary>
    /// ttlMs must be positive: TimeSpan.FromMilliseconds(0) or less makes IMemoryCache reject the
    /// relative expiration.
    /// </summary>
    public Task SetAsync(string cacheKey, DataFetchResult result, int ttlMs)
    {
        var options = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMilliseconds(ttlMs),
            SlidingExpiration = null, // Expiração absoluta fixa
            Priority = CacheItemPriority.Normal
        };
        
        // Registra callback para limpar chave do HashSet quando item expirar
        options.RegisterPostEvictionCallback((key, value, reason, state) =>
        {
            // A replaced entry's key still holds the new entry, so it stays in the set.
            if (reason == EvictionReason.Replaced) return;
            // Eviction callbacks can run on another thread, so the key set is changed only under
            // the lock.
            lock (_keysLock)
            {
                _cacheKeys.Remove(key?.ToString() ?? string.Empty);
            }
        });

        lock (_keysLock)
        {
            // The key is recorded before Set; an overwrite's Replaced callback leaves it in the set.
            _cacheKeys.Add(cacheKey);
        }

        // Stores the result object as it is, not a copy, so later changes to it also change the
        // cached entry.
        _memoryCache.Set(cacheKey, result, options);
        _logger.LogDebug("Dados salvos no cache: {CacheKey} com TTL de {Ttl}ms", cacheKey, ttlMs);
        
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string cacheKey)
    {
        _memoryCache.Remove(cacheKey);
        lock (_keysLock)
        {
            _cacheKeys.Remove(cacheKey);
        }
        _logger.LogDebug("Dados removidos do cache: {CacheKey}", cacheKey);
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        lock (_keysLock)
        {
            var count = _cacheKeys.Count;
            // Removing entries here fires eviction callbacks that also take _keysLock; the same
            // thread holds it, so the lock re-enters.
            foreach (var key in _cacheKeys)
            {
                _memoryCache.Remove(key);
            }
            _cacheKeys.Clear();
            _logger.LogInformation("Cache limpo: {Count} entradas removidas", count);
        }
        
        return Task.CompletedTask;
    }
    
    public Task<int?> GetIntAsync(string cacheKey, int ttlMs)
    {
        // An entry of another type under this key counts as a miss.
        if (_memoryCache.TryGetValue<int>(cacheKey, out var result))
        {
            _logger.LogDebug("Cache hit para chave: {CacheKey}", cacheKey);
            return Task.FromResult<int?>(result);
        }

        _logger.LogDebug("Cache miss para chave: {CacheKey}", cacheKey);
        return Task.FromResult<int?>(null);
    }
    
    public Task SetIntAsync(string cacheKey, int value, int ttlMs)
    {
        var options = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMilliseconds(ttlMs),
            SlidingExpiration = null,
            Priority = CacheItemPriority.Normal
        };
        
        // Registra callback para limpar chave do HashSet quando item expirar
        options.RegisterPostEvictionCallback((key, val, reason, state) =>
        {
            if (reason == EvictionReason.Replaced) return;
            lock (_keysLock)
            {
                _cacheKeys.Remove(key?.ToString() ?? string.Empty);
            }
        });

        lock (_keysLock)
        {
            _cacheKeys.Add(cacheKey);
        }

        _memoryCache.Set(cacheKey, value, options);
        _logger.LogDebug("Valor inteiro salvo no cache: {CacheKey} = {Value} com TTL de {Ttl}ms", cacheKey, value, ttlMs);
        
        return Task.CompletedTask;
    }
}

/// <summary>
/// Gerador de chaves de cache baseado em hash
/// </summary>
public static class CacheKeyGenerator
{
    /// <summary>
    /// Gera chave de cache baseada nos parâmetros da requisição
    /// </summary>
    public static string GenerateKey(object data)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = false,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });

        return ComputeMD5Hash(json);
    }

    /// <summary>
    /// Gera chave de cache a partir de uma string
    /// </summary>
    public static string GenerateKey(string data)
    {
        return ComputeMD5Hash(data);
    }

    /// <summary>
    /// Calcula hash MD5 de uma string (responde 32 caracteres hexadecimais)
    /// </summary>
    private static string ComputeMD5Hash(string input)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(input);
        var hashBytes = md5.ComputeHash(bytes);
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
    }
}
