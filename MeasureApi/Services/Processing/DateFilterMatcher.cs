/*
 * Decides whether one row value meets an already resolved date filter. The row value is parsed by
 * the same DateFilterResolver.TryParseDateOnly used for filter text, so both sides compare as
 * DateOnly with any time of day dropped.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

public static class DateFilterMatcher
{
    public static bool Matches(object? rowValue, DateFilterResolution filter, ComparisonType comparisonType)
    {
        // A row value that cannot be read as a date fails every comparison, Different and
        // NotBetween included.
        if (!DateFilterResolver.TryParseDateOnly(rowValue, out var value)) return false;
        // Bigger tests against End and Smaller against Start, so for a range the value must lie
        // wholly past or before it.
        return comparisonType switch
        {
            ComparisonType.Equal => filter.Kind == DateFilterResolutionKind.Range
                ? value >= filter.Start && value <= filter.End
                : value == filter.Point,
            ComparisonType.Different => filter.Kind == DateFilterResolutionKind.Range
                ? value < filter.Start || value > filter.End
                : value != filter.Point,
            ComparisonType.Bigger => value > filter.End,
            ComparisonType.BiggerOrEqual => value >= filter.Start,
            ComparisonType.Smaller => value < filter.Start,
            ComparisonType.SmallerOrEqual => value <= filter.End,
            ComparisonType.Between => value >= filter.Start && value <= filter.End,
            ComparisonType.NotBetween => value < filter.Start || value > filter.End,
            _ => false,
        };
    }
}
