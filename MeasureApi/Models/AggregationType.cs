/*
 * Lists aggregation kinds with explicit codes; the codes jump from 10 to 101 for the last four
 * entries.
 */
namespace MeasureApi.Models;

public enum AggregationType
{
    Sum = 1,
    Average = 2,
    Count = 3,
    Max = 4,
    Min = 5,
    CountAverage = 6,
    CountLast = 7,
    SumLast = 8,
    CountFirstOne = 9,
    GetLastRegisterValue = 10,
    CountDistinct = 101,
    Median = 102,
    First = 103,
    Last = 104
}
