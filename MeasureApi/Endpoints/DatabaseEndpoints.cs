/*
 * Exposes database routes under /api/database for testing a connection, running a paged query, and
 * reading schema structure and table columns. The connection settings arrive in each request body.
 * Each handler first checks its required inputs and answers 400 with a Success-false body before
 * any service call. Valid requests are forwarded to the injected IDatabaseService, and its
 * response is returned with status 200 even when it reports failure. An exception inside a handler
 * is logged and turned into a 500 body of the same response type, so callers always parse one
 * shape per route.
 */
using MeasureApi.Models;
using MeasureApi.Services.Database;

namespace MeasureApi.Endpoints;

public static class DatabaseEndpoints
{
    /// <summary>
    /// Shared by all four routes so long queries or structure scans can run up to 15 minutes.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(15);

    public static void MapDatabaseEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/database");
        // Applied to the whole group and effective only where the ASP.NET Core request-timeout
        // middleware is in the pipeline.
        group.WithRequestTimeout(RequestTimeout);

        group.MapPost("/test-connection", TestConnection);
        group.MapPost("/execute-paginated-query", ExecutePaginatedQuery);
        group.MapPost("/get-structure", GetStructure);
        group.MapPost("/get-table-columns", GetTableColumns);
    }

    private static async Task<IResult> TestConnection(
        DatabaseTestConnectionRequest request,
        IDatabaseService databaseService,
        ILogger<Program> logger)
    {
        try
        {
            // Settings are checked before anything is logged, because the log line below reads
            // Settings.DatabaseType and would throw on null.
            if (request.Settings == null)
            {
                return Results.BadRequest(new DatabaseTestConnectionResponse
                {
                    Success = false,
                    Error = "Configurações de banco de dados não fornecidas"
                });
            }

            logger.LogInformation("Testando conexão com banco de dados {DatabaseType}", request.Settings.DatabaseType);

            var response = await databaseService.TestConnectionAsync(request.Settings);

            // Failure is reported in the body with status 200; only the null-settings check above
            // answers 400.
            if (!response.Success)
            {
                logger.LogWarning("Falha ao testar conexão: {Error}", response.Error);
            }
            else
            {
                logger.LogInformation("Conexão testada com sucesso");
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao testar conexão");
            return Results.Json(
                new DatabaseTestConnectionResponse
                {
                    Success = false,
                    Error = "Erro interno: " + ex.Message
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// The CancellationToken parameter is bound by minimal APIs to the request-aborted token. This
    /// is the only database route that passes it on, so a client disconnect can stop the query.
    /// </summary>
    private static async Task<IResult> ExecutePaginatedQuery(
        DatabaseExecutePaginatedQueryRequest request,
        IDatabaseService databaseService,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        try
        {
            if (request.Settings == null)
            {
                return Results.BadRequest(new DatabaseExecutePaginatedQueryResponse
                {
                    Success = false,
                    Error = "Configurações de banco de dados não fornecidas"
                });
            }

            // The check uses IsNullOrEmpty, so a whitespace-only query passes here and reaches the
            // service.
            if (string.IsNullOrEmpty(request.Query))
            {
                return Results.BadRequest(new DatabaseExecutePaginatedQueryResponse
                {
                    Success = false,
                    Error = "Query SQL não fornecida"
                });
            }

            // From here on only the normalized values are used. The same numbers are logged and
            // passed to the service, and the raw request values are ignored.
            var pageNumber = SqlQuerySecurity.NormalizePageNumber(request.PageNumber);
            var pageSize = SqlQuerySecurity.NormalizePageSize(request.PageSize);

            logger.LogInformation("Executando query paginada - Página {PageNumber}, Tamanho {PageSize}", pageNumber, pageSize);

            var response = await databaseService.ExecutePaginatedQueryAsync(
                request.Settings,
                request.Query,
                request.QueryReplacements,
                pageNumber,
                pageSize,
                cancellationToken);

            if (!response.Success)
            {
                logger.LogWarning("Erro ao executar query paginada: {Error}", response.Error);
            }
            else
            {
                // Only the rows of the requested page are counted here, not the total for the
                // whole query.
                logger.LogInformation("Query paginada executada com sucesso - {RowCount} linhas retornadas em {ExecutionTimeMs}ms", 
                    response.Rows.Count, response.ExecutionTimeMs);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao executar query paginada");
            return Results.Json(
                new DatabaseExecutePaginatedQueryResponse
                {
                    Success = false,
                    Error = "Erro interno: " + ex.Message
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> GetStructure(
        DatabaseGetStructureRequest request,
        IDatabaseService databaseService,
        ILogger<Program> logger)
    {
        try
        {
            if (request.Settings == null)
            {
                return Results.BadRequest(new DatabaseGetStructureResponse
                {
                    Success = false,
                    Error = "Configurações de banco de dados não fornecidas"
                });
            }

            logger.LogInformation("Buscando estrutura do banco de dados {DatabaseType}", request.Settings.DatabaseType);

            var response = await databaseService.GetDatabaseStructureAsync(request.Settings);

            if (!response.Success)
            {
                logger.LogWarning("Erro ao buscar estrutura: {Error}", response.Error);
            }
            else
            {
                // Counts schemas only, not the tables inside them.
                logger.LogInformation("Estrutura obtida com sucesso - {SchemaCount} schemas encontrados", 
                    response.Schemas.Count);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao buscar estrutura");
            return Results.Json(
                new DatabaseGetStructureResponse
                {
                    Success = false,
                    Error = "Erro interno: " + ex.Message
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> GetTableColumns(
        DatabaseGetTableColumnsRequest request,
        IDatabaseService databaseService,
        ILogger<Program> logger)
    {
        try
        {
            if (request.Settings == null)
            {
                return Results.BadRequest(new DatabaseGetTableColumnsResponse
                {
                    Success = false,
                    Error = "Configurações de banco de dados não fornecidas"
                });
            }

            // Both names are required. An empty or null value in either returns 400 before the
            // service is called.
            if (string.IsNullOrEmpty(request.SchemaName) || string.IsNullOrEmpty(request.TableName))
            {
                return Results.BadRequest(new DatabaseGetTableColumnsResponse
                {
                    Success = false,
                    Error = "SchemaName e TableName são obrigatórios"
                });
            }

            logger.LogInformation("Buscando colunas da tabela {SchemaName}.{TableName}", 
                request.SchemaName, request.TableName);

            var response = await databaseService.GetTableColumnsAsync(
                request.Settings,
                request.SchemaName,
                request.TableName);

            if (!response.Success)
            {
                logger.LogWarning("Erro ao buscar colunas: {Error}", response.Error);
            }
            else
            {
                logger.LogInformation("Colunas obtidas com sucesso - {ColumnCount} colunas encontradas", 
                    response.Columns.Count);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao buscar colunas");
            // The error body uses the column-response type so callers read the same shape as a
            // normal result.
            return Results.Json(
                new DatabaseGetTableColumnsResponse
                {
                    Success = false,
                    Error = "Erro interno: " + ex.Message
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}
