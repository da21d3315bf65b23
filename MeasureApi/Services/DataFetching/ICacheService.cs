/*
 * Caches data fetch results and plain integers under string keys. Every getter and setter takes a
 * time-to-live in milliseconds, and the getters return nullable values so a miss can be reported.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.DataFetching;

public interface ICacheService
{
    Task<DataFetchResult?> GetAsync(string cacheKey, int ttlMs);
    Task SetAsync(string cacheKey, DataFetchResult result, int ttlMs);
    Task RemoveAsync(string cacheKey);
    Task ClearAsync();
    Task<int?> GetIntAsync(string cacheKey, int ttlMs);
    Task SetIntAsync(string cacheKey, int value, int ttlMs);
}
