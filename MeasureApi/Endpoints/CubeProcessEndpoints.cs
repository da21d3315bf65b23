/*
 * Maps a batch route that runs cube processing for a list of requests. The caller's identity is
 * resolved once from the HTTP context and copied onto every request before each one is processed
 * in turn.
 */
using MeasureApi.Models;
using MeasureApi.Services;
using Microsoft.Extensions.Options;

namespace MeasureApi.Endpoints;

public static class CubeProcessEndpoints
{
    public static RouteGroupBuilder MapCubeProcessEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/process-all", async (
            List<CubeProcessRequest> requests,
            HttpContext httpContext,
            IConfiguration configuration,
            ICubeProcessorService cubeProcessorService,
            ILogger<Program> logger) =>
        {
            // Extract user context from HttpContext
            var userContext = new SecurityContextResolver(configuration).ResolveFromHttpContext(httpContext);
            // Pass user context through each CubeProcessRequest for per-user data directory isolation
            foreach (var request in requests)
            {
                // All requests share the one context object resolved above.
                request.UserContext = userContext;
            }
            // When the bound list is null, the count falls back to 0 for the log.
            logger.LogDebug("Processing cube {Count} requests for user: {User}", requests?.Count ?? 0, userContext.Username);

            // Invoke the service for each request and aggregate responses
            var responses = new List<CubeProcessResponse>();
            if (requests != null)
            {
                foreach (var request in requests)
                {
                    // Each call is awaited before the next one starts, so cubes run one at a time
                    // and responses keep the order of the input list.
                    var response = await cubeProcessorService.ProcessCubeAsync(request);
                    responses.Add(response);
                }
            }
            return Results.Ok(responses);
        });

        return group;
    }
}
