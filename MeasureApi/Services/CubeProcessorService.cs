/*
 * Adapts the service interface to an injected orchestrator: single and batch cube-processing
 * requests are forwarded to it with no logic added here.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MeasureApi.Models;
using MeasureApi.Services.Processing;

namespace MeasureApi.Services
{
    /// <summary>
    /// ICubeProcessorService の本実装。実処理は ICubeProcessingOrchestrator に委譲する。
    /// </summary>
    public class CubeProcessorService : ICubeProcessorService
    {
        /// <summary>
        /// Set once in the constructor, and every call goes through it.
        /// </summary>
        private readonly ICubeProcessingOrchestrator _orchestrator;

        public CubeProcessorService(ICubeProcessingOrchestrator orchestrator)
        {
            _orchestrator = orchestrator;
        }

        /// <inheritdoc />
        public Task<CubeProcessResponse> ProcessCubeAsync(CubeProcessRequest request)
        {
            // Passes the default token, so a single request cannot be cancelled from this method.
            return _orchestrator.ProcessCubeAsync(request, default);
        }

        /// <inheritdoc />
        public Task<List<CubeProcessResponse>> ProcessCubeBatchAsync(
            List<CubeProcessRequest> requests,
            int? progressTenantId = null,
            CancellationToken cancellationToken = default)
        {
            // Requests, the optional tenant id and the caller's token pass through unchanged, and
            // the orchestrator's task is returned as is.
            return _orchestrator.ProcessCubeBatchAsync(requests, progressTenantId, cancellationToken);
        }
    }
}
