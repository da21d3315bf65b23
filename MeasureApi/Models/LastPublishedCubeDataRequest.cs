/*
 * Request and response shapes for reading a cube's last published data and the distinct values of
 * one of its fields. Every property carries both a Newtonsoft and a System.Text.Json name, so
 * either serializer maps the same camelCase JSON. Requests carry the cube or cube id, project and
 * company, with an auth token and base URL alongside. Responses wrap their payload in a single
 * "result" object.
 */
using Newtonsoft.Json;
using KeyValueList = System.Collections.Generic.List<MeasureApi.Models.KeyValueDto>;
using System.Text.Json.Serialization;

namespace MeasureApi.Models;

public class LastPublishedCubeDataRequest
{
    /// <summary>
    /// Declared non-null but initialised with null!, so a body without "cube" leaves it null after
    /// deserialization.
    /// </summary>
    [JsonProperty("cube")]
    [JsonPropertyName("cube")]
    public CubeDto Cube { get; set; } = null!;

    [JsonProperty("filteringData")]
    [JsonPropertyName("filteringData")]
    public List<FilterCubeValue>? FilteringData { get; set; }

    [JsonProperty("projectId")]
    [JsonPropertyName("projectId")]
    public int ProjectId { get; set; }

    [JsonProperty("companyId")]
    [JsonPropertyName("companyId")]
    public int CompanyId { get; set; }

    [JsonProperty("authToken")]
    [JsonPropertyName("authToken")]
    public string AuthToken { get; set; } = "";

    [JsonProperty("baseUrl")]
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";

    [JsonProperty("options")]
    [JsonPropertyName("options")]
    public ProcessingOptions? Options { get; set; }

    /// <summary>
    /// Nullable, so an absent week start day can be told apart from the enum's default value.
    /// </summary>
    [JsonProperty("weekStartDay")]
    [JsonPropertyName("weekStartDay")]
    public EWeekStartDay? WeekStartDay { get; set; }
}

public class LastPublishedCubeDistinctValuesRequest
{
    [JsonProperty("cubeId")]
    [JsonPropertyName("cubeId")]
    public int CubeId { get; set; }

    [JsonProperty("projectId")]
    [JsonPropertyName("projectId")]
    public int ProjectId { get; set; }

    [JsonProperty("companyId")]
    [JsonPropertyName("companyId")]
    public int CompanyId { get; set; }

    /// <summary>
    /// GroupField starts as null!, like Cube, while ValueField and LabelField default to empty
    /// strings when omitted.
    /// </summary>
    [JsonProperty("groupField")]
    [JsonPropertyName("groupField")]
    public string GroupField { get; set; } = null!;

    [JsonProperty("valueField")]
    [JsonPropertyName("valueField")]
    public string ValueField { get; set; } = "";

    [JsonProperty("labelField")]
    [JsonPropertyName("labelField")]
    public string LabelField { get; set; } = "";

    /// <summary>
    /// Nullable, so a request with no limit can be told apart from an explicit 0.
    /// </summary>
    [JsonProperty("limit")]
    [JsonPropertyName("limit")]
    public int? Limit { get; set; }

    [JsonProperty("authToken")]
    [JsonPropertyName("authToken")]
    public string AuthToken { get; set; } = "";

    [JsonProperty("baseUrl")]
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";
}

public class LastPublishedCubeDistinctValuesApiResponse
{
    [JsonProperty("result")]
    [JsonPropertyName("result")]
    public LastPublishedCubeDistinctValuesResult? Result { get; set; }
}

public class LastPublishedCubeDistinctValuesResult
{
    [JsonProperty("values")]
    [JsonPropertyName("values")]
    public List<LastPublishedCubeDistinctValueDto> Values { get; set; } = new();

    [JsonProperty("rowCount")]
    [JsonPropertyName("rowCount")]
    public int RowCount { get; set; }

    [JsonProperty("truncated")]
    [JsonPropertyName("truncated")]
    public bool Truncated { get; set; }
}

public class LastPublishedCubeDistinctValueDto
{
    /// <summary>
    /// Typed as object so each value keeps whatever JSON type it had, while Label and Group are
    /// plain strings.
    /// </summary>
    [JsonProperty("value")]
    [JsonPropertyName("value")]
    public object? Value { get; set; }

    [JsonProperty("label")]
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonProperty("group")]
    [JsonPropertyName("group")]
    public string? Group { get; set; }
}

public class LastPublishedCubeDataApiResponse
{
    [JsonProperty("result")]
    [JsonPropertyName("result")]
    public LastPublishedCubeDataResult? Result { get; set; }
}

public class LastPublishedCubeDataResult
{
    /// <summary>
    /// Each row maps a field name to its value. The list starts empty, so a body without "rows"
    /// deserializes to an empty list rather than null.
    /// </summary>
    [JsonProperty("rows")]
    [JsonPropertyName("rows")]
    public List<Dictionary<string, object?>> Rows { get; set; } = new();

    [JsonProperty("rowCount")]
    [JsonPropertyName("rowCount")]
    public int RowCount { get; set; }

    /// <summary>
    /// Unlike Rows, Measures is nullable and stays null when the response omits it.
    /// </summary>
    [JsonProperty("measures")]
    [JsonPropertyName("measures")]
    public List<MeasureDataDto>? Measures { get; set; }

    /// <summary>
    /// Same nullable enum as in the request, so a missing value stays null here too.
    /// </summary>
    [JsonProperty("weekStartDay")]
    [JsonPropertyName("weekStartDay")]
    public EWeekStartDay? WeekStartDay { get; set; }
}
