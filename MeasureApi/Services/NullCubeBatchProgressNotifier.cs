/*
 * Implements the batch progress notifier as a no-op: both methods ignore their arguments and
 * return an already completed task, for setups where no progress notifications should be sent.
 */
using MeasureApi.Models;

namespace MeasureApi.Services;

/// <summary>Notificador que não envia notificações de progresso.</summary>
public sealed class NullCubeBatchProgressNotifier : ICubeBatchProgressNotifier
{
    public Task NotifyCubeProcessingStatusAsync(
        CubeProcessingStatusPayload status,
        int? tenantId,
        CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    public Task NotifyCubeProcessingFinishedAsync(
        IReadOnlyList<CubeProcessResponse> results,
        int? tenantId,
        CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
