/*
 * Reads the authentication config from the profile, sets the profile's runtime variables on it
 * (falling back to the config's own), and then dispatches on the authentication type. Results that
 * fail before any HTTP call carry StatusCode 0. Both the config and the profile are mutated: the
 * runtime variables always, and AuthenticatedResponse after a successful code exchange. The
 * profile is returned only on success.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeasureApi.Models;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Api;

/// <summary>
/// Tests the authentication of an (already decrypted) API profile: PreRequest runs the pre-request
/// and extracts its token; OAuth2 with an authorization code exchanges it at the token endpoint;
/// every other case calls the profile's endpoint with the configured credentials.
/// </summary>
public class ApiAuthenticationTestService : IApiAuthenticationTestService
{
    /// <summary>
    /// Accepts property names in any letter case and numeric members sent as quoted strings, such
    /// as "3600" instead of 3600.
    /// </summary>
    private static readonly JsonSerializerOptions TokenJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    private readonly IApiService _apiService;
    private readonly IPreRequestAuthService _preRequestAuthService;
    private readonly ILogger<ApiAuthenticationTestService> _logger;

    public ApiAuthenticationTestService(
        IApiService apiService,
        IPreRequestAuthService preRequestAuthService,
        ILogger<ApiAuthenticationTestService> logger)
    {
        _apiService = apiService;
        _preRequestAuthService = preRequestAuthService;
        _logger = logger;
    }

    public async Task<ApiAuthenticationTestResult> TestAuthenticationAsync(
        ProfileConnectionConfig profile,
        string? oauthAuthorizationCode = null,
        CancellationToken cancellationToken = default)
    {
        // Without an authentication config the method returns a failure and makes no HTTP call.
        var auth = profile.ApiConnectionSettings?.GlobalApiSettings?.Authentication;
        if (auth == null)
        {
            return new ApiAuthenticationTestResult { Success = false, Message = "Authentication config is required", StatusCode = 0 };
        }

        _logger.LogInformation("Testing {Type} authentication for profile {ProfileId}", auth.Type, profile.Id);

        // Same variables the real run gives the pre-request and the credentials (ApiConnectionEndpoints /send, ApiDataFetcher).
        auth.RuntimeVariables = profile.ApiConnectionSettings?.RuntimeVariables ?? auth.RuntimeVariables;

        // A PreRequest profile always takes this branch, whether or not an authorization code was
        // sent.
        if (auth.Type == AuthenticationType.PreRequest)
            return await TestPreRequestAsync(profile, auth, cancellationToken);

        // OAuth2 without a code falls through to the ordinary endpoint call below.
        if (auth.Type == AuthenticationType.OAuth2 && !string.IsNullOrEmpty(oauthAuthorizationCode))
            return await ExchangeAuthorizationCodeAsync(profile, auth, oauthAuthorizationCode, cancellationToken);

        var endpoint = profile.ApiConnectionSettings?.Endpoint;
        if (endpoint == null)
        {
            return new ApiAuthenticationTestResult { Success = false, Message = "API endpoint is required to test authentication", StatusCode = 0 };
        }

        // Calls the endpoint with no pre-request token. The message falls back to the status, so a
        // 403 with no error text gives "HTTP error 403".
        var response = await _apiService.ExecuteConfiguredRequestAsync(profile, endpoint, null, cancellationToken);
        return new ApiAuthenticationTestResult
        {
            Success = response.Success,
            Message = response.Success ? "Authentication succeeded" : response.Error ?? $"HTTP error {response.StatusCode}",
            StatusCode = response.StatusCode,
            Profile = response.Success ? profile : null,
            Data = response.Body
        };
    }

    /// <summary>
    /// Success requires a non-empty extracted token, not just a successful HTTP call. A 200
    /// response whose token path matches nothing fails with the path-extraction message.
    /// </summary>
    private async Task<ApiAuthenticationTestResult> TestPreRequestAsync(
        ProfileConnectionConfig profile,
        AuthenticationConfigDto auth,
        CancellationToken cancellationToken)
    {
        var response = await _preRequestAuthService.TestPreRequestAsync(auth, profile.TemporaryExecutionKey, cancellationToken);
        // Extraction is attempted only when the call succeeded; otherwise token stays null.
        var token = response.Success ? PreRequestAuthService.ExtractToken(response, auth.TokenExtraction) : null;
        var success = !string.IsNullOrEmpty(token);

        var message = success
            ? "Pre-request authentication succeeded"
            : !response.Success
                ? $"Pre-request failed with status {response.StatusCode}{ErrorSuffix(response)}"
                : $"Failed to extract token from pre-request response using path '{auth.TokenExtraction?.Path}'";

        // RuntimeVariables is a new dictionary, so the config's own dictionary is left unchanged.
        // The token is added under "preRequest.token", replacing any entry with that key.
        return new ApiAuthenticationTestResult
        {
            Success = success,
            Message = message,
            StatusCode = response.StatusCode,
            ExtractedToken = token,
            RuntimeVariables = success
                ? new Dictionary<string, string>(auth.RuntimeVariables ?? new Dictionary<string, string>()) { ["preRequest.token"] = token! }
                : null,
            Data = response.Data
        };
    }

    /// <summary>
    /// OAuth2 authorization-code grant (RFC 6749 §4.1.3). The client secret goes in a Basic header
    /// when TokenEndpointClientAuthMethod is "client_secret_basic", otherwise in the form.
    /// </summary>
    private async Task<ApiAuthenticationTestResult> ExchangeAuthorizationCodeAsync(
        ProfileConnectionConfig profile,
        AuthenticationConfigDto auth,
        string code,
        CancellationToken cancellationToken)
    {
        // Without a token URL the method fails before any HTTP call.
        if (string.IsNullOrEmpty(auth.TokenEndpointUrl))
        {
            return new ApiAuthenticationTestResult { Success = false, Message = "Token endpoint URL is not configured", StatusCode = 0 };
        }

        // The comparison ignores case, so "Client_Secret_Basic" also selects the Basic header.
        var useBasic = string.Equals(auth.TokenEndpointClientAuthMethod, "client_secret_basic", StringComparison.OrdinalIgnoreCase);
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code
        };
        // redirect_uri and client_id are added only when set. The secret goes in the form only
        // when Basic is not used.
        if (!string.IsNullOrEmpty(auth.RedirectUri)) form["redirect_uri"] = auth.RedirectUri;
        if (!string.IsNullOrEmpty(auth.ClientId)) form["client_id"] = auth.ClientId;
        if (!useBasic && !string.IsNullOrEmpty(auth.ClientSecret)) form["client_secret"] = auth.ClientSecret;
        // Extra parameters are added last, so one named "code" or "grant_type" replaces the
        // built-in value. Keys that are null or empty are skipped, and null values become "".
        foreach (var param in auth.AdditionalTokenEndpointParams ?? [])
        {
            if (!string.IsNullOrEmpty(param.Key)) form[param.Key] = param.Value ?? "";
        }
        var body = ApiService.BuildFormBody(form);

        var headers = new Dictionary<string, string>();
        foreach (var header in auth.AdditionalTokenEndpointHeaders ?? [])
        {
            if (!string.IsNullOrEmpty(header.Key)) headers[header.Key] = header.Value;
        }
        // Set after the extra headers, so a configured Content-Type is overwritten; the Basic
        // Authorization header below likewise replaces any configured Authorization header.
        headers["Content-Type"] = "application/x-www-form-urlencoded";
        if (useBasic)
        {
            // The credentials are Base64 of the UTF-8 bytes of "ClientId:ClientSecret". For
            // example, id "id" and secret "pw" give "Basic aWQ6cHc=", and a null part becomes
            // empty.
            headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{auth.ClientId}:{auth.ClientSecret}"));
        }

        var response = await _apiService.ExecuteRequestAsync(auth.TokenEndpointUrl, "POST", headers, body, cancellationToken);
        // On failure the raw response Data is kept so the caller can inspect it.
        if (!response.Success)
        {
            return new ApiAuthenticationTestResult
            {
                Success = false,
                Message = $"Token endpoint failed with status {response.StatusCode}{ErrorSuffix(response)}",
                StatusCode = response.StatusCode,
                Data = response.Data
            };
        }

        // Data may arrive as a JsonElement or as a string; any other type yields null. Malformed
        // JSON is swallowed, and both cases end in the "no access_token" failure below.
        OAuth2ResponseDto? token = null;
        try
        {
            token = response.Data switch
            {
                JsonElement element => element.Deserialize<OAuth2ResponseDto>(TokenJsonOptions),
                string text => JsonSerializer.Deserialize<OAuth2ResponseDto>(text, TokenJsonOptions),
                _ => null
            };
        }
        catch (JsonException)
        {
        }

        if (string.IsNullOrEmpty(token?.AccessToken))
        {
            return new ApiAuthenticationTestResult
            {
                Success = false,
                Message = "Token endpoint response has no access_token",
                StatusCode = response.StatusCode,
                Data = response.Data
            };
        }

        // Stores the whole token response on the config object, which belongs to the profile
        // returned below.
        auth.AuthenticatedResponse = token;
        return new ApiAuthenticationTestResult
        {
            Success = true,
            Message = "Authorization code exchanged for an access token",
            StatusCode = response.StatusCode,
            Profile = profile,
            ExtractedToken = token.AccessToken
        };
    }

    /// <summary>
    /// Returns an empty string when the error text is empty. An error of "timeout" gives ":
    /// timeout", making "Pre-request failed with status 0: timeout".
    /// </summary>
    private static string ErrorSuffix(ApiSingleResult response) => string.IsNullOrEmpty(response.Error) ? "" : $": {response.Error}";
}
