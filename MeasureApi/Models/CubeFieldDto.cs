/*
 * Describes one cube field and its outgoing joins in JSON shared by both serializers. A field
 * counts as calculated whenever Formula holds any non-whitespace text, and GetEffectiveFormula
 * hands Formula back unchanged.
 */
using Newtonsoft.Json;

namespace MeasureApi.Models;

public class CubeFieldDto
{
    [JsonProperty("id")]
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public int? Id { get; set; }
    [JsonProperty("name")]
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }
    /// <summary>
    /// Not nullable, so a JSON object without this key deserializes to false.
    /// </summary>
    [JsonProperty("isSelected")]
    [System.Text.Json.Serialization.JsonPropertyName("isSelected")]
    public bool IsSelected { get; set; }
    [JsonProperty("fieldValueType")]
    [System.Text.Json.Serialization.JsonPropertyName("fieldValueType")]
    public FieldValueType? FieldValueType { get; set; }
    /// <summary>
    /// Left untyped: System.Text.Json fills it with a JsonElement and Newtonsoft.Json with a
    /// JToken.
    /// </summary>
    [JsonProperty("relationshipField")]
    [System.Text.Json.Serialization.JsonPropertyName("relationshipField")]
    public object? RelationshipField { get; set; }
    [JsonProperty("outgoingRelationships")]
    [System.Text.Json.Serialization.JsonPropertyName("outgoingRelationships")]
    public List<CubeFieldRelationshipDto>? OutgoingRelationships { get; set; }
    [JsonProperty("formula")]
    [System.Text.Json.Serialization.JsonPropertyName("formula")]
    public string? Formula { get; set; }

    /// <summary>
    /// For example, a Formula of "  " or null gives false, and "a+b" gives true.
    /// </summary>
    public bool IsCalculatedField() => !string.IsNullOrWhiteSpace(Formula);

    /// <summary>
    /// Returns Formula unchanged, even a whitespace-only value that IsCalculatedField treats as no
    /// formula.
    /// </summary>
    public string? GetEffectiveFormula() => Formula;
}

/// <summary>
/// A join from a field to a field of a related cube.
/// </summary>
public class CubeFieldRelationshipDto
{
    /// <summary>
    /// Both ids are nullable, so a join may deserialize with either side missing.
    /// </summary>
    [JsonProperty("targetCubeId")]
    [System.Text.Json.Serialization.JsonPropertyName("targetCubeId")]
    public int? TargetCubeId { get; set; }
    [JsonProperty("targetFieldId")]
    [System.Text.Json.Serialization.JsonPropertyName("targetFieldId")]
    public int? TargetFieldId { get; set; }
}
