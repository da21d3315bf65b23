/*
 * Maps configuration discovery and data-source browsing routes: listing environment config files,
 * running paginated database queries, reading database structure and table columns, and paging
 * through Google Sheets and local spreadsheet files. Each route binds its body, calls one injected
 * service, logs the outcome and returns the service result unchanged with 200 OK. The two
 * local-file routes first turn the request's file path, server upload id or blob name into a
 * concrete path through the resolver, and only that resolved path reaches the file service.
 */
using MeasureApi.Models;
using MeasureApi.Services;
using MeasureApi.Services.Database;
using MeasureApi.Services.GoogleSheets;
using MeasureApi.Services.LocalFile;

namespace MeasureApi.Endpoints;

public static class ConfigEndpoints
{
    public static IEndpointRouteBuilder MapConfigEndpoints(this IEndpointRouteBuilder app)
    {
        // Get available config files (environment-based)
        app.MapGet("/api/config/available-files", (
            IConfiguration configuration,
            IHostEnvironment hostEnvironment) =>
        {
            // A new discovery object is built per request from the current configuration and host
            // environment, so the response reflects the settings at call time.
            var discovery = new EnvironmentConfigurationDiscovery(configuration, hostEnvironment);
            var configs = discovery.GetAvailableConfigurations();
            // The anonymous object is serialized as the response, pairing the file list with the
            // environment code and base path it was found under.
            return Results.Ok(new
            {
                environmentCode = discovery.EnvironmentCode,
                baseConfigPath = discovery.BaseConfigPath,
                configurations = configs
            });
        });

        // Database operations endpoints

        app.MapPost("/api/database/execute-paginated", async (
            DatabaseExecutePaginatedQueryRequest request,
            IDatabaseService databaseService,
            ILogger<Program> logger,
            CancellationToken ct) =>
        {
            // The null-forgiving operators only silence compiler warnings; Settings and Query are
            // handed to the service exactly as bound. Page number, page size and replacements pass
            // through unchanged.
            var result = await databaseService.ExecutePaginatedQueryAsync(request.Settings!, request.Query!, request.QueryReplacements, request.PageNumber, request.PageSize, ct);
            // Logging happens after the query returns, so a failing query produces no debug entry
            // here.
            logger.LogDebug("Database paginated query executed on {Database}", request.Settings?.GetDatabaseName());
            return Results.Ok(result);
        });

        app.MapPost("/api/database/structure", async (
            DatabaseGetStructureRequest request,
            IDatabaseService databaseService,
            ILogger<Program> logger) =>
        {
            var result = await databaseService.GetDatabaseStructureAsync(request.Settings!);
            logger.LogDebug("Database structure fetched for {Database}", request.Settings?.GetDatabaseName());
            return Results.Ok(result);
        });

        app.MapPost("/api/database/table-columns", async (
            DatabaseGetTableColumnsRequest request,
            IDatabaseService databaseService,
            ILogger<Program> logger) =>
        {
            // The query uses Settings, while the log line below takes DatabaseName from the
            // request itself, so the logged name may differ from the one the settings point at.
            var result = await databaseService.GetTableColumnsAsync(request.Settings!, request.SchemaName!, request.TableName!);
            logger.LogDebug("Table columns fetched for {Database}.{Schema}.{Table}",
                request.DatabaseName, request.SchemaName, request.TableName);
            return Results.Ok(result);
        });

        // Google Sheets operation endpoints
        app.MapPost("/api/sources/google-sheets/sheet-page", async (
            GoogleSheetsGetSheetPageRequest request,
            IGoogleSheetsService googleSheetsService,
            ILogger<Program> logger) =>
        {
            // The caller's raw access token is wrapped in a token object whose type is always set
            // to "Bearer". ForceRefresh and DbPath are passed straight through to the service.
            var result = await googleSheetsService.GetSheetPageAsync(
                request.SpreadsheetId,
                request.SheetName,
                request.StartCell,
                new GoogleSheetsTokens { AccessToken = request.AccessToken, TokenType = "Bearer" },
                request.PageNumber,
                request.PageSize,
                request.ForceRefresh,
                request.DbPath);
            logger.LogInformation("Google Sheets page fetched for spreadsheetId={SpreadsheetId}, sheetName={SheetName}",
                request.SpreadsheetId, request.SheetName);
            return Results.Ok(result);
        });

        // Local file operation endpoints
        app.MapPost("/api/sources/local-file/list-sheets", async (
            LocalFileListSheetsRequest request,
            ILocalFileService localFileService,
            LocalFilePathResolver localFilePathResolver,
            ILogger<Program> logger) =>
        {
            // The resolver gets all three ways of locating a file plus the caller's auth token,
            // and the path it returns is what the service opens.
            var path = await localFilePathResolver.ResolveAsync(
                new LocalFileConnectionSettings { FilePath = request.FilePath, ServerUploadId = request.ServerUploadId, BlobName = request.BlobName },
                request.AuthToken);
            logger.LogInformation("Local file list-sheets: resolved path={ResolvedPath} for filePath={FilePath}", path, request.FilePath);
            // The sheet count logged next is read from the result's Sheets collection.
            var result = await localFileService.ListSheetsAsync(path, request.FileType);
            logger.LogInformation("Local file sheets retrieved: {Count} sheets", result.Sheets.Count);
            return Results.Ok(result);
        });

        app.MapPost("/api/sources/local-file/sheet-page", async (
            LocalFileGetSheetPageRequest request,
            ILocalFileService localFileService,
            LocalFilePathResolver localFilePathResolver,
            ILogger<Program> logger) =>
        {
            // Same resolution as the list-sheets route, so both routes reach the same file for the
            // same request fields.
            var path = await localFilePathResolver.ResolveAsync(
                new LocalFileConnectionSettings { FilePath = request.FilePath, ServerUploadId = request.ServerUploadId, BlobName = request.BlobName },
                request.AuthToken);
            logger.LogInformation("Local file get-sheet-page: resolved path={ResolvedPath} for filePath={FilePath}, sheetIndex={SheetIndex}", path, request.FilePath, request.SheetIndex);
            // SheetIndex, PageNumber and PageSize are passed unchanged, so their range rules
            // belong to the file service.
            var result = await localFileService.GetSheetPageAsync(path, request.FileType, request.SheetIndex, request.PageNumber, request.PageSize);
            // Rows and Headers are enumerated with Count() only to produce this log line.
            logger.LogInformation("Local file sheet-page retrieved: {RowCount} rows, {ColumnCount} columns", result.Rows.Count(), result.Headers.Count());
            return Results.Ok(result);
        });

        return app;
    }
}
