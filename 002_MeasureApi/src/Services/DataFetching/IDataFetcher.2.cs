using MeasureApi.Models;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// ConnectionType is the key the factory uses to pick this fetcher.
/// </summary>
public interface IDataFetcher
{
    ConnectionType ConnectionType { get; }
    Task<DataFetchResult> FetchAsync(CubeProcessRequest request, CancellationToken cancellationToken = default);
}
