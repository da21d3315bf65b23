namespace MeasureApi.Models;

/// <summary>
/// Month is the default value (0) when no period is set.
/// </summary>
public enum PaginationDatePeriod
{
    /// <summary>
    /// Monthly pagination (Month granularity)
    /// </summary>
    Month,

    /// <summary>
    /// Yearly pagination (Year granularity)
    /// </summary>
    Year
}
