/*
 * Evaluates spreadsheet-style formulas against one row of named field values and returns the
 * result or an error message. Field references written as ${x}, {x} or [x] are rewritten to
 * bracketed normalized names. The rewritten text is checked against a shared cache of formulas
 * known to be invalid, and its parsed Expression is taken from, or added to, a per-thread cache.
 * Before each evaluation the row's values are converted and loaded as parameters, and function
 * calls are routed through a case-insensitive table of handlers. Handlers report failures through
 * a per-thread error slot that TryEvaluateFormula clears before evaluating and checks afterwards,
 * and that IFERROR can clear again when it takes its fallback.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MeasureApi.Services.Processing;
using NCalc;
using NCalc.Handlers;

/// <summary>
/// Processador de fórmulas usando NCalc (biblioteca de terceiros)
/// Suporta funções customizadas e variáveis do contexto
/// 
/// NCalc: https://github.com/ncalc/ncalc
/// </summary>
public class FormulaEvaluator
{
    /// <summary>
    /// Optional; when null, every warning below is dropped silently.
    /// </summary>
    private readonly ILogger? _logger;
    /// <summary>
    /// Keyed by normalized formula text. Each thread gets its own dictionary because each call
    /// clears and refills the cached Expression's Parameters, so one Expression shared between
    /// threads could mix two rows' values.
    /// </summary>
    private readonly ThreadLocal<Dictionary<string, Expression>> _localExpressionCache;
    /// <summary>
    /// Maps raw formula text to its normalized form. It is static, so all instances share it, and
    /// nothing in this class removes entries, so it holds one entry per distinct formula text seen.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _normalizedFormulaCache = new();
    /// <summary>
    /// Maps normalized formula text to its error message. Once a formula is stored here, later
    /// calls return false at once without parsing it again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _invalidFormulaCache = new();
    /// <summary>
    /// Holds the first runtime error recorded while evaluating on the current thread, with null
    /// meaning none. It is static, so every instance on the same thread shares the one slot.
    /// </summary>
    private static readonly ThreadLocal<string?> _runtimeError = new(() => null);

    // Regex para extrair e normalizar variáveis [campo], ${campo} e {campo}
    private static readonly Regex VarPattern = new Regex(@"(\$\{([^}]+)\})|(\{([^}]+)\})|(\[([^\]]+)\])", RegexOptions.Compiled);

    /// <summary>
    /// The ThreadLocal factory runs lazily, giving each thread an empty dictionary the first time
    /// that thread touches the cache.
    /// </summary>
    public FormulaEvaluator(ILogger? logger = null)
    {
        _logger = logger;
        _localExpressionCache = new ThreadLocal<Dictionary<string, Expression>>(() => new Dictionary<string, Expression>());
    }

    /// <summary>
    /// Avalia uma fórmula e retorna o resultado
    /// As propriedades do DataItem podem ser acessadas como {propriedade}
    /// </summary>
    /// <param name="formula">Fórmula em sintaxe NCalc</param>
    /// <param name="dataContext">Dictionary com campos do DataItem (case-insensitive)</param>
    /// <param name="rowIndex">Index da linha atual (para validar índices no código)</param>
    /// <returns>Resultado da fórmula (string, número ou boolean)</returns>
    public object? EvaluateFormula(string formula, Dictionary<string, object?> dataContext, int rowIndex = 0, List<string>? variableNames = null)
    {
        // The error message is discarded. Null comes back on failure, but also on success for a
        // blank formula or a formula whose value is null, so callers cannot tell these cases
        // apart.
        if (TryEvaluateFormula(formula, dataContext, out var result, out _, rowIndex, variableNames))
            return result;

        return null;
    }

    /// <summary>
    /// Avalia uma fórmula e retorna o resultado com detalhes sobre sucesso ou falha
    /// </summary>
    /// <param name="formula">Fórmula em sintaxe NCalc</param>
    /// <param name="dataContext">Dictionary com campos do DataItem (case-insensitive)</param>
    /// <param name="result">Resultado da fórmula se avaliada com sucesso</param>
    /// <param name="errorMessage">Mensagem de erro descritiva se falhar</param>
    /// <param name="rowIndex">Index da linha atual (para validar índices no código)</param>
    /// <returns>True se a avaliação foi bem-sucedida, false caso contrário</returns>
    public bool TryEvaluateFormula(string formula, Dictionary<string, object?> dataContext, out object? result, out string? errorMessage, int rowIndex = 0, List<string>? variableNames = null)
    {
        // Both out values are set first so that every return path leaves them defined.
        result = null;
        errorMessage = null;

        // A blank or whitespace formula counts as success, with a null result.
        if (string.IsNullOrWhiteSpace(formula))
            return true;

        // Declared outside the try so the catch can cache the failure under this key. If
        // normalization itself throws, it stays empty and the catch skips caching.
        string normalizedFormula = string.Empty;
        try
        {
            Expression expr;
            normalizedFormula = GetNormalizedFormula(formula);

            // Known-bad formulas are rejected here, before the per-thread cache or any parsing is
            // touched.
            if (_invalidFormulaCache.TryGetValue(normalizedFormula, out var cachedError))
            {
                errorMessage = cachedError;
                return false;
            }

            var cache = _localExpressionCache.Value!;
            // On a miss the Expression is built and wired once. Handlers are attached only here,
            // so reusing a cached Expression never stacks duplicate subscriptions.
            if (!cache.TryGetValue(normalizedFormula, out expr!))
            {
                try
                {
                    expr = new Expression(normalizedFormula);
                }
                catch (Exception ex)
                {
                    // A construction failure is cached like a parser error, so later rows with the
                    // same formula fail at the lookup above.
                    var msg = "Fórmula inválida: " + ex.Message;
                    _invalidFormulaCache[normalizedFormula] = msg;
                    errorMessage = msg;

                    // Warnings are logged only for rowIndex 0; failures on other rows come back
                    // through errorMessage alone.
                    if (rowIndex == 0)
                    {
                        _logger?.LogWarning("Erro na fórmula: {Msg}", msg);
                    }
                    return false;
                }

                expr.EvaluateFunction += CustomFunctionsHandler;

                // The lambda captures expr and reads its Parameters at evaluation time, using the
                // normalized name. A missing name yields 0.0 instead of an error: with no desconto
                // field, "[preco] - [desconto]" evaluates to preco.
                expr.EvaluateParameter += (string name, ParameterEventArgs args) =>
                {
                    var cleanName = FieldNormalizer.NormalizeFieldName(name);
                    if (expr.Parameters.TryGetValue(cleanName, out var paramValue))
                    {
                        args.Result = paramValue;
                    }
                    else
                    {
                        args.Result = 0.0;
                    }
                };

                // Stored only after both handlers are attached, so every cached Expression is
                // fully wired.
                cache[normalizedFormula] = expr;
            }
            // The slot is per thread, not per formula, so without this reset an error from the
            // previous evaluation on this thread would fail this one.
            _runtimeError.Value = null;
            // The cached Expression still holds the previous row's values. Without clearing, a
            // field absent from this row would read the last row's value instead of falling back
            // to 0.0.
            expr.Parameters.Clear();


            // With variableNames, only those keys are copied: each is looked up by its exact key
            // in dataContext and stored under that name without normalizing. Names missing from
            // the row are skipped and resolve through the fallback above.
            if (variableNames != null && variableNames.Count > 0)
            {
                foreach (var varName in variableNames)
                {
                    if (dataContext.TryGetValue(varName, out var value))
                    {
                        expr.Parameters[varName] = PrepareValueForNCalc(value);
                    }
                }
            }
            else
            {
                // Without variableNames, every entry is loaded under its normalized name. If two
                // keys normalize to the same name, the later entry in enumeration order overwrites
                // the earlier one.
                foreach (var kvp in dataContext)
                {
                    var paramName = FieldNormalizer.NormalizeFieldName(kvp.Key);
                    expr.Parameters[paramName] = PrepareValueForNCalc(kvp.Value);
                }
            }

            // Handlers record errors in the slot instead of throwing, so Evaluate can return
            // normally and still have failed; that is why the slot is checked next.
            var evaluated = expr.Evaluate();
            if (!string.IsNullOrWhiteSpace(_runtimeError.Value))
            {
                errorMessage = _runtimeError.Value;
                return false;
            }

            // InferReturnType passes the value through unchanged, so the result keeps the type
            // NCalc or the handler produced.
            result = InferReturnType(evaluated);
            return true;
        }
        catch (Exception ex)
        {
            // By default the raw exception message is returned. Only exceptions classed as parser
            // errors get the prefix and are cached, so other failures, such as a conversion error,
            // are retried on the next row.
            errorMessage = ex.Message;

            if (IsParserException(ex) && !string.IsNullOrWhiteSpace(normalizedFormula))
            {
                var msg = "Fórmula inválida: " + ex.Message;
                _invalidFormulaCache[normalizedFormula] = msg;
                errorMessage = msg;
            }

            if (rowIndex == 0)
            {
                _logger?.LogWarning("Erro na fórmula: {Msg}", ex.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Classification goes by type name only: any exception whose type name contains "Parser", in
    /// any case, counts as a syntax error.
    /// </summary>
    private static bool IsParserException(Exception ex)
    {
        return ex.GetType().Name.Contains("Parser", StringComparison.OrdinalIgnoreCase);
    }




    /// <summary>
    /// Names not in the table leave args without a result. An exception from a handler, for example
    /// a failed Convert or an out-of-range Substring, is recorded as the runtime error and the call
    /// yields null, so evaluation continues and TryEvaluateFormula reports failure afterwards.
    /// </summary>
    private void CustomFunctionsHandler(string name, FunctionEventArgs args)
    {
        if (_functionDispatch.TryGetValue(name.ToUpperInvariant(), out var handler))
        {
            try
            {
                handler(args);
            }
            catch (Exception ex)
            {
                SetRuntimeError(ex.Message);
                args.Result = null;
            }
        }
    }

    /// <summary>
    /// The first error wins. When an outer function evaluates an inner one that fails, the inner
    /// message is kept; IFERROR drops it when it takes its fallback.
    /// </summary>
    private static void SetRuntimeError(string message)
    {
        // A blank message counts as no error, so a later message can replace it.
        if (string.IsNullOrWhiteSpace(_runtimeError.Value))
        {
            _runtimeError.Value = message;
        }
    }

    /// <summary>
    /// Lookups ignore case. Arguments are evaluated only when a handler calls
    /// Parameters.Evaluate(i), so IF, IFS, SWITCH and IFERROR evaluate only the branches they need.
    /// AND and OR stop at the first decisive argument through All and Any, and with no arguments
    /// AND gives true and OR gives false.
    /// </summary>
    private static readonly Dictionary<string, Action<FunctionEventArgs>> _functionDispatch = new(StringComparer.OrdinalIgnoreCase)
    {
                // Lógica Condicional
                    {"IF", (args) => {
                        // With fewer than three arguments no result is set. Convert.ToBoolean
                        // reads a nonzero number as true and parses the strings "true" and
                        // "false".
                        if (args.Parameters.Count >= 3) {
                            bool condition = Convert.ToBoolean(args.Parameters.Evaluate(0));
                            args.Result = condition ? args.Parameters.Evaluate(1) : args.Parameters.Evaluate(2);
                        }
                    }},
                    {"IFS", (args) => {
                        // Arguments form (condition, value) pairs. For an odd count the loop stops
                        // before the last index, so a trailing odd argument is never used as a
                        // default: IFS(c1,"a",c2,"b","x") with both conditions false tries i=0 and
                        // i=2, then returns null without an error.
                        for (int i = 0; i < args.Parameters.Count - 1; i += 2) {
                            if (Convert.ToBoolean(args.Parameters.Evaluate(i))) {
                                args.Result = args.Parameters.Evaluate(i + 1);
                                return;
                            }
                        }
                        args.Result = null;
                    }},
                    {"IFERROR", (args) => {
                        // An error that a function inside the first argument records is handled
                        // here by the fallback, so it is dropped and does not fail the formula.
                        var error = _runtimeError.Value;
                        // The error present before the first argument runs is saved. The fallback
                        // is taken on null, on a newly recorded error, on NaN or infinity, or on
                        // an exception, and the saved value is restored each time. For example,
                        // IFERROR(VALUE("abc"), 0) records VALUE's error, restores the slot and
                        // returns 0, so the formula succeeds.
                        try { 
                            var res = args.Parameters.Evaluate(0);
                            if (res == null || _runtimeError.Value != error || (res is double d && (double.IsNaN(d) || double.IsInfinity(d)))) {
                                _runtimeError.Value = error;
                                args.Result = args.Parameters.Evaluate(1);
                            } else {
                                args.Result = res;
                            }
                        }
                        catch { _runtimeError.Value = error; args.Result = args.Parameters.Evaluate(1); }
                    }},
                    {"IFEMPTY", (args) => {
                        // Only null or an empty string takes the fallback. A row field that was
                        // null reaches NCalc as 0.0 through PrepareValueForNCalc, and 0.0 is not
                        // empty here.
                        var res = args.Parameters.Evaluate(0);
                        if (res == null || res.ToString() == string.Empty) args.Result = args.Parameters.Evaluate(1);
                        else args.Result = res;
                    }},
                    {"SWITCH", (args) => {
                        // The layout is the value to match, then (option, result) pairs, then an
                        // optional default. The loop bound Count-1 keeps a trailing default from
                        // being read as an option. Options are tried left to right, and the first
                        // match wins.
                        var valToMatch = args.Parameters.Evaluate(0);
                        bool matched = false;
                        for (int i = 1; i < args.Parameters.Count - 1; i += 2) {
                            // Numbers compare by value, so a field's double 1 matches the literal int 1;
                            // other values compare with object.Equals, so 1 does not match the string "1".
                            var option = args.Parameters.Evaluate(i);
                            if (object.Equals(valToMatch, option) || (valToMatch is double or int or long or decimal or float
                                && option is double or int or long or decimal or float && Convert.ToDouble(valToMatch) == Convert.ToDouble(option))) {
                                args.Result = args.Parameters.Evaluate(i + 1);
                                matched = true;
                                break;
                            }
                        }
                        if (!matched) 
                        {
                            // An even count means a default is present:
                            // SWITCH([x],1,"a",2,"b","z") has six arguments, so no match gives
                            // "z". With five arguments, no match records an error.
                            if (args.Parameters.Count % 2 == 0) 
                            {
                                // There is a default value
                                args.Result = args.Parameters.Evaluate(args.Parameters.Count - 1);
                            }
                            else 
                            {
                                SetRuntimeError("No match found in SWITCH and no default value was provided.");
                                args.Result = null;
                            }
                        }
                    }},
                    
                    // Lógica Booleana
                    {"AND", (args) => args.Result = Enumerable.Range(0, args.Parameters.Count).All(i => Convert.ToBoolean(args.Parameters.Evaluate(i)))},
                    {"OR", (args) => args.Result = Enumerable.Range(0, args.Parameters.Count).Any(i => Convert.ToBoolean(args.Parameters.Evaluate(i)))},
                    {"NOT", (args) => args.Result = !Convert.ToBoolean(args.Parameters.Evaluate(0))},

                    // Texto
                    {"CONCAT", (args) => args.Result = string.Join("", Enumerable.Range(0, args.Parameters.Count).Select(i => args.Parameters.Evaluate(i)?.ToString() ?? ""))},
                    {"UPPER", (args) => args.Result = args.Parameters.Evaluate(0)?.ToString()?.ToUpper() ?? ""},
                    {"LOWER", (args) => args.Result = args.Parameters.Evaluate(0)?.ToString()?.ToLower() ?? ""},
                    {"TRIM", (args) => args.Result = args.Parameters.Evaluate(0)?.ToString()?.Trim() ?? ""},
                    {"LEN", (args) => args.Result = args.Parameters.Evaluate(0)?.ToString()?.Length ?? 0},
                    {"LEFT", (args) => {
                        // If n exceeds the length the whole text is returned, so LEFT("abc",5)
                        // gives "abc". A negative n throws in Substring, and the dispatcher
                        // records that as the error.
                        var t = args.Parameters.Evaluate(0)?.ToString() ?? "";
                        var n = Convert.ToInt32(args.Parameters.Evaluate(1));
                        args.Result = t.Length >= n ? t.Substring(0, n) : t;
                    }},
                    {"RIGHT", (args) => {
                        // RIGHT("abcdef",2) starts at index 6-2=4 and gives "ef"; an n longer than
                        // the text returns the whole text.
                        var t = args.Parameters.Evaluate(0)?.ToString() ?? "";
                        var n = Convert.ToInt32(args.Parameters.Evaluate(1));
                        args.Result = t.Length >= n ? t.Substring(t.Length - n) : t;
                    }},
                    {"MID", (args) => {
                        // The start is 1-based, so MID("abcdef",2,3) uses index 1 and gives "bcd".
                        // A start outside the text gives "", and a length running past the end is
                        // clamped to the rest of the text.
                        var t = args.Parameters.Evaluate(0)?.ToString() ?? "";
                        var start = Convert.ToInt32(args.Parameters.Evaluate(1)) - 1;
                        var len = Convert.ToInt32(args.Parameters.Evaluate(2));
                        if (start < 0 || start >= t.Length) args.Result = "";
                        else args.Result = t.Substring(start, Math.Min(len, t.Length - start));
                    }},
                    {"REPLACE", (args) => {
                        // Replaces every occurrence using ordinal, case-sensitive matching. An
                        // empty old value makes string.Replace throw ArgumentException, which the
                        // dispatcher records.
                        var text = args.Parameters.Evaluate(0)?.ToString() ?? "";
                        var oldVal = args.Parameters.Evaluate(1)?.ToString() ?? "";
                        var newVal = args.Parameters.Evaluate(2)?.ToString() ?? "";
                        args.Result = text.Replace(oldVal, newVal);
                    }},
                    {"SUBFIELD", (args) => {
                        // With an index it returns the 1-based piece, so SUBFIELD("a;b;c",";",2)
                        // gives "b" and index 4 gives "". Without an index it returns the string
                        // array itself. An empty delimiter returns the whole string, either as is
                        // or wrapped in a one-element array.
                        var str = args.Parameters.Evaluate(0)?.ToString() ?? "";
                        var delim = args.Parameters.Evaluate(1)?.ToString() ?? "";
                        if (string.IsNullOrEmpty(delim)) { args.Result = args.Parameters.Count > 2 ? str : new string[] { str }; return; }
                        var parts = str.Split(new[] { delim }, StringSplitOptions.None);
                        if (args.Parameters.Count > 2) {
                            var idx = Convert.ToInt32(args.Parameters.Evaluate(2));
                            if (idx < 1 || idx > parts.Length) args.Result = "";
                            else args.Result = parts[idx - 1];
                        } else {
                            args.Result = parts;
                        }
                    }},
                    {"CONTAINS", (args) => {
                        // Missing arguments read as empty strings. An empty search term always
                        // matches, because IndexOf returns 0 for it.
                        var text = args.Parameters.Count > 0 ? args.Parameters.Evaluate(0)?.ToString() ?? "" : "";
                        var searchTerm = args.Parameters.Count > 1 ? args.Parameters.Evaluate(1)?.ToString() ?? "" : "";
                        args.Result = text.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0;
                    }},
                    {"VALUE", (args) => {
                        // Numbers pass through as double. Anything else is parsed as text, and the
                        // error message shows the text after the decimal mark was normalized.
                        var val = args.Parameters.Evaluate(0);
                        if (val is double || val is int || val is long || val is decimal || val is float) {
                            args.Result = Convert.ToDouble(val);
                            return;
                        }

                        var str = val?.ToString() ?? "";
                        // The last of ',' and '.' is the decimal mark and the other is a thousands
                        // separator, so "1,5" gives 1.5 and "1.234,56" gives 1234.56.
                        str = FieldValueConverter.NormalizeDecimalMark(str);
                        // Parse string to double using invariant culture
                        if (double.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)) {
                            args.Result = d;
                        } else {
                            SetRuntimeError($"Não foi possível converter \"{str}\" para um número.");
                            args.Result = null;
                        }
                    }},

                    // Matemática
                    {"ROUND", (args) => {
                        // Digits default to 0. Math.Round on a double rounds halves to even, so
                        // ROUND(2.5) gives 2 and ROUND(3.5) gives 4; digits below 0 or above 15
                        // throw, and the dispatcher records that.
                        var val = Convert.ToDouble(args.Parameters.Evaluate(0));
                        var digits = args.Parameters.Count > 1 ? Convert.ToInt32(args.Parameters.Evaluate(1)) : 0;
                        args.Result = Math.Round(val, digits);
                    }},
                    {"CEIL", (args) => args.Result = Math.Ceiling(Convert.ToDouble(args.Parameters.Evaluate(0)))},
                    {"FLOOR", (args) => args.Result = Math.Floor(Convert.ToDouble(args.Parameters.Evaluate(0)))},
                    {"ABS", (args) => args.Result = Math.Abs(Convert.ToDouble(args.Parameters.Evaluate(0)))},
                    {"INT", (args) => args.Result = Math.Truncate(Convert.ToDouble(args.Parameters.Evaluate(0)))},
                    {"RANDBETWEEN", (args) => {
                        // Adding 1 makes the upper bound inclusive, so RANDBETWEEN(1,6) returns 1
                        // to 6. A new Random is created on every call, and min greater than max
                        // throws, which the dispatcher records.
                        var min = Convert.ToInt32(args.Parameters.Evaluate(0));
                        var max = Convert.ToInt32(args.Parameters.Evaluate(1));
                        args.Result = new Random().Next(min, max + 1);
                    }},
                    {"MAX", (args) => args.Result = Enumerable.Range(0, args.Parameters.Count).Select(i => Convert.ToDouble(args.Parameters.Evaluate(i))).Max()},
                    {"MIN", (args) => args.Result = Enumerable.Range(0, args.Parameters.Count).Select(i => Convert.ToDouble(args.Parameters.Evaluate(i))).Min()},
                    {"AVG", (args) => {
                        // With no arguments AVG returns the int 0, while MAX and MIN with no
                        // arguments throw on an empty sequence and the dispatcher records that.
                        var vals = Enumerable.Range(0, args.Parameters.Count).Select(i => Convert.ToDouble(args.Parameters.Evaluate(i))).ToList();
                        args.Result = vals.Count > 0 ? vals.Average() : 0;
                    }},

                    // Datas
                    {"DATE", (args) => {
                        // The conversions sit outside the try, so a non-numeric argument throws to
                        // the dispatcher. An impossible date such as DATE(2023,2,30) is reported
                        // as "Invalid date: 2023/2/30".
                        var y = Convert.ToInt32(args.Parameters.Evaluate(0));
                        var m = Convert.ToInt32(args.Parameters.Evaluate(1));
                        var d = Convert.ToInt32(args.Parameters.Evaluate(2));
                        try {
                            args.Result = new DateTime(y, m, d);
                        } catch {
                            SetRuntimeError($"Invalid date: {y}/{m}/{d}");
                            args.Result = null;
                        }
                    }},
                    {"PARSE_DATE", (args) => {
                        // Blank text is an error, not a null date.
                        var dateStr = args.Parameters.Evaluate(0)?.ToString() ?? "";
                        if (string.IsNullOrWhiteSpace(dateStr)) {
                            SetRuntimeError("Texto de data vazio.");
                            args.Result = null;
                            return;
                        }

                        // The explicit format is tried exactly with the invariant culture. If it
                        // does not match, the text falls through to the general parsing below, so
                        // a wrong format does not fail on its own.
                        var format = args.Parameters.Count > 1 ? args.Parameters.Evaluate(1)?.ToString() : null;

                        if (!string.IsNullOrWhiteSpace(format) && DateTime.TryParseExact(dateStr, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var explicitDate)) {
                            args.Result = explicitDate;
                            return;
                        }

                        if (TryGetDateTimeFromArg(dateStr, out var resultDate, out var error)) {
                            args.Result = resultDate;
                        } else {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                        }
                    }},
                    {"TODAY", (args) => args.Result = DateTime.Today},
                    {"NOW", (args) => args.Result = DateTime.Now},
                    {"ADD_DAYS", (args) => {
                        // Convert.ToInt32 rounds to the nearest even integer, so ADD_DAYS(d, 1.5)
                        // adds 2 days and ADD_DAYS(d, 2.5) also adds 2.
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        var days = Convert.ToInt32(args.Parameters.Evaluate(1));
                        args.Result = date.AddDays(days);
                    }},
                    {"ADD_MONTHS", (args) => {
                        // AddMonths clamps to the last day of the month: 2024-01-31 plus one month
                        // gives 2024-02-29.
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        var months = Convert.ToInt32(args.Parameters.Evaluate(1));
                        args.Result = date.AddMonths(months);
                    }},
                    {"ADD_YEARS", (args) => {
                        // AddYears clamps the same way: 2024-02-29 plus one year gives 2025-02-28.
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        var years = Convert.ToInt32(args.Parameters.Evaluate(1));
                        args.Result = date.AddYears(years);
                    }},
                    {"DAYS_BETWEEN", (args) => {
                        // The first date is subtracted from the second, so reversed dates give a
                        // negative value, and times add fractions: 2024-01-01 12:00 to 2024-01-02
                        // 00:00 gives 0.5.
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date1, out var error1)) {
                            SetRuntimeError(error1 ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(1), out var date2, out var error2)) {
                            SetRuntimeError(error2 ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        args.Result = (date2 - date1).TotalDays;
                    }},
                    {"MONTHS_BETWEEN", (args) => {
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date1, out var error1)) {
                            SetRuntimeError(error1 ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(1), out var date2, out var error2)) {
                            SetRuntimeError(error2 ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        // Days are ignored: 2024-01-31 to 2024-02-01 gives (0*12)+(2-1)=1 month.
                        args.Result = ((date2.Year - date1.Year) * 12) + (date2.Month - date1.Month);
                    }},
                    {"YEARS_BETWEEN", (args) => {
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date1, out var error1)) {
                            SetRuntimeError(error1 ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(1), out var date2, out var error2)) {
                            SetRuntimeError(error2 ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        // Only the year numbers are subtracted, so 2023-12-31 to 2024-01-01 gives
                        // 1.
                        args.Result = date2.Year - date1.Year;
                    }},
                    {"YEAR", (args) => {
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        args.Result = date.Year;
                    }},
                    {"MONTH", (args) => {
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        args.Result = date.Month;
                    }},
                    {"DAY", (args) => {
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        args.Result = date.Day;
                    }},
                    {"WEEKDAY", (args) => {
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        // DayOfWeek numbers Sunday 0 and Monday 1, so only Sunday needs remapping,
                        // from 0 to 7.
                        var dow = (int)date.DayOfWeek;
                        args.Result = dow == 0 ? 7 : dow; // 1=Mon ... 7=Sun
                    }},
                    {"WEEKNUMBER", (args) => {
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        // Uses the current culture's calendar. With CalendarWeekRule.FirstDay,
                        // week 1 is the week containing 1 January, and weeks start on Monday.
                        args.Result = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
                    }},
                    {"HOUR", (args) => {
                        // Returns the hour on a 24-hour clock, 0 to 23.
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        args.Result = date.Hour;
                    }},
                    {"MINUTE", (args) => {
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        args.Result = date.Minute;
                    }},
                    {"DATE_ONLY", (args) => {
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        // The default is "dd/MM/yyyy". ToString uses the current culture, so "/"
                        // in the format becomes that culture's date separator.
                        var format = args.Parameters.Count > 1 ? args.Parameters.Evaluate(1)?.ToString() ?? "dd/MM/yyyy" : "dd/MM/yyyy";
                        args.Result = date.ToString(format);
                    }},
                    {"HOUR_ONLY", (args) => {
                        if (!TryGetDateTimeFromArg(args.Parameters.Evaluate(0), out var date, out var error)) {
                            SetRuntimeError(error ?? "Invalid date input");
                            args.Result = null;
                            return;
                        }
                        // HH gives a 24-hour clock, so 3 PM prints as 15:00:00.
                        args.Result = date.ToString("HH:mm:ss");
                    }},
    };

    /// <summary>
    /// Prepara um valor para um parâmetro usado pelo NCalc
    /// </summary>
    private object PrepareValueForNCalc(object? value)
    {
        // A null field becomes 0.0, so arithmetic on missing values yields numbers instead of
        // failing.
        if (value == null)
            return 0.0;

        // NCalc prefers decimals or doubles for parameters
        if (value is double || value is int || value is long || value is decimal || value is float)
            return Convert.ToDouble(value);

        // Bools and dates stay typed, so comparisons and the date functions get them unchanged.
        if (value is bool) return value;
        if (value is DateTime) return value;

        // A string becomes a double when it parses after decimal-mark normalization;
        // NumberStyles.Any also accepts surrounding spaces, signs and exponents, so " 42 " gives
        // 42.0. Other text, date strings included, stays a string for the handlers to parse.
        var s = value as string;
        if (s != null) {
            // Try to parse as number, as requested ("sempre deve vir como número"). As in VALUE,
            // the last of ',' and '.' is the decimal mark, so "1,5" gives 1.5 and not 15.
            if (double.TryParse(FieldValueConverter.NormalizeDecimalMark(s), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var number))
                return number;

            return s;
        }

        // Any other type is passed to NCalc as its text.
        return value.ToString() ?? "";
    }

    /// <summary>
    /// Infere o melhor tipo para o resultado
    /// </summary>
    private static object? InferReturnType(object? result)
    {
        return result;
    }

    /// <summary>
    /// Results are cached by raw formula text. GetOrAdd may run the factory more than once under
    /// contention but keeps one value. Group 2 holds a ${x} name, group 4 a {x} name and group 6 an
    /// [x] name, so "${a} + {b} * [c]" becomes three bracketed, normalized names.
    /// </summary>
    private string GetNormalizedFormula(string originalFormula)
    {
        return _normalizedFormulaCache.GetOrAdd(originalFormula, f => {
            return VarPattern.Replace(f, match => {
                var fieldName = match.Groups[2].Success ? match.Groups[2].Value : 
                               match.Groups[4].Success ? match.Groups[4].Value : 
                               match.Groups[6].Value;
                return $"[{FieldNormalizer.NormalizeFieldName(fieldName)}]";
            });
        });
    }

    /// <summary>
    /// Inputs are tried in a fixed order: blank, DateTime, double, int, then text. Other numeric
    /// types such as long or decimal have no numeric branch and are parsed from their text. Field
    /// numbers reach this method as double because PrepareValueForNCalc converts them.
    /// </summary>
    private static bool TryGetDateTimeFromArg(object? arg, out DateTime result, out string? errorMessage)
    {
        result = default;
        errorMessage = null;

        // Null and whitespace strings fail with a generic message.
        if (arg is null || (arg is string s && string.IsNullOrWhiteSpace(s)))
        {
            errorMessage = "Invalid date input";
            return false;
        }

        if (arg is DateTime dt)
        {
            result = dt;
            return true;
        }

        // Handle numeric inputs
        if (arg is double d)
        {
            // Values above the threshold are read as milliseconds after 1970-01-01; smaller ones
            // are read as OLE Automation dates, where day 0 is 1899-12-30, so 45292 gives
            // 2024-01-01. Out-of-range values throw, and the catch turns that into an error
            // message.
            try
            {
                // If it's a large number, treat as Unix timestamp (milliseconds), otherwise OLE
                if (d > 1000000000000) // A known large Unix date in ms
                    result = new DateTime(1970, 1, 1).AddMilliseconds(d);
                else
                    result = DateTime.FromOADate(d);
                return true;
            }
            catch
            {
                errorMessage = $"Invalid date format: Double - Value: {d}";
                return false;
            }
        }
        if (arg is int i)
        {
            try
            {
                // Ints are always read as OLE Automation dates.
                result = DateTime.FromOADate(i);
                return true;
            }
            catch
            {
                errorMessage = $"Invalid date format: Int32 - Value: {i}";
                return false;
            }
        }

        // From here on, parsing works on the argument's text.
        var str = arg.ToString();

        // TryParseExact tries these formats in order and takes the first that matches. Day-first
        // formats come before month-first ones, so "13/05/2024" matches dd/MM/yyyy, while
        // "05/13/2024" fails that format and falls through to MM/dd/yyyy.
        string[] exactFormats =
        {
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd",
            "dd/MM/yyyy HH:mm:ss",
            "dd/MM/yyyy HH:mm",
            "dd/MM/yyyy",
            "MM/dd/yyyy HH:mm:ss",
            "MM/dd/yyyy HH:mm",
            "MM/dd/yyyy",
            "yyyy/MM/dd HH:mm:ss",
            "yyyy/MM/dd HH:mm",
            "yyyy/MM/dd",
            "dd/MM/yyyy",
            "d/M/yyyy",
            "dd-MM-yyyy",
            "d-M-yyyy",
            "yyyyMMdd",
            "ddMMyyyy",
            "yyyy.MM.dd",
            "dd.MM.yyyy",
            "yyyyMMdd HHmmss",
            "yyyyMMdd HH:mm:ss",
            "yyyyMMdd H:mm:ss",
            // AM/PM formats
            "dd/MM/yyyy hh:mm tt",
            "dd/MM/yyyy hh:mm:ss tt",
            "yyyy-MM-dd hh:mm tt",
            "yyyy-MM-dd hh:mm:ss tt",
            "MM/dd/yyyy hh:mm tt",
            "MM/dd/yyyy hh:mm:ss tt",
            "yyyy/MM/dd hh:mm tt",
            "yyyy/MM/dd hh:mm:ss tt",
            "dd-MM-yyyy hh:mm tt",
            "dd-MM-yyyy hh:mm:ss tt",
            "yyyy.MM.dd hh:mm tt",
            "yyyy.MM.dd hh:mm:ss tt"
        };

        // The exact formats come first, so "05/03/2024" is read day-first as 5 March.
        if (DateTime.TryParseExact(str, exactFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            return true;

        // Then the invariant/iso parse
        if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            return true;

        // The message includes the argument's type name and text, to show how the input arrived.
        errorMessage = $"Invalid date format: {arg.GetType().Name} - Value: {str}";
        return false;
    }
}
