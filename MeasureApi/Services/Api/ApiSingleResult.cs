/*
 * Plain holder for one API response: success flag, parsed data, content type, status code, error
 * and headers.
 */
namespace MeasureApi.Services.Api;

using System.Collections.Generic;

public class ApiSingleResult
{
    public bool Success { get; set; }
    public object? Data { get; set; }
    public string? ContentType { get; set; }
    public int StatusCode { get; set; }
    public string? Error { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
}
