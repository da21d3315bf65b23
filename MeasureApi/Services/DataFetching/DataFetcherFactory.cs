/*
 * Indexes every registered IDataFetcher by its ConnectionType once, at construction. Callers then
 * ask for the fetcher of a given connection type; when none is registered, it logs a warning and
 * returns null. HasFetcher checks the same map without logging.
 */
using MeasureApi.Models;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.DataFetching;

public class DataFetcherFactory : IDataFetcherFactory
{
    private readonly Dictionary<ConnectionType, IDataFetcher> _fetchers;
    private readonly ILogger<DataFetcherFactory> _logger;

    public DataFetcherFactory(IEnumerable<IDataFetcher> fetchers, ILogger<DataFetcherFactory> logger)
    {
        _logger = logger;
        // If two fetchers report the same ConnectionType, ToDictionary throws, so construction
        // fails rather than one fetcher silently winning.
        _fetchers = fetchers.ToDictionary(f => f.ConnectionType, f => f);
        _logger.LogDebug("DataFetcherFactory inicializado com {Count} fetchers: {Types}",
            _fetchers.Count,
            string.Join(", ", _fetchers.Keys));
    }

    public IDataFetcher? GetFetcher(ConnectionType connectionType)
    {
        if (_fetchers.TryGetValue(connectionType, out var fetcher))
        {
            return fetcher;
        }

        _logger.LogWarning("Fetcher não encontrado para tipo de conexão: {ConnectionType}", connectionType);
        return null;
    }

    public bool HasFetcher(ConnectionType connectionType)
    {
        return _fetchers.ContainsKey(connectionType);
    }
}
