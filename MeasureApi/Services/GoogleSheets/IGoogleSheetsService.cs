using MeasureApi.Models;

namespace MeasureApi.Services.GoogleSheets;

/// <summary>
/// Serviço para operações com Google Sheets
/// </summary>
public interface IGoogleSheetsService
{
    /// <summary>
    /// Extrai campos da planilha
    /// </summary>
    /// <param name="spreadsheetId">ID da planilha</param>
    /// <param name="sheetName">Nome da aba</param>
    /// <param name="startCell">Célula inicial (opcional)</param>
    /// <param name="tokens">Tokens de autenticação OAuth</param>
    /// <param name="dbPath">Caminho da pasta onde o SQLite é salvo (relativo ao diretório de dados). Se null, usa os dados em memória do profile.</param>
    Task<GoogleSheetsReadResult> GetSheetDataAsync(
        string spreadsheetId,
        string sheetName,
        string? startCell,
        GoogleSheetsTokens tokens,
        bool forceRefresh = false,
        string? dbPath = null);

    /// <summary>
    /// pageNumber and pageSize select one page of the sheet; forceRefresh and dbPath behave as in
    /// GetSheetDataAsync.
    /// </summary>
    Task<GoogleSheetsGetSheetPageResponse> GetSheetPageAsync(
        string spreadsheetId,
        string sheetName,
        string? startCell,
        GoogleSheetsTokens tokens,
        int pageNumber,
        int pageSize,
        bool forceRefresh = false,
        string? dbPath = null);
}
