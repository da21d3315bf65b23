/*
 * Exposes two POST routes under /api/localfile: one lists the sheets or tables of a file, and the
 * other returns one page of rows from a chosen sheet. Both handlers follow the same path. They
 * check that a file path or blob name was given and that a file type was given. They resolve the
 * real path through LocalFilePathResolver from the path, the upload id, the blob name and the auth
 * token. Then they call the local file service and log the outcome. A failure reported by the
 * service still returns 200 with the failed body, and only a thrown exception becomes a 500 that
 * carries its message.
 */
using MeasureApi.Models;
using MeasureApi.Services.LocalFile;

namespace MeasureApi.Endpoints;

public static class LocalFileEndpoints
{
    /// <summary>
    /// Group-wide limit, so both routes below share the same 15-minute timeout.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(15);

    public static void MapLocalFileEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/localfile");
        group.WithRequestTimeout(RequestTimeout);

        group.MapPost("/list-sheets", ListSheets);
        group.MapPost("/get-sheet-page", GetSheetPage);
    }

    /// <summary>
    /// Endpoint para listar as abas ou tabelas disponíveis no arquivo
    /// </summary>
    private static async Task<IResult> ListSheets(
        LocalFileListSheetsRequest request,
        ILocalFileService localFileService,
        LocalFilePathResolver pathResolver,
        ILogger<Program> logger)
    {
        try
        {
            // Either FilePath or BlobName is enough on its own, and a 400 is returned only when
            // both are null or empty. ServerUploadId alone does not pass this check.
            if (string.IsNullOrEmpty(request.FilePath) && string.IsNullOrEmpty(request.BlobName))
            {
                return Results.BadRequest(new LocalFileListSheetsResponse
                {
                    Success = false,
                    Error = "Caminho do arquivo não fornecido"
                });
            }

            // The file type is passed on to the service as given, and only null or empty is
            // rejected here.
            if (string.IsNullOrEmpty(request.FileType))
            {
                return Results.BadRequest(new LocalFileListSheetsResponse
                {
                    Success = false,
                    Error = "Tipo de arquivo não fornecido"
                });
            }

            // Runs after validation, so the resolved path, not the raw FilePath from the request,
            // is what gets logged and handed to the service. Exceptions thrown here fall into the
            // catch below and become a 500.
            var filePath = await pathResolver.ResolveAsync(
                new LocalFileConnectionSettings
                {
                    FilePath = request.FilePath,
                    ServerUploadId = request.ServerUploadId,
                    BlobName = request.BlobName
                },
                request.AuthToken);

            logger.LogInformation("Listando abas do arquivo: {FilePath}, Tipo: {FileType}", filePath, request.FileType);

            var result = await localFileService.ListSheetsAsync(filePath, request.FileType);

            // This only picks the log level; the response below is 200 either way.
            if (!result.Success)
            {
                logger.LogWarning("Erro ao listar abas: {Error}", result.Error);
            }
            else
            {
                logger.LogInformation("Abas listadas com sucesso - {Count} abas encontradas", result.Sheets.Count);
            }

            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            // The catch covers validation, path resolution and the service call alike, and the
            // exception message is copied into the error returned to the caller.
            logger.LogError(ex, "Erro não tratado ao listar abas");
            return Results.Json(
                new LocalFileListSheetsResponse
                {
                    Success = false,
                    Error = $"Erro interno: {ex.Message}"
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// Endpoint para obter dados de uma página específica de uma aba
    /// </summary>
    private static async Task<IResult> GetSheetPage(
        LocalFileGetSheetPageRequest request,
        ILocalFileService localFileService,
        LocalFilePathResolver pathResolver,
        ILogger<Program> logger)
    {
        try
        {
            // Same input rule as ListSheets: either a file path or a blob name must be present.
            if (string.IsNullOrEmpty(request.FilePath) && string.IsNullOrEmpty(request.BlobName))
            {
                return Results.BadRequest(new LocalFileGetSheetPageResponse
                {
                    Success = false,
                    Error = "Caminho do arquivo não fornecido"
                });
            }

            if (string.IsNullOrEmpty(request.FileType))
            {
                return Results.BadRequest(new LocalFileGetSheetPageResponse
                {
                    Success = false,
                    Error = "Tipo de arquivo não fornecido"
                });
            }

            var filePath = await pathResolver.ResolveAsync(
                new LocalFileConnectionSettings
                {
                    FilePath = request.FilePath,
                    ServerUploadId = request.ServerUploadId,
                    BlobName = request.BlobName
                },
                request.AuthToken);

            logger.LogInformation(
                "Buscando página do arquivo: {FilePath}, Tipo: {FileType}, Sheet: {SheetIndex}, Página: {PageNumber}, Tamanho: {PageSize}",
                filePath, request.FileType, request.SheetIndex, request.PageNumber, request.PageSize);

            // SheetIndex, PageNumber and PageSize are forwarded without any check in this handler.
            var result = await localFileService.GetSheetPageAsync(
                filePath,
                request.FileType,
                request.SheetIndex,
                request.PageNumber,
                request.PageSize);

            // Only the log level depends on Success, and the result is returned with 200 in both
            // cases.
            if (!result.Success)
            {
                logger.LogWarning("Erro ao buscar página: {Error}", result.Error);
            }
            else
            {
                logger.LogInformation("Página obtida com sucesso - {RowCount} linhas retornadas", result.Rows.Count);
            }

            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            // Any exception from resolution or paging ends here and becomes a 500 that carries its
            // message.
            logger.LogError(ex, "Erro não tratado ao buscar página");
            return Results.Json(
                new LocalFileGetSheetPageResponse
                {
                    Success = false,
                    Error = $"Erro interno: {ex.Message}"
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}
