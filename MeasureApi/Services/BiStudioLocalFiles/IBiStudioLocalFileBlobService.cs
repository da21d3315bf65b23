namespace MeasureApi.Services.BiStudioLocalFiles;

/// <summary>
/// Serviço para gerenciar arquivos de origens locais usando o sistema
/// multipart de upload do backend bistudio.
/// 
/// Fluxo upload:
/// 1. Solicita BlockIDs via /storage/upload-urls/multipart/start
/// 2. Faz upload do arquivo para Azure com os BlockIDs
/// 3. Confirma o upload via /storage/upload-urls/multipart/complete
/// 
/// Fluxo download:
/// - Se downloadUrl presente na resposta do upload: usa SAS token para download direto
/// - Caso contrário: solicita URL de download via /storage/download-urls/generate
/// </summary>
public interface IBiStudioLocalFileBlobService
{
    /// <summary>
    /// Faz upload de um arquivo para o Azure Blob Storage via sistema multipart da API.
    /// </summary>
    /// <param name="content">Stream do conteúdo do arquivo</param>
    /// <param name="fileName">Nome original do arquivo</param>
    /// <param name="fileSize">Tamanho do arquivo em bytes</param>
    /// <param name="contentType">Content-Type (MIME) do arquivo</param>
    /// <param name="authToken">Token de autenticação do usuário (SuperAppToken)</param>
    /// <param name="previousBlobName">Blob anterior para gerenciamento de gratuidade/substituição</param>
    /// <param name="ct">Token de cancelamento</param>
    /// <returns>Resultado com informações do arquivo no Azure</returns>
    Task<BiStudioLocalFileUploadResult> UploadAsync(
        Stream content,
        string fileName,
        long fileSize,
        string contentType,
        string authToken,
        string? previousBlobName,
        CancellationToken ct);

    /// <summary>
    /// Faz download de um arquivo do Azure Blob Storage e salva em arquivo temporário.
    /// Usa downloadUrl se disponível, caso contrário lazy-loadeia via download-urls/generate.
    /// </summary>
    /// <param name="blobName">Nome do blob a ser baixado</param>
    /// <param name="authToken">Token de autenticação do usuário</param>
    /// <param name="ct">Token de cancelamento</param>
    /// <returns>Caminho do arquivo temporário salvo</returns>
    Task<string> DownloadToTempFileAsync(string blobName, string authToken, CancellationToken ct);
}
