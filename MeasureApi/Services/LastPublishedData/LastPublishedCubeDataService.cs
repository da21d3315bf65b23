/*
 * Loads the last published snapshot of a cube, and distinct filter values from it, from a back-end
 * service. LoadAsync downloads the snapshot rows, capped in number unless the request has a filter
 * on this cube. It converts JSON tokens and ISO date strings into plain .NET values, then passes
 * the rows to the processing pipeline as prebuilt data, with field processing off and the
 * snapshot's precomputed measures attached. GetDistinctValuesAsync downloads value, label and
 * group entries and maps them to filter values. Both read the HTTP response as a stream with
 * Newtonsoft.Json and return error responses instead of throwing.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using MeasureApi.Models;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.Processing;
using System.Text.RegularExpressions;

namespace MeasureApi.Services.LastPublishedData;

public class LastPublishedCubeDataService : ILastPublishedCubeDataService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ICubeProcessingPipeline _pipeline;
    private readonly IConfiguration _configuration;
    private readonly ILogger<LastPublishedCubeDataService> _logger;
    /// <summary>
    /// Matches only a full date-time: yyyy-MM-ddTHH:mm:ss, then an optional fraction, then an
    /// optional Z or ±HH:mm offset. A bare date or a value with a space instead of T does not
    /// match, so it stays a string.
    /// </summary>
    private static readonly Regex IsoDateTimeRegex = new(
        @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:\d{2})?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public LastPublishedCubeDataService(
        IHttpClientFactory httpClientFactory,
        ICubeProcessingPipeline pipeline,
        IConfiguration configuration,
        ILogger<LastPublishedCubeDataService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _pipeline = pipeline;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<CubeProcessResponse> LoadAsync(LastPublishedCubeDataRequest request)
    {
        // A missing cube gets -1, so the error response and the log line still carry an id.
        var cubeId = request.Cube?.Id ?? -1;
        try
        {
            if (request.Cube == null)
            {
                return CreateError(cubeId, "Cubo não informado");
            }

            // Only a filter whose CubeId equals this cube's id counts. With such a filter, maxRows
            // is null and the whole snapshot is requested. Otherwise the row count is capped at
            // CubeProcessor:MaxRawDataRows, which is 5000 when that setting is absent.
            var hasFilters = request.FilteringData?.Any(filter => filter.CubeId == cubeId) == true;
            var maxRows = hasFilters
                ? (int?)null
                : _configuration.GetValue("CubeProcessor:MaxRawDataRows", 5000);
            var snapshot = await DownloadSnapshotAsync(request, maxRows);
            // An empty snapshot is treated as an error and never reaches the pipeline. This
            // includes a reply with no Result, since that yields a default result.
            if (snapshot.Rows.Count == 0)
            {
                return CreateError(cubeId, "Nenhum dado publicado encontrado para este cubo");
            }

            // Must run before the pipeline sees the rows. Nested objects and arrays arrive as JSON
            // tokens, and date text arrives as plain strings because date parsing is turned off in
            // DownloadSnapshotAsync.
            NormalizeRowsInPlace(snapshot.Rows);
            // When the caller supplied Options, that same object is modified by the assignments
            // below.
            var options = request.Options ?? new ProcessingOptions();
            // Snapshot is already truncated on the Web API. Keep raw rows as requested by UI.
            options.SkipFieldProcessing = true;
            options.PrecomputedMeasures = snapshot.Measures;
            options.PrecomputedMeasuresWeekStartDay = snapshot.WeekStartDay;

            var processRequest = new CubeProcessRequest
            {
                Cube = request.Cube,
                FilteringData = request.FilteringData ?? new List<FilterCubeValue>(),
                WeekStartDay = request.WeekStartDay,
                Options = options
            };

            // The snapshot rows are wrapped as an already successful fetch result, and no related
            // cube data is passed to the pipeline.
            var dataFetchResult = new DataFetchResult
            {
                Success = true,
                PrebuiltRows = snapshot.Rows
            };

            var response = await _pipeline.ProcessAsync(
                processRequest,
                dataFetchResult,
                relatedCubesData: null);

            // The snapshot is flagged as truncated when its row count has reached the cap. With
            // the default cap of 5000, a reply of exactly 5000 rows is flagged even if the cube
            // holds exactly that many.
            if (maxRows.HasValue && snapshot.Rows.Count >= maxRows.Value)
            {
                response.CubeRawDataTruncated = true;
            }

            response.CubeRawDataFromPublishedSnapshot = true;
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao carregar último snapshot publicado do cubo {CubeId}", cubeId);
            return CreateError(cubeId, ex.Message);
        }
    }

    public async Task<GetDistinctFilterValuesResponse> GetDistinctValuesAsync(
        LastPublishedCubeDistinctValuesRequest request)
    {
        // Timing starts before validation, so even the early validation errors report
        // ExecutionTimeMs.
        var startTime = DateTime.UtcNow;

        try
        {
            if (request.CubeId <= 0)
            {
                return DistinctError("Cubo não informado", startTime);
            }

            if (string.IsNullOrWhiteSpace(request.ValueField))
            {
                return DistinctError("Campo de valor não informado", startTime);
            }

            var result = await DownloadDistinctValuesAsync(request);

            // Entries with a null Value are dropped. A blank Label falls back to the value's text,
            // so Value 42 with Label "" gets Label "42". A blank Group becomes null.
            var values = result.Values
                .Where(value => value.Value != null)
                .Select(value => new DistinctFilterValue
                {
                    Value = value.Value,
                    Label = !string.IsNullOrWhiteSpace(value.Label)
                        ? value.Label
                        : value.Value?.ToString() ?? string.Empty,
                    Group = string.IsNullOrWhiteSpace(value.Group) ? null : value.Group
                })
                .ToList();

            _logger.LogInformation(
                "Valores distintos do snapshot publicado do cubo {CubeId}: {Count} valores sobre {RowCount} linhas",
                request.CubeId,
                values.Count,
                result.RowCount);

            return new GetDistinctFilterValuesResponse
            {
                Success = true,
                Data = values,
                ExecutionTimeMs = (DateTime.UtcNow - startTime).TotalMilliseconds
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Erro ao obter valores distintos do snapshot publicado do cubo {CubeId}",
                request.CubeId);

            return DistinctError(ex.Message, startTime);
        }
    }

    private async Task<LastPublishedCubeDistinctValuesResult> DownloadDistinctValuesAsync(
        LastPublishedCubeDistinctValuesRequest request)
    {
        var httpClient = _httpClientFactory.CreateClient("ApiClient");
        // When no label field is given, the value field is sent in its place, so each value serves
        // as its own label.
        var requestBody = new
        {
            companyId = request.CompanyId,
            projectId = request.ProjectId,
            cubeId = request.CubeId,
            valueField = request.ValueField,
            labelField = string.IsNullOrWhiteSpace(request.LabelField)
                ? request.ValueField
                : request.LabelField,
            groupField = request.GroupField,
            limit = request.Limit
        };

        var url = request.BaseUrl.TrimEnd('/')
            + "/api/services/app/generalBusinessIntegrator/GetLastPublishedCubeDistinctValues";
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
        httpRequest.Content = new StringContent(
            Newtonsoft.Json.JsonConvert.SerializeObject(requestBody),
            Encoding.UTF8,
            "application/json");
        httpRequest.Headers.Add("Authorization", $"Bearer {request.AuthToken}");

        // ResponseHeadersRead returns once the headers arrive, letting the body be deserialized
        // from the stream instead of being buffered first.
        using var response = await httpClient.SendAsync(
            httpRequest,
            HttpCompletionOption.ResponseHeadersRead);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            // Non-success statuses become exceptions here. GetDistinctValuesAsync catches them and
            // turns them into error responses.
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {error}");
        }

        await using var responseStream = await response.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(responseStream);
        using var jsonReader = new Newtonsoft.Json.JsonTextReader(reader);
        var serializer = Newtonsoft.Json.JsonSerializer.CreateDefault();
        var apiResponse = serializer.Deserialize<LastPublishedCubeDistinctValuesApiResponse>(jsonReader);

        // A null reply, or one without Result, yields a default result rather than null.
        return apiResponse?.Result ?? new LastPublishedCubeDistinctValuesResult();
    }

    private static GetDistinctFilterValuesResponse DistinctError(string error, DateTime startTime)
    {
        return new GetDistinctFilterValuesResponse
        {
            Success = false,
            Error = error,
            ExecutionTimeMs = (DateTime.UtcNow - startTime).TotalMilliseconds
        };
    }

    /// <summary>
    /// Requires request.Cube to be non-null, which LoadAsync checks before calling. A null maxRows
    /// is sent as null, which is how the uncapped snapshot is requested.
    /// </summary>
    private async Task<LastPublishedCubeDataResult> DownloadSnapshotAsync(LastPublishedCubeDataRequest request, int? maxRows)
    {
        var httpClient = _httpClientFactory.CreateClient("ApiClient");
        var requestBody = new
        {
            companyId = request.CompanyId,
            projectId = request.ProjectId,
            cubeId = request.Cube!.Id,
            maxRows
        };

        var url = request.BaseUrl.TrimEnd('/') + "/api/services/app/generalBusinessIntegrator/GetLastPublishedCubeData";
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
        httpRequest.Content = new StringContent(
            Newtonsoft.Json.JsonConvert.SerializeObject(requestBody),
            Encoding.UTF8,
            "application/json");
        httpRequest.Headers.Add("Authorization", $"Bearer {request.AuthToken}");

        using var response = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {error}");
        }

        await using var responseStream = await response.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(responseStream);
        // DateParseHandling.None keeps date-like text as strings. That leaves
        // NormalizeIsoDateString to decide which values become DateTime, and with what kind.
        using var jsonReader = new Newtonsoft.Json.JsonTextReader(reader)
        {
            DateParseHandling = Newtonsoft.Json.DateParseHandling.None
        };
        var serializer = Newtonsoft.Json.JsonSerializer.CreateDefault();
        var apiResponse = serializer.Deserialize<LastPublishedCubeDataApiResponse>(jsonReader);
        return apiResponse?.Result ?? new LastPublishedCubeDataResult();
    }

    /// <summary>
    /// Replaces values in place. The keys are copied to an array first because assigning into the
    /// dictionary while enumerating its Keys would throw.
    /// </summary>
    private static void NormalizeRowsInPlace(List<Dictionary<string, object>> rows)
    {
        foreach (var row in rows)
        {
            foreach (var key in row.Keys.ToArray())
            {
                row[key] = NormalizeApiValue(row[key]);
            }
        }
    }

    /// <summary>
    /// Values that are neither tokens nor strings, such as numbers and booleans, are returned
    /// unchanged.
    /// </summary>
    private static object? NormalizeApiValue(object value)
    {
        if (value == null)
        {
            return null;
        }

        if (value is Newtonsoft.Json.Linq.JToken token)
        {
            return NormalizeJToken(token);
        }

        if (value is string text)
        {
            return NormalizeIsoDateString(text);
        }

        return value;
    }

    /// <summary>
    /// Works recursively: arrays become List&lt;object?&gt;, objects become Dictionary&lt;string,
    /// object?&gt; keyed by property name, and JSON null or undefined become null. Strings go
    /// through the date check, and any other scalar becomes its underlying value.
    /// </summary>
    private static object? NormalizeJToken(Newtonsoft.Json.Linq.JToken token)
    {
        return token.Type switch
        {
            Newtonsoft.Json.Linq.JTokenType.Array => token.Children().Select(NormalizeJToken).ToList(),
            Newtonsoft.Json.Linq.JTokenType.Object => token.Children<Newtonsoft.Json.Linq.JProperty>()
                .ToDictionary(property => property.Name, property => NormalizeJToken(property.Value)),
            Newtonsoft.Json.Linq.JTokenType.Null => null,
            Newtonsoft.Json.Linq.JTokenType.Undefined => null,
            Newtonsoft.Json.Linq.JTokenType.String => NormalizeIsoDateString(
                (string?)((Newtonsoft.Json.Linq.JValue)token).Value),
            _ => ((Newtonsoft.Json.Linq.JValue)token).Value
        };
    }

    /// <summary>
    /// Only strings of at least 19 characters, the length of yyyy-MM-ddTHH:mm:ss, that also match
    /// the regex are parsed. Anything else is returned unchanged.
    /// </summary>
    private static object? NormalizeIsoDateString(string? text)
    {
        if (text is null || text.Length < 19 || !IsoDateTimeRegex.IsMatch(text))
        {
            return text;
        }

        if (DateTimeOffset.TryParse(
                text,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var parsed))
        {
            // The offset is dropped and the clock time kept with Unspecified kind. So
            // "…T10:00:00+02:00" becomes 10:00 and is not converted to UTC or local time.
            return DateTime.SpecifyKind(parsed.DateTime, DateTimeKind.Unspecified);
        }

        // Text that fits the pattern but is not a real date, such as month 13, stays a string.
        return text;
    }

    private static CubeProcessResponse CreateError(int cubeId, string error)
    {
        return new CubeProcessResponse
        {
            CubeId = cubeId,
            Success = false,
            Error = error
        };
    }
}
