/*
 * Data holders for a request trace: timestamped, categorised log entries, and the pre-request's
 * URL, method, headers, body, response and extracted token.
 */
namespace MeasureApi.Services.Api;

using System.Collections.Generic;

public class ApiRequestDetailEntry
{
    public long Timestamp { get; set; }
    /// <summary>
    /// Category falls back to "general" and Label to an empty string when unset.
    /// </summary>
    public string Category { get; set; } = "general";
    public string Label { get; set; } = "";
    public string? Detail { get; set; }
}

public class ApiPreRequestDetails
{
    public string Url { get; set; } = "";
    /// <summary>
    /// Defaults to POST when unset.
    /// </summary>
    public string Method { get; set; } = "POST";
    public Dictionary<string, string> Headers { get; set; } = new();
    public string? Body { get; set; }
    public int? ResponseStatus { get; set; }
    public object? ResponseBody { get; set; }
    public string? ExtractedToken { get; set; }
    public string? TokenPlacement { get; set; }
    public string? Error { get; set; }
}
