namespace MeasureApi.Services.BiStudioLocalFiles;

/// <summary>
/// Cliente para download direto do blob usando SAS token.
/// Usado quando o frontend retorna downloadUrl com SAS token.
/// </summary>
public interface IBiStudioBlobTransferClient
{
    /// <summary>
    /// Faz upload de arquivo para blob usando SAS URL.
    /// </summary>
    Task UploadAsync(string sasUrl, Stream content, string contentType, CancellationToken ct);

    /// <summary>
    /// Faz download direto do blob via SAS URL e salva em arquivo temporário.
    /// </summary>
    Task DownloadToFileAsync(string sasUrl, string destinationPath, CancellationToken ct);
}
