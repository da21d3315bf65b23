/*
 * Sends HTTP requests built from a profile's global settings merged with an endpoint's own
 * settings, and gathers the JSON records they return as lists of dictionaries.
 * ExecutePaginatedRequestAsync loops over pages. On each pass BuildRequestConfig rebuilds the URL,
 * query, headers with authentication and body, ApplyPagination adds page, offset, cursor or
 * date-range parameters from a PaginationState, ExecuteRequestAsync sends the request, and
 * ExtractArrayFromResponse with its fallbacks turns the response into records before the
 * pagination variables advance or the loop stops. ExecuteConfiguredRequestAsync runs the
 * build-and-send path once and adds a masked description of what was sent. ExecuteRequestAsync is
 * the only method here that sends over HTTP, and it repeats 429 answers whose body states a wait
 * time. Pagination progress lives in locals of the calling method; instances share only the
 * injected services and the JSON options.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MeasureApi.Models;

namespace MeasureApi.Services.Api;

/// <summary>
/// Service for making API requests with support for pagination/throttling
/// </summary>
public class ApiService : IApiService
{
    private readonly ILogger<ApiService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Called with the profile id as key in ExecutePaginatedRequestAsync, so waits are shared by
    /// all endpoints that run under the same profile.
    /// </summary>
    private readonly RateLimiting.IRateLimiter _rateLimiter;
    /// <summary>
    /// Replaces placeholders in the URL, headers, query parameters, body and credentials; each call
    /// gets a time value and a set of runtime variables, either the profile's or the
    /// authentication's.
    /// </summary>
    private readonly IRequestRuntimeVariableInterpolator _variableInterpolator;
    /// <summary>
    /// Used when reading responses and bodies into dictionaries. The naming policy applies to
    /// property names of typed objects, not to dictionary keys, so keys read into dictionaries keep
    /// their JSON spelling.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    public ApiService(
        ILogger<ApiService> logger,
        IHttpClientFactory httpClientFactory,
        RateLimiting.IRateLimiter rateLimiter,
        IRequestRuntimeVariableInterpolator variableInterpolator)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _rateLimiter = rateLimiter;
        _variableInterpolator = variableInterpolator;
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// Execute a configured request with full pagination support
    /// </summary>
    public async Task<ApiResult> ExecutePaginatedRequestAsync(
        ProfileConnectionConfig profile,
        EndpointDto endpoint,
        int? limitDataCount = null,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default,
        string? preRequestToken = null)
    {
        // Records from every page accumulate here and are returned only when the loop ends
        // normally; every failure path returns a result without any of them.
        var allData = new List<Dictionary<string, object>>();
        var pagination = endpoint.PaginationSettings;
        // Profiles without an Id share the rate-limiter key "default".
        var profileId = profile.Id ?? "default";
        // The endpoint's own limit wins over the profile's global one; a null, zero or negative
        // value means no waiting before requests.
        var maxRequestsPerMinute = endpoint.MaxRequestsPerMinute ?? profile.ApiConnectionSettings?.GlobalApiSettings?.MaxRequestsPerMinute;

        // Initialize pagination state
        int currentPage = pagination?.InitialPage ?? 1;
        // These locals carry pagination progress across iterations, because each iteration builds
        // a fresh PaginationState from them; PageNumber starts at InitialPage or 1, OffsetLimit at
        // InitialOffset or 0.
        int currentOffset = pagination?.InitialOffset ?? 0;
        string? currentCursor = pagination?.InitialCursor;
        DateTime? currentStartDate = null;
        DateTime? finalEndDate = null;
        bool hasMore = true;
        // Set by the link-based pagination types; once it is non-empty it replaces the whole built
        // URL on the next pass.
        string? linkNextUrl = null;
        // Holds the serialized records of the previous non-empty page, so the loop can stop when
        // an API keeps returning the same page.
        string? previousResponseSignature = null;

        // DateRange bounds are parsed once before the loop, and a missing or unparsable EndDate
        // makes the window end at the current local time. If InitialDate cannot be parsed,
        // currentStartDate stays null: ApplyPagination then sends one request without date
        // parameters and the switch below stops the loop.
        if (pagination?.Type == PaginationType.DateRange)
        {
            currentStartDate = ParseDate(pagination.InitialDate, pagination.DateFormat);
            var endDate = ParseDate(pagination.EndDate, pagination.DateFormat);
            finalEndDate = endDate ?? DateTime.Now;
        }

        while (hasMore)
        {
            // The limit is checked before each request, not while adding, so whole pages are added
            // and the result can exceed it. With a limit of 150 and full pages of 100, the second
            // page brings the total to 200 and the loop stops there.
            if (limitDataCount.HasValue && allData.Count >= limitDataCount.Value)
                break;

            // Checked once per page, before waiting for the rate limiter; a cancelled run returns
            // a failure without the records gathered so far.
            if (cancellationToken.IsCancellationRequested)
            {
                return new ApiResult { Success = false, Error = "Operação cancelada" };
            }

            if (maxRequestsPerMinute.HasValue && maxRequestsPerMinute.Value > 0)
            {
                // Runs before every request, the first included, whenever a positive limit is set.
                await _rateLimiter.WaitForSlotAsync(profileId, maxRequestsPerMinute.Value, cancellationToken);
            }

            try
            {
                // Build request based on pagination type
                var request = BuildRequestConfig(profile, endpoint, preRequestToken);

                // Initialize pagination state from current tracking variables
                var state = new PaginationState
                {
                    CurrentPage = currentPage,
                    CurrentOffset = currentOffset,
                    CurrentCursor = currentCursor,
                    CurrentStartDate = currentStartDate,
                    FinalEndDate = finalEndDate
                };

                // Appends parameters to the URL, headers or body as configured. For DateRange it
                // also stores the next window start in state.NextStartDate, which the switch below
                // reads after the response.
                ApplyPagination(pagination, request, state);

                // A next link from the previous response replaces the built URL whole, along with
                // its query and any pagination parameters just put there; headers and body still
                // come from the rebuilt request.
                if (!string.IsNullOrEmpty(linkNextUrl))
                {
                    request.Url = linkNextUrl;
                }

                _logger.LogDebug("API Request: {Method} {Url}, Page: {Page}, Offset: {Offset}, Cursor: {Cursor}",
                    request.Method, request.Url, currentPage, currentOffset, currentCursor);

                // Make request - pass the resolved headers (which are now fully populated) directly
                var response = await ExecuteRequestAsync(
                    request.Url,
                    request.Method,
                    request.Headers,
                    request.Body,
                    cancellationToken);

                // Any non-2xx status or transport failure ends the whole run with a failure, even
                // after earlier pages succeeded. The error text is the response data serialized as
                // JSON and cut to 200 characters, or the transport error message when there is no
                // data.
                if (!response.Success || response.StatusCode < 200 || response.StatusCode >= 300)
                {
                    var errorText = response.Data != null
                        ? JsonSerializer.Serialize(response.Data).Substring(0, Math.Min(200, JsonSerializer.Serialize(response.Data).Length))
                        : response.Error ?? "";
                    return new ApiResult
                    {
                        Success = false,
                        Error = $"HTTP error {response.StatusCode}: {errorText}",
                        StatusCode = response.StatusCode
                    };
                }

                // Extract data using path
                var extractedData = ExtractArrayFromResponse(response.Data, endpoint.DataExtractionPath);

                // Auto-detect grouped structure ONLY if structure indicates grouping
                if (extractedData.Count > 0)
                {
                    // Grouped detection walks the extraction path again on the raw JsonElement,
                    // this time with exact, case-sensitive property names. It runs only when that
                    // path leads to an array, and the flattened records then replace what the
                    // plain extraction produced.
                    if (response.Data is System.Text.Json.JsonElement element)
                    {
                        var elementToCheck = element;
                        bool pathValid = true;
                        if (!string.IsNullOrEmpty(endpoint.DataExtractionPath))
                        {
                            // "data > items" and "data.items" name the same path.
                            var pathParts = endpoint.DataExtractionPath.Replace(" > ", ".").Split('.');
                            foreach (var part in pathParts)
                            {
                                if (elementToCheck.ValueKind == System.Text.Json.JsonValueKind.Object && elementToCheck.TryGetProperty(part, out var prop))
                                {
                                    elementToCheck = prop;
                                }
                                else
                                {
                                    pathValid = false;
                                    break;
                                }
                            }
                        }

                        if (pathValid && elementToCheck.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            // Only the flag is used here; FlattenGroupedData detects the group and
                            // data keys again on its own.
                            var (isGrouped, _, _) = TryDetectGroupedStructure(elementToCheck);
                            if (isGrouped)
                            {
                                _logger.LogDebug("Auto-detected grouped data structure, flattening automatically");
                                // With no path the root array is the one checked, and
                                // FlattenGroupedData treats a null or empty path as the root.
                                extractedData = FlattenGroupedData(response.Data, endpoint.DataExtractionPath!);
                            }
                        }
                    }
                }

                // When the path gives nothing, a chain of fallbacks runs. It tries a root array
                // first, then a root object with "page" and "elements" (only when no path is set),
                // then a sequence already held in memory, and last a serialize-and-deserialize
                // attempt.
                if (extractedData == null || extractedData.Count == 0)
                {
                    // Check if response data is already an array
                    if (response.Data is System.Text.Json.JsonElement jsonElement &&
                        jsonElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        // A root-level array is used even when a path was configured but matched
                        // nothing.
                        extractedData = ExtractArrayFromResponse(jsonElement, null);
                    }
                    // Fallback: If response data is an object and no data path is provided, 
                    // check for a paginated wrapper (page + elements)
                    else if (response.Data is System.Text.Json.JsonElement objectElement &&
                             objectElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                             string.IsNullOrWhiteSpace(endpoint.DataExtractionPath) &&
                             ApiService.TryGetPaginatedElementsArray(objectElement, out var paginatedElementsElement))
                    {
                        _logger.LogDebug("Auto-detected paginated response at path elements");
                        extractedData = ExtractArrayFromResponse(paginatedElementsElement, null);
                    }
                    // Check if response data is directly a list of dictionaries (before serialization)
                    else if (response.Data is System.Collections.Generic.IEnumerable<object> enumerable)
                    {
                        // Keeps only items that already are dictionaries; other items are dropped.
                        extractedData = enumerable.OfType<Dictionary<string, object>>().ToList();
                    }
                    // Fallback: Try to serialize and deserialize as list of dictionaries
                    else
                    {
                        try
                        {
                            // Anything that does not round-trip to a JSON array of objects throws
                            // and leaves extractedData null. A plain-text body, for example,
                            // serializes to a JSON string, which cannot become a list.
                            var jsonStr = System.Text.Json.JsonSerializer.Serialize(response.Data);
                            extractedData = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, object>>>(jsonStr, _jsonOptions);
                        }
                        catch
                        {
                            extractedData = null;
                        }
                    }
                }

                // Check if we got empty array
                if (extractedData == null || extractedData.Count == 0)
                {
                    // For date ranges an empty chunk is normal (a month with no activity), wherever
                    // the window is placed, so the loop continues to the next period instead of
                    // treating the empty response as the end of data.
                    if (pagination?.Type == PaginationType.DateRange)
                    {
                        _logger.LogDebug("Extraction returned empty array for date-range pagination; continuing.");
                        extractedData = new List<Dictionary<string, object>>();
                    }
                    else
                    {
                        _logger.LogDebug("Extraction returned empty array");
                        // For every type other than DateRange, an empty page ends the run here,
                        // before the switch, so no counter advances.
                        hasMore = false;
                        break;
                    }
                }

                // Check for duplicate data (same as previous response)
                if (extractedData.Count > 0)
                {
                    try
                    {
                        // The page is compared as serialized text with the previous non-empty
                        // page. An exact repeat stops the loop before it is added, so the repeated
                        // records appear once; empty pages skip the check and keep the previous
                        // signature.
                        var currentSignature = System.Text.Json.JsonSerializer.Serialize(extractedData);
                        if (!string.IsNullOrEmpty(previousResponseSignature) && previousResponseSignature == currentSignature)
                        {
                            _logger.LogDebug("Extracted data identical to previous - stopping pagination");
                            hasMore = false;
                            break;
                        }
                        previousResponseSignature = currentSignature;
                    }
                    catch { /* Ignore signature generation errors */ }
                }

                _logger.LogDebug("Extracted {Count} items, accumulated: {Total}",
                    extractedData.Count, allData.Count + extractedData.Count);

                allData.AddRange(extractedData);

                // Determine if there are more pages
                switch (pagination?.Type)
                {
                    // The page counter advances before the size check. A page shorter than
                    // PageSize (100 when unset) counts as the last: with PageSize 50, pages of 50,
                    // 50 and 12 records give three requests.
                    case PaginationType.PageNumber:
                        currentPage++;
                        // Stop if we got fewer items than page size
                        if (extractedData.Count < (pagination.PageSize ?? 100))
                            hasMore = false;
                        break;

                    // The offset moves by LimitValue (100 when unset), not by the number of
                    // records received. A short page ends the loop: with a limit of 20, offsets 0,
                    // 20 and 40 return 20, 20 and 5 records and the run stops.
                    case PaginationType.OffsetLimit:
                        currentOffset += pagination.LimitValue ?? 100;
                        // Stop if we got fewer items than limit
                        if (extractedData.Count < (pagination.LimitValue ?? 100))
                            hasMore = false;
                        break;

                    case PaginationType.Cursor:
                        // Check if there's a next cursor
                        var nextCursor = ExtractValueFromPath(response.Data, pagination.NextCursorPath!) as string;
                        if (string.IsNullOrEmpty(nextCursor) || nextCursor == currentCursor)
                            hasMore = false;
                        else
                            currentCursor = nextCursor;
                        break;

                    case PaginationType.DateRange:
                        // Use the next start date computed while applying pagination
                        if (state.NextStartDate == null || state.FinalEndDate == null)
                        {
                            hasMore = false;
                            break;
                        }

                        // The loop goes on while the next window start is not after the end. Take
                        // a start on the first of a month, monthly periods and an end in the
                        // middle of the third month: there are two full windows and a clamped
                        // third, then the next start is past the end.
                        if (state.NextStartDate > state.FinalEndDate)
                        {
                            hasMore = false;
                            break;
                        }
                        currentStartDate = state.NextStartDate;
                        state.CurrentStartDate = currentStartDate;
                        hasMore = true; // Keep fetching until start > end
                        // For DateRange, currentPage only counts requests for the debug log; no
                        // page parameter is sent.
                        currentPage++;
                        break;

                    case PaginationType.LinkInBody:
                        // Extract next link from response body
                        var nextLink = ExtractValueFromPath(response.Data, pagination.NextLinkPath!) as string;
                        linkNextUrl = nextLink;
                        hasMore = !string.IsNullOrEmpty(nextLink);
                        break;

                    case PaginationType.LinkInHeader:
                        // Extract from Link header
                        var linkHeaderName = pagination.NextLinkPath ?? "Link";
                        if (response.Headers != null && response.Headers.TryGetValue(linkHeaderName.ToLower(), out var linkHeader))
                        {
                            var links = ParseLinkHeader(linkHeader);
                            var relType = pagination.Rel ?? "next";
                            if (links.TryGetValue(relType, out var nextUrl))
                            {
                                linkNextUrl = nextUrl;
                                hasMore = true;
                            }
                            else
                            {
                                hasMore = false;
                            }
                        }
                        else
                        {
                            hasMore = false;
                        }
                        break;

                    // No pagination settings, type None, an unset type or any type without a case
                    // here make exactly one request.
                    default:
                        hasMore = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception inside an iteration, from extraction or JSON handling for example,
                // ends the run with its message and no data.
                _logger.LogError(ex, "Error during paginated API request");
                return new ApiResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        // Reached only through a stop condition or the record limit; Data holds the records in
        // page order.
        return new ApiResult
        {
            Success = true,
            Data = allData
        };
    }

    /// <summary>
    /// Execute a single configured request without pagination
    /// </summary>
    public async Task<ApiConnectionRequestResult> ExecuteConfiguredRequestAsync(
        ProfileConnectionConfig profile,
        EndpointDto endpoint,
        string? preRequestToken = null,
        CancellationToken cancellationToken = default)
    {
        // Builds and sends exactly one request carrying the first page's pagination parameters,
        // without waiting for the rate limiter. Unlike the paginated path, the body and headers
        // come back even on failure, along with a description of what was sent.
        var request = BuildRequestConfig(profile, endpoint, preRequestToken);

        var pagination = endpoint.PaginationSettings;
        // Both dates are parsed even when the type is not DateRange, and ApplyPagination then
        // ignores them. For DateRange it fills a missing end with the current time.
        var state = new PaginationState
        {
            CurrentPage = pagination?.InitialPage ?? 1,
            CurrentOffset = pagination?.InitialOffset ?? 0,
            CurrentCursor = pagination?.InitialCursor,
            CurrentStartDate = ParseDate(pagination?.InitialDate, pagination?.DateFormat),
            FinalEndDate = ParseDate(pagination?.EndDate, pagination?.DateFormat)
        };

        ApplyPagination(pagination, request, state);

        // The request goes out with the unmasked headers; only the copy kept for RequestDetails is
        // masked.
        var response = await ExecuteRequestAsync(request.Url, request.Method, request.Headers, request.Body, cancellationToken);

        // Resolve the effective rate limit (endpointLevel override or profile-level global)
        var maxReqPerMin = endpoint.MaxRequestsPerMinute
            ?? profile.ApiConnectionSettings?.GlobalApiSettings?.MaxRequestsPerMinute;

        // Build the request details for debugging / preview
        var debugHeaders = MaskSensitiveHeaders(request.Headers);
        // The rate limit is only reported in the details; no waiting happens for this single
        // request.
        var debugDetails = BuildRequestDetailEntries(
            request.Url, request.Method, debugHeaders,
            request.Body, maxReqPerMin,
            profile.ApiConnectionSettings?.GlobalApiSettings?.Authentication);

        // Success needs both a completed exchange and a 2xx status. Error is set only when the
        // exchange itself reported failure, and falls back to a status-code message when there is
        // none.
        return new ApiConnectionRequestResult
        {
            Success = response.Success && response.StatusCode >= 200 && response.StatusCode < 300,
            Body = response.Data,
            Error = !response.Success ? (response.Error ?? $"HTTP error {response.StatusCode}") : null,
            StatusCode = response.StatusCode,
            Headers = response.Headers,
            RequestDetails = new ApiRequestDetails
            {
                Entries = debugDetails,
                FinalUrl = request.Url,
                FinalHeaders = debugHeaders,
                FinalMethod = request.Method,
                FinalBody = request.Body,
                MaxRequestsPerMinute = maxReqPerMin
            }
        };
    }

    /// <summary>
    /// Execute a single HTTP request (low-level)
    /// </summary>
    public async Task<ApiSingleResult> ExecuteRequestAsync(
        string url,
        string method,
        Dictionary<string, string>? headers = null,
        string? body = null,
        CancellationToken cancellationToken = default)
    {
        // Every exception is caught below and returned as a failure with StatusCode 0, so callers
        // check Success instead of catching. This covers cancellation, timeouts and an unparsable
        // configured Content-Type.
        try
        {
            var client = _httpClientFactory.CreateClient("ApiClient");
            // Repeats only for a 429 whose body gives a wait time. A new HttpRequestMessage is
            // built on each pass because HttpClient refuses to send the same message twice.
            while (true)
            {
                // The method name is upper-cased, so "post" and "POST" send the same request.
                using var request = new HttpRequestMessage(new HttpMethod(method.ToUpper()), url);

                // Every request gets this fixed User-Agent product token before the configured
                // headers are added.
                request.Headers.UserAgent.Add(new ProductInfoHeaderValue("BranoNorBIStudio", "1.0"));

                if (headers != null)
                {
                    foreach (var h in headers)
                    {
                        // Content-Type is a content header in HttpClient and cannot be added to
                        // request headers. It is applied to the StringContent below, so it is
                        // dropped when there is no body; the other headers are added without
                        // validation.
                        if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }

                // GET never carries a body, even when one was built.
                if (!string.IsNullOrEmpty(body) && method.ToUpper() != "GET")
                {
                    // The configured Content-Type is looked up case-insensitively and defaults to
                    // JSON.
                    var requestContentType = headers?.FirstOrDefault(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value ?? "application/json";
                    // Parsed whole, so parameters such as a charset are kept; a value without a
                    // charset gets utf-8, the encoding of the body.
                    var mediaType = MediaTypeHeaderValue.Parse(requestContentType);
                    mediaType.CharSet ??= Encoding.UTF8.WebName;
                    request.Content = new StringContent(body, Encoding.UTF8, mediaType);
                }

                _logger.LogDebug("Executing {Method} {Url}", method, url);

                using var response = await client.SendAsync(request, cancellationToken);
                var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
                // Only the media type is compared below, so parameters such as charset do not
                // affect parsing.
                var contentType = response.Content.Headers.ContentType?.MediaType;

                object? parsedData = null;
                // JSON and text/javascript bodies are parsed into a JsonElement, while a parse
                // failure or any other content type keeps the raw text. Data is therefore normally
                // a JsonElement or a string.
                if (contentType?.Contains("application/json") == true || contentType?.Contains("text/javascript") == true)
                {
                    try
                    {
                        parsedData = System.Text.Json.JsonSerializer.Deserialize<object>(responseContent, _jsonOptions);
                    }
                    catch
                    {
                        parsedData = responseContent;
                    }
                }
                else
                {
                    parsedData = responseContent;
                }

                // Capture response headers
                var responseHeaders = response.Headers.Concat(response.Content.Headers)
                    .ToDictionary(h => h.Key.ToLower(), h => string.Join(", ", h.Value));

                // Only a 429 with a usable wait time in its body is repeated; a 429 without one is
                // returned as a normal failed response.
                if (response.StatusCode == HttpStatusCode.TooManyRequests && TryGetThrottleDelay(parsedData, out var throttleDelay))
                {
                    _logger.LogWarning(
                        "API throttling received for {Method} {Url}. Retrying in {DelaySeconds} seconds",
                        method,
                        url,
                        throttleDelay.TotalSeconds);
                    // The wait honours the cancellation token, and a cancellation here is caught
                    // below like any other exception.
                    await Task.Delay(throttleDelay, cancellationToken);
                    continue;
                }

                // Success follows IsSuccessStatusCode, so it is true only for 2xx statuses.
                return new ApiSingleResult
                {
                    Success = response.IsSuccessStatusCode,
                    Data = parsedData,
                    ContentType = contentType,
                    StatusCode = (int)response.StatusCode,
                    Headers = responseHeaders
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing API request to {Url}", url);
            return new ApiSingleResult
            {
                Success = false,
                Error = ex.Message,
                StatusCode = 0
            };
        }
    }

    /// <summary>
    /// Try to detect and extract throttle delay from API response
    /// </summary>
    private static bool TryGetThrottleDelay(object? responseData, out TimeSpan delay)
    {
        // Reads the wait time from a top-level property named "tempoAteLiberar", matched
        // case-insensitively. The value counts as seconds and may be a number or a numeric string
        // read in invariant culture, so 2.5 or "2.5" gives 2.5 seconds.
        delay = TimeSpan.Zero;

        // Bodies that are not a JSON object, raw text included, never give a delay.
        if (responseData is not System.Text.Json.JsonElement element || element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return false;
        }

        foreach (var property in element.EnumerateObject())
        {
            // The first matching property decides; a bad value there returns false instead of
            // trying later properties.
            if (!property.Name.Equals("tempoAteLiberar", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            double delaySeconds;
            if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                if (!property.Value.TryGetDouble(out delaySeconds))
                {
                    return false;
                }
            }
            else if (property.Value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                if (!double.TryParse(property.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out delaySeconds))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // NaN, infinity and negative values are rejected. A finite value too large for
            // TimeSpan makes FromSeconds throw OverflowException, which is caught below.
            if (double.IsNaN(delaySeconds) || double.IsInfinity(delaySeconds) || delaySeconds < 0)
            {
                return false;
            }

            try
            {
                delay = TimeSpan.FromSeconds(delaySeconds);
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Build HTTP request configuration based on profile and endpoint settings
    /// </summary>
    private ApiRequest BuildRequestConfig(ProfileConnectionConfig profile, EndpointDto endpoint, string? preRequestToken = null)
    {
        // One timestamp serves every placeholder resolved in this method, so the URL, configured
        // headers, query and body all see the same time.
        var now = DateTimeOffset.Now;
        var globalSettings = profile.ApiConnectionSettings?.GlobalApiSettings;
        var runtimeVariables = profile.ApiConnectionSettings?.RuntimeVariables;
        var endpointPayloadSettings = endpoint?.PayloadSettings;

        // Build URL
        // Interpolate method
        var method = endpoint?.Method?.ToString() ?? globalSettings?.Method?.ToString() ?? "GET";

        // Interpolate URL
        var useGlobalBaseUrl = endpoint?.DontUseGlobalBaseUrl != true;
        // With DontUseGlobalBaseUrl set the base is empty, so UrlPath must hold the full address.
        var baseUrl = _variableInterpolator.Resolve(useGlobalBaseUrl ? (globalSettings?.BaseUrl ?? "") : "", now, runtimeVariables);
        var urlPath = _variableInterpolator.Resolve(endpoint?.UrlPath ?? "", now, runtimeVariables);

        // Determine body format
        var bodyFormat = endpointPayloadSettings?.BodyFormat ?? globalSettings?.BodyFormat ?? default(BodyFormat);

        // Build headers - resolve variables
        var headers = _variableInterpolator.ResolveDictionary(
            MergeKeyValueLists(globalSettings?.Headers, endpointPayloadSettings?.Headers), now, runtimeVariables);

        // Build query parameters - resolve variables
        var queryParams = _variableInterpolator.ResolveDictionary(
            MergeKeyValueLists(globalSettings?.QueryParams, endpointPayloadSettings?.Params), now, runtimeVariables);

        // Apply PreRequest token to params when configured
        var globalAuthForParams = globalSettings?.Authentication;
        // A pre-request token goes into the query only when its placement targets a query
        // parameter that has a name. A prefix is trimmed and joined with one space, so prefix
        // "Token " and token abc give "Token abc"; this overwrites a configured parameter of the
        // same name.
        if (globalAuthForParams is { Type: AuthenticationType.PreRequest } && !string.IsNullOrEmpty(preRequestToken))
        {
            if (globalAuthForParams.TokenPlacement is { Target: PreRequestTokenTarget.QueryParam } &&
                !string.IsNullOrEmpty(globalAuthForParams.TokenPlacement.ParamName))
            {
                var prefix = globalAuthForParams.TokenPlacement.Prefix ?? "";
                queryParams[globalAuthForParams.TokenPlacement.ParamName] = string.IsNullOrWhiteSpace(prefix) ? preRequestToken : $"{prefix.Trim()} {preRequestToken}";
            }
        }

        // An API key placed in the query goes into the query parameters; BuildHeaders places the
        // header and cookie ones.
        if (globalAuthForParams is { Type: AuthenticationType.ApiKey, Placement: ApiKeyPlacement.Query } &&
            !string.IsNullOrEmpty(globalAuthForParams.ApiKey) && !string.IsNullOrEmpty(globalAuthForParams.ParamName))
            queryParams[globalAuthForParams.ParamName] = _variableInterpolator.Resolve(globalAuthForParams.ApiKey, now, globalAuthForParams.RuntimeVariables);

        // Build final URL
        var finalUrl = baseUrl.TrimEnd('/');
        // Base and path are joined with exactly one slash, with a trailing slash on the base and a
        // leading slash on the path dropped. Without a base the path is used alone.
        if (!string.IsNullOrEmpty(urlPath))
        {
            finalUrl = string.IsNullOrEmpty(finalUrl) ? urlPath : finalUrl + "/" + urlPath.TrimStart('/');
        }

        // Add query parameters
        if (queryParams.Count > 0)
        {
            // Keys and values are percent-encoded. They are appended with & when the URL already
            // has a query, for example from UrlPath, and with ? otherwise.
            var queryString = string.Join("&", queryParams.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
            finalUrl = finalUrl.Contains("?") ? $"{finalUrl}&{queryString}" : $"{finalUrl}?{queryString}";
        }

        // Build headers dictionary using the already-resolved headers
        var headerDict = BuildHeaders(headers, globalSettings?.Authentication, preRequestToken);

        // Build body - resolve variables
        string? body = null;
        // A body is built only for non-GET methods. The endpoint body wins over the global one,
        // and placeholders are resolved before BuildBody parses it.
        if (method.ToUpper() != "GET")
        {
            var rawBody = endpointPayloadSettings?.Body ?? globalSettings?.Body ?? "";
            var resolvedBody = _variableInterpolator.Resolve(rawBody, now, runtimeVariables);
            body = BuildBody(resolvedBody, bodyFormat, globalSettings?.Authentication);
        }

        // A default Content-Type is added only when there is a body and no Content-Type was
        // configured in any letter case; form format gets URL-encoded and every other format JSON.
        // MergeParamsIntoBody later reads this header to decide how to merge pagination
        // parameters.
        if (!string.IsNullOrEmpty(body) &&
            !headerDict.Any(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)))
        {
            headerDict["Content-Type"] = bodyFormat == BodyFormat.Form
                ? "application/x-www-form-urlencoded"
                : "application/json";
        }

        return new ApiRequest
        {
            Url = finalUrl,
            Method = method,
            Headers = headerDict,
            Body = body
        };
    }

    /// <summary>
    /// Merge two KeyValueDto lists into a dictionary.
    /// Endpoint values override global ones for duplicate keys.
    /// </summary>
    private Dictionary<string, string> MergeKeyValueLists(
        List<KeyValueDto>? globalList,
        List<KeyValueDto>? endpointList)
    {
        // Entries with empty keys are skipped, and a later entry overwrites an earlier one with
        // the same key. Endpoint values therefore win, and a key repeated within one list keeps
        // its last value; keys compare case-sensitively, so "Accept" and "accept" both survive.
        var result = new Dictionary<string, string>();

        if (globalList != null)
        {
            foreach (var kv in globalList.Where(kv => !string.IsNullOrEmpty(kv.Key)))
                result[kv.Key] = kv.Value;
        }

        if (endpointList != null)
        {
            foreach (var kv in endpointList.Where(kv => !string.IsNullOrEmpty(kv.Key)))
                result[kv.Key] = kv.Value;
        }

        return result;
    }

    /// <summary>
    /// Build HTTP headers including authentication
    /// </summary>
    private Dictionary<string, string> BuildHeaders(
        Dictionary<string, string> headers,
        AuthenticationConfigDto? authentication,
        string? preRequestToken = null)
    {
        // Works on a copy so the caller's dictionary is unchanged; authentication entries then
        // overwrite configured headers with the same exact key.
        var result = new Dictionary<string, string>(headers);

        if (authentication == null)
            return result;

        var authNow = DateTimeOffset.Now; // Fallback since this method doesn't accept it as a direct argument

        // Resolve authentication value placeholders using the same interpolator.
        var username = _variableInterpolator.Resolve(authentication.Username!, authNow, authentication.RuntimeVariables);
        // Every credential field is resolved whatever the authentication type, although each case
        // below uses only its own.
        var password = _variableInterpolator.Resolve(authentication.Password!, authNow, authentication.RuntimeVariables);
        var token = _variableInterpolator.Resolve(authentication.Token!, authNow, authentication.RuntimeVariables);
        var apiKey = _variableInterpolator.Resolve(authentication.ApiKey!, authNow, authentication.RuntimeVariables);
        var accessToken = _variableInterpolator.Resolve(authentication.AuthenticatedResponse?.AccessToken!, authNow, authentication.RuntimeVariables);

        switch (authentication.Type)
        {
            case AuthenticationType.Basic:
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    // Needs both parts non-empty. Username "a" and password "b" give the UTF-8
                    // text "a:b", which becomes "YTpi" in Base64, so the header is "Basic YTpi".
                    var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
                    result["Authorization"] = $"Basic {credentials}";
                }
                break;

            case AuthenticationType.Bearer:
                if (!string.IsNullOrEmpty(token))
                {
                    result["Authorization"] = $"Bearer {token}";
                }
                break;

            case AuthenticationType.ApiKey:
                // Needs both a resolved key and a parameter name; without either, no header or
                // cookie is added.
                if (!string.IsNullOrEmpty(apiKey) && !string.IsNullOrEmpty(authentication.ParamName))
                {
                    // API keys placed in the body are added by BuildBody and in the query by
                    // BuildRequestConfig; header and cookie placement are handled here.
                    if (authentication.Placement == ApiKeyPlacement.Header)
                    {
                        result[authentication.ParamName] = apiKey;
                    }
                    else if (authentication.Placement == ApiKeyPlacement.Cookie)
                    {
                        // Cookie placement replaces any configured Cookie header with a single
                        // name=value pair.
                        result["Cookie"] = $"{authentication.ParamName}={apiKey}";
                    }
                }
                break;

            case AuthenticationType.OAuth2:
                // OAuth2 sends the access token of the stored authenticated response as a bearer
                // token.
                if (!string.IsNullOrEmpty(accessToken))
                {
                    result["Authorization"] = $"Bearer {accessToken}";
                }
                break;

            case AuthenticationType.PreRequest:
                if (!string.IsNullOrEmpty(preRequestToken))
                {
                    var placement = authentication.TokenPlacement;
                    // Covers header placement only, since query placement was handled in
                    // BuildRequestConfig. The header defaults to Authorization and gets the
                    // trimmed prefix plus a space, or the bare token when the prefix is blank.
                    if (placement is not null && placement.Target == PreRequestTokenTarget.Header)
                    {
                        var headerName = placement.ParamName ?? "Authorization";
                        var prefix = placement.Prefix ?? "";
                        result[headerName] = string.IsNullOrWhiteSpace(prefix) ? preRequestToken : $"{prefix.Trim()} {preRequestToken}";
                    }
                }
                break;
        }

        return result;
    }

    /// <summary>
    /// Build request body based on format and authentication
    /// </summary>
    private string? BuildBody(string body, BodyFormat? bodyFormat, AuthenticationConfigDto? authentication)
    {
        // Null or blank input gives no body, and then BuildRequestConfig adds no default
        // Content-Type either.
        if (body == null)
            return null;

        var trimmedBody = body.Trim();
        if (string.IsNullOrWhiteSpace(trimmedBody))
            return null;

        // Only the JSON format is parsed or wrapped. Form and every other format are sent trimmed
        // and otherwise untouched, and an API key with body placement is not added to them.
        if (bodyFormat == BodyFormat.Json)
        {
            // Variables are already resolved in BuildRequestConfig before calling here
            foreach (var candidate in new[] { trimmedBody, SanitizeJsonString(trimmedBody) }.Distinct())
            {
                // The text is tried as written first. It is then tried with raw line breaks and
                // tabs inside string literals escaped by SanitizeJsonString, and Distinct drops
                // that second try when sanitizing changed nothing.
                try
                {
                    // A JSON array or scalar is sent as it is; a JSON object is parsed so an API key
                    // can be added. Text that is not JSON falls through to the query wrapper.
                    if (System.Text.Json.JsonSerializer.Deserialize<JsonElement>(candidate).ValueKind != JsonValueKind.Object)
                        return candidate;
                    // The object is read into a dictionary and serialized again without the shared
                    // options, so keys keep their spelling and values round-trip as JsonElements.
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(candidate, _jsonOptions);

                    // Apply API Key in body if specified
                    // Note: API key placeholders in the value also get resolved by ResolveDictionary for headers,
                    // but here we read the raw value from authentication config and then interpolate it.
                    var resolvedApiKeyInBody = _variableInterpolator.Resolve(authentication?.ApiKey, null, authentication?.RuntimeVariables);
                    if (authentication?.Type == AuthenticationType.ApiKey &&
                        authentication.Placement == ApiKeyPlacement.Body &&
                        !string.IsNullOrEmpty(resolvedApiKeyInBody) &&
                        !string.IsNullOrEmpty(authentication.ParamName) &&
                        parsed != null)
                    {
                        parsed[authentication.ParamName] = resolvedApiKeyInBody;
                    }

                    return System.Text.Json.JsonSerializer.Serialize(parsed);
                }
                catch
                {
                    // Try the next candidate.
                }
            }

            // Wrap raw string body (assume it's a GraphQL query string)
            var wrapped = new Dictionary<string, object?>
            {
                ["query"] = trimmedBody,
                ["variables"] = new Dictionary<string, object?>()
            };

            // Text that is not JSON even after sanitizing is sent as an object with the text under
            // "query" and an empty "variables" object. A body like { users { id } } becomes such a
            // wrapper, and a body API key is added next to query and variables.
            var resolvedApiKeyInWrapped = _variableInterpolator.Resolve(authentication?.ApiKey, null, authentication?.RuntimeVariables);
            if (authentication?.Type == AuthenticationType.ApiKey &&
                authentication.Placement == ApiKeyPlacement.Body &&
                !string.IsNullOrEmpty(resolvedApiKeyInWrapped) &&
                !string.IsNullOrEmpty(authentication.ParamName))
            {
                wrapped[authentication.ParamName] = resolvedApiKeyInWrapped;
            }

            return System.Text.Json.JsonSerializer.Serialize(wrapped);
        }
        else
        {
            // For other formats, return as is
            return trimmedBody;
        }
    }

    /// <summary>
    /// Sanitize a JSON string value by escaping control characters within string literals.
    /// Handles common issues from SQL queries like literal newlines inside JSON strings.
    /// </summary>
    private static string SanitizeJsonString(string input)
    {
        // Walks the text once, toggling inString at each quote that is not escaped. Inside
        // strings, line feed and carriage return are both written as the two-character escape \n
        // and a tab as \t; outside strings every character is copied. A raw line break between a
        // and b inside a string literal thus becomes a, backslash, n, b.
        var sb = new System.Text.StringBuilder();
        var inString = false;
        var escaped = false;

        foreach (var c in input)
        {
            if (c == '"' && !escaped)
            {
                inString = !inString;
                sb.Append(c);
                escaped = false;
                continue;
            }

            if (inString && c == '\n')
            {
                sb.Append("\\n");
                escaped = false;
                continue;
            }
            if (inString && c == '\r')
            {
                sb.Append("\\n");
                escaped = false;
                continue;
            }
            if (inString && c == '\t')
            {
                sb.Append("\\t");
                escaped = false;
                continue;
            }

            sb.Append(c);
            // One backslash before a quote escapes it and keeps the string open. Two backslashes
            // cancel each other, so a quote after them closes the string.
            escaped = c == '\\' && !escaped;

            // Reset escape flag at end of each character (except backslash accumulation)
            if (c != '\\') escaped = false;
        }

        return sb.ToString();
    }

    private DateTime? ParseDate(string? value, string? format)
    {
        // Blank input gives null. A non-blank format is tried exactly first; otherwise, or when
        // that fails, a general invariant-culture parse assuming local time runs, and anything
        // unparsable gives null.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (!string.IsNullOrWhiteSpace(format) && 
            DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exactDate))
            return exactDate;

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date))
            return date;

        return null;
    }

    /// <summary>
    /// Apply pagination parameters to request
    /// </summary>
    private void ApplyPagination(PaginationSettingsDto? pagination, ApiRequest request, PaginationState state)
    {
        // A missing, unset or None type leaves the request as built. LinkInBody and LinkInHeader
        // have no case here: they add no parameters, and the loop swaps in the next URL instead.
        if (pagination == null || pagination.Type == null || pagination.Type == PaginationType.None)
            return;

        // A null method counts as GET. GET matters because Body placement is skipped for it and
        // Param placement never moves into the body.
        var isGet = (request.Method?.ToUpper() ?? "GET") == "GET";

        switch (pagination.Type)
        {
            case PaginationType.PageNumber:
                var pageParams = new Dictionary<string, string>();
                // Each parameter is sent only when its name is configured. With neither name set
                // nothing is appended, but the loop still advances the counter and stops on a
                // short page.
                if (!string.IsNullOrEmpty(pagination.ParamName))
                {
                    pageParams[pagination.ParamName] = state.CurrentPage.ToString();
                }
                if (!string.IsNullOrEmpty(pagination.PageSizeParamName) && pagination.PageSize.HasValue)
                {
                    pageParams[pagination.PageSizeParamName] = pagination.PageSize.Value.ToString();
                }
                AppendParams(request, pageParams, pagination.Location ?? PaginationLocation.Param, isGet);
                break;

            case PaginationType.OffsetLimit:
                var offsetParams = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(pagination.OffsetParamName))
                {
                    offsetParams[pagination.OffsetParamName] = state.CurrentOffset.ToString();
                }
                if (!string.IsNullOrEmpty(pagination.LimitParamName) && pagination.LimitValue.HasValue)
                {
                    offsetParams[pagination.LimitParamName] = pagination.LimitValue.Value.ToString();
                }
                AppendParams(request, offsetParams, pagination.Location ?? PaginationLocation.Param, isGet);
                break;

            case PaginationType.Cursor:
                // Without an InitialCursor the first request sends no cursor; later requests send
                // the cursor taken from the previous response.
                if (!string.IsNullOrEmpty(state.CurrentCursor) && !string.IsNullOrEmpty(pagination.CursorParamName))
                {
                    var cursorParams = new Dictionary<string, string>
                    {
                        [pagination.CursorParamName] = state.CurrentCursor
                    };
                    AppendParams(request, cursorParams, pagination.Location ?? PaginationLocation.Param, isGet);
                }
                break;

            case PaginationType.DateRange:
                // Track current date from pagination settings if state doesn't have it
                if (state.CurrentStartDate == null)
                {
                    // The callers normally fill these dates; these parses cover a state built
                    // without them.
                    state.CurrentStartDate = ParseDate(pagination.InitialDate, pagination.DateFormat);
                }

                if (state.FinalEndDate == null)
                {
                    var endDate = ParseDate(pagination.EndDate, pagination.DateFormat);
                    state.FinalEndDate = endDate ?? DateTime.Now;
                }

                if (state.CurrentStartDate == null || state.FinalEndDate == null)
                {
                    _logger.LogWarning("DateRange pagination requires valid initialDate and endDate/current date");
                    return;
                }

                // Dates are formatted in invariant culture, yyyy-MM-dd unless DateFormat is set.
                var format = string.IsNullOrWhiteSpace(pagination.DateFormat) ? "yyyy-MM-dd" : pagination.DateFormat!;

                // Windows are whole months by default and whole years for
                // PaginationDatePeriod.Year. A window ends the day before the next start and is
                // clamped to the final end, so a start on the 15th gives an end on the 14th of the
                // following month.
                var nextDate = pagination.DatePeriod == PaginationDatePeriod.Year
                    ? state.CurrentStartDate.Value.AddYears(1)
                    : state.CurrentStartDate.Value.AddMonths(1);

                var chunkEndDate = nextDate.AddDays(-1);
                var actualEndDate = chunkEndDate > state.FinalEndDate.Value ? state.FinalEndDate.Value : chunkEndDate;

                // NextStartDate is set even when this window was clamped; the loop compares it
                // with FinalEndDate to decide whether to continue.
                state.NextStartDate = nextDate;

                var dateParams = new Dictionary<string, string>();
                // Parameter names default to startDate and endDate.
                var startParamName = pagination.StartDateParamName ?? "startDate";
                var endParamName = pagination.EndDateParamName ?? "endDate";
                
                dateParams[startParamName] = state.CurrentStartDate.Value.ToString(format, CultureInfo.InvariantCulture);
                dateParams[endParamName] = actualEndDate.ToString(format, CultureInfo.InvariantCulture);
                
                AppendParams(request, dateParams, pagination.Location ?? PaginationLocation.Param, isGet);
                break;

        }
    }

    /// <summary>
    /// Append parameters to request at specified location
    /// </summary>
    private void AppendParams(ApiRequest request, Dictionary<string, string> parms, PaginationLocation location, bool isGet)
    {
        // An empty parameter set changes nothing.
        if (parms.Count == 0)
            return;

        switch (location)
        {
            case PaginationLocation.Param:
                // For non-GET requests that look like they carry JSON, Param placement moves into
                // the body; ShouldTreatParamsAsBody decides.
                if (ShouldTreatParamsAsBody(request, parms, location, isGet))
                {
                    MergeParamsIntoBody(request, parms);
                    break;
                }

                // Values are percent-encoded and appended after any existing query with &, or
                // start a new one with ?.
                var queryString = string.Join("&", parms.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
                request.Url = request.Url.Contains("?") ? $"{request.Url}&{queryString}" : $"{request.Url}?{queryString}";
                break;

            case PaginationLocation.Header:
                foreach (var kv in parms)
                {
                    // Header placement overwrites a header with the same exact key.
                    request.Headers[kv.Key] = kv.Value;
                }
                break;

            // For GET, Body placement drops the parameters without any message.
            case PaginationLocation.Body:
                if (!isGet) // Only append to body if not GET (as per implementation)
                {
                    MergeParamsIntoBody(request, parms);
                }
                break;
        }
    }

    /// <summary>
    /// Merge pagination parameters into request body
    /// </summary>
    private void MergeParamsIntoBody(ApiRequest request, Dictionary<string, string> parms)
    {
        // The Content-Type set in BuildRequestConfig or configured by hand decides how parameters
        // merge; with none, the body is treated as JSON.
        var contentTypeEntry = request.Headers.FirstOrDefault(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase));
        var contentType = contentTypeEntry.Value ?? "application/json";

        // A form body is decoded into fields, pagination values overwrite fields of the same name,
        // and the whole body is encoded again. A + in the original body therefore comes back as
        // %20.
        if (contentType.Contains("application/x-www-form-urlencoded"))
        {
            var formFields = ParseFormBody(request.Body ?? "");
            foreach (var kv in parms)
            {
                formFields[kv.Key] = kv.Value;
            }
            request.Body = BuildFormBody(formFields);
            EnsureContentType(request.Headers, "application/x-www-form-urlencoded");
        }
        else
        {
            Dictionary<string, object>? bodyObj = null;

            try
            {
                // An empty body, text that is not JSON, or JSON that is not an object cannot be
                // read as a dictionary, and is replaced by an object holding only the parameters.
                if (!string.IsNullOrEmpty(request.Body))
                {
                    bodyObj = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(request.Body, _jsonOptions);
                }
            }
            catch
            {
                bodyObj = null;
            }
            bodyObj ??= new Dictionary<string, object>();

            // A string "query" next to an existing "variables" key marks a GraphQL-style body, and
            // undotted parameters then go under variables. Page 2 becomes variables.page with the
            // string "2", while dotted keys always address their path from the root.
            var hasGraphQlQuery = bodyObj.ContainsKey("query") && (bodyObj["query"] is string || (bodyObj["query"] is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.String));
            foreach (var kv in parms)
            {
                if (kv.Key.Contains('.'))
                {
                    SetDeepValue(bodyObj, kv.Key, kv.Value);
                }
                else if (hasGraphQlQuery && bodyObj.ContainsKey("variables"))
                {
                    SetDeepValue(bodyObj, $"variables.{kv.Key}", kv.Value);
                }
                else
                {
                    SetDeepValue(bodyObj, kv.Key, kv.Value);
                }
            }

            // Serialized without the shared options, so existing keys keep their spelling;
            // pagination values are always written as strings.
            request.Body = System.Text.Json.JsonSerializer.Serialize(bodyObj);
            // A JSON Content-Type is added only when none is present.
            EnsureContentType(request.Headers, "application/json");
        }
    }

    private static bool ShouldTreatParamsAsBody(ApiRequest request, Dictionary<string, string> parms, PaginationLocation location, bool isGet)
    {
        // Only Param placement on non-GET requests can move into the body.
        if (location != PaginationLocation.Param || isGet)
        {
            return false;
        }

        var contentType = request.Headers.FirstOrDefault(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value ?? "";
        var body = request.Body ?? "";
        var trimmed = body.TrimStart();
        // The body looks like JSON when the Content-Type says JSON, or the text starts with { or
        // contains a quoted "query" or "variables" key.
        var looksLikeJsonBody = contentType.Contains("application/json", StringComparison.OrdinalIgnoreCase) ||
                                trimmed.StartsWith("{") ||
                                trimmed.Contains("\"query\"", StringComparison.OrdinalIgnoreCase) ||
                                trimmed.Contains("\"variables\"", StringComparison.OrdinalIgnoreCase);

        // Dotted keys need a JSON body to express nesting, so they go there even when the body is
        // empty, while plain keys go there only when a body already exists. For a POST with a JSON
        // Content-Type and no body, page stays in the query and filter.page goes into the body.
        var hasNestedKeys = parms.Keys.Any(k => k.Contains('.'));

        // Prioriza corpo com chaves aninhadas ou quando existe body pré-definido.
        return looksLikeJsonBody && (hasNestedKeys || !string.IsNullOrWhiteSpace(body));
    }

    private static void EnsureContentType(Dictionary<string, string> headers, string contentType)
    {
        // The check ignores case, so a configured header in any letter case is kept.
        if (!headers.Keys.Any(k => k.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)))
        {
            headers["Content-Type"] = contentType;
        }
    }

    private static Dictionary<string, string> ParseFormBody(string body)
    {
        var result = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(body))
            return result;

        // Pairs are split on & with empty pieces skipped, then at the first =, so values may
        // contain =. A + decodes to a space, a key without = gets an empty value, and a repeated
        // key keeps its last value.
        foreach (var part in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            if (kv.Length == 0 || string.IsNullOrEmpty(kv[0]))
                continue;

            var key = Uri.UnescapeDataString(kv[0].Replace("+", " "));
            var value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace("+", " ")) : "";
            result[key] = value;
        }

        return result;
    }

    internal static string BuildFormBody(Dictionary<string, string> parms)
    {
        // Keys and values are percent-encoded with spaces as %20, so key "a b" and value "c&d"
        // give a%20b=c%26d.
        return string.Join("&",
            parms.Select(p =>
                $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
    }

    private static Dictionary<string, string> MaskSensitiveHeaders(Dictionary<string, string> headers)
    {
        // A header is masked when its name contains any of these words in any case, so
        // X-Access-Token shows as *** while Accept is kept. Only the returned copy is masked.
        var sensitiveNames = new[] { "authorization", "x-api-key", "api-key", "apikey", "token" };
        return headers.ToDictionary(
            h => h.Key,
            h => sensitiveNames.Any(s => h.Key.Contains(s, StringComparison.OrdinalIgnoreCase)) ? "***" : h.Value);
    }

    /// <summary>
    /// Adds a debug detail entry to the list
    /// </summary>
    public static void AddDetail(List<ApiRequestDetailEntry> entries, string category, string label, string? detail = null)
    {
        // Each entry is stamped with the current UTC time in Unix milliseconds; list order is the
        // order of the calls.
        entries.Add(new ApiRequestDetailEntry
        {
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Category = category,
            Label = label,
            Detail = detail
        });
    }

    private static List<ApiRequestDetailEntry> BuildRequestDetailEntries(
        string url,
        string method,
        Dictionary<string, string> maskedHeaders,
        string? body,
        int? maxRequestsPerMinute,
        AuthenticationConfigDto? authentication)
    {
        // Entries come in a fixed order: URL, then the masked headers as indented JSON, then body,
        // rate limit and authentication only when they apply.
        var entries = new List<ApiRequestDetailEntry>();
        AddDetail(entries, "url", "Final URL", url);
        AddDetail(entries, "headers", "Final headers",
            JsonSerializer.Serialize(maskedHeaders, new JsonSerializerOptions { WriteIndented = true }));
        // The body is listed only for non-GET methods with a non-blank body, matching when
        // ExecuteRequestAsync sends one.
        if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(body))
        {
            AddDetail(entries, "body", "Request body", body);
        }
        if (maxRequestsPerMinute is > 0)
        {
            AddDetail(entries, "rate-limit", "Rate limiting active", $"Maximum {maxRequestsPerMinute} requests per minute");
        }
        // No authentication entry appears for null, None or PreRequest; other types report only
        // their type name, never credentials.
        if (authentication is not null && authentication.Type is not (null or AuthenticationType.None or AuthenticationType.PreRequest))
        {
            AddDetail(entries, "auth", "Authentication", $"Type: {authentication.Type}");
        }
        return entries;
    }

    /// <summary>
    /// Set deep value in dictionary using dot notation (e.g. "filters.q.abaInstance")
    /// </summary>
    private void SetDeepValue(Dictionary<string, object> target, string path, object value)
    {
        // Walks every part but the last and creates missing or null levels, so "filters.page" on
        // an empty object gives filters holding page set to the value.
        var parts = path.Split('.');
        var current = target;

        for (int i = 0; i < parts.Length - 1; i++)
        {
            var part = parts[i];
            if (!current.ContainsKey(part) || current[part] == null)
            {
                current[part] = new Dictionary<string, object>();
            }

            // Levels that already are dictionaries are reused, so sibling keys stay.
            if (current[part] is Dictionary<string, object> dict)
            {
                current = dict;
            }
            else
            {
                // If it's not a dictionary (e.g. string/number/JsonElement), we can't go deeper
                // Check if it's a JsonElement that could be an object
                if (current[part] is System.Text.Json.JsonElement je &&
                    je.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // Deserialize to dictionary
                    var newDict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(
                        je.GetRawText(), _jsonOptions) ?? new Dictionary<string, object>();
                    // A JsonElement object read from the original body becomes a dictionary, so
                    // its existing properties are kept when a key is added inside it.
                    current[part] = newDict;
                    current = newDict;
                }
                else
                {
                    // Overwrite with new dictionary as fallback
                    current[part] = new Dictionary<string, object>();
                    // Any other value on the way, such as a string or number, is replaced by an
                    // empty object and its content is lost.
                    current = (Dictionary<string, object>)current[part];
                }
            }
        }

        var lastPart = parts[^1];
        // The last part always overwrites whatever is already under that key.
        current[lastPart] = value;
    }

    /// <summary>
    /// Extract array from response using path
    /// </summary>
    private List<Dictionary<string, object>> ExtractArrayFromResponse(object? response, string? path)
    {
        // Returns an empty list, never null, for a null response, a path that finds nothing, or
        // data of any shape not handled below, a JSON object given without a path included.
        if (response == null)
            return new List<Dictionary<string, object>>();

        // Apply data path if provided
        object? data = string.IsNullOrEmpty(path) ? response : ExtractValueFromPath(response, path);

        // Extract array of items
        if (data == null)
            return new List<Dictionary<string, object>>();

        // A raw JsonElement array gives one dictionary per object element, with JsonElement
        // values. Nested arrays and scalars are wrapped as a single "value" entry so every record
        // is a dictionary.
        if (data is System.Text.Json.JsonElement jsonElement && jsonElement.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            var resultList = new List<Dictionary<string, object>>();
            foreach (var item in jsonElement.EnumerateArray())
            {
                if (item.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(item.GetRawText(), _jsonOptions);
                    if (dict != null)
                        resultList.Add(dict);
                }
                else if (item.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    try
                    {
                        // A nested array becomes a list of JsonElements; if that fails, its raw
                        // JSON text is kept instead.
                        var innerList = System.Text.Json.JsonSerializer.Deserialize<List<object>>(item.GetRawText(), _jsonOptions);
                        resultList.Add(new Dictionary<string, object> { { "value", innerList! } });
                    }
                    catch
                    {
                        resultList.Add(new Dictionary<string, object> { { "value", item.GetRawText() } });
                    }
                }
                else
                {
                    // Scalars are converted to CLR values, such as a long, double, string or bool.
                    resultList.Add(new Dictionary<string, object> { { "value", ConvertJsonElement(item) } });
                }
            }
            return resultList;
        }

        // A path that resolves to a single object gives that object as one record.
        if (data is Dictionary<string, object> single)
            return new List<Dictionary<string, object>> { single };

        // Fallback for List<Dictionary<string, object>>
        if (data is List<Dictionary<string, object>> listResult)
            return listResult;

        // After a path, ExtractValueFromPath has usually turned an array into a list of CLR
        // values, or into a list of JsonElements when the path projected over an array, so both
        // kinds of item are handled.
        if (data is System.Collections.Generic.IEnumerable<object> enumerable)
        {
            var result = new List<Dictionary<string, object>>();
            foreach (var item in enumerable)
            {
                if (item == null)
                {
                    result.Add(new Dictionary<string, object> { { "value", null } });
                }
                else if (item is Dictionary<string, object> dict)
                {
                    result.Add(dict);
                }
                else if (item is System.Text.Json.JsonElement element)
                {
                    if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        // Object items are converted recursively into dictionaries of CLR values.
                        if (ConvertJsonElement(element) is Dictionary<string, object> dictVal)
                            result.Add(dictVal);
                    }
                    else
                    {
                        result.Add(new Dictionary<string, object> { { "value", ConvertJsonElement(element) } });
                    }
                }
                else
                {
                    result.Add(new Dictionary<string, object> { { "value", item } });
                }
            }
            return result;
        }

        return new List<Dictionary<string, object>>();
    }

    private static bool TryGetPaginatedElementsArray(
        System.Text.Json.JsonElement rootElement,
        out System.Text.Json.JsonElement elementsElement)
    {
        elementsElement = default;

        // Matches a root object that has a "page" object and an "elements" array, with names
        // compared exactly; elementsElement means something only when true is returned.
        if (!rootElement.TryGetProperty("page", out var pageElement) ||
            pageElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !rootElement.TryGetProperty("elements", out elementsElement) ||
            elementsElement.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Flatten grouped data structure like Metabase API response.
    /// Converts:
    /// [
    ///   { "database": 1, "data": [ {...}, {...} ] },
    ///   { "database": 2, "data": [ {...}, {...} ] }
    /// ]
    /// To:
    /// [
    ///   { ... },
    ///   { ... }, ...
    /// ]
    /// </summary>
    private List<Dictionary<string, object>> FlattenGroupedData(object rawResponseData, string dataExtractionPath)
    {
        var result = new List<Dictionary<string, object>>();

        // Only raw JsonElement data can be flattened. Any other data gives an empty list, and so
        // do a path not found under exact names, a target that is not an array, and an array that
        // is not grouped.
        if (rawResponseData is not System.Text.Json.JsonElement rootElement)
            return result;

        // Navigate to the extraction path
        System.Text.Json.JsonElement dataElement;
        if (string.IsNullOrEmpty(dataExtractionPath))
        {
            if (rootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                return result;
            dataElement = rootElement;
        }
        else
        {
            var pathParts = dataExtractionPath.Replace(" > ", ".").Split('.');
            System.Text.Json.JsonElement current = rootElement;

            var valid = true;
            foreach (var part in pathParts)
            {
                if (current.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    current.TryGetProperty(part, out var newElement))
                {
                    current = newElement;
                }
                else
                {
                    valid = false;
                    break;
                }
            }

            if (!valid || current.ValueKind != System.Text.Json.JsonValueKind.Array)
                return result;

            dataElement = current;
        }

        // Check if this is grouped structure
        var (isGrouped, groupKey, dataKey) = TryDetectGroupedStructure(dataElement);
        // The group and data keys are detected again here instead of being passed in by the
        // caller.
        if (!isGrouped || string.IsNullOrEmpty(groupKey) || string.IsNullOrEmpty(dataKey))
            return result;

        // Flatten the grouped structure
        foreach (var group in dataElement.EnumerateArray())
        {
            if (group.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Get the group value (for debugging/logging purposes)
                if (group.TryGetProperty(groupKey, out var groupValue))
                {
                    // The group value is read and then discarded, so flattened records do not
                    // carry the group identifier.
                    var _ = groupValue.ValueKind == System.Text.Json.JsonValueKind.String
                        ? groupValue.GetString()
                        : groupValue.GetRawText();
                }

                // Get the data array
                if (group.TryGetProperty(dataKey, out var dataArray) &&
                    dataArray.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // Each group's array goes through ExtractArrayFromResponse, so its records
                    // have the same shape as unflattened ones; groups are joined in their order.
                    var items = ExtractArrayFromResponse(dataArray, null);
                    foreach (var item in items)
                    {
                        result.Add(item);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Detects if the JSON array is a grouped structure where each element has:
    /// - One property that is an array (the data)
    /// - One property that is a scalar (the group identifier)
    /// This is used for automatic detection WITHOUT requiring explicit configuration.
    /// </summary>
    private (bool IsGrouped, string? GroupKey, string? DataKey) TryDetectGroupedStructure(System.Text.Json.JsonElement arrayElement)
    {
        if (arrayElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            return (false, null, null);

        var items = arrayElement.EnumerateArray().ToList();
        // At least two elements are needed, so a single group is never detected.
        if (items.Count < 2)
            return (false, null, null);

        string? detectedGroupKey = null;
        string? detectedDataKey = null;
        var foundGroupedPattern = false;

        foreach (var item in items)
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
                return (false, null, null);

            var props = item.EnumerateObject().ToList();
            // Each element must be an object with exactly two properties, one an array and the
            // other a string or number; a boolean or null second property fails the test.
            if (props.Count != 2)
                return (false, null, null);

            System.Text.Json.JsonProperty? arrayProp = null;
            System.Text.Json.JsonProperty? scalarProp = null;

            foreach (var prop in props)
            {
                if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    if (arrayProp != null) return (false, null, null);
                    arrayProp = prop;
                }
                else if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String ||
                         prop.Value.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    if (scalarProp != null) return (false, null, null);
                    scalarProp = prop;
                }
            }

            if (arrayProp == null || scalarProp == null)
                return (false, null, null);

            var childItems = arrayProp.Value.Value.EnumerateArray().ToList();
            
            // An empty group is allowed when it uses the same two property names, but it does not
            // prove grouping by itself.
            if (childItems.Count == 0)
            {
                if (detectedGroupKey == null)
                {
                    detectedGroupKey = scalarProp.Value.Name;
                    detectedDataKey = arrayProp.Value.Name;
                }
                else if (detectedGroupKey != scalarProp.Value.Name ||
                         detectedDataKey != arrayProp.Value.Name)
                {
                    return (false, null, null);
                }
                continue;
            }

            if (childItems.Any(i => i.ValueKind != System.Text.Json.JsonValueKind.Object))
                return (false, null, null);

            // Every child must be an object with more than two properties, so one child with two
            // or fewer rules the array out. An element with db 1 and a data array of
            // three-property objects, plus one with db 2 and an empty data array, is detected with
            // db and data as the keys.
            if (childItems.Any(i => i.EnumerateObject().Count() <= props.Count))
                return (false, null, null);

            if (detectedGroupKey == null)
            {
                detectedGroupKey = scalarProp.Value.Name;
                detectedDataKey = arrayProp.Value.Name;
            }
            else if (detectedGroupKey != scalarProp.Value.Name ||
                     detectedDataKey != arrayProp.Value.Name)
            {
                return (false, null, null);
            }

            foundGroupedPattern = true;
        }

        // At least one non-empty group must match, so an array of only empty groups is not treated
        // as grouped.
        if (!foundGroupedPattern || string.IsNullOrEmpty(detectedGroupKey) || string.IsNullOrEmpty(detectedDataKey))
            return (false, null, null);

        return (true, detectedGroupKey, detectedDataKey);
    }

    /// <summary>
    /// Extract value from object using path (supports nested objects and arrays)
    /// </summary>
    private object? ExtractValueFromPath(object? data, string path)
    {
        // A null input or an empty path returns the input unchanged.
        if (data == null || string.IsNullOrEmpty(path))
            return data;

        // Normalize : const paths like 'data > items' to 'data.items'
        path = path.Replace(" > ", ".");

        // Parts are property names or array indexes: items.0.id reads id from the first item,
        // while elements.duration projects duration out of every element into a list.
        var parts = path.Split('.');
        object? current = data;

        foreach (var part in parts)
        {
            if (current == null)
                return null;

            // Handle array projection (e.g., elements.duration)
            if (current is System.Collections.Generic.IEnumerable<object> enumerable && !(current is string) && !(current is Dictionary<string, object>))
            {
                // Once a part has projected over an array, current is a list, and every later part
                // applies to each of its items; items that lack the part give null.
                var projectedList = new List<object?>();
                foreach (var item in enumerable)
                {
                    projectedList.Add(ExtractPropertyFromItem(item, part));
                }
                current = projectedList;
                continue;
            }

            var val = ExtractPropertyFromItem(current, part);
            
            // Handle array index indexing if val is null but current is an array
            if (val == null && current is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // A numeric part within range indexes the JSON array. A part out of range or not
                // numeric projects over the elements instead, so an out-of-range index gives a
                // list that is mostly nulls.
                if (int.TryParse(part, out int idx) && idx >= 0 && idx < je.GetArrayLength())
                {
                    current = je[idx];
                    continue;
                }
                else
                {
                    // Projection of JSON array elements
                    var projectedList = new List<object?>();
                    foreach (var item in je.EnumerateArray())
                    {
                        projectedList.Add(ExtractPropertyFromItem(item, part));
                    }
                    current = projectedList;
                    continue;
                }
            }

            current = val;
        }

        // Convert JsonElement to CLR object if needed
        if (current is System.Text.Json.JsonElement finalEl)
        {
            // Only a single JsonElement is converted here; a projected list keeps its items as
            // JsonElements.
            return ConvertJsonElement(finalEl);
        }

        return current;
    }

    private object? ExtractPropertyFromItem(object? item, string propertyName)
    {
        if (item == null) return null;

        // Handle JsonElement Object
        if (item is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // The exact name is tried first, then the first property that matches
            // case-insensitively in document order.
            if (je.TryGetProperty(propertyName, out var val))
            {
                return val;
            }
            // case-insensitive fallback
            foreach (var prop in je.EnumerateObject())
            {
                if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return prop.Value;
                }
            }
            return null;
        }

        // Handle Dictionary<string, object>
        if (item is Dictionary<string, object> dict)
        {
            // The exact key is tried first, then the first key that matches case-insensitively in
            // the dictionary's enumeration order.
            if (dict.TryGetValue(propertyName, out var val))
            {
                return val;
            }
            // case-insensitive fallback
            var matchingKey = dict.Keys.FirstOrDefault(k => string.Equals(k, propertyName, StringComparison.OrdinalIgnoreCase));
            if (matchingKey != null)
            {
                return dict[matchingKey];
            }
            return null;
        }

        // Handle other IDictionary dynamically
        if (item is System.Collections.IDictionary idict)
        {
            // Non-generic dictionaries get the same exact-then-case-insensitive lookup, with keys
            // compared through their string form.
            if (idict.Contains(propertyName))
            {
                return idict[propertyName];
            }
            foreach (var key in idict.Keys)
            {
                if (string.Equals(key?.ToString(), propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return idict[key];
                }
            }
        }

        // Arrays, scalars and other objects have no properties here and give null; the caller
        // handles array indexes itself.
        return null;
    }

    /// <summary>
    /// Convert JsonElement (e.g., from System.Text.Json) to plain CLR objects
    /// </summary>
    private object? ConvertJsonElement(System.Text.Json.JsonElement element)
    {
        // Converts recursively into Dictionary, List, string, long, double, bool or null, so the
        // results hold no System.Text.Json types.
        switch (element.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
                var dict = new Dictionary<string, object?>();
                foreach (var prop in element.EnumerateObject())
                {
                    dict[prop.Name] = ConvertJsonElement(prop.Value);
                }
                return dict;
            case System.Text.Json.JsonValueKind.Array:
                var list = new List<object?>();
                foreach (var item in element.EnumerateArray())
                {
                    list.Add(ConvertJsonElement(item));
                }
                return list;
            case System.Text.Json.JsonValueKind.String:
                return element.GetString();
            case System.Text.Json.JsonValueKind.Number:
                // An integral number that fits a long stays a long; any other number becomes double.
                return element.TryGetInt64(out var longValue) ? (object)longValue : element.GetDouble();
            case System.Text.Json.JsonValueKind.True:
                return true;
            case System.Text.Json.JsonValueKind.False:
                return false;
            case System.Text.Json.JsonValueKind.Null:
                return null;
            default:
                // Any other kind, such as Undefined, gives its raw text.
                return element.GetRawText();
        }
    }

    /// <summary>
    /// Parse Link header to extract URLs
    /// </summary>
    private Dictionary<string, string> ParseLinkHeader(string header)
    {
        var result = new Dictionary<string, string>();

        // A null or empty header gives an empty map.
        if (string.IsNullOrEmpty(header))
            return result;

        // Parse Link header: <url>; rel="next", <url>; rel="prev"
        var links = Regex.Split(header, @",(?=\s*<)");
        foreach (var link in links)
        {
            // Entries are split only at a comma that opens the next <url>, so a comma inside a URL
            // stays in it; each entry is then split on semicolons.
            var parts = link.Split(';');
            // An entry is skipped when it has no parameter after the URL or when its first part is
            // not wrapped in angle brackets.
            if (parts.Length >= 2)
            {
                var url = parts[0].Trim();
                if (url.StartsWith("<") && url.EndsWith(">"))
                {
                    url = url.Substring(1, url.Length - 2);

                    foreach (var part in parts.Skip(1))
                    {
                        // The first rel parameter of an entry is used, quoted or not. A header
                        // with <u1>; rel="next", <u2>; rel="last" maps next to u1 and last to u2,
                        // and a relation that appears twice keeps the later URL.
                        var match = Regex.Match(part.Trim(), @"rel=""?([^""]+)""?");
                        if (match.Success)
                        {
                            var rel = match.Groups[1].Value;
                            result[rel] = url;
                            break;
                        }
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// State tracking for pagination
    /// </summary>
    private class PaginationState
    {
        /// <summary>
        /// Both request paths set every current value from the pagination settings, so these
        /// defaults apply only when a value is left unset.
        /// </summary>
        public int CurrentPage { get; set; } = 1;
        public int CurrentOffset { get; set; } = 0;
        public string? CurrentCursor { get; set; }
        public DateTime? CurrentStartDate { get; set; }
        /// <summary>
        /// Written only by ApplyPagination in the DateRange case, and read by the paginated loop
        /// after the response to choose the next window.
        /// </summary>
        public DateTime? NextStartDate { get; set; }
        public DateTime? FinalEndDate { get; set; }
    }

    /// <summary>
    /// Internal API request configuration
    /// </summary>
    private class ApiRequest
    {
        public string Url { get; set; } = "";
        public string Method { get; set; } = "GET";
        /// <summary>
        /// Mutable because ApplyPagination and its helpers add headers, rewrite Url and replace
        /// Body after BuildRequestConfig; the order build, paginate, send must hold.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; } = new();
        /// <summary>
        /// Stays null for GET requests and for blank bodies.
        /// </summary>
        public string? Body { get; set; }
    }
}
