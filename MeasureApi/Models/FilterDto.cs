/*
 * Describes filter groups for a variable in JSON; each item names a field, a comparison, and
 * either a raw value or a date filter value.
 */
using Newtonsoft.Json;

namespace MeasureApi.Models;

/// <summary>
/// One group of measure filter items, which must all match.
/// </summary>
public class FilterDto
{
    [JsonProperty("filterType")]
    [System.Text.Json.Serialization.JsonPropertyName("filterType")]
    public MeasureFilterType? FilterType { get; set; }
    [JsonProperty("filterItems")]
    [System.Text.Json.Serialization.JsonPropertyName("filterItems")]
    public List<FilterItemDto>? FilterItems { get; set; }
}

public class FilterItemDto
{
    [JsonProperty("valueFieldName")]
    [System.Text.Json.Serialization.JsonPropertyName("valueFieldName")]
    public string? ValueFieldName { get; set; }
    /// <summary>
    /// Not nullable, so a missing key yields the enum's zero value.
    /// </summary>
    [JsonProperty("comparisonType")]
    [System.Text.Json.Serialization.JsonPropertyName("comparisonType")]
    public ComparisonType ComparisonType { get; set; }
    /// <summary>
    /// An untyped value: a JsonElement under System.Text.Json, a JToken or primitive under
    /// Newtonsoft.Json.
    /// </summary>
    [JsonProperty("value")]
    [System.Text.Json.Serialization.JsonPropertyName("value")]
    public object? Value { get; set; }
    [JsonProperty("dateFilterValue")]
    [System.Text.Json.Serialization.JsonPropertyName("dateFilterValue")]
    public DateFilterValueDto? DateFilterValue { get; set; }
}
