namespace MeasureApi.Services.Api;

/// <summary>
/// Result of API fetch containing extracted data.
/// </summary>
public class ApiResult
{
    /// <summary>Whether the API call was successful.</summary>
    public bool Success { get; set; }

    /// <summary>Extracted data from Dataset.path.</summary>
    public List<Dictionary<string, object?>>? Data { get; set; }

    /// <summary>Error message if API call failed.</summary>
    public string? Error { get; set; }

    /// <summary>HTTP status code if available.</summary>
    public int? StatusCode { get; set; }

    /// <summary>Response headers from the API call.</summary>
    public Dictionary<string, string>? ResponseHeaders { get; set; }
}
