using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MeasureApi.Models;

/// <summary>How a date filter boundary is specified (inclusive bounds use values.from / values.to).</summary>
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum EDateFilterBoundaryKind
{
    /// <summary>
    /// Both bounds are inclusive whichever kind is used.
    /// </summary>
    Exact = 1,
    Relative = 2
}
