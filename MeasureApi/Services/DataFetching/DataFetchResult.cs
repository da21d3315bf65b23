/*
 * Carries the outcome of one fetch: a success flag, the column names in Fields, and each row as a
 * list of values matched by index to Fields, or an error message on failure. Ok and Fail build the
 * two common shapes, and fetchers set the timing and cache flags themselves.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.DataFetching;

public class DataFetchResult
{
    public bool Success { get; set; }
    public List<string> Fields { get; set; } = new();
    public List<List<object?>> Rows { get; set; } = new();
    public List<Dictionary<string, object?>>? PrebuiltRows { get; set; }
    public string? Error { get; set; }
    public List<ColumnDefinitionDto>? ColumnDefinitions { get; set; }
    public double TimeToGetData { get; set; }
    public bool FromCache { get; set; }

    public static DataFetchResult Ok(
        List<string> fields, 
        List<List<object?>> rows,
        double timeToGetData = 0)
        => new() { Success = true, Fields = fields, Rows = rows, TimeToGetData = timeToGetData };

    public static DataFetchResult Fail(string error)
        => new() { Success = false, Error = error };
}
