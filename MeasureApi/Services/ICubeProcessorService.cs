/*
 * Declares cube processing for a single request or for a list, where the batch call also takes an
 * optional progress tenant id and a cancellation token.
 */
using MeasureApi.Models;

namespace MeasureApi.Services;

public interface ICubeProcessorService
{
    Task<CubeProcessResponse> ProcessCubeAsync(CubeProcessRequest request);
    Task<List<CubeProcessResponse>> ProcessCubeBatchAsync(List<CubeProcessRequest> requests, int? progressTenantId = null, CancellationToken cancellationToken = default);
}
