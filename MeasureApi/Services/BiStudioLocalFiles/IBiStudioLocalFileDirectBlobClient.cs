namespace MeasureApi.Services.BiStudioLocalFiles;

/// <summary>
/// Cliente direto para download de blobs de arquivos de origens locais (FileConnection)
/// usando endpoints específicos da API (mais simples que o fluxo de sessão multipart).
/// </summary>
public interface IBiStudioLocalFileDirectBlobClient
{
    /// <summary>
    /// Indica se as credenciais de storage estão configuradas.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Baixa o arquivo do blob e salva em arquivo temporário.
    /// </summary>
    Task DownloadToFileAsync(string blobName, string destinationPath, CancellationToken ct);
}
