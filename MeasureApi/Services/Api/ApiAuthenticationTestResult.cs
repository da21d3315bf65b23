using MeasureApi.Models;
using Newtonsoft.Json;

namespace MeasureApi.Services.Api;

/// <summary>
/// Outcome of <see cref="IApiAuthenticationTestService.TestAuthenticationAsync"/>. StatusCode is 0
/// when no HTTP call was made or the call failed before a response.
/// </summary>
public class ApiAuthenticationTestResult
{
    [JsonProperty("success")]
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }
    [JsonProperty("message")]
    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string? Message { get; set; }
    [JsonProperty("statusCode")]
    [System.Text.Json.Serialization.JsonPropertyName("statusCode")]
    public int StatusCode { get; set; }

    /// <summary>Profile snapshot after a successful test (OAuth2: with the new authenticatedResponse).</summary>
    [JsonProperty("profile")]
    [System.Text.Json.Serialization.JsonPropertyName("profile")]
    public ProfileConnectionConfig? Profile { get; set; }

    /// <summary>PreRequest: the runtime variables with the extracted token as <c>preRequest.token</c>.</summary>
    [JsonProperty("runtimeVariables")]
    [System.Text.Json.Serialization.JsonPropertyName("runtimeVariables")]
    public Dictionary<string, string>? RuntimeVariables { get; set; }

    [JsonProperty("extractedToken")]
    [System.Text.Json.Serialization.JsonPropertyName("extractedToken")]
    public string? ExtractedToken { get; set; }

    /// <summary>Body of the response of the call that was made.</summary>
    [JsonProperty("data")]
    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public object? Data { get; set; }
}
