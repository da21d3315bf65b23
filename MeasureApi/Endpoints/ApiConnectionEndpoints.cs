/*
 * Registers the POST routes for ad-hoc API connection work: sending a temporary execution,
 * extracting fields from an API response, testing pre-request authentication, testing
 * authentication, and resolving which profile applies. Each route lambda only binds the JSON body
 * and the injected services and passes them to a static helper of this class, so the behaviour of
 * a route lives in that helper.
 */
using MeasureApi.Models;
using MeasureApi.Services;
using MeasureApi.Services.Database;
using MeasureApi.Services.Api;
using Microsoft.Extensions.Options;

namespace MeasureApi.Endpoints;

public static partial class ApiConnectionEndpoints
{
    /// <summary>
    /// Returns the same builder it was given, so route registration can be chained at startup.
    /// </summary>
    public static IEndpointRouteBuilder MapApiConnectionEndpoints(this IEndpointRouteBuilder app)
    {
        // This route takes the widest set of services: the API sender, the field extractor, the
        // pre-request auth service and the profile resolver. The request cancellation token is
        // passed on, so an aborted client call can stop the work.
        app.MapPost("/api/database/temporary-executions", async (
            ApiConnectionSendRequest request,
            IApiService apiService,
            IApiResponseFieldExtractor fieldExtractor,
            IPreRequestAuthService preRequestAuthService,
            ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
            ILogger<Program> logger,
            CancellationToken ct) =>
        {
            return await SendRequest(request, apiService, fieldExtractor, preRequestAuthService, temporaryExecutionProfileResolver, logger, ct);
        });

        // Synchronous, with no cancellation token, because field extraction needs only the request
        // body and the extractor.
        app.MapPost("/api/database/temporary-executions/extract-fields", (
            ApiResponseFieldExtractionRequest request,
            IApiResponseFieldExtractor fieldExtractor) =>
        {
            return ExtractFields(request, fieldExtractor);
        });

        app.MapPost("/api/database/pre-request-auth/test", async (
            ApiConnectionPreRequestTestRequest request,
            IPreRequestAuthService preRequestAuthService,
            ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
            CancellationToken ct) =>
        {
            return await TestPreRequest(request, preRequestAuthService, temporaryExecutionProfileResolver, ct);
        });

        app.MapPost("/api/database/auth/test", async (
            ApiConnectionAuthenticationTestRequest request,
            IApiAuthenticationTestService authenticationTestService,
            ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
            CancellationToken ct) =>
        {
            return await TestAuthentication(request, authenticationTestService, temporaryExecutionProfileResolver, ct);
        });

        // Works out which profile applies (the decrypted profile), without sending any request.
        app.MapPost("/api/database/auth/resolve-profile", (
            ApiConnectionResolveProfileRequest request,
            ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver) =>
        {
            return ResolveProfile(request, temporaryExecutionProfileResolver);
        });

        return app;
    }
}
