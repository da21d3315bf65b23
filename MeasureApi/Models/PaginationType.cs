namespace MeasureApi.Models;

/// <summary>
/// None is the default value (0), so an unset configuration fetches a single page.
/// </summary>
public enum PaginationType
{
    /// <summary>
    /// No pagination - fetch single page
    /// </summary>
    None,

    /// <summary>
    /// Page number based pagination
    /// </summary>
    PageNumber,

    /// <summary>
    /// Date range based pagination (year/month)
    /// </summary>
    DateRange,

    /// <summary>
    /// Offset and limit based pagination
    /// </summary>
    OffsetLimit,

    /// <summary>
    /// Cursor based pagination
    /// </summary>
    Cursor,

    /// <summary>
    /// Pagination link found in response body
    /// </summary>
    LinkInBody,

    /// <summary>
    /// Pagination link found in response headers
    /// </summary>
    LinkInHeader
}
