using MeasureApi.Models;

namespace MeasureApi.Services.GoogleSheets;

/// <summary>
/// Reads sheet tabs of a spreadsheet; the spreadsheet is addressed by id and each tab by its name.
/// </summary>
public interface IGoogleSheetsService
{
    Task<GoogleSheetListResult> ListSheetsAsync(string spreadsheetId, CancellationToken cancellationToken = default);
    Task<GoogleSheetSchemaResult> GetSheetFieldsAsync(string spreadsheetId, string sheetName, CancellationToken cancellationToken = default);
    Task<GoogleSheetsReadResult> ReadSheetAsync(string spreadsheetId, string sheetName, int? limitDataCount = null, CancellationToken cancellationToken = default);
}
