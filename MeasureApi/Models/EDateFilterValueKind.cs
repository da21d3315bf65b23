/*
 * Names the four shapes that a date filter's values payload can take. Both Newtonsoft.Json and
 * System.Text.Json serialize it as enum names rather than numbers.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MeasureApi.Models;

/// <summary>Shape of filter.values for date filters (payload-driven).</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum EDateFilterValueKind
{
    Exact = 1,
    Relative = 2,
    Period = 3,
    Range = 4
}
