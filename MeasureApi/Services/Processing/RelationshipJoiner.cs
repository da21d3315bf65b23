/*
 * Left-joins rows of a main cube with rows of related cubes, using join pairs derived from the
 * cube's field configuration. ProcessRelationships builds that configuration: each selected
 * field's outgoing relationships become (local field, related field) pairs, grouped by target cube
 * id. JoinCubeData then consumes this map together with the related cubes' rows, keyed by the same
 * id. Rows are matched on the string form of key values, ignoring case, through indexes built once
 * per join call. Related columns are merged into a copy of each main row without overwriting
 * non-null values, and unmatched rows pass through unchanged.
 */
using MeasureApi.Models;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Implementation of the left-join semantics used when a selected cube field has outgoing relationships.
/// </summary>
public class RelationshipJoiner : IRelationshipJoiner
{
    private readonly ILogger<RelationshipJoiner> _logger;

    public RelationshipJoiner(ILogger<RelationshipJoiner> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public List<Dictionary<string, object?>> JoinCubeData(
        List<Dictionary<string, object?>> cubeRawData,
        Dictionary<int, List<Dictionary<string, object?>>> rawDataFromRelationship,
        Dictionary<int, List<RelationshipJoinInfo>> relationshipFieldsMap)
    {
        // Null or empty main data yields a new empty list.
        if (cubeRawData == null || cubeRawData.Count == 0)
        {
            return new List<Dictionary<string, object?>>();
        }

        if (relationshipFieldsMap == null || relationshipFieldsMap.Count == 0)
        {
            // With no join pairs, the input list itself is returned rather than copies of its
            // rows.
            return cubeRawData;
        }

        // Indexes are built once before the row loop, so each key lookup is a dictionary hit
        // instead of a scan over the related rows.
        var relatedRowIndexes = BuildRelatedCubeIndexes(rawDataFromRelationship, relationshipFieldsMap);

        _logger.LogDebug("Processando join de {RowCount} linhas com {RelatedCubeCount} cubos relacionados",
            cubeRawData.Count, relationshipFieldsMap.Count);

        var resultData = new List<Dictionary<string, object?>>(cubeRawData.Count);

        foreach (var mainRow in cubeRawData)
        {
            // Each main row is shallow-copied, so merging never alters the caller's dictionaries,
            // although the values themselves are shared.
            var newRow = new Dictionary<string, object?>(mainRow);

            foreach (var (relatedCubeId, relatedFields) in relationshipFieldsMap)
            {
                // A related cube with no rows supplied is skipped, leaving the row as a left join
                // with no match.
                if (!rawDataFromRelationship.TryGetValue(relatedCubeId, out var relatedCubeData) ||
                    relatedCubeData == null || relatedCubeData.Count == 0)
                {
                    continue;
                }

                foreach (var relInfo in relatedFields)
                {
                    var localFieldName = relInfo.LocalFieldName;
                    var relatedFieldName = relInfo.RelatedFieldName;

                    // A missing or null local value has nothing to match against, so that pair
                    // contributes nothing.
                    if (!mainRow.TryGetValue(localFieldName, out var localValue) || localValue == null)
                    {
                        continue;
                    }

                    // Example: a local value 42 (an int) matches a related row whose key is the
                    // string "42", because both sides are compared through ToString.
                    var matchedRow = FindMatchedRow(
                        relatedCubeId,
                        relatedFieldName,
                        localValue,
                        relatedRowIndexes,
                        relatedCubeData);

                    if (matchedRow != null)
                    {
                        foreach (var (fieldName, fieldValue) in matchedRow)
                        {
                            // Existing non-null values win, so main-row columns are never
                            // overwritten. Among several matches, the first one processed fills a
                            // column, and later matches only fill columns still missing or null.
                            // Related columns keep their own names, so a related column named like
                            // a main column is dropped unless the main value is null.
                            if (!newRow.ContainsKey(fieldName) || newRow[fieldName] == null)
                            {
                                newRow[fieldName] = fieldValue;
                            }
                        }
                    }
                }
            }

            resultData.Add(newRow);
        }

        return resultData;
    }

    /// <inheritdoc />
    public Dictionary<int, List<RelationshipJoinInfo>> ProcessRelationships(
        List<CubeFieldDto> fields,
        Dictionary<string, RelationshipCubeWithProfile>? cubesWithRelationship)
    {
        var relationshipMap = new Dictionary<int, List<RelationshipJoinInfo>>();

        // Missing fields or related cubes return an empty map, which makes JoinCubeData return its
        // input unchanged.
        if (fields == null || cubesWithRelationship == null || cubesWithRelationship.Count == 0)
        {
            return relationshipMap;
        }

        // Only selected fields with at least one outgoing relationship take part.
        var fieldsWithRelationships = fields
            .Where(f => f.IsSelected && f.OutgoingRelationships != null && f.OutgoingRelationships.Count > 0)
            .ToList();

        foreach (var field in fieldsWithRelationships)
        {
            if (string.IsNullOrEmpty(field.Name) || field.OutgoingRelationships == null)
            {
                continue;
            }

            foreach (var rel in field.OutgoingRelationships)
            {
                // Relationships without a target cube id or a target field id are skipped.
                if (!rel.TargetCubeId.HasValue || rel.TargetFieldId == null)
                {
                    continue;
                }

                var targetCubeId = rel.TargetCubeId.Value;
                // The related cube is found by its Cube.Id among the dictionary values, ignoring
                // the keys. When none matches, FirstOrDefault returns a default pair with a null
                // Value, which the next check catches.
                var cubeEntry = cubesWithRelationship.FirstOrDefault(kv => kv.Value.Cube?.Id == targetCubeId);

                if (cubeEntry.Value?.Cube == null)
                {
                    _logger.LogWarning("Cubo relacionado {TargetCubeId} não encontrado em cubesWithRelationship",
                        targetCubeId);
                    continue;
                }

                var targetField = cubeEntry.Value.Cube.GeneralBusinessIntegratorCubeFields?
                    .FirstOrDefault(f => f.Id == rel.TargetFieldId);

                if (targetField == null || string.IsNullOrEmpty(targetField.Name))
                {
                    _logger.LogWarning("Campo alvo {TargetFieldId} não encontrado no cubo {TargetCubeId}",
                        rel.TargetFieldId, targetCubeId);
                    continue;
                }

                // Both names are normalized the same way before being used as row keys; if either
                // normalizes to empty, the pair is skipped.
                var localFieldName = FieldNormalizer.NormalizeConfigFieldPath(field.Name);
                var relatedFieldName = FieldNormalizer.NormalizeConfigFieldPath(targetField.Name);

                if (string.IsNullOrEmpty(localFieldName) || string.IsNullOrEmpty(relatedFieldName))
                {
                    continue;
                }

                // Pairs are grouped per target cube, so several fields pointing to the same cube
                // share one list in field order.
                if (!relationshipMap.TryGetValue(targetCubeId, out var joinList))
                {
                    joinList = new List<RelationshipJoinInfo>();
                    relationshipMap[targetCubeId] = joinList;
                }

                joinList.Add(new RelationshipJoinInfo
                {
                    LocalFieldName = localFieldName,
                    RelatedFieldName = relatedFieldName,
                    RelatedCubeId = targetCubeId
                });

                _logger.LogDebug("Relacionamento processado: {LocalField} -> {RelatedField} (Cubo {CubeId})",
                    localFieldName, relatedFieldName, targetCubeId);
            }
        }

        return relationshipMap;
    }

    /// <summary>
    /// Builds per-field hash indexes for the related-cube data so that each lookup is O(1).
    /// </summary>
    private Dictionary<int, Dictionary<string, Dictionary<string, Dictionary<string, object?>>>> BuildRelatedCubeIndexes(
        Dictionary<int, List<Dictionary<string, object?>>> rawDataFromRelationship,
        Dictionary<int, List<RelationshipJoinInfo>> relationshipFieldsMap)
    {
        // Index shape: cube id, then related field name, then key string, then the matching row.
        var indexes = new Dictionary<int, Dictionary<string, Dictionary<string, Dictionary<string, object?>>>>();

        foreach (var (relatedCubeId, relatedFields) in relationshipFieldsMap)
        {
            if (!rawDataFromRelationship.TryGetValue(relatedCubeId, out var relatedCubeData) ||
                relatedCubeData == null || relatedCubeData.Count == 0)
            {
                continue;
            }

            var fieldMaps = new Dictionary<string, Dictionary<string, Dictionary<string, object?>>>();

            foreach (var relInfo in relatedFields)
            {
                var relatedFieldName = relInfo.RelatedFieldName;
                // Keys compare ignoring case, the same rule the fallback in FindMatchedRow uses.
                var valueMap = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);

                foreach (var row in relatedCubeData)
                {
                    if (!row.TryGetValue(relatedFieldName, out var fieldValue) || fieldValue == null)
                    {
                        continue;
                    }

                    var keyString = fieldValue.ToString() ?? string.Empty;
                    // With duplicate keys, the first row in the list is kept, so later duplicates
                    // are never joined.
                    if (!valueMap.ContainsKey(keyString))
                    {
                        valueMap[keyString] = row;
                    }
                }

                // Two pairs on the same related field rebuild and replace an identical map.
                fieldMaps[relatedFieldName] = valueMap;
            }

            indexes[relatedCubeId] = fieldMaps;
        }

        return indexes;
    }

    /// <summary>
    /// Looks up a matched row: O(1) via index, falling back to linear search when the index has no entry.
    /// </summary>
    private Dictionary<string, object?>? FindMatchedRow(
        int relatedCubeId,
        string relatedFieldName,
        object joinKey,
        Dictionary<int, Dictionary<string, Dictionary<string, Dictionary<string, object?>>>> indexes,
        List<Dictionary<string, object?>> fallbackData)
    {
        // The join key is compared by its ToString form, so the value types may differ but their
        // text must agree.
        var keyString = joinKey.ToString() ?? string.Empty;

        if (indexes.TryGetValue(relatedCubeId, out var cubeIndex) &&
            cubeIndex.TryGetValue(relatedFieldName, out var valueMap) &&
            valueMap.TryGetValue(keyString, out var matchedRow))
        {
            return matchedRow;
        }

        // Reached when the index has no entry for the cube, field or key. It scans the related
        // rows in order with the same case-insensitive string comparison and returns the first
        // hit, or null.
        return fallbackData.FirstOrDefault(row =>
            row.TryGetValue(relatedFieldName, out var val) &&
            val != null &&
            string.Equals(val.ToString(), keyString, StringComparison.OrdinalIgnoreCase));
    }
}
