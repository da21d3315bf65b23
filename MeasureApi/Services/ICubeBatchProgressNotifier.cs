using MeasureApi.Models;

namespace MeasureApi.Services;

/// <summary>
/// Notificação push de lote (SignalR) delegada a fornecedor registado no host.
/// </summary>
public interface ICubeBatchProgressNotifier
{
    /// <summary>
    /// A null tenantId is allowed by the signature.
    /// </summary>
    Task NotifyCubeProcessingStatusAsync(
        CubeProcessingStatusPayload status,
        int? tenantId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the whole list of batch results in one call.
    /// </summary>
    Task NotifyCubeProcessingFinishedAsync(
        IReadOnlyList<CubeProcessResponse> results,
        int? tenantId,
        CancellationToken cancellationToken = default);
}
