using MeasureApi.Models;

namespace MeasureApi.Services.Api;

/// <summary>
/// Validates profile <see cref="ProfileConnectionConfig.Authentication"/> without a dataCube: PreRequest
/// calls the configured endpoint and resolves RequestRuntimeVariables; other types update the profile snapshot on 2xx.
/// </summary>
public interface IApiAuthenticationTestService
{
    /// <summary>
    /// The authorization code is optional and defaults to null.
    /// </summary>
    Task<ApiAuthenticationTestResult> TestAuthenticationAsync(
        ProfileConnectionConfig profile,
        string? oauthAuthorizationCode = null,
        CancellationToken cancellationToken = default);
}
