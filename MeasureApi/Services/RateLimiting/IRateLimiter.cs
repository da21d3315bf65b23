namespace MeasureApi.Services.RateLimiting;

/// <summary>
/// Implementations hold per-profile state and are disposable, so dispose them with the host.
/// </summary>
public interface IRateLimiter : IDisposable
{
    /// <summary>
    /// Aguarda permissão para fazer uma requisição, respeitando o rate limit.
    /// Thread-safe: múltiplas threads podem chamar simultaneamente.
    /// </summary>
    /// <param name="profileId">ID do profile da API</param>
    /// <param name="maxRequestsPerMinute">Limite de requisições por minuto</param>
    /// <param name="cancellationToken">Token de cancelamento</param>
    Task WaitForSlotAsync(string profileId, int maxRequestsPerMinute, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Limpa o rate limit de um profile específico
    /// </summary>
    void Reset(string profileId);

    /// <summary>
    /// Limpa todos os rate limits
    /// </summary>
    void ResetAll();
}
