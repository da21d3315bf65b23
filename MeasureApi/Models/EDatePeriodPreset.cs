/*
 * Names preset calendar periods for date filters, which both JSON serializers write as enum names.
 * Codes 1 to 3 are single days, and week, month, quarter and year then each take four consecutive
 * codes.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MeasureApi.Models;

[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum EDatePeriodPreset
{
    Today = 1,
    Yesterday = 2,
    Tomorrow = 3,
    ThisWeek = 4,
    ThisWeekToDate = 5,
    LastWeek = 6,
    NextWeek = 7,
    ThisMonth = 8,
    ThisMonthToDate = 9,
    LastMonth = 10,
    NextMonth = 11,
    ThisQuarter = 12,
    ThisQuarterToDate = 13,
    LastQuarter = 14,
    NextQuarter = 15,
    ThisYear = 16,
    ThisYearToDate = 17,
    LastYear = 18,
    NextYear = 19
}
