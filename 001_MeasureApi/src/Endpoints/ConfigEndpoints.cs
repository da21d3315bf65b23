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
            // Discovery is rebuilt per request from the current configuration and host
            // environment. The environment code and base path are returned alongside the list so a
            // client can see where the files were looked for.
            var discovery = new EnvironmentConfigurationDiscovery(configuration, hostEnvironment);
            var configs = discovery.GetAvailableConfigurations();
            return Results.Ok(new
            {
                environmentCode = discovery.EnvironmentCode,
                baseConfigPath = discovery.BaseConfigPath,
                configurations = configs
            });
        });

        // Database connection test endpoint
        app.MapPost("/api/database/test-connection", async (
            DatabaseTestConnectionRequest request,
            IDatabaseService databaseService,
            ILogger<Program> logger) =>
        {
            var result = await databaseService.TestConnectionAsync(request);
            // The log line runs only after the test returns, so a call that throws leaves no
            // completion entry.
            logger.LogDebug("Database connection test completed for {Database}", request.Database);
            return Results.Ok(result);
        });

        // Database operations endpoints

        app.MapPost("/api/database/execute-paginated", async (
            DatabaseExecutePaginatedQueryRequest request,
            IDatabaseService databaseService,
            ILogger<Program> logger,
            CancellationToken ct) =>
        {
            // Only the paginated query forwards the request's cancellation token. The other
            // database calls run to completion even if the client disconnects.
            var result = await databaseService.ExecutePaginatedQueryAsync(request, ct);
            logger.LogDebug("Database paginated query executed on {Database}", request.Database);
            return Results.Ok(result);
        });

        app.MapPost("/api/database/structure", async (
            DatabaseGetStructureRequest request,
            IDatabaseService databaseService,
            ILogger<Program> logger) =>
        {
            var result = await databaseService.GetDatabaseStructureAsync(request);
            logger.LogDebug("Database structure fetched for {Database}", request.Database);
            return Results.Ok(result);
        });

        app.MapPost("/api/database/table-columns", async (
            DatabaseGetTableColumnsRequest request,
            IDatabaseService databaseService,
            ILogger<Program> logger) =>
        {
            var result = await databaseService.GetTableColumnsAsync(request);
            logger.LogDebug("Table columns fetched for {Database}.{Schema}.{Table}",
                request.Database, request.Schema, request.Table);
            return Results.Ok(result);
        });

        // Google Sheets operation endpoints
        app.MapPost("/api/sources/google-sheets/sheet-page", async (
            GoogleSheetsGetSheetPageRequest request,
            IGoogleSheetsService googleSheetsService,
            ILogger<Program> logger) =>
        {
            var result = await googleSheetsService.GetSheetPageAsync(request);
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
            // The client-supplied path goes through the resolver before any file access. Both the
            // raw and resolved paths are logged so a wrong mapping can be traced.
            var path = localFilePathResolver.ResolveLocalFilePath(request.FilePath);
            logger.LogInformation("Local file list-sheets: resolved path={ResolvedPath} for filePath={FilePath}", path, request.FilePath);
            var result = localFileService.ListSheets(path, request.DataSourceType);
            logger.LogInformation("Local file sheets retrieved: {Count} sheets", result.Sheets.Count);
            return Results.Ok(result);
        });

        app.MapPost("/api/sources/local-file/sheet-page", async (
            LocalFileGetSheetPageRequest request,
            ILocalFileService localFileService,
            LocalFilePathResolver localFilePathResolver,
            ILogger<Program> logger) =>
        {
            // The same resolver is used as for list-sheets, so a path that lists sheets resolves
            // to the same file here.
            var path = localFilePathResolver.ResolveLocalFilePath(request.FilePath);
            logger.LogInformation("Local file get-sheet-page: resolved path={ResolvedPath} for filePath={FilePath}, sheetName={SheetName}", path, request.FilePath, request.SheetName);
            // The header extraction flag and header mode are passed through unchanged, so the
            // shape of Columns and Rows depends on them.
            var result = localFileService.GetSheetPage(path, request.DataSourceType, request.SheetName, request.ExtractHeaderRows, request.HeaderRowsMode);
            // Rows and Columns are enumerated with Count() only to produce this log line.
            logger.LogInformation("Local file sheet-page retrieved: {RowCount} rows, {ColumnCount} columns", result.Rows.Count(), result.Columns.Count());
            return Results.Ok(result);
        });

        return app;
    }
}
