/*
 * Names measure filter operators from Equals through NotIn, numbered from zero.
 */
namespace MeasureApi.Models;

public enum MeasureFilterType
{
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Contains,
    NotContains,
    StartsWith,
    EndsWith,
    In,
    NotIn
}
