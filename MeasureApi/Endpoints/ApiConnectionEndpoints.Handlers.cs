/*
 * Exposes a group of POST routes that test, resolve and run API connection profiles on behalf of a
 * client, with a 15-minute request timeout shared by the whole group. Every handler that takes a
 * profile first passes it through ITemporaryExecutionProfileResolver.DecryptProfile and works on
 * the object that call returns. /send picks the endpoint, runs pre-request authentication when the
 * profile needs a token and none was supplied, and then executes the configured request. It then
 * puts the pre-request log entries ahead of the request's own entries and extracts fields from a
 * successful body. Failed checks come back as 400 responses or as HTTP 200 bodies with Success
 * false, and the caller reads the flag.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using MeasureApi.Models;
using MeasureApi.Services.Api;

namespace MeasureApi.Endpoints;

public static partial class ApiConnectionEndpoints
{
    /// <summary>
    /// WithRequestTimeout applies this to the whole route group, so every handler below gets the
    /// same limit.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Must be called on the application at startup for the routes to exist. In each handler,
    /// minimal API binding fills the request record from the JSON body, the interfaces from
    /// dependency injection, and the CancellationToken from the HTTP request.
    /// </summary>
    public static void MapApiConnectionEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/api-connection");
        group.WithRequestTimeout(RequestTimeout);

        group.MapPost("/send", SendRequest);
        group.MapPost("/extract-fields", ExtractFields);
        group.MapPost("/test-pre-request", TestPreRequest);
        group.MapPost("/test-authentication", TestAuthentication);
        group.MapPost("/resolve-profile", ResolveProfile);
    }

    /// <summary>
    /// Returns the decrypted profile itself as JSON. Three exception types thrown by DecryptProfile
    /// become 400 responses here, and any other exception propagates out of the handler.
    /// </summary>
    private static IResult ResolveProfile(
        ApiConnectionResolveProfileRequest request,
        ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver)
    {
        if (request.Profile == null)
        {
            return Results.BadRequest(new { error = "Profile is required" });
        }

        try
        {
            var decryptedProfile = temporaryExecutionProfileResolver.DecryptProfile(request.Profile);
            return Results.Ok(decryptedProfile);
        }
        catch (InvalidOperationException ex)
        {
            // This message is passed through as is, while the two cases below prefix their
            // messages with a fixed text.
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (FormatException ex)
        {
            return Results.BadRequest(new { error = "Payload temporário de execução inválido: " + ex.Message });
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            return Results.BadRequest(new { error = "Falha ao descriptografar perfil temporário: " + ex.Message });
        }
    }

    /// <summary>
    /// The missing-profile case returns a 400 that uses the same result shape as a real test, and
    /// StatusCode 0 marks that no HTTP call was made. A completed test always returns 200 with the
    /// service's Success flag inside. Decryption exceptions are not caught here.
    /// </summary>
    private static async Task<IResult> TestAuthentication(
        ApiConnectionAuthenticationTestRequest request,
        IApiAuthenticationTestService authenticationTestService,
        ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
        CancellationToken cancellationToken)
    {
        if (request.Profile == null)
        {
            return Results.BadRequest(new ApiAuthenticationTestResult
            {
                Success = false,
                Message = "Profile is required",
                StatusCode = 0
            });
        }

        var profileConfig = temporaryExecutionProfileResolver.DecryptProfile(request.Profile);
        // The authorization code is optional; the service uses it only for OAuth2 profiles, to
        // exchange it for a token.
        var result = await authenticationTestService.TestAuthenticationAsync(profileConfig, request.OAuthAuthorizationCode, cancellationToken);
        return Results.Ok(result);
    }

    /// <summary>
    /// Tests a pre-request on its own. The caller may send an authentication config directly, a
    /// profile, or both.
    /// </summary>
    private static async Task<IResult> TestPreRequest(
        ApiConnectionPreRequestTestRequest request,
        IPreRequestAuthService preRequestAuthService,
        ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
        CancellationToken cancellationToken)
    {
        var profileConfig = request.Profile != null
            ? temporaryExecutionProfileResolver.DecryptProfile(request.Profile)
            : null;

        // A config sent in the request takes precedence over the one stored in the decrypted
        // profile's global API settings.
        var authentication = request.Authentication
            ?? profileConfig?.ApiConnectionSettings?.GlobalApiSettings?.Authentication;

        // Rejects the call only when no explicit config and no profile were sent.
        if (authentication == null && request.Profile == null)
        {
            return Results.BadRequest(new ApiConnectionPreRequestTestResult
            {
                Success = false,
                Status = 0,
                Error = new ApiConnectionPreRequestTestError
                {
                    Message = "Pre-request authentication config is required",
                    Details = "Authentication payload or profile was not provided"
                }
            });
        }

        // With a profile, the overload that also takes its TemporaryExecutionKey is called. The
        // key is read from the profile as sent in the request, not from the decrypted copy.
        var result = request.Profile != null
            ? await preRequestAuthService.TestPreRequestAsync(
                authentication!,
                request.Profile.TemporaryExecutionKey,
                cancellationToken)
            : await preRequestAuthService.TestPreRequestAsync(authentication!, cancellationToken);

        string? extractedToken = null;
        string? tokenPlacement = null;
        ApiConnectionPreRequestTestError? extractionError = null;

        // Token extraction is checked only when the pre-request succeeded and the caller set
        // ValidateTokenExtraction. Otherwise ExtractedToken and TokenPlacement stay null in the
        // response.
        if (result.Success && request.ValidateTokenExtraction)
        {
            extractedToken = PreRequestAuthService.ExtractToken(result, authentication!.TokenExtraction);

            if (string.IsNullOrEmpty(extractedToken))
            {
                extractionError = new ApiConnectionPreRequestTestError
                {
                    Message = $"Failed to extract token from pre-request response using path '{authentication!.TokenExtraction?.Path}'",
                    Details = $"source: {authentication!.TokenExtraction?.Source}"
                };
            }
            else if (authentication!.TokenPlacement != null)
            {
                // Formats placement as "Target: ParamName". For example, a Target that prints as
                // Header and a ParamName of Authorization give "Header: Authorization".
                tokenPlacement = $"{authentication!.TokenPlacement.Target}: {authentication!.TokenPlacement.ParamName}";
            }
        }

        // Always returns HTTP 200. Success is true only when the pre-request succeeded and no
        // extraction error was recorded. When the pre-request failed, Error is built from its
        // error text or from the status: a 401 with no text gives Message "HTTP 401" and Details
        // "". Headers fall back to an empty dictionary, never null.
        return Results.Ok(new ApiConnectionPreRequestTestResult
        {
            Success = result.Success && extractionError == null,
            Status = result.StatusCode,
            Data = result.Data,
            Headers = result.Headers ?? new Dictionary<string, string>(),
            ExtractedToken = extractedToken,
            TokenPlacement = tokenPlacement,
            Error = result.Success
                ? extractionError
                : new ApiConnectionPreRequestTestError
                {
                    Message = result.Error ?? $"HTTP {result.StatusCode}",
                    Details = result.Error ?? ""
                }
        });
    }

    /// <summary>
    /// Passes the body and path straight to the extractor without any checks, and wraps whatever
    /// list it returns.
    /// </summary>
    private static IResult ExtractFields(
        ApiResponseFieldExtractionRequest request,
        IApiResponseFieldExtractor fieldExtractor)
    {
        var extractedFields = fieldExtractor.ExtractFields(request.Body, request.ExtractionPath);

        return Results.Ok(new ApiResponseFieldExtractionResult
        {
            ExtractedFields = extractedFields
        });
    }

    /// <summary>
    /// The whole handler sits in one try block, so any exception, including a decryption failure,
    /// becomes a 500 JSON result instead of the 400 that ResolveProfile gives.
    /// </summary>
    private static async Task<IResult> SendRequest(
        ApiConnectionSendRequest request,
        IApiService apiService,
        IApiResponseFieldExtractor fieldExtractor,
        IPreRequestAuthService preRequestAuthService,
        ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        try
        {
            // The profile must be present before decryption; without it the handler returns a 400
            // and does no further work.
            if (request.Profile == null)
            {
                return Results.BadRequest(new ApiConnectionRequestResult
                {
                    Success = false,
                    Error = "Perfil de conexão não fornecido"
                });
            }
            var profileConfig = temporaryExecutionProfileResolver.DecryptProfile(request.Profile);

            // Endpoint precedence: first the endpoint in the request, then the one in the profile
            // as sent, then the one in the decrypted profile. For example, a request without an
            // endpoint whose sent profile also lacks one uses the decrypted profile's endpoint.
            var endpoint = request.Endpoint
                ?? request.Profile.ApiConnectionSettings?.Endpoint
                ?? profileConfig.ApiConnectionSettings?.Endpoint;

            if (endpoint == null)
            {
                return Results.BadRequest(new ApiConnectionRequestResult
                {
                    Success = false,
                    Error = "Endpoint da API não fornecido"
                });
            }

            // A token supplied by the caller skips the pre-request entirely (see the condition
            // below) and is passed on unchanged.
            var preRequestToken = request.PreRequestToken;
            ApiPreRequestDetails? preRequestDetails = null;
            var detailEntries = new List<ApiRequestDetailEntry>();

            // Sets the profile's runtime variables on its authentication config, replacing any
            // value already there, with null when the settings have none. This must happen before
            // the pre-request runs so that it can use them.
            var authConfig = profileConfig.ApiConnectionSettings?.GlobalApiSettings?.Authentication;
            if (authConfig != null)
            {
                authConfig.RuntimeVariables = profileConfig.ApiConnectionSettings?.RuntimeVariables;
            }

            if (authConfig?.Type == AuthenticationType.PreRequest && string.IsNullOrEmpty(preRequestToken))
            {
                // The pre-request method defaults to POST when the config leaves it unset.
                var preMethod = authConfig.PreRequestMethod ?? "POST";
                ApiService.AddDetail(detailEntries, "pre-request", "Executando autenticação pré-requisição", $"{preMethod} {authConfig.PreRequestUrl}");
                // Passes the profile Id, or "default" when the profile has none, together with the
                // auth config that now holds the runtime variables.
                var preResult = await preRequestAuthService.ExecutePreRequestAsync(
                    profileConfig.Id ?? "default",
                    authConfig,
                    cancellationToken);

                // Records what the pre-request sent, for the response's diagnostics. Headers with
                // empty keys are dropped. Duplicate keys make ToDictionary throw, and the outer
                // catch turns that into a 500.
                preRequestDetails = new ApiPreRequestDetails
                {
                    Url = authConfig.PreRequestUrl ?? "",
                    Method = preMethod,
                    Headers = authConfig.PreRequestHeaders?
                        .Where(h => !string.IsNullOrEmpty(h.Key))
                        .ToDictionary(h => h.Key, h => h.Value),
                    Body = authConfig.PreRequestBody,
                    ExtractedToken = preResult.Token,
                    TokenPlacement = authConfig.TokenPlacement != null
                        ? $"{authConfig.TokenPlacement.Target}: {authConfig.TokenPlacement.ParamName}"
                        : null,
                    Error = preResult.Error
                };

                // A failed call and a successful call that yields no token are treated the same.
                // The handler returns 200 with Success false, StatusCode 0, an empty final URL and
                // empty headers, and the main request never runs.
                if (!preResult.Success || string.IsNullOrEmpty(preResult.Token))
                {
                    ApiService.AddDetail(detailEntries, "pre-request", "Pré-requisição falhou", preResult.Error);
                    // The reported method falls back to GET when the endpoint has none.
                    var failMethod = endpoint.Method?.ToString() ?? "GET";
                    return Results.Ok(new ApiConnectionRequestResult
                    {
                        Success = false,
                        Error = $"Pre-request failed: {preResult.Error}",
                        StatusCode = 0,
                        RequestDetails = new ApiRequestDetails
                        {
                            Entries = detailEntries,
                            PreRequest = preRequestDetails,
                            FinalUrl = "",
                            FinalHeaders = new Dictionary<string, string>(),
                            FinalMethod = failMethod
                        }
                    });
                }

                preRequestToken = preResult.Token;
                // Logs at most the first 20 characters followed by "...". A 50-character token
                // shows its first 20, and an 8-character token shows all 8; Math.Min keeps the
                // range valid for short tokens.
                ApiService.AddDetail(detailEntries, "pre-request", $"Token extraído com sucesso", $"{preResult.Token[..Math.Min(20, preResult.Token.Length)]}...");
            }

            // The token here is the caller's, the one the pre-request just produced, or null/empty
            // when no pre-request applies.
            var result = await apiService.ExecuteConfiguredRequestAsync(
                profileConfig,
                endpoint,
                preRequestToken,
                cancellationToken);

            // The pre-request entries go before the service's own entries so the log reads in
            // execution order. PreRequest is always overwritten, with null when no pre-request
            // ran. Nothing is merged when the service returned no RequestDetails.
            if (result.RequestDetails != null)
            {
                if (detailEntries.Count > 0)
                {
                    result.RequestDetails.Entries = detailEntries.Concat(result.RequestDetails.Entries).ToList();
                }
                result.RequestDetails.PreRequest = preRequestDetails;
            }

            // Fields are extracted only from a successful body, using the endpoint's
            // DataExtractionPath. A failed request is only logged and still returned with HTTP
            // 200.
            if (result.Success)
            {
                result.ExtractedFields = fieldExtractor.ExtractFields(result.Body, endpoint.DataExtractionPath);
            }
            else
            {
                logger.LogWarning("API connection request failed: {Error}", result.Error);
            }

            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            // Only unexpected exceptions reach this point; the result carries the exception
            // message and StatusCode 0.
            logger.LogError(ex, "Erro não tratado ao executar requisição de API configurada");
            return Results.Json(new ApiConnectionRequestResult
            {
                Success = false,
                Error = $"Erro interno: {ex.Message}",
                StatusCode = 0
            }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}
