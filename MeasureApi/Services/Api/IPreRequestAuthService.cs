using MeasureApi.Models;

namespace MeasureApi.Services.Api;

/// <summary>
/// Interface para serviço de autenticação PreRequest
/// Executa uma chamada de autenticação antes da requisição principal e injeta o token resultante.
/// </summary>
public interface IPreRequestAuthService
{
    /// <summary>
    /// Executa a chamada PreRequest e extrai o token conforme configuração
    /// </summary>
    /// <param name="profileId">ID do profile (usado para cache)</param>
    /// <param name="authentication">Configuração de autenticação do profile</param>
    /// <param name="cancellationToken">Token de cancelamento</param>
    /// <returns>Token extraído ou erro</returns>
    Task<PreRequestAuthResult> ExecutePreRequestAsync(
        string profileId,
        AuthenticationConfigDto authentication,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Variante: parâmetro <paramref name="temporaryExecutionKey"/> participa na cache e na interpolação de variáveis.
    /// </summary>
    Task<PreRequestAuthResult> ExecutePreRequestAsync(
        string profileId,
        AuthenticationConfigDto authentication,
        string? temporaryExecutionKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executa apenas a chamada PreRequest de teste, sem salvar cache e sem injetar token na requisição principal.
    /// Usada pelo botão de teste da tela de configurações.
    /// </summary>
    Task<ApiSingleResult> TestPreRequestAsync(
        AuthenticationConfigDto authentication,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Variante com chave temporária para uso em contexto de teste de autenticação.
    /// </summary>
    Task<ApiSingleResult> TestPreRequestAsync(
        AuthenticationConfigDto authentication,
        string? temporaryExecutionKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executa a chamada PreRequest de teste usando o profile indicado.
    /// Interpola variáveis do profile e resultados runtime @pr_ conhecidos, sem salvar cache.
    /// </summary>
    Task<ApiSingleResult> TestPreRequestAsync(
        ProfileConnectionConfig profile,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Limpa o cache de autenticação
    /// </summary>
    void ClearCache();
}
