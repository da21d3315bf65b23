/*
 * Loads the latest webhook file for a cube through the storage service and turns its JSON into a
 * list of field names plus a matrix of rows. InternalFetchAsync checks the request and downloads
 * the payload. It then tries three parsers in turn: the whole text as one JSON document, then a
 * balanced JSON segment cut out of noisy text, then one JSON value per line. All three append to
 * the same items list, and each later stage runs only while that list is still empty. The items
 * are flattened into dotted-path keys normalized by FieldNormalizer and aligned so every row has
 * one slot per field. Failures come back as DataFetchResult.Fail instead of being thrown, and
 * GenerateCacheKey supplies the key for the optional cache service passed to the base class.
 */
using System.Text.Json;
using MeasureApi.Models;
using MeasureApi.Services.BiStudioWebhook;
using MeasureApi.Services.Processing;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace MeasureApi.Services.DataFetching
{
    public class WebhookDataFetcher : BaseDataFetcher, IDataFetcher
    {
        private readonly IBiStudioWebhookStorageService _storage;
        private readonly ILogger<WebhookDataFetcher> _logger;

        public ConnectionType ConnectionType => ConnectionType.Webhook;

        /// <summary>
        /// The cache service is optional; a null value is handed unchanged to the base constructor
        /// together with the logger.
        /// </summary>
        public WebhookDataFetcher(IBiStudioWebhookStorageService storage, ILogger<WebhookDataFetcher> logger, ICacheService? cacheService = null)
            : base(cacheService, logger)
        {
            _storage = storage;
            _logger = logger;
        }

        /// <summary>
        /// The key is a JSON object built from the connection type, the webhook token, the cube id
        /// and the row limit. Two requests that match on all four get identical strings. Any of
        /// them that is null serializes as JSON null, so the key can still be built from an
        /// incomplete request.
        /// </summary>
        protected override string GenerateCacheKey(CubeProcessRequest request)
        {
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                sourceType = ConnectionType.ToString(),
                token = request.Profile?.WebhookToken,
                cubeId = request.Cube?.Id,
                limit = request.Options?.LimitDataCount
            });
        }

        /// <summary>
        /// The checks run in order (cube, then token, then cube id), so only the first missing
        /// piece is reported. Every exception raised inside the try is logged and turned into a
        /// failed result carrying the exception message.
        /// </summary>
        public override async Task<DataFetchResult> InternalFetchAsync(CubeProcessRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                var cube = request.Cube;
                if (cube == null) return DataFetchResult.Fail("Cube not provided");
                var token = request.Profile?.WebhookToken;
                if (string.IsNullOrWhiteSpace(token)) return DataFetchResult.Fail("WebhookToken is required for Webhook source");
                if (!cube.Id.HasValue) return DataFetchResult.Fail("Cube Id is required for Webhook source");

                // Use updated storage service that can download from BiStudio
                var auth = request.AuthToken ?? "";
                var baseUrl = request.BaseUrl ?? "";
                // The downloaded payload arrives as a string. A null, empty or whitespace-only
                // payload ends the fetch before any parsing.
                var payload = await _storage.DownloadLatestWebhookFileAsync(token, cube.Id.Value, auth, baseUrl);
                if (string.IsNullOrWhiteSpace(payload))
                    return DataFetchResult.Fail("Webhook payload empty");

                // Attempt to handle gzip-compressed JSON
                var items = new List<Dictionary<string, object?>>();

                // Download to memory and decompress if gzip
                var bytes = System.Text.Encoding.UTF8.GetBytes(payload);
                string text;
                // 0x1F 0x8B are the gzip header bytes. The storage adapter already decompresses
                // gzipped blobs, so this branch only sees payloads that were never text.
                if (bytes.Length >= 2 && bytes[0] == 0x1F && bytes[1] == 0x8B)
                {
                    // gzip magic
                    using var ms = new MemoryStream(bytes);
                    using var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
                    using var reader = new StreamReader(gz);
                    text = await reader.ReadToEndAsync();
                }
                else
                {
                    text = payload;
                }

                // Try full-document parse first (handles JSON arrays or objects)
                try
                {
                    // If this parse throws JsonException, the catch below takes over. Rows are
                    // converted into plain dictionaries before the document is disposed.
                    using var doc = System.Text.Json.JsonDocument.Parse(text);
                    var root = doc.RootElement;
                    // An array root gives one item per element. Elements that are not objects are
                    // wrapped as a single "value" entry by ConvertJsonElementToDictionary.
                    if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var el in root.EnumerateArray()) items.Add(ConvertJsonElementToDictionary(el));
                    }
                    else if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        // If the object contains an array member, read rows from the first one
                        foreach (var prop in root.EnumerateObject())
                        {
                            if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                            {
                                foreach (var el in prop.Value.EnumerateArray()) items.Add(ConvertJsonElementToDictionary(el));
                                // Only the first array-valued property is read. For
                                // {"meta":{},"data":[{...},{...}],"more":[...]} the two "data"
                                // elements become rows and "more" is ignored.
                                break;
                            }
                        }

                        // This also runs when the first array property is empty. For {"rows":[]}
                        // the whole root object becomes one row.
                        if (items.Count == 0)
                        {
                            items.Add(ConvertJsonElementToDictionary(root));
                        }
                    }
                    else
                    {
                        // A scalar root such as 42 or "text" is routed into the same fallback path
                        // as malformed JSON.
                        throw new System.Text.Json.JsonException("Root element is not object or array");
                    }
                }
                catch (System.Text.Json.JsonException ex)
                {
                    // fallback: maybe there's leading noise; try to extract JSON segment from text
                    _logger.LogDebug(ex, "Full document parse failed, attempting to extract JSON segment then fallback to line-by-line parsing");
                    string? segment;
                    // Segment extraction is tried only when fewer than two lines start with { or
                    // [. Multi-line NDJSON, such as two lines each holding one object, skips
                    // straight to per-line parsing so that the whole stream is read and not just
                    // its first object.
                    if (CountJsonRootLines(text) < 2 && TryExtractJsonSegment(text, out segment))
                    {
                        try
                        {
                            using var segmentDoc = System.Text.Json.JsonDocument.Parse(segment);
                            var segmentRoot = segmentDoc.RootElement;
                            if (segmentRoot.ValueKind == System.Text.Json.JsonValueKind.Array)
                            {
                                foreach (var el in segmentRoot.EnumerateArray()) items.Add(ConvertJsonElementToDictionary(el));
                            }
                            else if (segmentRoot.ValueKind == System.Text.Json.JsonValueKind.Object)
                            {
                                foreach (var prop in segmentRoot.EnumerateObject())
                                {
                                    if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                                    {
                                        foreach (var el in prop.Value.EnumerateArray()) items.Add(ConvertJsonElementToDictionary(el));
                                        break;
                                    }
                                }

                                // Uses the same rules as the full-document branch: first array
                                // property, otherwise the object itself as one row.
                                if (items.Count == 0) items.Add(ConvertJsonElementToDictionary(segmentRoot));
                            }
                        }
                        catch (System.Text.Json.JsonException)
                        {
                            // ignore, will fallback to line-based
                        }
                    }

                    // Per-line parsing runs when both earlier stages yielded nothing, including
                    // when the segment parsed but held an empty array.
                    if (items.Count == 0)
                    {
                        // fallback to per-line parsing (best-effort)
                        using var sr = new StringReader(text);
                        string? line;
                        while ((line = await sr.ReadLineAsync()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            try
                            {
                                // Deserializing into Dictionary<string, object?> leaves the values
                                // as JsonElement. FlattenObject later sends them through
                                // FlattenJsonElement.
                                var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(line);
                                if (dict != null) items.Add(dict);
                            }
                            catch
                            {
                                try
                                {
                                    using var lineDoc = System.Text.Json.JsonDocument.Parse(line);
                                    var root = lineDoc.RootElement;
                                    // Reached when a line is valid JSON but not an object, for
                                    // example [1,2] or 7. ConvertJsonElement stores such a line as
                                    // {"value": raw JSON text}. A line that is not JSON at all is
                                    // only logged and skipped.
                                    items.Add(ConvertJsonElement(root));
                                }
                                catch (Exception lineEx)
                                {
                                    _logger.LogWarning(lineEx, "Failed to parse webhook line as JSON");
                                }
                            }
                        }
                    }
                }

                if (items.Count == 0)
                {
                    return DataFetchResult.Fail("No rows parsed from webhook payload");
                }

                // Rows are aligned to the field list by position. rows[r][i] holds the value of
                // fields[i] for item r.
                var (fields, rows) = ConvertApiDataToFieldsAndRows(items);

                // DEBUG: log parsed rows/fields for diagnostics
                try
                {
                    _logger.LogDebug("Webhook parsed {RowCount} rows, {FieldCount} fields. Fields: {Fields}", rows.Count, fields.Count, string.Join(",", fields));
                    if (rows.Count > 0)
                    {
                        var sample = new System.Text.StringBuilder();
                        var first = rows[0];
                        for (int i = 0; i < fields.Count && i < first.Count; i++)
                        {
                            // Pairs the first row with the field names for the debug log; null
                            // values are shown as <null>.
                            sample.AppendFormat("{0}={1};", fields[i], first[i] ?? "<null>");
                        }
                        _logger.LogDebug("Webhook first row sample: {Sample}", sample.ToString());
                    }
                }
                catch { }

                // Fields and Rows are filled here; ColumnDefinitions and other result members are
                // left at their defaults.
                return new DataFetchResult
                {
                    Success = true,
                    Fields = fields,
                    Rows = rows
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching webhook payload");
                return DataFetchResult.Fail(ex.Message);
            }
        }

        // Count how many top-level JSON object/array start lines exist (NDJSON has many)
        private static int CountJsonRootLines(string text)
        {
            // Blank lines are dropped, and CR and LF both count as breaks, so CRLF text is split
            // the same way as LF text.
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int count = 0;
            foreach (var l in lines)
            {
                var t = l.TrimStart();
                if (t.Length == 0) continue;
                // Indented lines count too, after TrimStart. A pretty-printed array of objects,
                // with each "{" on its own line, therefore counts many root lines, just like
                // NDJSON.
                if (t[0] == '{' || t[0] == '[')
                    count++;
            }
            return count;
        }

        // Try to extract the first balanced JSON object/array from a string
        private static bool TryExtractJsonSegment(string text, out string segment)
        {
            segment = string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // find first opening brace/bracket
            int startIdx = -1;
            char openChar = '\0', closeChar = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                // The kind of the first opening character decides the segment. For "ok: {"a":[1]}
                // trailing" it starts at { and only braces change depth, so the brackets inside
                // are ignored.
                if (text[i] == '{' || text[i] == '[') { startIdx = i; openChar = text[i]; closeChar = openChar == '{' ? '}' : ']'; break; }
            }
            if (startIdx == -1) return false;

            int depth = 0;
            bool inString = false;
            bool escape = false;
            for (int i = startIdx; i < text.Length; i++)
            {
                var c = text[i];
                // A backslash skips the character after it, so an escaped quote \" does not toggle
                // the string state.
                if (escape) { escape = false; continue; }
                if (c == '\\') { escape = true; continue; }
                if (c == '"') { inString = !inString; continue; }
                // Inside string literals, braces and brackets are ignored, so {"x":"}"} is
                // returned whole and not cut at the quoted brace.
                if (inString) continue;
                if (c == openChar) depth++;
                else if (c == closeChar) { depth--; if (depth == 0) { segment = text.Substring(startIdx, i - startIdx + 1); return true; } }
            }

            // Returns false when the opener is never balanced, for example "{"a":1" without a
            // closing brace; segment then stays empty.
            return false;
        }

        /// <summary>
        /// Used only by the per-line fallback. Objects map to dictionaries recursively, and any
        /// other value is kept as its raw JSON text under "value", not converted to a number or a
        /// list.
        /// </summary>
        private Dictionary<string, object?> ConvertJsonElement(System.Text.Json.JsonElement element)
        {
            if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var dict = new Dictionary<string, object?>();
                foreach (var property in element.EnumerateObject())
                {
                    dict[property.Name] = ConvertJsonElement(property.Value);
                }
                return dict;
            }

            // If the element is not an object, wrap it in a dictionary
            return new Dictionary<string, object?> { { "value", element.GetRawText() } };
        }

        private (List<string> fields, List<List<object?>> rows) ConvertApiDataToFieldsAndRows(List<Dictionary<string, object?>> data)
        {
            // An empty input gives empty fields and rows. InternalFetchAsync has already turned
            // that case into a failure before calling.
            if (data.Count == 0)
                return (new List<string>(), new List<List<object?>>());

            // Flatten all items to per-field dicts, normalizing per leaf field name
            var flattenedItems = new List<Dictionary<string, object?>>();
            foreach (var item in data)
            {
                var flat = new Dictionary<string, object?>();
                // Each item gets its own flat dictionary, so keys can differ from item to item.
                // The union of keys is gathered next.
                FlattenObject(item, "", flat);
                flattenedItems.Add(flat);
            }

            // Unique ordered field list
            var fieldSet = new HashSet<string>();
            foreach (var flat in flattenedItems)
            {
                foreach (var key in flat.Keys) fieldSet.Add(key);
            }
            // A field that appears in any item becomes a column. The HashSet removes duplicate
            // names, but the column order follows its enumeration.
            var fields = fieldSet.ToList();

            var rows = new List<List<object?>>();
            foreach (var flat in flattenedItems)
            {
                var row = new List<object?>();
                foreach (var field in fields)
                {
                    // Items without a field get null in that column. For items {a:1} and {b:2} the
                    // rows are [1,null] and [null,2], given fields [a,b].
                    row.Add(flat.TryGetValue(field, out var v) ? v : null);
                }
                rows.Add(row);
            }

            return (fields, rows);
        }

        private void FlattenObject(Dictionary<string, object?> source, string prefix, Dictionary<string, object?> result)
        {
            foreach (var kvp in source)
            {
                // The raw dotted path, not the normalized one, is passed down as the prefix.
                // Normalization happens only when a value is stored, so two paths that normalize
                // to the same key overwrite each other and the later one wins.
                var key = string.IsNullOrEmpty(prefix) ? kvp.Key : prefix + "." + kvp.Key;
                // Normalize per-segment to leaf name
                var normalizedKey = FieldNormalizer.NormalizeFieldName(key);

                if (kvp.Value == null)
                {
                    result[normalizedKey] = null;
                    continue;
                }

                // Checked before the general IDictionary case, since Dictionary<string, object?>
                // also implements IDictionary.
                if (kvp.Value is Dictionary<string, object?> nestedObj)
                {
                    // nested object in our generic Dictionary form
                    FlattenObject(nestedObj, key, result);
                }
                else if (kvp.Value is System.Text.Json.JsonElement jsonElement)
                {
                    // Keep original JSON structure
                    FlattenJsonElement(jsonElement, key, result);
                }
                else if (kvp.Value is System.Collections.IDictionary dict)
                {
                    // Convert IDictionary to Dictionary and flatten
                    var convertedDict = new Dictionary<string, object?>();
                    foreach (System.Collections.DictionaryEntry entry in dict)
                    {
                        if (entry.Key != null)
                        {
                            // Keys are turned into strings, and entries whose key is null are
                            // skipped.
                            convertedDict[entry.Key.ToString() ?? ""] = entry.Value;
                        }
                    }
                    FlattenObject(convertedDict, key, result);
                }
                else
                {
                    // Lists, numbers, strings, booleans and other values are stored as they are,
                    // so an array becomes a single cell holding a List and is not spread into
                    // several columns.
                    result[normalizedKey] = kvp.Value;
                }
            }
        }

        private void FlattenJsonElement(System.Text.Json.JsonElement element, string prefix, Dictionary<string, object?> result)
        {
            // For objects this key is not used, because each child builds and normalizes its own
            // longer path.
            var normalizedKey = FieldNormalizer.NormalizeFieldName(prefix);

            switch (element.ValueKind)
            {
                case System.Text.Json.JsonValueKind.Object:
                    // A nested object gives one key per leaf, so {"a":{"b":1}} arrives as path
                    // "a.b".
                    foreach (var property in element.EnumerateObject())
                    {
                        var newKey = string.IsNullOrEmpty(prefix) ? property.Name : prefix + "." + property.Name;
                        FlattenJsonElement(property.Value, newKey, result);
                    }
                    break;

                case System.Text.Json.JsonValueKind.Array:
                    // Keep arrays as-is
                    var list = new List<object?>();
                    foreach (var item in element.EnumerateArray())
                    {
                        list.Add(ConvertJsonElementToValue(item));
                    }
                    // Array items are turned into plain values by ConvertJsonElementToValue, so
                    // objects inside become dictionaries and nested arrays become lists.
                    result[normalizedKey] = list;
                    break;

                case System.Text.Json.JsonValueKind.String:
                    result[normalizedKey] = element.GetString();
                    break;

                case System.Text.Json.JsonValueKind.Number:
                    // An integral number that fits a long stays a long; any other number that fits
                    // in a double becomes a double. The raw text is used only when both fail.
                    result[normalizedKey] = element.TryGetInt64(out var longValue) ? longValue
                        : element.TryGetDouble(out var doubleValue) ? doubleValue : element.GetRawText();
                    break;

                case System.Text.Json.JsonValueKind.True:
                    result[normalizedKey] = true;
                    break;

                case System.Text.Json.JsonValueKind.False:
                    result[normalizedKey] = false;
                    break;

                case System.Text.Json.JsonValueKind.Null:
                    result[normalizedKey] = null;
                    break;

                default:
                    // Covers JsonValueKind.Undefined, which is stored as null like an explicit
                    // JSON null.
                    result[normalizedKey] = null;
                    break;
            }
        }

        /// <summary>
        /// Recursively turns a JSON value into plain CLR values: string, long, double or raw text,
        /// bool, null, Dictionary or List. Numbers follow the same long-then-double rule as
        /// FlattenJsonElement.
        /// </summary>
        private object? ConvertJsonElementToValue(System.Text.Json.JsonElement element)
        {
            return element.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => element.GetString(),
                System.Text.Json.JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.TryGetDouble(out var d) ? d : element.GetRawText(),
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                System.Text.Json.JsonValueKind.Null => null,
                System.Text.Json.JsonValueKind.Object => ConvertJsonObjectToDictionary(element),
                System.Text.Json.JsonValueKind.Array => element.EnumerateArray().Select(ConvertJsonElementToValue).ToList(),
                _ => null
            };
        }

        private Dictionary<string, object?> ConvertJsonObjectToDictionary(System.Text.Json.JsonElement element)
        {
            var result = new Dictionary<string, object?>();
            foreach (var property in element.EnumerateObject())
            {
                result[property.Name] = ConvertJsonElementToValue(property.Value);
            }
            return result;
        }

        /// <summary>
        /// An object becomes its property dictionary. Any other value is wrapped as {"value":
        /// converted value}, so a root array like [1,2] yields the rows {value:1} and {value:2}.
        /// </summary>
        private Dictionary<string, object?> ConvertJsonElementToDictionary(System.Text.Json.JsonElement element)
        {
            if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                return ConvertJsonObjectToDictionary(element);
            }

            return new Dictionary<string, object?> { { "value", ConvertJsonElementToValue(element) } };
        }
    }
}
