/*
 * Plain data holder for the outcome of an API connection request, bundling status, body, headers,
 * error, extracted fields and request details.
 */
namespace MeasureApi.Services.Api;

using System.Collections.Generic;

public class ApiConnectionRequestResult
{
    public bool Success { get; set; }
    public object? Body { get; set; }
    public List<ApiExtractedFieldDto>? ExtractedFields { get; set; }
    public string? Error { get; set; }
    public int StatusCode { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    public ApiRequestDetails? RequestDetails { get; set; }
}
