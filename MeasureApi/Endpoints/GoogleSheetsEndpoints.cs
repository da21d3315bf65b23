/*
 * Exposes one POST route under /api/googlesheets that returns a single page of a sheet's rows
 * through the injected Google Sheets service. The handler checks the spreadsheet id, the sheet
 * name and the access token, in that order, and returns 400 with a failed response for the first
 * one that is blank. It then wraps the token as a Bearer token set and passes it to the service
 * along with the start cell, paging values, refresh flag and database path. There is no try/catch
 * here, so any exception from the service leaves the handler.
 */
using System.Web;
using MeasureApi.Models;
using MeasureApi.Services.GoogleSheets;

namespace MeasureApi.Endpoints;

public static class GoogleSheetsEndpoints
{
    /// <summary>
    /// Applied to the whole group, so every route mapped on it shares this 15-minute limit.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(15);

    public static void MapGoogleSheetsEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/googlesheets");
        group.WithRequestTimeout(RequestTimeout);

        group.MapPost("/get-sheet-page", GetSheetPage);
    }

    private static async Task<IResult> GetSheetPage(
        GoogleSheetsGetSheetPageRequest request,
        IGoogleSheetsService googleSheetsService,
        ILogger<Program> logger)
    {
        if (string.IsNullOrWhiteSpace(request.SpreadsheetId))
        {
            return Results.BadRequest(new GoogleSheetsGetSheetPageResponse
            {
                Success = false,
                Error = "spreadsheetId não informado!"
            });
        }

        if (string.IsNullOrWhiteSpace(request.SheetName))
        {
            return Results.BadRequest(new GoogleSheetsGetSheetPageResponse
            {
                Success = false,
                Error = "sheetName não informado!"
            });
        }

        if (string.IsNullOrWhiteSpace(request.AccessToken))
        {
            return Results.BadRequest(new GoogleSheetsGetSheetPageResponse
            {
                Success = false,
                Error = "accessToken é obrigatório"
            });
        }

        // Only AccessToken and TokenType are filled, and the type is always "Bearer".
        var tokens = new GoogleSheetsTokens
        {
            AccessToken = request.AccessToken,
            TokenType = "Bearer"
        };

        logger.LogInformation(
            "Buscando página do Google Sheets: {SpreadsheetId}, aba {SheetName}, página {PageNumber}, tamanho {PageSize}",
            request.SpreadsheetId, request.SheetName, request.PageNumber, request.PageSize);

        var result = await googleSheetsService.GetSheetPageAsync(
            request.SpreadsheetId,
            request.SheetName,
            request.StartCell,
            tokens,
            request.PageNumber,
            request.PageSize,
            request.ForceRefresh,
            request.DbPath);

        // The service result is returned with status 200 whatever it contains.
        return Results.Ok(result);
    }
}
