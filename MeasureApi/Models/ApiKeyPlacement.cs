namespace MeasureApi.Models;

/// <summary>
/// Selects where the API key is attached on an outgoing request.
/// </summary>
public enum ApiKeyPlacement
{
    /// <summary>
    /// Send API key in HTTP header
    /// </summary>
    Header,

    /// <summary>
    /// Send API key as query parameter
    /// </summary>
    Query,

    /// <summary>
    /// Send API key in cookie
    /// </summary>
    Cookie,

    /// <summary>
    /// Send API key in request body
    /// </summary>
    Body
}
