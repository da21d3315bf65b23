/*
 * Picks the data fetcher for a connection type; callers can use HasFetcher to check first.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.DataFetching;

public interface IDataFetcherFactory
{
    IDataFetcher GetFetcher(ConnectionType connectionType);
    bool HasFetcher(ConnectionType connectionType);
}
