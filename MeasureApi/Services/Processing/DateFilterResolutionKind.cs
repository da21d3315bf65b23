/*
 * Tells whether a resolved date filter is a single point or a range.
 */
namespace MeasureApi.Services.Processing;

public enum DateFilterResolutionKind
{
    Point = 0,
    Range = 1
}
