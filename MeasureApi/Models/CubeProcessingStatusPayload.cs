/*
 * Describes a batch snapshot in JSON. Queued and in-progress cubes are listed as strings, and
 * finished cubes are listed as items with an int CubeId, a date string, a success flag and an
 * error message.
 */
using Newtonsoft.Json;

namespace MeasureApi.Models;

/// <summary>
/// Progress of a batch of cubes, sent to the batch progress notifier on every change.
/// </summary>
public class CubeProcessingStatusPayload
{
    [JsonProperty("sequence")]
    [System.Text.Json.Serialization.JsonPropertyName("sequence")]
    public long Sequence { get; set; }
    /// <summary>
    /// The lists start empty, so a payload built without them serializes as [] rather than null.
    /// </summary>
    [JsonProperty("queued")]
    [System.Text.Json.Serialization.JsonPropertyName("queued")]
    public List<string> Queued { get; set; } = new();
    [JsonProperty("processing")]
    [System.Text.Json.Serialization.JsonPropertyName("processing")]
    public List<string> Processing { get; set; } = new();
    [JsonProperty("processedStatus")]
    [System.Text.Json.Serialization.JsonPropertyName("processedStatus")]
    public List<CubeProcessedStatusItem> ProcessedStatus { get; set; } = new();
}

public class CubeProcessedStatusItem
{
    [JsonProperty("cubeId")]
    [System.Text.Json.Serialization.JsonPropertyName("cubeId")]
    public int CubeId { get; set; }
    /// <summary>
    /// A plain string, passed along in whatever format the sender writes. ErrorMessage likewise
    /// defaults to "" rather than null.
    /// </summary>
    [JsonProperty("date")]
    [System.Text.Json.Serialization.JsonPropertyName("date")]
    public string Date { get; set; } = "";
    [JsonProperty("success")]
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }
    [JsonProperty("errorMessage")]
    [System.Text.Json.Serialization.JsonPropertyName("errorMessage")]
    public string ErrorMessage { get; set; } = "";
}
