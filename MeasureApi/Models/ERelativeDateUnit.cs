/*
 * Names the units, from day to year, in which a relative date offset is counted. Both JSON
 * libraries serialize it by name.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MeasureApi.Models;

[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
public enum ERelativeDateUnit
{
    Day = 1,
    Week = 2,
    Month = 3,
    Year = 4
}
