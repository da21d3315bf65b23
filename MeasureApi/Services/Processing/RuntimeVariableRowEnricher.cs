namespace MeasureApi.Services.Processing;

/// <summary>
/// Injects runtime variables as synthetic columns so downstream filter/aggregation/output-field resolution can treat
/// a <c>{{var}}</c> reference exactly like a datasource column. Rows that already carry a non-null value under a
/// colliding key (e.g., a datasource column with the same name) keep their existing value.
/// </summary>
public static class RuntimeVariableRowEnricher
{
    public static void Enrich(List<Dictionary<string, object?>> rows, IReadOnlyDictionary<string, string>? runtimeVariables)
    {
        if (rows.Count == 0 || runtimeVariables == null || runtimeVariables.Count <= 0)
        {
            return;
        }

        // The additions list is built once so that normalization runs once per variable, not once
        // per row. Blank or whitespace keys are dropped.
        var additions = runtimeVariables
            .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key))
            .SelectMany(kvp =>
            {
                string normalizedKey = FieldNormalizer.NormalizeFieldName(kvp.Key);
                if (normalizedKey == kvp.Key)
                {
                    return new[] { (key: kvp.Key, value: (object?)kvp.Value) };
                }

                // Inject under both the raw variable name and its normalized form so metrics/output fields
                // referencing either spelling resolve.
                return new[]
                {
                    (key: kvp.Key, value: (object?)kvp.Value),
                    (key: normalizedKey, value: (object?)kvp.Value)
                };
            })
            .ToList();

        foreach (var row in rows)
        {
            foreach (var addition in additions)
            {
                // Rows are changed in place. A value is written only when the key is absent or
                // null, so the first of the raw or normalized spellings already present keeps its
                // value.
                if (!row.TryGetValue(addition.key, out var existingValue) || existingValue == null)
                {
                    row[addition.key] = addition.value;
                }
            }
        }
    }
}
