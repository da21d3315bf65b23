namespace MeasureApi.Models;

/// <summary>
/// Param is the default value (0), so an unset location puts parameters in the query string.
/// </summary>
public enum PaginationLocation
{
    /// <summary>
    /// Parameters in query string (most common)
    /// </summary>
    Param,

    /// <summary>
    /// Parameters in request headers
    /// </summary>
    Header,

    /// <summary>
    /// Parameters in request body
    /// </summary>
    Body,

    /// <summary>
    /// Parameters in URL path
    /// </summary>
    Url
}
