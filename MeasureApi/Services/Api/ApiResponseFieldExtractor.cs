/*
 * Turns an API response body into field descriptors with inferred types. ExtractFields resolves an
 * optional path to a list of row dictionaries, falling back to the whole object when no path is
 * given. It flattens up to 100 rows into dotted field names with sample values, and BuildField
 * infers a value type and a coarser field type from each field's samples. Input may be a raw
 * JsonElement tree or already-built dictionaries and lists; ConvertJsonElement turns JSON into
 * Dictionary<string, object?>, List<object?>, string, double, bool and null so both forms are
 * handled alike. No state is kept between calls.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using MeasureApi.Services.Processing;

namespace MeasureApi.Services.Api;

public sealed class ApiResponseFieldExtractor : IApiResponseFieldExtractor
{
    /// <summary>
    /// Limits both the rows examined and the samples kept per field.
    /// </summary>
    private const int MaxSampleRows = 100;

    /// <summary>
    /// Returns one descriptor per distinct flattened field name, in the order each name is first
    /// met across the sampled rows. Returns an empty list when no rows can be found.
    /// </summary>
    public List<ApiExtractedFieldDto> ExtractFields(object responseBody, string extractionPath)
    {
        var rows = ExtractArrayFromResponse(responseBody, extractionPath);
        // With a blank path, a JsonElement object response yields no rows from
        // ExtractArrayFromResponse, because that method only enumerates arrays. This fallback then
        // treats the object as a single row. A non-blank path that finds nothing gets no fallback.
        if (rows.Count == 0 && string.IsNullOrWhiteSpace(extractionPath))
        {
            rows = ExtractSingleObjectFromResponse(responseBody);
        }
        if (rows.Count == 0)
        {
            return [];
        }

        // Each flattened row has unique keys, so a row adds at most one sample per field.
        // fieldOrder keeps first-seen order, which the dictionary alone is not relied on to give.
        var samplesByField = new Dictionary<string, List<object?>>();
        var fieldOrder = new List<string>();

        foreach (var row in rows.Take(MaxSampleRows))
        {
            var flat = new Dictionary<string, object?>();
            FlattenObject(row, string.Empty, flat);
            foreach (var (fieldName, value) in flat)
            {
                if (!samplesByField.TryGetValue(fieldName, out var samples))
                {
                    samples = [];
                    samplesByField[fieldName] = samples;
                    fieldOrder.Add(fieldName);
                }

                if (samples.Count < MaxSampleRows)
                {
                    samples.Add(value);
                }
            }
        }

        // Each Id is a fresh GUID, so ids differ on every call even for the same response.
        return fieldOrder.Select(field => BuildField(field, samplesByField[field])).ToList();
    }

    private static ApiExtractedFieldDto BuildField(string fieldName, List<object?> samples)
    {
        var fieldValueType = InferFieldValueType(samples);
        // The checks run in this order: any dictionary-like sample gives Object, then List gives
        // Items, Number gives Value, Date gives Date, and anything else gives Category. For
        // example, samples [true, 1] infer Text and therefore become Category.
        var fieldType = HasComplexObjectSample(samples)
            ? "Object"
            : fieldValueType == "List"
                ? "Items"
                : fieldValueType == "Number" || fieldValueType == "Decimal" || fieldValueType == "Currency"
                    ? "Value"
                    : fieldValueType == "Date"
                        ? "Date"
                        : "Category";

        return new ApiExtractedFieldDto
        {
            Id = Guid.NewGuid().ToString(),
            Name = fieldName,
            UserFriendlyName = fieldName,
            Description = string.Empty,
            FieldType = fieldType,
            FieldValueType = fieldValueType,
            FieldCommonType = "MappedField",
            IsHidden = false,
            IsSelected = false
        };
    }

    /// <summary>
    /// Works on a flattened pool of values: each list sample contributes up to its first 50 items
    /// in its place. For example, samples [[3, 4], 5] are pooled as 3, 4, 5, which all classify as
    /// Number.
    /// </summary>
    private static string InferFieldValueType(IEnumerable<object?> samples)
    {
        var all = samples
            .Where(v => v is not null)
            .SelectMany(
                v => v is IEnumerable && v is not string
                    ? ((IEnumerable)v).Cast<object?>().Take(50)
                    : new object?[] { v })
            .Where(v => v is not null)
            .ToList();
        // A field whose samples are all null, or are all empty lists, reads as Text.
        if (all.Count == 0)
        {
            return "Text";
        }

        // This fires when a pooled item is itself a dictionary or a list of dictionaries, as with
        // a list of lists of objects.
        if (all.Any(IsComplexObjectSample))
        {
            return "List";
        }

        var kinds = all
            .Select(ClassifyValue)
            .Distinct()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A single kind is returned as it is, so pooled values of one kind give Boolean, Number,
        // Date or Text.
        if (kinds.Count == 1)
        {
            return kinds.First();
        }

        if (kinds.All(k => k == "Number"))
        {
            return "Number";
        }

        // When booleans coexist with other primitives, keep as Text for compatibility.
        if (kinds.Contains("Boolean"))
        {
            return "Text";
        }

        // Mixed date plus plain string stays textual to avoid data loss.
        if (kinds.Contains("Date") && kinds.Count > 1)
        {
            return "Text";
        }

        // Mixed numeric and numeric-string samples target Number only when strings look like measures.
        if (kinds.Contains("Number") && kinds.Contains("Text"))
        {
            // Only plain numeric primitives or measure-like strings keep the Number reading; any
            // other value forces Text.
            var numericLike = all.All(v =>
                v is double or float or decimal or int or long or short or byte ||
                v is string s && IsNumericStringLikelyMeasure(s));
            return numericLike ? "Number" : "Text";
        }

        return "Text";
    }

    /// <summary>
    /// A JsonElement is converted first, so a JSON number is seen as a double and a JSON string as
    /// a string. Measure-like strings are tested before dates, so "2024" counts as Number rather
    /// than Date.
    /// </summary>
    private static string ClassifyValue(object? value)
    {
        if (value is null)
        {
            return "Text";
        }

        if (value is JsonElement json)
        {
            value = ConvertJsonElement(json);
        }

        return value switch
        {
            bool => "Boolean",
            byte or short or int or long or float or double or decimal => "Number",
            string s when IsNumericStringLikelyMeasure(s) => "Number",
            string s when IsDateLikeValue(s) => "Date",
            _ => "Text"
        };
    }

    /// <summary>
    /// Unlike InferFieldValueType, this looks at the samples themselves, not at the items of list
    /// samples.
    /// </summary>
    private static bool HasComplexObjectSample(IEnumerable<object?> samples)
    {
        return samples.Where(v => v is not null).Any(IsComplexObjectSample);
    }

    /// <summary>
    /// A value is complex when it is a dictionary, or a non-string sequence holding at least one
    /// dictionary. Strings are excluded here even though they are enumerable.
    /// </summary>
    private static bool IsComplexObjectSample(object? value)
    {
        if (value is JsonElement json)
        {
            value = ConvertJsonElement(json);
        }

        if (value is null || value is string)
        {
            return false;
        }

        if (value is IDictionary)
        {
            return true;
        }

        if (value is IEnumerable sampleEnumerable)
        {
            return sampleEnumerable.Cast<object?>().Any(item => item is IDictionary);
        }

        return false;
    }

    private static bool IsNumericStringLikelyMeasure(string value)
    {
        // The check uses the trimmed text. "123456789" passes on to the number test, while the
        // 11-digit "12345678901" is rejected here and can only become Date or Text.
        var trimmed = value.Trim();
        // Keep 10+ digit IDs/CPF-like strings as category text instead of numeric measures.
        if (Regex.IsMatch(trimmed, @"^\d+$") && trimmed.Length > 9)
        {
            return false;
        }

        return IsConvertibleToNumber(trimmed);
    }

    private static bool IsConvertibleToNumber(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Keep plain integer strings as numeric measures (Value).
        if (Regex.IsMatch(value, @"^\d+([.,]\d+)?$"))
        {
            // This accepts digits with at most one separator and decimal part, such as "12" or
            // "3,5". It does not accept a sign.
            return true;
        }

        // Allow only prefix/suffix symbols around a numeric token.
        var hasDigits = Regex.IsMatch(value, @"^([\p{Sc}A-Z]{1,3})?\s*-?\s*(\d{1,3}([.,]\d{3})*|\d+)([.,]\d{1,2})?\s*([\p{Sc}A-Z]{1,3})?$", RegexOptions.IgnoreCase);
        // The pattern allows a prefix or suffix of up to three currency symbols or letters, an
        // optional minus, and a number with optional thousands groups and up to two decimals. For
        // example, "12 kg" and "USD 1,234.56" pass, while "12.345.6789" fails.
        if (!hasDigits)
        {
            return false;
        }

        // Strips currency symbols and letters and every separator but the last (thousands), then
        // turns a comma into a dot before parsing: "1.234,56" and "1,234.56" both give "1234.56".
        var normalized = Regex.Replace(Regex.Replace(value, "[^0-9,.-]", string.Empty), "[,.](?=.*[,.])", string.Empty).Replace(",", ".");
        // Only whether parsing succeeds matters; the parsed value is discarded.
        return double.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
    }

    private static bool IsDateLikeValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // No culture is passed, so what counts as a date follows the current culture of the
        // running thread.
        return DateTimeOffset.TryParse(value, out _) || DateTime.TryParse(value, out _);
    }

    /// <summary>
    /// A Dictionary&lt;string, object?&gt; is returned as the same instance. Any other IDictionary
    /// is copied with its keys turned into strings, and anything else gives no rows.
    /// </summary>
    private static List<Dictionary<string, object?>> ExtractSingleObjectFromResponse(object? response)
    {
        if (response is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            return ConvertJsonElement(je) is Dictionary<string, object?> d ? [d] : [];
        }

        if (response is Dictionary<string, object?> dict)
        {
            return [dict];
        }

        if (response is IDictionary idict)
        {
            var converted = new Dictionary<string, object?>();
            foreach (var key in idict.Keys)
            {
                if (key is not null)
                {
                    converted[key.ToString() ?? string.Empty] = idict[key];
                }
            }

            return [converted];
        }

        return [];
    }

    private static List<Dictionary<string, object?>> ExtractArrayFromResponse(object? response, string path)
    {
        if (response is null)
        {
            return [];
        }

        // With a path, the resolved value has already been converted from JsonElement. A
        // JsonElement target therefore only arrives here when the path is blank.
        var target = string.IsNullOrWhiteSpace(path) ? response : ExtractValueFromPath(response, path);
        if (target is null)
        {
            return [];
        }

        if (target is JsonElement je && je.ValueKind == JsonValueKind.Array)
        {
            var rows = new List<Dictionary<string, object?>>();
            foreach (var item in je.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    if (ConvertJsonElement(item) is Dictionary<string, object?> dict)
                    {
                        rows.Add(dict);
                    }
                }
                else
                {
                    // A non-object array element becomes a one-column row keyed "value". For
                    // example, [1, 2] gives rows {value: 1} and {value: 2}.
                    rows.Add(new Dictionary<string, object?> { ["value"] = ConvertJsonElement(item) });
                }
            }
            return rows;
        }

        if (target is IEnumerable<Dictionary<string, object?>> dictEnumerable)
        {
            return dictEnumerable.ToList();
        }

        // A single object (the response, or a path that resolves to a JSON object) is one row,
        // not a list of its key/value pairs.
        if (target is IDictionary)
        {
            return ExtractSingleObjectFromResponse(target);
        }

        // Path results can be lists that still hold raw JsonElements, because mapping a property
        // over an array keeps element values unconverted. Object elements are converted here, and
        // everything else, including other JsonElements, is wrapped unconverted as "value".
        if (target is IEnumerable enumerable and not string)
        {
            var rows = new List<Dictionary<string, object?>>();
            foreach (var item in enumerable)
            {
                if (item is Dictionary<string, object?> dict)
                {
                    rows.Add(dict);
                    continue;
                }

                if (item is JsonElement element && element.ValueKind == JsonValueKind.Object)
                {
                    if (ConvertJsonElement(element) is Dictionary<string, object?> converted)
                    {
                        rows.Add(converted);
                    }
                    continue;
                }

                rows.Add(new Dictionary<string, object?> { ["value"] = item });
            }
            return rows;
        }

        return [];
    }

    /// <summary>
    /// The prefix and the keys passed on in recursion keep their raw dotted form; FieldNormalizer
    /// is applied only to the key being stored.
    /// </summary>
    private static void FlattenObject(Dictionary<string, object?> source, string prefix, Dictionary<string, object?> result)
    {
        foreach (var (key, value) in source)
        {
            var newKey = string.IsNullOrEmpty(prefix) ? key : $"{prefix}.{key}";
            var normalizedKey = FieldNormalizer.NormalizeConfigFieldPath(newKey);
            if (value is null)
            {
                result[normalizedKey] = null;
                continue;
            }

            if (value is JsonElement je)
            {
                FlattenJsonElement(je, newKey, result);
                continue;
            }

            // The nested dictionary is stored under its own key as well as flattened. For example,
            // {"a":{"b":1}} yields both "a" (the dictionary, later typed Object) and "a.b" (1).
            if (value is Dictionary<string, object?> nested)
            {
                result[normalizedKey] = nested;
                FlattenObject(nested, newKey, result);
                continue;
            }

            if (value is IDictionary dictValue)
            {
                var converted = new Dictionary<string, object?>();
                foreach (var innerKey in dictValue.Keys)
                {
                    if (innerKey is not null)
                    {
                        converted[innerKey.ToString() ?? string.Empty] = dictValue[innerKey];
                    }
                }
                result[normalizedKey] = converted;
                FlattenObject(converted, newKey, result);
                continue;
            }

            // Strings are excluded even though they are enumerable, so text stays a single scalar.
            if (value is IEnumerable enumerable and not string)
            {
                FlattenEnumerable(enumerable, newKey, result);
                continue;
            }

            result[normalizedKey] = value;
        }
    }

    private static void FlattenJsonElement(JsonElement element, string prefix, Dictionary<string, object?> result)
    {
        var normalizedKey = FieldNormalizer.NormalizeConfigFieldPath(prefix);
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // As with dictionaries, the parent object is kept as a converted dictionary before
                // its properties are flattened under "prefix.name".
                result[normalizedKey] = ConvertJsonElement(element);
                foreach (var prop in element.EnumerateObject())
                {
                    var newKey = string.IsNullOrEmpty(prefix) ? prop.Name : $"{prefix}.{prop.Name}";
                    FlattenJsonElement(prop.Value, newKey, result);
                }
                break;
            case JsonValueKind.Array:
                result[normalizedKey] = element.EnumerateArray().Select(ConvertJsonElement).ToList();
                // FlattenEnumerable stores its own converted list under the same key, replacing
                // the one set just before, and adds the sub-fields of object elements.
                FlattenEnumerable(element.EnumerateArray(), prefix, result);
                break;
            case JsonValueKind.String:
                result[normalizedKey] = element.GetString();
                break;
            case JsonValueKind.Number:
                // JSON numbers become doubles when TryGetDouble succeeds; otherwise the raw text
                // is kept as a string.
                result[normalizedKey] = element.TryGetDouble(out var number)
                    ? number
                    : element.GetRawText();
                break;
            case JsonValueKind.True:
                result[normalizedKey] = true;
                break;
            case JsonValueKind.False:
                result[normalizedKey] = false;
                break;
            default:
                result[normalizedKey] = null;
                break;
        }
    }

    /// <summary>
    /// Every item is flattened under the same prefix with no index, so values from all items are
    /// gathered per sub-field. For example, orders [{"total":5},{"total":7}] gives "orders" as the
    /// two dictionaries and "orders.total" as [5, 7]. Items missing a key simply add nothing, so
    /// list lengths can differ between sub-fields.
    /// </summary>
    private static void FlattenEnumerable(IEnumerable enumerable, string prefix, Dictionary<string, object?> result)
    {
        var normalizedKey = FieldNormalizer.NormalizeConfigFieldPath(prefix);
        // Converting JsonElement items first lets the dictionary checks below apply to JSON
        // objects too.
        var items = enumerable.Cast<object?>().Select(ConvertValue).ToList();
        result[normalizedKey] = items;

        var aggregated = new Dictionary<string, List<object?>>();
        foreach (var item in items)
        {
            var perItem = new Dictionary<string, object?>();

            // Items that are not dictionaries add no sub-fields and appear only in the parent
            // list.
            if (item is Dictionary<string, object?> nestedDict)
            {
                FlattenObject(nestedDict, prefix, perItem);
            }
            else if (item is IDictionary idict)
            {
                var converted = new Dictionary<string, object?>();
                foreach (var key in idict.Keys)
                {
                    if (key is not null)
                    {
                        converted[key.ToString() ?? string.Empty] = idict[key];
                    }
                }
                FlattenObject(converted, prefix, perItem);
            }

            foreach (var (key, value) in perItem)
            {
                // Avoid overriding the parent list field while aggregating scalar sub-fields.
                if (key == normalizedKey)
                {
                    continue;
                }

                if (!aggregated.TryGetValue(key, out var bucket))
                {
                    bucket = [];
                    aggregated[key] = bucket;
                }

                bucket.Add(value);
            }
        }

        // Aggregated keys are written after the loop and replace any value already stored under
        // the same key.
        foreach (var (key, values) in aggregated)
        {
            result[key] = values;
        }
    }

    private static object? ConvertValue(object? value)
    {
        if (value is not JsonElement je)
        {
            return value;
        }

        return ConvertJsonElement(je);
    }

    private static object? ExtractValueFromPath(object data, string path)
    {
        if (data is null || string.IsNullOrWhiteSpace(path))
        {
            return data;
        }

        // "data > items" and "data.items" mean the same path. Empty segments are dropped, so
        // "a..b" acts as "a.b".
        path = path.Replace(" > ", ".");
        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        object? current = data;

        foreach (var part in parts)
        {
            if (current is null)
            {
                return null;
            }

            // When the current value is a list, the next segment is looked up on each item, giving
            // a list of results. Later segments then map over that list again.
            if (current is IEnumerable enumerable and not string and not Dictionary<string, object?>)
            {
                current = enumerable.Cast<object?>().Select(item => ExtractPropertyFromItem(item, part)).ToList();
                continue;
            }

            var extracted = ExtractPropertyFromItem(current, part);
            // A JsonElement array is not IEnumerable, so it reaches here with a null lookup. A
            // segment that is a valid index picks that element; for example, "results.0.name"
            // takes the first result's name. Any other segment, including an out-of-range index,
            // is mapped over every element.
            if (extracted is null && current is JsonElement je && je.ValueKind == JsonValueKind.Array)
            {
                if (int.TryParse(part, out var index) && index >= 0 && index < je.GetArrayLength())
                {
                    current = je[index];
                    continue;
                }

                current = je.EnumerateArray().Select(item => ExtractPropertyFromItem(item, part)).ToList();
                continue;
            }

            current = extracted;
        }

        // Only a top-level JsonElement is converted here; a list built by mapping keeps its
        // JsonElement items.
        return current is JsonElement element ? ConvertJsonElement(element) : current;
    }

    /// <summary>
    /// Tries an exact key match first and then the first case-insensitive match. JSON values are
    /// returned as raw JsonElements, and any other item type gives null.
    /// </summary>
    private static object? ExtractPropertyFromItem(object? item, string propertyName)
    {
        if (item is null)
        {
            return null;
        }

        if (item is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            if (je.TryGetProperty(propertyName, out var exact))
            {
                return exact;
            }

            foreach (var prop in je.EnumerateObject())
            {
                if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return prop.Value;
                }
            }

            return null;
        }

        if (item is Dictionary<string, object?> dict)
        {
            if (dict.TryGetValue(propertyName, out var value))
            {
                return value;
            }

            // When several keys differ only in case, the first one found by enumeration is used.
            var match = dict.Keys.FirstOrDefault(k => string.Equals(k, propertyName, StringComparison.OrdinalIgnoreCase));
            return match is null ? null : dict[match];
        }

        if (item is IDictionary idict)
        {
            if (idict.Contains(propertyName))
            {
                return idict[propertyName];
            }

            foreach (var key in idict.Keys)
            {
                if (string.Equals(key?.ToString(), propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return idict[key];
                }
            }
        }

        return null;
    }

    private static object? ConvertJsonElement(JsonElement element)
    {
        // Converts recursively. A JSON object that repeats a property name makes ToDictionary
        // throw, and Undefined falls back to raw text.
        return element.ValueKind switch
        {
            JsonValueKind.Object => element.EnumerateObject().ToDictionary(prop => prop.Name, prop => ConvertJsonElement(prop.Value)),
            JsonValueKind.Array => element.EnumerateArray().Select(ConvertJsonElement).ToList(),
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetDouble(out var number) ? number : element.GetRawText(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => element.GetRawText()
        };
    }
}
