/*
 * Turns raw source rows into output rows keyed by normalized field names, then fills in calculated
 * fields from formulas. ProcessRows first builds a PreparedBatchContext once per batch. The
 * context holds the selected regular fields as FastField values, with their lookup paths and
 * fallback keys worked out in advance, plus the calculated fields in dependency order and the set
 * of circular ones. Rows are then processed in parallel: regular values are extracted and
 * converted, and then formulas are evaluated against the partly built row. Formula errors are
 * gathered per row and merged into a shared bag under a global cap. ProcessRow wraps a single row
 * in a list and reuses the same batch path.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using MeasureApi.Models;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Implementação do serviço de processamento de campos e fórmulas compatível com TypeScript.
/// </summary>
public class FieldProcessor : IFieldProcessor
{
    /// <summary>
    /// Matches "${name}" and "{name}" and captures the text inside the braces.
    /// </summary>
    private static readonly Regex BraceVariablePattern = new Regex(@"\$?\{([^}]+)\}", RegexOptions.Compiled);
    /// <summary>
    /// Matches "[name]" and captures the text inside the brackets.
    /// </summary>
    private static readonly Regex BracketVariablePattern = new Regex(@"\[([^\]]+)\]", RegexOptions.Compiled);
    private readonly ILogger<FieldProcessor> _logger;
    /// <summary>
    /// A single evaluator instance is used by every row in the parallel loop.
    /// </summary>
    private readonly FormulaEvaluator _formulaEvaluator;
    /// <summary>
    /// Caps the errors returned per batch. Rows stop recording formula errors once this many have
    /// been counted.
    /// </summary>
    private const int MaxFormulaErrors = 5000;

    public FieldProcessor(ILogger<FieldProcessor> logger)
    {
        _logger = logger;
        _formulaEvaluator = new FormulaEvaluator(logger);
    }

    /// <summary>
    /// Returns one output row per input row, in input order. A null or empty input gives empty Rows
    /// and Errors lists without building a context.
    /// </summary>
    public RowsProcessResult ProcessRows(List<Dictionary<string, object>> rows, List<CubeFieldDto> fields, ConnectionType? cubeType = null)
    {
        if (rows == null || rows.Count == 0)
        {
            return new RowsProcessResult { Rows = new List<Dictionary<string, object>>(), Errors = new List<FormulaErrorDto>() };
        }
            
        var context = BuildContext(fields);
        // Each parallel iteration writes only its own slot i, so no locking is needed and input
        // order is kept.
        var processedRows = new Dictionary<string, object>[rows.Count];
        var errorBag = new ConcurrentBag<FormulaErrorDto>();
        int errorCount = 0;

        // Serialized JSON arrays in string values are unwrapped only for API and Webhook cubes.
        bool unwrapSerializedJsonArrays = ShouldUnwrapSerializedJsonArrays(cubeType);

        Parallel.For(0, rows.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
        {
            var row = rows[i];
            // Sized for every regular and calculated key the row will receive.
            var resultRow = new Dictionary<string, object>(context.RegularFields.Length + context.SortedCalculatedFields.Length);
            var localErrors = new List<FormulaErrorDto>();
                
            // 1. Robust Field Extraction (FastField Replication)
            // We handle both specific path mapping (from cube definition) and generic fallback
            var regularFields = context.RegularFields.AsSpan();
            for (int j = 0; j < regularFields.Length; j++)
            {
                ref var field = ref regularFields[j];
                            
                // Try primary path (supports nested >, ., and array extraction)
                var values = NestedPathNavigator.GetValues(row, field.Path);
                            
                // Fallback 1: Try node structure if flagged complex (<node>nodes>field)
                if (values.Count == 0 && field.FallbackKey != null)
                {
                    // Example: a field named "Observacoes > Descricao" has the fallback key
                    // "observacoesnodes" and the sub path "Descricao". This branch reads that key
                    // and navigates into it.
                    if (row.TryGetValue(field.FallbackKey, out var nodesVal) && nodesVal != null)
                    {
                        if (field.FallbackSubPath != null)
                            values = NestedPathNavigator.GetValues(nodesVal, field.FallbackSubPath);
                        else
                            values = NestedPathNavigator.ToList(nodesVal);
                    }
                }

                // Fallback 2: Try exact normalized name (handles flat fields or missed path configs)
                if (values.Count == 0 && row.TryGetValue(field.NormalizedName, out var direct) && direct != null)
                {
                    values = NestedPathNavigator.ToList(direct);
                }
                // When no lookup finds a value, the field stays null.
                object? convertedValue = null;

                if (values.Count > 0)
                {
                    // Maintain array structure if multiple values
                    bool isMultiple = values.Count > 1;

                    // A single value is unwrapped and then converted to the field's declared type.
                    if (values.Count == 1 && !isMultiple)
                    {
                        convertedValue = FieldValueConverter.ConvertValue(NormalizeSingleValue(values[0], unwrapSerializedJsonArrays), field.Type);
                    }
                    else
                    {
                        // Normalize each item individually
                        var convertedList = values.Select(v => NormalizeSingleValue(v, unwrapSerializedJsonArrays)).ToList();
                        // With several values, each item is unwrapped but not type converted, so
                        // the field holds a list.
                        convertedValue = convertedList;
                    }
                }
                            
                // The key is always written, even with a null value, so formulas and callers see
                // every regular field.
                resultRow[field.NormalizedName] = convertedValue!;
            }

            // 2. Formulas (Circular check + Evaluator)
            if (context.SortedCalculatedFields.Length > 0)
            {
                // Circular dependencies -> Null + Error
                if (context.CircularFields.Count > 0)
                {
                    // localErrors is still empty when this loop starts, so only the first circular
                    // name in the set's iteration order gets an error. Every circular field is set
                    // to null.
                    foreach (var name in context.CircularFields)
                    {
                        resultRow[name] = null!;
                        if (localErrors.Count == 0) // Only one circular dependency error per row
                        {
                            localErrors.Add(new FormulaErrorDto { RowIndex = i, FieldName = name, Error = "Dependência circular" });
                        }
                    }
                }

                var calculatedFields = context.SortedCalculatedFields.AsSpan();
                for (int j = 0; j < calculatedFields.Length; j++)
                {
                    ref var field = ref calculatedFields[j];
                    // Circular fields were already set to null above and are never evaluated.
                    if (context.CircularFields.Contains(field.NormalizedName)) continue;

                    // Try evaluate
                    if (_formulaEvaluator.TryEvaluateFormula(field.Formula!, resultRow, out object? value, out string? error, i, field.FormulaVariables))
                    {
                        resultRow[field.NormalizedName] = FieldValueConverter.ConvertValue(value, field.Type);
                    }
                    else
                    {
                        resultRow[field.NormalizedName] = null!;
                        // This read-ahead check only avoids building errors that would be dropped.
                        // The final cap is applied through the Interlocked update and the trim
                        // below.
                        if (Volatile.Read(ref errorCount) < MaxFormulaErrors)
                        {
                            localErrors.Add(new FormulaErrorDto
                            {
                                RowIndex = i,
                                FieldName = field.NormalizedName,
                                Error = error ?? "Erro ao avaliar fórmula",
                                Formula = field.Formula
                            });
                        }
                    }
                }
            }

            processedRows[i] = resultRow;

            // Interlocked.Add returns the new total, so a row's batch is kept whenever the total
            // before it was at most MaxFormulaErrors. Example: with errorCount at 4990 and 20
            // local errors, the total becomes 5010, and 5010 <= 5020 keeps all 20. The bag can
            // therefore exceed the cap, and the result is trimmed to MaxFormulaErrors afterwards.
            if (localErrors.Count > 0 && Interlocked.Add(ref errorCount, localErrors.Count) <= MaxFormulaErrors + localErrors.Count)
            {
                foreach (var e in localErrors) errorBag.Add(e);
            }
        });

        // Cap errors if needed (Python logic)
        var finalErrors = errorBag.Count > MaxFormulaErrors ? errorBag.Take(MaxFormulaErrors).ToList() : errorBag.ToList();

        // Errors are taken from the bag, and their order does not follow row order.
        return new RowsProcessResult
        {
            Rows = processedRows.ToList(),
            Errors = finalErrors
        };
    }

    public RowProcessResult ProcessRow(Dictionary<string, object> row, List<CubeFieldDto> fields, int rowIndex, ConnectionType? cubeType = null)
    {
        // For single row, we can reuse bulk logic wrapper or simple impl.
        // Creating a list wrapper is acceptable for Python parity and less code duplication.
        var rows = new List<Dictionary<string, object>> { row };
        // ProcessRows returns exactly one row here because the list holds one entry.
        var result = ProcessRows(rows, fields, cubeType);
        // The bulk path numbers rows by list position, so its 0 is replaced by rowIndex.
        foreach (var error in result.Errors) error.RowIndex = rowIndex;
        return new RowProcessResult { Item = result.Rows[0], Errors = result.Errors };
    }

    private static bool ShouldUnwrapSerializedJsonArrays(ConnectionType? cubeType)
    {
        return cubeType is ConnectionType.API or ConnectionType.Webhook;
    }

    /// <summary>
    /// Runs once per batch, so names, fallback paths and formula variables are not recomputed for
    /// each row.
    /// </summary>
    private PreparedBatchContext BuildContext(List<CubeFieldDto> fields)
    {
        var context = new PreparedBatchContext();
        var regular = new List<FastField>(fields.Count);
        var calcFields = new List<CubeFieldDto>(fields.Count);
        
        foreach (var f in fields)
        {
            // Unselected fields get no key in the output.
            if (!f.IsSelected) continue;
            
            // A field with a RelationshipField that is not calculated fits neither branch and is
            // left out of the output.
            if (f.RelationshipField == null && !f.IsCalculatedField())
            {
                regular.Add(new FastField(f, FieldNormalizer.NormalizeFieldName(f.Name ?? "")));
            }
            else if (f.IsCalculatedField())
            {
                calcFields.Add(f);
            }
        }
        context.RegularFields = regular.ToArray();
        
        if (calcFields.Count > 0)
        {
            // The circular set is found first and also passed to the sort.
            var circular = CircularDependencyDetector.DetectCircularDependencies(calcFields);
            var sorted = CircularDependencyDetector.TopologicalSort(calcFields, circular);
            
            // Evaluation follows this array's order, so a formula can only read calculated fields
            // that come earlier in it.
            context.SortedCalculatedFields = new FastField[sorted.Count];
            for(int i=0; i<sorted.Count; i++) {
                var f = sorted[i];
                var formula = f.GetEffectiveFormula();
                // Variables are extracted once here and passed to the evaluator for every row.
                List<string>? vars = formula != null ? ExtractVariablesFromFormula(formula) : null;
                context.SortedCalculatedFields[i] = new FastField(f, FieldNormalizer.NormalizeFieldName(f.Name ?? ""), formula, vars);
            }
            // When there are no calculated fields, CircularFields stays the empty default set.
            context.CircularFields = circular;
        }
        
        return context;
    }

    /// <summary>
    /// Example: "{Valor Total} * [Qtd]" gives "valor_total" and "qtd". The list order comes from
    /// the HashSet and is not formula order.
    /// </summary>
    private List<string> ExtractVariablesFromFormula(string formula) {
            var set = new HashSet<string>();
            var braceMatches = BraceVariablePattern.Matches(formula);
            // "${x}", "{x}" and "[x]" references are normalized the same way as field names, so they
            // match resultRow keys. The set removes repeats.
            foreach(Match m in braceMatches) set.Add(FieldNormalizer.NormalizeFieldName(m.Groups[1].Value.Trim()));
            var bracketMatches = BracketVariablePattern.Matches(formula);
            foreach(Match m in bracketMatches) set.Add(FieldNormalizer.NormalizeFieldName(m.Groups[1].Value.Trim()));
            return set.ToList();
    }

    /// <summary>
    /// Holds per-field data computed once per batch. The loops read it by ref to avoid copying the
    /// struct.
    /// </summary>
    private readonly struct FastField
    {
        public readonly string NormalizedName;
        public readonly CubeFieldDto OriginalField;
        public readonly string Path;
        public readonly string? Formula;
        public readonly List<string>? FormulaVariables;
        public readonly FieldValueType? Type;
            
        // Fallback keys pre-calculated
        public readonly string? FallbackKey; 
        public readonly string? FallbackSubPath;
        public readonly bool IsComplexPath;

        public FastField(CubeFieldDto field, string normalizedName, string? formula = null, List<string>? variables = null)
        {
            OriginalField = field;
            NormalizedName = normalizedName;
            Type = field.FieldValueType;
            Formula = formula;
            FormulaVariables = variables;
            // The raw, unnormalized name is used as the primary navigation path.
            Path = field.Name ?? "";
                
            // Precalculate fallbacks
            FallbackKey = null;
            FallbackSubPath = null;
            IsComplexPath = false;

            if (!string.IsNullOrEmpty(Path))
            {
                if (Path.Contains('>') || Path.Contains('.') || Path.Contains("nodes", StringComparison.OrdinalIgnoreCase) || Path.Contains('['))
                {
                    IsComplexPath = true;
                }

                // The name is split on both '.' and '>' and each part is trimmed. Only the first
                // part is normalized for the root; the remaining parts stay raw in
                // FallbackSubPath.
                var parts = Path.Split(new[] { '.', '>' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                if (parts.Length > 0)
                {
                    var root = FieldNormalizer.NormalizeFieldName(parts[0]);
                    // A plain name such as "Valor Total" normalizes to "valor_total" both as a
                    // whole and as its root, so it gets no fallback key. A path such as
                    // "Observacoes > Descricao" normalizes to "observacoes_descricao" as a whole
                    // but to "observacoes" as its root, so it does get one.
                    if (root != normalizedName)
                    {
                        FallbackKey = root + "nodes";
                        if (parts.Length > 1) FallbackSubPath = string.Join(".", parts.Skip(1));
                        IsComplexPath = true;
                    }
                }
            }
        }
    }

    private class PreparedBatchContext
    {
        public FastField[] RegularFields { get; set; } = Array.Empty<FastField>();
        public FastField[] SortedCalculatedFields { get; set; } = Array.Empty<FastField>();
        public HashSet<string> CircularFields { get; set; } = new();
    }
        
    /// <summary>
    /// Reduces single-element wrappers to their one element, recursing through nested wrappers.
    /// Values with zero or several elements are returned as they are, except JsonElements, which
    /// are always converted.
    /// </summary>
    private static object? NormalizeSingleValue(object? value, bool unwrapSerializedJsonArrays)
    {
        if (value == null) return null;
            
        // 1. Flattening for objects wrapped in a single-element enumerable
        if (value is System.Collections.IEnumerable enumerable and not string)
        {
            // Reads at most two items, which is enough to tell exactly one element apart from
            // several without enumerating the rest.
            var list = new List<object?>();
            foreach (var item in enumerable)
            {
                list.Add(item);
                if (list.Count > 1) break;
            }
            if (list.Count == 1)
            {
                return NormalizeSingleValue(list[0], unwrapSerializedJsonArrays);
            }
        }

        // 2. JsonElement Unwrapping
        if (value is JsonElement el)
        {
            // A one-item JSON array is reduced to its item. Larger arrays fall through to the
            // raw-text conversion.
            if (el.ValueKind == JsonValueKind.Array)
            {
                var items = el.EnumerateArray().Take(2).ToList();
                if (items.Count == 1)
                {
                    return NormalizeSingleValue(ConvertJsonElementToObject(items[0]), unwrapSerializedJsonArrays);
                }
            }
            return ConvertJsonElementToObject(el);
        }

        // 3. Serialized JSON Array Unwrapping (e.g. "[\"100\"]")
        if (unwrapSerializedJsonArrays && value is string s)
        {
            var trimmed = s.Trim();
            // Example: "[\"100\"]" becomes "100", while "[1,2]" stays unchanged as a string.
            if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']')
            {
                try
                {
                    // Invalid JSON throws, and the catch below then returns the original string
                    // unchanged.
                    using var parsed = JsonDocument.Parse(trimmed);
                    if (parsed.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        var items = parsed.RootElement.EnumerateArray().Take(2).ToList();
                        if (items.Count == 1)
                        {
                            return NormalizeSingleValue(ConvertJsonElementToObject(items[0]), unwrapSerializedJsonArrays);
                        }
                    }
                }
                catch { /* Ignore parse errors */ }
            }
        }

        return value;
    }

    private static object? ConvertJsonElementToObject(JsonElement element)
    {
        // Whole numbers that fit in a long become long, other numbers become double, and anything
        // that fits neither is kept as raw text. Objects and arrays come back as raw JSON text.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt64(out long l) ? l : (element.TryGetDouble(out double d) ? d : element.GetRawText()),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => element.GetRawText()
        };
    }

}
