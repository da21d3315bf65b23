using MeasureApi.Models;
using MeasureApi.Services;
using MeasureApi.Services.Database;
using MeasureApi.Services.Api;
using Microsoft.Extensions.Options;

namespace MeasureApi.Endpoints;

public static class ApiConnectionEndpoints
{
    public static IEndpointRouteBuilder MapApiConnectionEndpoints(this IEndpointRouteBuilder app)
    {
        // Forwards the send to the API service with the field extractor, pre-request auth and
        // profile resolver injected per call. The request's cancellation token is passed on, so a
        // disconnected client stops the send.
        app.MapPost("/api/database/temporary-executions", async (
            ApiConnectionSendRequest request,
            IApiService apiService,
            IApiResponseFieldExtractor fieldExtractor,
            IPreRequestAuthService preRequestAuthService,
            ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
            ILogger<Program> logger,
            CancellationToken ct) =>
        {
            var result = await apiService.SendRequestAsync(request, fieldExtractor, preRequestAuthService, temporaryExecutionProfileResolver, ct);
            // Only a result carrying Timing is returned to the caller. Without it, the response
            // cannot be correlated, so only the route profile is logged and a bare 500 is
            // returned.
            if (result.Timing is not null)
            {
                return Results.Ok(result);
            }

            logger.LogError(
                "ApiConnectionSendRequest returned a response without timing correlation. RouteProfile={RouteProfile}",
                result.RouteProfile);
            return Results.StatusCode(StatusCodes.Status500InternalServerError);
        });

        // Extraction runs synchronously on the response payload sent in the request body, so no
        // outbound call or cancellation token is involved.
        app.MapPost("/api/database/temporary-executions/extract-fields", (
            ApiResponseFieldExtractionRequest request,
            IApiResponseFieldExtractor fieldExtractor) =>
        {
            var result = fieldExtractor.Extract(request);
            return Results.Ok(result);
        });

        app.MapPost("/api/database/pre-request-auth/test", async (
            ApiConnectionPreRequestTestRequest request,
            IPreRequestAuthService preRequestAuthService,
            ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
            CancellationToken ct) =>
        {
            var result = await preRequestAuthService.TestAsync(request, temporaryExecutionProfileResolver, ct);
            return Results.Ok(result);
        });

        app.MapPost("/api/database/auth/test", async (
            ApiConnectionAuthenticationTestRequest request,
            IApiAuthenticationTestService authenticationTestService,
            ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
            CancellationToken ct) =>
        {
            var result = await authenticationTestService.TestAsync(request, temporaryExecutionProfileResolver, ct);
            return Results.Ok(result);
        });

        // Works out which profile applies from the route profile and the optional user override,
        // without sending any request.
        app.MapPost("/api/database/auth/resolve-profile", (
            ApiConnectionResolveProfileRequest request,
            ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver) =>
        {
            var result = temporaryExecutionProfileResolver.Resolve(request.RouteProfile, request.UserProfileOverride);
            return Results.Ok(result);
        });

        return app;
    }
}
