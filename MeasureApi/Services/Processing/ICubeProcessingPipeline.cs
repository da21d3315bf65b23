/*
 * Turns a cube request and its already fetched data into a processing response, optionally using
 * related cube rows grouped by integer key.
 */
using MeasureApi.Models;
using MeasureApi.Services.DataFetching;

namespace MeasureApi.Services.Processing;

public interface ICubeProcessingPipeline
{
    Task<CubeProcessResponse> ProcessAsync(
        CubeProcessRequest request,
        DataFetchResult fetchResult,
        Dictionary<int, List<Dictionary<string, object?>>>? relatedCubesData = null,
        CancellationToken cancellationToken = default);
}
