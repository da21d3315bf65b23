using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Helper class for navigating nested data structures using dot and bracket notation.
/// </summary>
public static class NestedPathNavigator
{
    /// <summary>
    /// A trailing [N] on a segment is split off, so "items[2]" becomes the two parts "items" and
    /// "[2]".
    /// </summary>
    private static readonly Regex ArrayIndexPattern = new Regex(@"^(.+)\[(\d+)\]$", RegexOptions.Compiled);
    private static readonly Regex OnlyIndexPattern = new Regex(@"^\[(\d+)\]$", RegexOptions.Compiled);
    /// <summary>
    /// Keyed by the raw path string and never evicted, so each distinct path is parsed once and
    /// kept for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<string>> _pathCache =
        new ConcurrentDictionary<string, List<string>>();

    /// <summary>
    /// Navigates nested data structures and returns all values found at the path.
    /// Supports bracket notation, dot notation, array traversal, parent selection, and composite paths.
    /// </summary>
    public static List<object> GetValues(object source, string path)
    {
        if (source == null || string.IsNullOrWhiteSpace(path))
            return new List<object>();

        var parts = ExpandPathParts(path);

        // Results are flattened one level and JsonElements are turned into plain values only once,
        // after the whole walk.
        return FinalizeResults(GetValuesRecursive(source, parts, 0));
    }

    /// <summary>
    /// Checks whether a value represents a list (array or JsonElement array).
    /// </summary>
    public static bool IsArray(object value)
    {
        return IsListInternal(value);
    }

    /// <summary>
    /// Converts a value into a list of clean values, enumerating it when it is a list.
    /// </summary>
    public static List<object> ToList(object value)
    {
        if (value == null)
            return new List<object>();

        if (IsListInternal(value))
        {
            var list = new List<object>();
            foreach (var item in EnumerateListInternal(value))
            {
                list.Add(ConvertValue(item));
            }
            return list;
        }

        return new List<object> { ConvertValue(value) };
    }

    /// <summary>
    /// Every branch either consumes the current part, skips it, or reapplies it to each list
    /// element, so each call moves toward the end of the path or down the data.
    /// </summary>
    private static List<object> GetValuesRecursive(object? current, List<string> parts, int index)
    {
        var results = new List<object>();
        if (current == null) return results;

        // All parts consumed: the node itself is the value, even when it is a list, which
        // FinalizeResults then flattens.
        if (index >= parts.Count)
        {
            results.Add(current);
            return results;
        }

        var key = parts[index];

        // Parent selector (nodes/edges)
        if (string.Equals(key, "nodes", StringComparison.OrdinalIgnoreCase) || string.Equals(key, "edges", StringComparison.OrdinalIgnoreCase))
        {
            if (IsListInternal(current))
            {
                // An empty list leaves this false, so "nodes"/"edges" is skipped and the empty
                // list yields no results.
                bool foundKeyInFirst = false;
                // Inspecionamos apenas o primeiro elemento para decidir se a coleção é o alvo ou um pai.
                // Se a coleção for um pai (ex: content, record), alguns de seus filhos podem ter 'nodes', o que causaria explosão de dados.
                foreach (var first in EnumerateListInternal(current))
                {
                    foundKeyInFirst = HasProperty(first, key);
                    break;
                }

                if (!foundKeyInFirst)
                {
                    // Pular o seletor 'nodes'. O algoritmo avançará dentro de cada filho e navegará pelas chaves
                    // subsequentes mantendo os registros separados (uma linha por registro).
                    return GetValuesRecursive(current, parts, index + 1);
                }
            }
        }

        // 1. Index access — [N](digit only)
        if (IsIndexKey(key, out int numericIndex))
        {
            // IList (tipado ou não): indexação direta.
            if (current is IList currentList && numericIndex < currentList.Count)
            {
                // Negative indexes cannot reach here because the pattern only admits digits.
                results.AddRange(GetValuesRecursive(currentList[numericIndex], parts, index + 1));
            }
            // IEnumerable não-indexável (ex.: IEnumerable<T>), array JSON ou índice fora do
            // intervalo: avança o enumerador até o índice desejado.
            else if (current is IEnumerable || current is JsonElement { ValueKind: JsonValueKind.Array })
            {
                // Also reached for an IList when the index is past Count, where Skip yields
                // nothing; a null element at the index is treated as absent.
                var target = EnumerateListInternal(current)
                    .Skip(numericIndex)
                    .FirstOrDefault();
                if (target != null)
                {
                    results.AddRange(GetValuesRecursive(target, parts, index + 1));
                }
            }
            // An index part never broadcasts over a list; it picks exactly one element or nothing.
            return results;
        }
        // 2. Broadcast into collections
        else if (IsListInternal(current))
        {
            // The index is not advanced, so the same key is looked up on each element and results
            // from all elements are concatenated in order.
            foreach (var item in EnumerateListInternal(current))
            {
                results.AddRange(GetValuesRecursive(item, parts, index));
            }
            return results;
        }

        // 3. Navigation
        object? value = null;
        bool found = false;

        if (current is JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == JsonValueKind.Object)
            {
                // Exact match first; the case-insensitive scan returns the first property in
                // document order that matches.
                if (jsonElement.TryGetProperty(key, out var prop) || TryGetPropertyCaseInsensitive(jsonElement, key, out prop))
                {
                    value = prop;
                    found = true;
                }
            }
        }
        else if (current is IDictionary dict)
        {
            // Lookup order: exact key, then case-insensitive key, then names compared after
            // FieldNormalizer normalization.
            if (dict.Contains(key))
            {
                value = dict[key];
                found = true;
            }
            else
            {
                // Case-insensitive search for Dictionary without extra allocation
                foreach (var k in dict.Keys)
                {
                    var strKey = k?.ToString();
                    if (strKey != null && string.Equals(strKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        value = dict[k];
                        found = true;
                        break;
                    }
                }

                // Fallback for naming conversion (camelCase vs snake_case)
                if (!found)
                {
                    try {
                        var normalizedTarget = FieldNormalizer.NormalizeFieldName(key);
                        foreach (var k in dict.Keys)
                        {
                            var strKey = k?.ToString();
                            if (strKey != null && string.Equals(FieldNormalizer.NormalizeFieldName(strKey), normalizedTarget, StringComparison.OrdinalIgnoreCase))
                            {
                                value = dict[k];
                                found = true;
                                break;
                            }
                        }
                    } catch { }
                }
            }
        }

        if (!found)
        {
            // Chave ausente: se a próxima chave existe no objeto atual, pula a chave atual;
            // caso contrário tenta resolver par composto ou compacto.
            if (index + 1 < parts.Count)
            {
                var nextKey = parts[index + 1];
                try
                {
                    if (HasProperty(current, nextKey))
                    {
                        return GetValuesRecursive(current, parts, index + 1);
                    }
                    // Covers keys stored flattened, either as the literal "key.nextKey" or as key
                    // and nextKey joined and normalized; two parts are consumed.
                    if (TryResolveCompositeOrCompact(current, key, nextKey, out var skipResolved))
                    {
                        return GetValuesRecursive(skipResolved, parts, index + 2);
                    }
                }
                catch { }
            }

            // These typed-dictionary and reflection lookups only run after the skip and composite
            // attempts above have failed.
            if (current is IReadOnlyDictionary<string, object?> roDict)
            {
                if (roDict.TryGetValue(key, out var gv))
                {
                    value = gv;
                    found = true;
                }
                else
                {
                    foreach (var kvp in roDict)
                    {
                        if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                        {
                            value = kvp.Value;
                            found = true;
                            break;
                        }
                    }
                }
            }
            else if (current is IDictionary<string, object?> genDict)
            {
                if (genDict.TryGetValue(key, out var gv))
                {
                    value = gv;
                    found = true;
                }
                else
                {
                    foreach (var kvp in genDict)
                    {
                        if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase))
                        {
                            value = kvp.Value;
                            found = true;
                            break;
                        }
                    }
                }
            }
            else if (current is not (JsonElement or IDictionary))
            {
                // Reflection is the last resort for plain objects; a JsonElement or IDictionary
                // whose key is missing is not searched for its own members.
                var prop = TryGetInstanceProperty(current, key);
                if (prop != null)
                {
                    value = prop.GetValue(current);
                    found = true;
                }
            }
        }

        if (found)
        {
            // Caso especial: chave encontrada com valor nulo, mas é dot-notation → tenta resolver par composto ou compacto
            if (value == null && index + 1 < parts.Count)
            {
                try
                {
                    var nextKey = parts[index + 1];
                    if (TryResolveCompositeOrCompact(current, key, nextKey, out var resolved))
                    {
                        results.AddRange(GetValuesRecursive(resolved, parts, index + 2));
                        return results;
                    }
                }
                catch { }
            }
            // A null value recurses into an immediate empty result.
            results.AddRange(GetValuesRecursive(value, parts, index + 1));
        }
        else
        {
            // Fallback for parent selector natural behavior: if not found and current is an object containing "nodes"
            object? nodes = null;
            bool hasNodes = false;
            // Without a matching key, an object that wraps its records in "nodes" is searched
            // through each node with the same key.
            if (current is IDictionary dict && dict.Contains("nodes"))
            {
                nodes = dict["nodes"];
                hasNodes = true;
            }
            else if (current is JsonElement je)
            {
                if (je.TryGetProperty("nodes", out var nj))
                {
                    nodes = nj;
                    hasNodes = true;
                }
            }

            if (hasNodes && IsListInternal(nodes))
            {
                foreach (var item in EnumerateListInternal(nodes))
                {
                    results.AddRange(GetValuesRecursive(item, parts, index));
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Checks whether an object represents a list (array or JsonElement array).
    /// </summary>
    private static bool IsListInternal(object? value)
    {
        if (value == null) return false;
        if (value is string) return false;
        if (value is IDictionary) return false;
        // Dictionaries and strings are enumerable but are treated as single values here, not
        // lists.
        if (value is IEnumerable) return true;
        if (value is JsonElement json)
            return json.ValueKind == JsonValueKind.Array;
        return false;
    }

    /// <summary>
    /// Enumerates an object representing a list (array or JsonElement array).
    /// </summary>
    private static IEnumerable<object?> EnumerateListInternal(object? value)
    {
        if (value is JsonElement json && json.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in json.EnumerateArray())
                yield return item;
        }
        else if (value is IEnumerable enumerable)
        {
            foreach (var item in enumerable)
                yield return item;
        }
    }

    /// <summary>
    /// Checks whether an object has a property with a given name (case-insensitive for fallback).
    /// </summary>
    private static bool HasProperty(object? value, string key)
    {
        if (value == null) return false;

        if (value is IDictionary dict)
        {
            if (dict.Contains(key)) return true;
            foreach (var k in dict.Keys)
            {
                if (string.Equals(k?.ToString(), key, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        else if (value is JsonElement json && json.ValueKind == JsonValueKind.Object)
        {
            return json.TryGetProperty(key, out _) || TryGetPropertyCaseInsensitive(json, key, out _);
        }

        return false;
    }

    private static bool TryGetPropertyCaseInsensitive(JsonElement element, string key, out JsonElement result)
    {
        result = default;
        foreach (var prop in element.EnumerateObject())
        {
            if (string.Equals(prop.Name, key, StringComparison.OrdinalIgnoreCase))
            {
                result = prop.Value;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Resolves the property of an arbitrary instance by name (case-insensitive).
    /// </summary>
    /// <remarks>
    /// Fallback usado quando current é um objeto numa caminhada dot-notation. Reflexão aqui é
    /// inevitável: a estrutura vem de payloads dinâmicos (caso comum) onde o nome da propriedade
    /// é resolvido em runtime.
    /// </remarks>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("ReflectionAnalysis", "IL2075",
        Justification = "Fallback para objetos arbitrários em runtime (payloads dinâmicos); o nome da propriedade vem do path normalizado.")]
    private static PropertyInfo? TryGetInstanceProperty(object instance, string key)
    {
        return instance.GetType().GetProperty(
            key,
            BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance);
    }

    private static List<string> ExpandPathParts(string path)
    {
        return _pathCache.GetOrAdd(path, p =>
        {
            // " > " and ">" are accepted as separators alongside dots, so "a > b" and "a.b" expand
            // to the same parts.
            var normalized = p.Replace(" > ", ".").Replace(">", ".");
            var rawParts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
            var allParts = new List<string>();

            foreach (var part in rawParts)
            {
                var trimmed = part.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                var arrayMatch = ArrayIndexPattern.Match(trimmed);
                if (arrayMatch.Success)
                {
                    allParts.Add(arrayMatch.Groups[1].Value);
                    allParts.Add("[" + arrayMatch.Groups[2].Value + "]");
                }
                else
                {
                    allParts.Add(trimmed);
                }
            }

            return allParts;
        });
    }

    /// <summary>
    /// Determines whether a part is a pure index ([N], digits only).
    /// </summary>
    private static bool IsIndexKey(string key, out int index)
    {
        index = -1;
        var m = OnlyIndexPattern.Match(key);
        // TryParse rejects digit runs too long for int, so such a part is treated as a property
        // name.
        if (m.Success && int.TryParse(m.Groups[1].Value, out var i))
        {
            index = i;
            return true;
        }
        return false;
    }

    private static bool TryResolveCompositeOrCompact(
        object? current, string key, string nextKey,
        out object? resolved)
    {
        resolved = null;

        var compoundKey = key + "." + nextKey;
        // Example: key "total" and nextKey "Value" give compound key "total.Value" and compact key
        // Normalize("totalValue").
        var compactKey = FieldNormalizer.NormalizeFieldName(key + nextKey);

        if (current is JsonElement json && json.ValueKind == JsonValueKind.Object)
        {
            if (json.TryGetProperty(compoundKey, out var val) || TryGetPropertyCaseInsensitive(json, compoundKey, out val))
            {
                resolved = val;
                return true;
            }

            foreach (var prop in json.EnumerateObject())
            {
                if (FieldNormalizer.NormalizeFieldName(prop.Name) == compactKey)
                {
                    resolved = prop.Value;
                    return true;
                }
            }
        }
        else if (current is IDictionary dict)
        {
            if (dict.Contains(compoundKey))
            {
                resolved = dict[compoundKey];
                return true;
            }

            foreach (var k in dict.Keys)
            {
                var strKey = k?.ToString();
                if (strKey != null && string.Equals(strKey, compoundKey, StringComparison.OrdinalIgnoreCase))
                {
                    resolved = dict[k];
                    return true;
                }
            }

            foreach (var k in dict.Keys)
            {
                var strKey = k?.ToString();
                if (strKey != null && FieldNormalizer.NormalizeFieldName(strKey) == compactKey)
                {
                    resolved = dict[k];
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Flattens IEnumerable results and converts JsonElements to clean POCO primitives.
    /// </summary>
    private static List<object> FinalizeResults(List<object> rawResults)
    {
        var finalResults = new List<object>();
        foreach (var result in rawResults)
        {
            // Achata resultados que são listas
            if (IsListInternal(result))
            {
                foreach (var item in EnumerateListInternal(result))
                {
                    finalResults.Add(ConvertValue(item));
                }
            }
            else
            {
                finalResults.Add(ConvertValue(result));
            }
        }
        return finalResults;
    }

    private static object? ConvertValue(object? item)
    {
        if (item == null) return null;

        if (item is JsonElement je)
        {
            return je.ValueKind switch
            {
                JsonValueKind.String => je.GetString(),
                // Preserva a precisão total retornando decimal; fora do intervalo do decimal, double
                // ou, se nem este couber, o texto do número.
                JsonValueKind.Number => je.TryGetDecimal(out var number) ? number : je.TryGetDouble(out var real) ? real : je.GetRawText(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => je.GetRawText()
            };
        }

        return item;
    }
}
