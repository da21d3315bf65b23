/*
 * Exposes the cube-processing HTTP routes under /api/cubeprocessor and forwards each request body
 * to an injected service: cube processing, sending cube data, loading the last published snapshot,
 * and distinct-value lookups. Every handler logs, awaits the service and returns its response with
 * status 200 whether the service reports success or failure. Only an exception thrown inside a
 * handler produces a 500, with an error body in the expected response shape. For the two
 * processing routes, ApplyHubCountContext first fills a missing auth token and base URL from the
 * HTTP request and configuration. That way the service always receives a populated request.
 */
using MeasureApi.Models;
using MeasureApi.Services;
using MeasureApi.Services.LastPublishedData;
using MeasureApi.Services.SendData;

namespace MeasureApi.Endpoints;

public static class CubeProcessorEndpoints
{
    /// <summary>
    /// One timeout shared by every route in the group, so processing and send calls can run up to
    /// 15 minutes.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(15);

    public static void MapCubeProcessorEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/cubeprocessor");
        // Set once on the group so every route mapped below inherits it. It only takes effect
        // where the ASP.NET Core request-timeout middleware is in the pipeline.
        group.WithRequestTimeout(RequestTimeout);

        group.MapPost("/process", ProcessCube);
        group.MapPost("/process-batch", ProcessCubeBatch);
        group.MapPost("/send", SendCubesData);
        group.MapPost("/load-last-published", LoadLastPublishedCubeData);
        group.MapPost("/get-last-published-distinct-values", GetLastPublishedDistinctValues);
        group.MapPost("/get-distinct-filter-values", GetDistinctFilterValues);
        group.MapGet("/health", Health);
    }

    private static async Task<IResult> ProcessCube(
        CubeProcessRequest request,
        HttpContext httpContext,
        IConfiguration configuration,
        ICubeProcessorService cubeProcessorService,
        ILogger<Program> logger)
    {
        try
        {
            // Kept inside the try so a failure while filling the token or URL also ends in the 500
            // body below, not an unhandled exception.
            ApplyHubCountContext(request, httpContext, configuration);
            logger.LogInformation(
                "Processando cubo {CubeId} - {CubeName}",
                request.Cube?.Id,
                request.Cube?.Name);

            var response = await cubeProcessorService.ProcessCubeAsync(request);

            // A service-reported failure is only logged. The caller still gets 200 with Success
            // false and the service's Error.
            if (!response.Success)
            {
                logger.LogWarning(
                    "Erro ao processar cubo {CubeId}: {Error}",
                    request.Cube?.Id,
                    response.Error);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao processar cubo {CubeId}", request.Cube?.Id);

            // Returns the same shape as a normal result, carrying the cube id, so callers parse a
            // single response type for both outcomes.
            return Results.Json(
                new CubeProcessResponse
                {
                    CubeId = request.Cube?.Id,
                    Success = false,
                    Error = "Erro interno: " + ex.Message
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> ProcessCubeBatch(
        List<CubeProcessRequest> requests,
        HttpContext httpContext,
        IConfiguration configuration,
        ICubeProcessorService cubeProcessorService,
        ILogger<Program> logger)
    {
        try
        {
            logger.LogInformation("Processando lote de {Count} cubos", requests.Count);

            // Each request is filled on its own, so a request that already carries a token or base
            // URL keeps it. Only empty ones take the shared header and configuration values.
            foreach (var request in requests)
            {
                ApplyHubCountContext(request, httpContext, configuration);
            }

            // Only a positive integer header sets the tenant. "42" gives 42, while "0", "-3",
            // "abc" or a missing header leave it null, and the service then gets no tenant.
            int? tenantId = null;
            if (httpContext.Request.Headers.TryGetValue("X-BiStudio-Tenant-Id", out var tenantHeader)
                && int.TryParse(tenantHeader.ToString(), out var parsedTenant) && parsedTenant > 0)
            {
                tenantId = parsedTenant;
            }

            var responses = await cubeProcessorService.ProcessCubeBatchAsync(
                requests,
                tenantId,
                httpContext.RequestAborted);

            return Results.Ok(responses);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao processar lote de cubos");

            // On failure the batch route returns a single object holding only Error, not a list of
            // per-cube responses.
            return Results.Json(new { Error = "Erro interno: " + ex.Message }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> SendCubesData(
        SendCubeDataRequest request,
        ISendDataService sendDataService,
        ILogger<Program> logger)
    {
        try
        {
            // A null Cubes list is logged as 0 here rather than throwing.
            logger.LogInformation(
                "Iniciando envio de {Count} cubos",
                request.Cubes?.Count ?? 0);

            var response = await sendDataService.SendCubesDataAsync(request);

            if (!response.Success)
            {
                logger.LogWarning(
                    "Erro no envio de cubos: {Error}",
                    response.Error);
            }
            else
            {
                // Successes are counted from the per-cube results. With 5 results where 3 have
                // Success true, this logs "3/5", and null Results logs "0/0".
                logger.LogInformation(
                    "Envio concluído: {SuccessCount}/{TotalCount} cubos enviados com sucesso em {Time}ms",
                    response.Results?.Count(r => r.Success) ?? 0,
                    response.Results?.Count ?? 0,
                    response.TotalTimeMs);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao enviar cubos");

            return Results.Json(
                new SendCubeDataResponse
                {
                    Success = false,
                    Error = "Erro interno: " + ex.Message
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> LoadLastPublishedCubeData(
        LastPublishedCubeDataRequest request,
        ILastPublishedCubeDataService lastPublishedCubeDataService,
        ILogger<Program> logger)
    {
        try
        {
            logger.LogInformation(
                "Carregando último snapshot publicado do cubo {CubeId}",
                request.Cube?.Id);

            var response = await lastPublishedCubeDataService.LoadAsync(request);

            if (!response.Success)
            {
                logger.LogWarning(
                    "Erro ao carregar último snapshot publicado: {Error}",
                    response.Error);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao carregar último snapshot publicado");

            // The error body here is a CubeProcessResponse carrying the requested cube id, the
            // same shape as the process route's error.
            return Results.Json(
                new CubeProcessResponse
                {
                    CubeId = request.Cube?.Id,
                    Success = false,
                    Error = "Erro interno: " + ex.Message
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> GetLastPublishedDistinctValues(
        LastPublishedCubeDistinctValuesRequest request,
        ILastPublishedCubeDataService lastPublishedCubeDataService,
        ILogger<Program> logger)
    {
        try
        {
            logger.LogInformation(
                "Buscando valores distintos no snapshot publicado - Cubo: {CubeId}, ValueField: {ValueField}",
                request.CubeId,
                request.ValueField);

            var response = await lastPublishedCubeDataService.GetDistinctValuesAsync(request);

            if (!response.Success)
            {
                logger.LogWarning(
                    "Erro ao buscar valores distintos no snapshot publicado: {Error}",
                    response.Error);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao buscar valores distintos no snapshot publicado");

            return Results.Json(
                new GetDistinctFilterValuesResponse
                {
                    Success = false,
                    Error = "Erro interno: " + ex.Message
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> GetDistinctFilterValues(
        GetDistinctFilterValuesRequest request,
        IDistinctFilterValuesService distinctFilterValuesService,
        ILogger<Program> logger)
    {
        try
        {
            logger.LogInformation(
                "Buscando valores distintos - Cubo: {CubeId}, ValueField: {ValueField}, LabelField: {LabelField}",
                request.Cube?.Id,
                request.ValueField,
                request.LabelField);

            var response = await distinctFilterValuesService.GetDistinctFilterValuesAsync(request);

            if (!response.Success)
            {
                logger.LogWarning(
                    "Erro ao buscar valores distintos: {Error}",
                    response.Error);
            }
            else
            {
                logger.LogInformation(
                    "Valores distintos obtidos: {Count} valores em {Time}ms",
                    response.Data?.Count ?? 0,
                    response.ExecutionTimeMs);
            }

            return Results.Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erro não tratado ao buscar valores distintos");

            return Results.Json(
                new GetDistinctFilterValuesResponse
                {
                    Success = false,
                    Error = "Erro interno: " + ex.Message
                },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// Takes the service name from configuration and falls back to one derived from the host
    /// application name only when that setting is missing or blank.
    /// </summary>
    private static IResult Health(IConfiguration configuration, IHostEnvironment env)
    {
        var serviceName = configuration["MeasureApi:ServiceName"];
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            // The match is case-insensitive, so an application named "MyBistudioHost" reports
            // "bi-studio-web-api" and any other name reports "measure-api-desktop".
            serviceName = env.ApplicationName.Contains("BiStudio", StringComparison.OrdinalIgnoreCase)
                ? "bi-studio-web-api"
                : "measure-api-desktop";
        }

        return Results.Ok(new
        {
            status = "healthy",
            service = serviceName,
            timestamp = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Changes the request in place and never overwrites a value the caller already supplied. Both
    /// the single and batch routes call it before the service runs.
    /// </summary>
    public static void ApplyHubCountContext(
        CubeProcessRequest request,
        HttpContext httpContext,
        IConfiguration configuration)
    {
        if (string.IsNullOrWhiteSpace(request.AuthToken))
        {
            // Only the first Authorization value is read, and only a "Bearer " prefix in any
            // letter case is accepted. "bearer abc " yields "abc", while a header with another
            // scheme leaves the token empty.
            var authHeader = httpContext.Request.Headers.Authorization.FirstOrDefault();
            if (authHeader != null &&
                authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                request.AuthToken = authHeader.Substring("Bearer ".Length).Trim();
            }
        }

        if (string.IsNullOrWhiteSpace(request.BaseUrl))
        {
            // When the setting is absent the URL becomes an empty string rather than null.
            // Trailing slashes are removed, so "host/api//" becomes "host/api".
            request.BaseUrl =
                (configuration["HubCountApi:BaseUrl"] ?? "")
                .TrimEnd('/');
        }
    }
}
