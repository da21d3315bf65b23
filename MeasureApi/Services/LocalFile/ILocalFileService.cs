using MeasureApi.Models;

namespace MeasureApi.Services.LocalFile;

public interface ILocalFileService
{
    /// <summary>
    /// startingCell and orientation default to null even though their types are not nullable.
    /// </summary>
    Task<LocalFileReadResult> ReadFileAsync(
        string filePath,
        string fileType,
        string? sheetId = null,
        Dictionary<string, FieldValueType>? fieldValueTypes = null,
        int? limitDataCount = null,
        string startingCell = null,
        string orientation = null);

    Task<LocalFileListSheetsResponse> ListSheetsAsync(
        string filePath,
        string fileType);

    /// <summary>
    /// Lê os dados de UMA planilha (folha) específica do caminho do arquivo fornecido,
    /// com paginação. Descoberta inteira baseada em 0 conforme indexação nativa da biblioteca.
    /// </summary>
    Task<LocalFileGetSheetPageResponse> GetSheetPageAsync(
        string filePath,
        string fileType,
        int sheetIndex,
        int pageNumber,
        int pageSize,
        string startingCell = null);
}
