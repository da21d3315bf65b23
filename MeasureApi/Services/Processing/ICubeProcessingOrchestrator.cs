using MeasureApi.Models;
using MeasureApi.Services.DataFetching;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Only the batch method sends the single finished notification; single-cube calls leave batch
/// completion to the caller.
/// </summary>
public interface ICubeProcessingOrchestrator
{
    /// <summary>
    /// Processa um cubo sem fechamento do lote HTTP: decorrências SignalR (erro/aviso/cancelado/…)
    /// acontecem como antes. Não envia conclusão global nem dispara a próxima iteração automaticamente
    /// (fluxo HTTP individual; o chamador controla relatórios, conclusão de lote e continuação).
    /// </summary>
    Task<CubeProcessResponse> ProcessCubeAsync(
        CubeProcessRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processa vários cubos em sequência e, ao chegar na mesma invocação à soma total ou após
    /// exceção/cancelamento, notifica uma única vez (<see cref="ICubeBatchProgressNotifier.NotifyCubeProcessingFinishedAsync"/>)
    /// quando <paramref name="progressTenantId"/> está preenchido — semelhante ao worker anterior que
    /// avançava o índice e relia; sem worker, o lote é essa invocação única (o host pode ainda encadear
    /// lotes com outro mecanismo de infraestrutura desde que não duplique o mesmo cubo indevidamente).
    /// </summary>
    Task<List<CubeProcessResponse>> ProcessCubeBatchAsync(
        List<CubeProcessRequest> requests,
        int? progressTenantId = null,
        CancellationToken cancellationToken = default);
}
