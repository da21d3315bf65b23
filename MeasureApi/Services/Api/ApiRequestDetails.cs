/*
 * Describes the request finally sent, with its log entries, optional pre-request and rate limit.
 */
namespace MeasureApi.Services.Api;

using System.Collections.Generic;

public class ApiRequestDetails
{
    public string FinalUrl { get; set; } = "";
    public Dictionary<string, string> FinalHeaders { get; set; } = new();
    public string FinalMethod { get; set; } = "GET";
    public string? FinalBody { get; set; }
    public List<ApiRequestDetailEntry> Entries { get; set; } = new();
    public ApiPreRequestDetails? PreRequest { get; set; }
    public int? MaxRequestsPerMinute { get; set; }

    /// <summary>
    /// A limit of 60 yields { maxRequestsPerMinute = 60 }; with no limit this is null.
    /// </summary>
    public object? RateLimitingApplied => MaxRequestsPerMinute is int r ? new { maxRequestsPerMinute = r } : null;
}
