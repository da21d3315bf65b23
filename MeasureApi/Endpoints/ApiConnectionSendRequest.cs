/*
 * Request and result shapes for the API connection endpoints. They cover sending a request with a
 * profile and endpoint, pulling fields out of a response body by path, testing a pre-request with
 * optional token extraction, testing authentication, and resolving a profile. They hold no logic,
 * every property is settable and most are nullable, so code that reads them must handle missing
 * values.
 */
namespace MeasureApi.Endpoints;

public sealed class ApiConnectionSendRequest
{
    public Models.ProfileConnectionConfig? Profile { get; set; }
    public Models.EndpointDto? Endpoint { get; set; }
    /// <summary>
    /// Nullable, so a send request can arrive with only a profile and endpoint and no token.
    /// </summary>
    public string? PreRequestToken { get; set; }
}

public sealed class ApiResponseFieldExtractionRequest
{
    public object? Body { get; set; }
    public string? ExtractionPath { get; set; }
}

public sealed class ApiResponseFieldExtractionResult
{
    /// <summary>
    /// Starts as an empty list, so a result with nothing extracted serializes as an empty array
    /// rather than null.
    /// </summary>
    public List<Services.Api.ApiExtractedFieldDto> ExtractedFields { get; set; } = [];
}

public sealed class ApiConnectionPreRequestTestRequest
{
    public Models.AuthenticationConfigDto? Authentication { get; set; }

    public Models.ProfileConnectionConfig? Profile { get; set; }

    public bool ValidateTokenExtraction { get; set; }
}

public sealed class ApiConnectionAuthenticationTestRequest
{
    public Models.ProfileConnectionConfig? Profile { get; set; }
    public string? OAuthAuthorizationCode { get; set; }
}

public sealed class ApiConnectionResolveProfileRequest
{
    public Models.ProfileConnectionConfig? Profile { get; set; }
}

public sealed class ApiConnectionPreRequestTestResult
{
    public bool Success { get; set; }
    public int Status { get; set; }
    public object? Data { get; set; }
    public ApiConnectionPreRequestTestError? Error { get; set; }

    /// <summary>Token extraído da resposta (quando ValidateTokenExtraction = true e sucesso)</summary>
    public string? ExtractedToken { get; set; }

    /// <summary>Onde o token deve ser colocado na requisição principal (Header, Body, Variable, Query)</summary>
    public string? TokenPlacement { get; set; }

    /// <summary>
    /// Initialized empty so headers can be added without a null check.
    /// </summary>
    public Dictionary<string, string> Headers { get; set; } = new();
}

public sealed class ApiConnectionPreRequestTestError
{
    /// <summary>
    /// Message and Details default to empty strings, so they are only null if something explicitly
    /// assigns null.
    /// </summary>
    public string Message { get; set; } = "";
    public string Details { get; set; } = "";
}
