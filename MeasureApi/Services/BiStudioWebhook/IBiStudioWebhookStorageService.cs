namespace MeasureApi.Services.BiStudioWebhook;

/// <summary>
/// Serviço para download de arquivos de webhook do BiStudio.
/// Usa o token do webhook (query param) para autorizar o acesso.
/// </summary>
public interface IBiStudioWebhookStorageService
{
    /// <summary>
    /// Faz download de um arquivo específico de um webhook.
    /// </summary>
    /// <param name="token">Token do webhook (como query param)</param>
    /// <param name="cubeId">ID do cube no BiStudio</param>
    /// <param name="blobName">Nome do blob no BiStudio</param>
    /// <param name="authToken">Token de autenticação do usuário (SuperAppToken)</param>
    /// <param name="baseUrl">URL base da API (ex: http://localhost:5203), sem barra final</param>
    /// <returns>Conteúdo do arquivo ou null se não encontrado</returns>
    Task<string?> DownloadWebhookFileAsync(string token, int cubeId, string blobName, string authToken, string baseUrl);

    /// <summary>
    /// Faz download do arquivo mais recente de um webhook (lazy-load).
    /// </summary>
    /// <param name="token">Token do webhook (como query param)</param>
    /// <param name="cubeId">ID do cube no BiStudio</param>
    /// <param name="authToken">Token de autenticação do usuário (SuperAppToken)</param>
    /// <param name="baseUrl">URL base da API (ex: http://localhost:5203), sem barra final</param>
    /// <returns>Conteúdo do arquivo ou null se não houver arquivo</returns>
    Task<string?> DownloadLatestWebhookFileAsync(string token, int cubeId, string authToken, string baseUrl);
}
