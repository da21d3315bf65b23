using MeasureApi.Models;

namespace MeasureApi.Services.Api;

/// <summary>
/// Interface para serviço de requisições HTTP a APIs externas
/// Baseado no Node.js: externalApiController.js
/// </summary>
public interface IApiService
{
    /// <summary>
    /// Executa requisição HTTP única a uma rota específica
    /// Baseado em: executeApiRequest() do Node.js
    /// </summary>
    /// <param name="url">URL completa da API</param>
    /// <param name="method">HTTP method (GET, POST, PUT, DELETE, PATCH, HEAD, OPTIONS)</param>
    /// <param name="headers">Headers HTTP da requisição</param>
    /// <param name="body">Body da requisição (para POST/PUT/PATCH)</param>
    /// <param name="cancellationToken">Token de cancelamento</param>
    /// <returns>Resultado da requisição</returns>
    Task<ApiSingleResult> ExecuteRequestAsync(
        string url,
        string method,
        Dictionary<string, string>? headers = null,
        string? body = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executa requisição paginada automática a uma API externa
    /// Baseado em: executePaginatedApiRequest() do Node.js
    /// </summary>
    /// <param name="profile">Configuração do profile da API</param>
    /// <param name="endpoint">Endpoint a consultar</param>
    /// <param name="limitDataCount">Limite de linhas retornadas</param>
    /// <param name="forceRefresh">Forçar refresh (ignorar cache)</param>
    /// <param name="cancellationToken">Token de cancelamento</param>
    /// <returns>Resultado da requisição paginada</returns>
    Task<ApiResult> ExecutePaginatedRequestAsync(
        ProfileConnectionConfig profile,
        EndpointDto endpoint,
        int? limitDataCount = null,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default,
        string? preRequestToken = null);

    /// <summary>
    /// Executa requisição simples usando um endpoint (GET, sem paginação).
    /// Aceita somente API Key, ApiKey, Bearer, OAuth2 e PreRequest.
    /// </summary>
    Task<ApiConnectionRequestResult> ExecuteConfiguredRequestAsync(
        ProfileConnectionConfig profile,
        EndpointDto endpoint,
        string? preRequestToken = null,
        CancellationToken cancellationToken = default);
}
