/*
 * Turns a list of row dictionaries into per-period, per-category aggregates for each configured
 * measure. Each measure's rows first pass its filters (OR across groups, AND within a group). The
 * filtered result is cached by a filter signature that the measures of one ProcessMeasures call
 * share. Surviving rows are projected once into a date, categories and numeric values, then
 * bucketed for every report period and reduced by an AggregationAccumulator. Field lookups, filter
 * values and date specifications are compiled once per measure, before the row loops run. From
 * 10,000 rows the row loops use Parallel.For; per-thread warnings are merged, sorted by row index
 * and capped at 5,000.
 */
using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using MeasureApi.Models;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Processing
{
    public partial class MeasureProcessor : IMeasureProcessor
    {
        /// <summary>
        /// Row-level loops and the per-period accumulation share this instance, so each of them may
        /// use every core.
        /// </summary>
        private static readonly ParallelOptions RowParallelOptions = new()
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount
        };

        /// <summary>
        /// Caps measures in flight at four, or fewer on small machines. Each measure's own row
        /// loops also run in parallel with RowParallelOptions, so the two levels multiply.
        /// </summary>
        private static readonly ParallelOptions MeasureParallelOptions = new()
        {
            MaxDegreeOfParallelism = Math.Min(4, Environment.ProcessorCount)
        };

        /// <summary>
        /// Shared single-element category used when a row has no group field or no usable group
        /// value. Many rows reference this same array, so it must never be written to.
        /// </summary>
        private static readonly string[] DefaultCategory = ["-"];
        /// <summary>
        /// Strips a trailing parenthesized suffix and the spaces before it, so a configured field
        /// such as 'Valor (R$)' becomes 'Valor' before normalization. Used for both measure fields
        /// and filter fields.
        /// </summary>
        private static readonly Regex FilterFieldSuffixRegex = new(@"\s*\([^)]*\)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches a trailing empty '()' pair at the end of the text.
        /// </summary>
        private static readonly Regex LegacyDatePresetCleanupRegex = new(@"\(\)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches each run of whitespace, underscores or hyphens.
        /// </summary>
        private static readonly Regex LegacyDatePresetNormalizeRegex = new(@"[\s_-]+", RegexOptions.Compiled);

        /// <summary>Row threshold above which row-level loops run through Parallel.For.</summary>
        private const int ParallelRowThreshold = 10_000;

        private readonly ILogger<MeasureProcessor> _logger;
        /// <summary>
        /// Resolves explicit and legacy date filter specifications when a filter item is compiled,
        /// not per row.
        /// </summary>
        private readonly DateFilterResolver _dateFilterResolver;

        /// <summary>
        /// Field lookup compiled once per measure: the normalized key and the dotted path are tried
        /// as direct dictionary keys, then FallbackKey, then nested navigation along DottedPath. An
        /// instance built from a blank name has HasPath false, which every caller reads as 'field
        /// not configured'.
        /// </summary>
        private sealed class CompiledFieldAccessor
        {
            public string DottedPath { get; init; } = "";
            public string NormalizedKey { get; init; } = "";
            public bool HasPath { get; init; }
            /// <summary>
            /// Key picked from the first filtered row when neither NormalizedKey nor DottedPath
            /// exists there. It is null when one of them matched or nothing close was found.
            /// </summary>
            public string? FallbackKey { get; init; }
        }

        /// <summary>
        /// One row after projection, in one of four shapes. IsRowCount counts 1 per category.
        /// IsDistinctCount means NumericValues hold distinct-count keys. CanZip means
        /// NumericValues[i] belongs to ZipCategories[i]. Otherwise every value goes to every
        /// category. Rows without a parseable date, or without a usable value when one is needed,
        /// are never built.
        /// </summary>
        private sealed class ProjectedMeasureRow
        {
            public DateTime Date { get; init; }
            public string[] Categories { get; init; } = DefaultCategory;
            public double[] NumericValues { get; init; } = [];
            public bool IsRowCount { get; init; }
            public bool IsDistinctCount { get; init; }
            public bool CanZip { get; init; }
            public string[]? ZipCategories { get; init; }
        }

        /// <summary>
        /// Filter outcome shared by measures with identical filter signatures within one
        /// ProcessMeasures call. Rows may be the caller's own list when no filter group applies.
        /// Warnings carry the name of the measure that first computed the entry and are cloned for
        /// each reader.
        /// </summary>
        private sealed class FilteredMeasureCacheEntry
        {
            public required List<Dictionary<string, object>> Rows { get; init; }
            public required List<ProcessingWarningDto> Warnings { get; init; }
        }

        // ── Compiled filter structures ──

        private sealed class CompiledFilterItem
        {
            /// <summary>
            /// Filter item prepared once per measure. The value is pre-parsed as a number, a date
            /// and a string, any date specification is resolved, and the field keys are
            /// precomputed, so row evaluation does no parsing on the filter side.
            /// </summary>
            public ComparisonType ComparisonType { get; init; }
            public object? FilterValue { get; init; }
            public string FilterString { get; init; } = "";
            public double? FilterNumber { get; init; }
            public DateTime? FilterDate { get; init; }
            public DateFilterResolution? ResolvedDateFilter { get; init; }
            /// <summary>
            /// Set when a date specification could not be resolved. Such an item rejects every row,
            /// which fails its whole AND group.
            /// </summary>
            public string? ConfigError { get; init; }
            /// <summary>
            /// True for Different, NotContains and NotBetween. Every collected row value must then
            /// satisfy the comparison, and a row missing the field passes.
            /// </summary>
            public bool IsNegative { get; init; }
            public string NormalizedKey { get; init; } = "";
            public string DottedPath { get; init; } = "";
            /// <summary>
            /// True when the item has no field name. The item then passes every row and never
            /// narrows its group.
            /// </summary>
            public bool Skip { get; init; }
        }

        private sealed class CompiledFilterGroup
        {
            /// <summary>
            /// Items in a group are combined with AND; groups are combined with OR in
            /// RowPassesCompiledFilters.
            /// </summary>
            public required List<CompiledFilterItem> Items { get; init; }
        }

        private sealed class CompiledMeasureFilters
        {
            public required List<CompiledFilterGroup> Groups { get; init; }
            public required List<ProcessingWarningDto> CompileTimeWarnings { get; init; }
            /// <summary>
            /// False when every FilterDto had null or empty items; ApplyMeasureFilters then keeps
            /// every row.
            /// </summary>
            public bool HasAnyGroup { get; init; }
        }

        /// <summary>Max warnings retained per measure (both compile-time and per-row).</summary>
        private const int MaxFilterWarnings = 5000;

        public MeasureProcessor(ILogger<MeasureProcessor> logger, DateFilterResolver? dateFilterResolver = null)
        {
            _logger = logger;
            // Without an injected resolver a DateFilterResolver built with null is used, so date
            // filters are still resolved.
            _dateFilterResolver = dateFilterResolver ?? new DateFilterResolver(null);
        }

        public async Task<MeasureProcessResult> ProcessMeasuresAsync(List<CustomVariableDto> measures, List<Dictionary<string, object>> data, EWeekStartDay? weekStartDay = null, bool getMeasurePreviewData = false)
        {
            // Runs the CPU-bound work on the thread pool, so the caller's thread is not held for
            // the whole computation.
            return await Task.Run(() => ProcessMeasures(measures, data, weekStartDay, getMeasurePreviewData));
        }

        /// <summary>
        /// Returns one MeasureDataDto per period for each measure, plus all warnings. A single
        /// measure or fewer than 10,000 rows run serially; otherwise measures run in parallel, up
        /// to four at a time. The filter cache is created here and lives only for this call, so a
        /// later measure with the same filter spec reuses the filtered rows.
        /// </summary>
        private MeasureProcessResult ProcessMeasures(List<CustomVariableDto> measures, List<Dictionary<string, object>> data, EWeekStartDay? weekStartDay = null, bool getMeasurePreviewData = false)
        {
            var result = new MeasureProcessResult();

            // A null or empty measure list yields an empty result before data is read.
            if (measures == null || measures.Count == 0)
            {
                return result;
            }

            // Weeks start on Sunday when the caller gives no preference.
            var weekStart = weekStartDay ?? EWeekStartDay.Sunday;
            // Every measure is computed for all seven periods returned by GetAllPeriods.
            var periods = GetAllPeriods();
            var filterCache = new ConcurrentDictionary<string, FilteredMeasureCacheEntry>(StringComparer.Ordinal);

            // The parallel path needs both more than one measure and at least 10,000 rows; for
            // example, 3 measures over 9,999 rows run one after another.
            if (measures.Count == 1 || data.Count < ParallelRowThreshold)
            {
                foreach (var measure in measures)
                {
                    AppendMeasureResult(result, measure, data, periods, weekStart, getMeasurePreviewData, filterCache);
                }
                return result;
            }

            // One slot per measure, filled by index, so the output order matches the measures list
            // whichever task finishes first.
            var measureSlots = new (List<MeasureDataDto> Data, List<ProcessingWarningDto> Warnings)?[measures.Count];
            Parallel.For(0, measures.Count, MeasureParallelOptions, i =>
            {
                var measure = measures[i];
                try
                {
                    // Exceptions are caught per measure. A failing measure becomes a
                    // ConfigurationError warning with no data instead of faulting the whole
                    // Parallel.For.
                    measureSlots[i] = ProcessSingleMeasureWithPeriods(measure, data, periods, weekStart, getMeasurePreviewData, filterCache);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao processar medida {MeasureName}", measure.Name);
                    measureSlots[i] = ([], [new ProcessingWarningDto
                    {
                        MeasureName = measure.Name ?? "Unknown",
                        WarningType = ProcessingWarningType.ConfigurationError,
                        Details = $"Erro ao processar medida: {ex.Message}"
                    }]);
                }
            });

            // Slots are read in index order; the pattern skips a slot that is still null or that
            // holds a null list.
            for (var i = 0; i < measureSlots.Length; i++)
            {
                if (measureSlots[i] is not ({ } measureData, { } measureWarnings))
                {
                    continue;
                }

                result.Data.AddRange(measureData);
                result.Warnings.AddRange(measureWarnings);
            }

            return result;
        }

        /// <summary>
        /// Serial counterpart of the parallel body. It appends the measure's data and warnings
        /// straight to result, or a single ConfigurationError warning when an exception escapes.
        /// </summary>
        private void AppendMeasureResult(
            MeasureProcessResult result,
            CustomVariableDto measure,
            List<Dictionary<string, object>> data,
            List<EReportPeriod> periods,
            EWeekStartDay weekStart,
            bool getMeasurePreviewData,
            ConcurrentDictionary<string, FilteredMeasureCacheEntry> filterCache)
        {
            try
            {
                var (measureData, measureWarnings) = ProcessSingleMeasureWithPeriods(measure, data, periods, weekStart, getMeasurePreviewData, filterCache);
                result.Data.AddRange(measureData);
                result.Warnings.AddRange(measureWarnings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao processar medida {MeasureName}", measure.Name);
                result.Warnings.Add(new ProcessingWarningDto
                {
                    MeasureName = measure.Name ?? "Unknown",
                    WarningType = ProcessingWarningType.ConfigurationError,
                    Details = $"Erro ao processar medida: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Computes only the monthly period and reduces it to one number. Value is set only when
        /// the measure has exactly one category and it is the default '-', meaning no grouping
        /// applied; it is then the sum across all months. Grouped measures and empty results come
        /// back with Value null. No filter cache is passed, and the computation runs on the calling
        /// thread.
        /// </summary>
        public async Task<MeasureResult> ProcessSingleMeasureAsync(CustomVariableDto measure, List<Dictionary<string, object>> data, EWeekStartDay? weekStartDay = null)
        {
            var weekStart = weekStartDay ?? EWeekStartDay.Sunday;
            var monthlyPeriod = new List<EReportPeriod> { EReportPeriod.Mensal };
            // FirstOrDefault is the monthly entry, since only that period was requested.
            var measureData = ProcessSingleMeasureWithPeriods(measure, data, monthlyPeriod, weekStart).Data.FirstOrDefault();

            if (measureData == null)
            {
                return new MeasureResult
                {
                    Id = measure.Id ?? 0,
                    Name = measure.Name ?? "Unnamed Measure",
                    Value = null
                };
            }

            // Handle flattened structure for single measure
            if (measureData.Categories != null && measureData.Categories.Count == 1)
            {
                var firstKvp = measureData.Categories.First();
                if (firstKvp.Key == "-")
                {
                    // For example, two months holding 3 and 4 give Value 7.
                    var total = firstKvp.Value.Values.Sum();
                    return new MeasureResult
                    {
                        Id = measureData.Id,
                        Name = measureData.Name ?? measure.Name ?? "Unnamed Measure",
                        Value = total
                    };
                }
            }

            return new MeasureResult
            {
                Id = measureData.Id,
                Name = measureData.Name ?? measure.Name ?? "Unnamed Measure",
                Value = null
            };
        }

        /// <summary>
        /// Runs one measure end to end. It filters the rows, compiles the date, value and group
        /// fields against the first surviving row, projects each row, then accumulates per period.
        /// It returns one MeasureDataDto per requested period in every case, with empty Categories
        /// when configuration is missing, no row survives or an exception occurs, so callers can
        /// rely on a full period set.
        /// </summary>
        private (List<MeasureDataDto> Data, List<ProcessingWarningDto> Warnings) ProcessSingleMeasureWithPeriods(
            CustomVariableDto measure,
            List<Dictionary<string, object>> data,
            List<EReportPeriod> periods,
            EWeekStartDay weekStartDay,
            bool getMeasurePreviewData = false,
            ConcurrentDictionary<string, FilteredMeasureCacheEntry>? filterCache = null)
        {
            var measureDataList = new List<MeasureDataDto>();
            var warnings = new List<ProcessingWarningDto>();
            var measureName = measure.Name ?? "Unknown";

            // DataFieldName is the date field; without it no row can be placed in a period, so the
            // measure stops before filtering.
            if (string.IsNullOrEmpty(measure.DataFieldName))
            {
                warnings.Add(new ProcessingWarningDto
                {
                    MeasureName = measureName,
                    WarningType = ProcessingWarningType.ConfigurationError,
                    Details = "Measure is missing 'dataFieldName'."
                });
                // Return empty result for essentially empty results
                foreach (var p in periods)
                {
                    measureDataList.Add(new MeasureDataDto { Id = measure.Id ?? 0, Name = measureName, Period = p, Categories = [] });
                }
                return (measureDataList, warnings);
            }

            // May return the cached rows of an earlier measure with the same filter signature, or
            // the input list itself when no filter applies. Both are only read below.
            var (filteredData, filterWarnings) = ApplyMeasureFilters(data, measure.Filters, measureName, filterCache);
            warnings.AddRange(filterWarnings);

            // With no surviving rows there is no sample row for resolving fallback keys, so the
            // measure ends here with empty periods.
            if (filteredData.Count == 0)
            {
                foreach (var p in periods)
                {
                    measureDataList.Add(new MeasureDataDto { Id = measure.Id ?? 0, Name = measure.Name ?? "Unnamed Measure", Period = p, Categories = [] });
                }
                return (measureDataList, warnings);
            }

            // Fallback keys are chosen from this single row and then applied to every row. Rows
            // whose keys differ from the first row's keys rely on the direct and nested lookups.
            var firstRow = filteredData[0];
            // Only the date field always goes through config-path normalization; the value and
            // group fields are normalized only when they are single-segment names.
            var dateField = CompileMeasureField(measure.DataFieldName, alwaysNormalizePath: true, sampleRow: firstRow);
            var valueField = CompileMeasureField(measure.ValueFieldName, alwaysNormalizePath: false, sampleRow: firstRow);
            var groupField = CompileMeasureField(measure.GroupFieldName, alwaysNormalizePath: false, sampleRow: firstRow);
            var aggType = ResolveAggregationType(measure.AggregationType);

            _logger.LogDebug(
                "Processando medida {MeasureName}: DataField={DataField}, ValueField={ValueField}, GroupField={GroupField}. Campos disponíveis no primeiro row: {AvailableFields}",
                measure.Name,
                dateField.DottedPath,
                valueField.DottedPath,
                groupField.DottedPath,
                string.Join(", ", firstRow.Keys));

            List<object>? variableRawData = null;
            if (getMeasurePreviewData)
            {
                // Preview data is capped at MaxFilterWarnings (5,000) rows. It holds references to
                // the filtered rows, and the same list is attached to every period.
                variableRawData = filteredData.Count > MaxFilterWarnings
                    ? filteredData.Take(MaxFilterWarnings).Cast<object>().ToList()
                    : filteredData.Cast<object>().ToList();
            }

            try
            {
                var (projectedRows, projectionWarnings) = ProjectMeasureRows(filteredData, dateField, valueField, groupField, aggType, measureName);
                warnings.AddRange(projectionWarnings);
                // valueField.HasPath decides, inside the accumulator, whether Count and
                // CountDistinct count distinct keys or raw contributions.
                var accumulatedPeriods = AccumulateProjectedPeriods(projectedRows, periods, weekStartDay, aggType, valueField.HasPath);

                foreach (var period in periods)
                {
                    measureDataList.Add(new MeasureDataDto
                    {
                        Id = measure.Id ?? 0,
                        Name = measure.Name ?? "Unnamed Measure",
                        Period = period,
                        Categories = accumulatedPeriods[period],
                        VariableRawData = variableRawData
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao processar medida {MeasureName}", measureName);
                warnings.Add(new ProcessingWarningDto
                {
                    MeasureName = measureName,
                    WarningType = ProcessingWarningType.ConfigurationError,
                    Details = $"Erro ao processar medida: {ex.Message}"
                });
                // Periods added before the exception keep their data. Only missing periods get
                // empty categories, so the list still holds one entry per period.
                foreach (var period in periods)
                {
                    if (!measureDataList.Any(r => r.Period == period))
                    {
                        measureDataList.Add(new MeasureDataDto
                        {
                            Id = measure.Id ?? 0,
                            Name = measure.Name ?? "Unnamed Measure",
                            Period = period,
                            Categories = [],
                            VariableRawData = variableRawData
                        });
                    }
                }
            }

            return (measureDataList, warnings);
        }

        /// <summary>
        /// Compiles a dotted field path (e.g. "item.created_at") once per measure. Date fields and
        /// single-segment names are normalized; other paths with '.' or '>' are kept as-is.
        /// </summary>
        private static CompiledFieldAccessor CompileMeasureField(
            string? fieldName,
            bool alwaysNormalizePath,
            Dictionary<string, object> sampleRow)
        {
            // A blank name gives an accessor with HasPath false, which every lookup treats as
            // absent.
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return new CompiledFieldAccessor();
            }

            var cleaned = FilterFieldSuffixRegex.Replace(fieldName, "").Trim();
            // Dotted or '>' paths for value and group fields keep their spelling, because only
            // names without separators go through NormalizeConfigFieldPath.
            if (alwaysNormalizePath || (!cleaned.Contains('.') && !cleaned.Contains('>')))
            {
                cleaned = FieldNormalizer.NormalizeConfigFieldPath(cleaned);
            }

            // '>' separators become dots with each segment trimmed; for example, 'order > item >
            // price' becomes 'order.item.price'.
            var dottedPath = cleaned.Contains('>')
                ? string.Join(".", cleaned.Split('>', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
                : cleaned;

            var normalizedKey = FieldNormalizer.NormalizeFieldName(dottedPath);

            // FallbackKey is looked up in sampleRow, which is the measure's first filtered row.
            return new CompiledFieldAccessor
            {
                DottedPath = dottedPath,
                NormalizedKey = normalizedKey,
                HasPath = true,
                FallbackKey = ResolveFieldFallbackKey(sampleRow, normalizedKey, dottedPath)
            };
        }

        /// <summary>
        /// Picks a substitute key when neither exact key is present in the row. Returns null when
        /// an exact key exists, because the direct lookups will find it. Keys are scanned in the
        /// dictionary's enumeration order and the first key passing either test wins. A substring
        /// match on an earlier key therefore beats an exact case-insensitive match on a later one.
        /// </summary>
        private static string? ResolveFieldFallbackKey(
            Dictionary<string, object> row,
            string normalizedKey,
            string dottedPath)
        {
            if (row.ContainsKey(normalizedKey) || row.ContainsKey(dottedPath))
            {
                return null;
            }

            foreach (var key in row.Keys)
            {
                if (string.Equals(key, normalizedKey, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(key, dottedPath, StringComparison.OrdinalIgnoreCase))
                {
                    return key;
                }

                // Loose match: the key contains the normalized key, or, when the normalized key is
                // longer than four characters, contains it minus its last four characters. For
                // example, 'created_date' is cut to 'created_', which a row key 'created_at'
                // contains.
                if (!string.IsNullOrEmpty(normalizedKey) &&
                    (key.Contains(normalizedKey, StringComparison.OrdinalIgnoreCase) ||
                     (normalizedKey.Length > 4 &&
                      key.Contains(normalizedKey[..^4], StringComparison.OrdinalIgnoreCase))))
                {
                    return key;
                }
            }

            return null;
        }

        /// <summary>
        /// Fills dest with every value the field yields for the row and reports whether any were
        /// found. dest is a reused scratch list, so it is cleared first, and its contents stay
        /// valid only until the next call with the same list.
        /// </summary>
        private static bool TryCollectFieldValues(
            Dictionary<string, object> row,
            CompiledFieldAccessor field,
            List<object?> dest)
        {
            dest.Clear();

            if (!field.HasPath)
            {
                return false;
            }

            // TryGetDirectFilterValue treats null and JSON null as absent, so the search moves on
            // to the next key. A present but empty collection stops the search with dest empty,
            // and the method returns false.
            if (TryGetDirectFilterValue(row, field.NormalizedKey, dest))
            {
                return dest.Count > 0;
            }

            // The dotted path is tried only when it differs from the normalized key, which avoids
            // a second identical lookup.
            if (!string.Equals(field.DottedPath, field.NormalizedKey, StringComparison.Ordinal) &&
                TryGetDirectFilterValue(row, field.DottedPath, dest))
            {
                return dest.Count > 0;
            }

            if (!string.IsNullOrEmpty(field.FallbackKey) &&
                !string.Equals(field.FallbackKey, field.NormalizedKey, StringComparison.Ordinal) &&
                !string.Equals(field.FallbackKey, field.DottedPath, StringComparison.Ordinal) &&
                TryGetDirectFilterValue(row, field.FallbackKey, dest))
            {
                return dest.Count > 0;
            }

            // Last resort: navigation along the dotted path, with each result flattened into dest.
            foreach (var navigated in NestedPathNavigator.GetValues(row, field.DottedPath))
            {
                FlattenInto(navigated, dest);
            }

            return dest.Count > 0;
        }

        /// <summary>
        /// Returns the first value for the field, trying the three direct keys before the full
        /// collecting lookup. Unlike TryCollectFieldValues, a direct key holding null counts as
        /// found, with value null. TryProjectRow then drops that row without a 'not found' warning.
        /// </summary>
        private static bool TryGetFirstFieldValue(
            Dictionary<string, object> row,
            CompiledFieldAccessor field,
            List<object?> scratch,
            out object? value)
        {
            value = null;
            if (!field.HasPath)
            {
                return false;
            }

            if (row.TryGetValue(field.NormalizedKey, out value))
            {
                return true;
            }

            if (row.TryGetValue(field.DottedPath, out value))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(field.FallbackKey) && row.TryGetValue(field.FallbackKey, out value))
            {
                return true;
            }

            // Reached only when no direct key exists; the first of possibly several nested values
            // is used.
            if (TryCollectFieldValues(row, field, scratch) && scratch.Count > 0)
            {
                value = scratch[0];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Projects each filtered row into a ProjectedMeasureRow, dropping rows without a parseable
        /// date or a usable value. Per-row warnings are collected with the row's index. The output
        /// keeps input order on both the serial and the parallel path.
        /// </summary>
        private (List<ProjectedMeasureRow> Rows, List<ProcessingWarningDto> Warnings) ProjectMeasureRows(
            List<Dictionary<string, object>> data,
            CompiledFieldAccessor dateField,
            CompiledFieldAccessor valueField,
            CompiledFieldAccessor groupField,
            AggregationType aggType,
            string measureName)
        {
            var isCountLike = aggType is AggregationType.Count or AggregationType.CountDistinct;
            var isCountLast = aggType == AggregationType.CountLast;
            // Count or CountDistinct with a value field counts distinct value keys; without a
            // value field, and always for CountLast, each row counts as 1.
            var isDistinctValueCount = isCountLike && valueField.HasPath;
            var isRowCount = (isCountLike && !valueField.HasPath) || isCountLast;
            // For CountAverage, CountLast, SumLast, CountFirstOne and GetLastRegisterValue without
            // a value field, each row contributes 1.0, so those aggregations still have values to
            // work on.
            var useUnitValueFallback = !valueField.HasPath && SupportsUnitValueFallback(aggType);

            if (data.Count < ParallelRowThreshold)
            {
                var warnings = new List<ProcessingWarningDto>();
                var rows = new List<ProjectedMeasureRow>(data.Count);
                // Scratch lists are reused across rows, which avoids allocating a list per row per
                // field.
                var dateScratch = new List<object?>();
                var valueScratch = new List<object?>();
                var groupScratch = new List<object?>();

                for (var rowIndex = 0; rowIndex < data.Count; rowIndex++)
                {
                    var row = TryProjectRow(
                        data[rowIndex],
                        rowIndex,
                        dateField,
                        valueField,
                        groupField,
                        measureName,
                        isCountLike,
                        isCountLast,
                        isDistinctValueCount,
                        isRowCount,
                        useUnitValueFallback,
                        dateScratch,
                        valueScratch,
                        groupScratch,
                        warnings);

                    if (row != null)
                    {
                        rows.Add(row);
                    }
                }

                return (rows, warnings);
            }

            // Each index writes only its own slot, so no lock is needed. Nulls mark dropped rows
            // and are removed afterwards in index order.
            var slots = new ProjectedMeasureRow?[data.Count];
            var mergedWarnings = new List<ProcessingWarningDto>();
            var mergeLock = new object();

            Parallel.For(
                0,
                data.Count,
                RowParallelOptions,
                () => (
                    DateScratch: new List<object?>(),
                    ValueScratch: new List<object?>(),
                    GroupScratch: new List<object?>(),
                    Warnings: new List<ProcessingWarningDto>()),
                (rowIndex, _, local) =>
                {
                    slots[rowIndex] = TryProjectRow(
                        data[rowIndex],
                        rowIndex,
                        dateField,
                        valueField,
                        groupField,
                        measureName,
                        isCountLike,
                        isCountLast,
                        isDistinctValueCount,
                        isRowCount,
                        useUnitValueFallback,
                        local.DateScratch,
                        local.ValueScratch,
                        local.GroupScratch,
                        local.Warnings);
                    return local;
                },
                local =>
                {
                    if (local.Warnings.Count == 0)
                    {
                        return;
                    }

                    // Merging the local warning lists is the only shared write, and mergeLock
                    // guards it.
                    lock (mergeLock)
                    {
                        mergedWarnings.AddRange(local.Warnings);
                    }
                });

            var projectedRows = new List<ProjectedMeasureRow>(data.Count);
            for (var i = 0; i < slots.Length; i++)
            {
                if (slots[i] != null)
                {
                    projectedRows.Add(slots[i]!);
                }
            }

            // Local lists merge in no fixed order. CapAndSortWarnings restores row-index order and
            // applies the 5,000 cap, which each local list enforced only for itself.
            return (projectedRows, CapAndSortWarnings(mergedWarnings));
        }

        /// <summary>
        /// Builds the projection for one row, or returns null to drop it. It reads and parses the
        /// date, returns early for row counts, and gathers the raw values. It then chooses the
        /// zipped, distinct-count or plain numeric shape. Warnings go to the given list with
        /// rowIndex as ItemIndex.
        /// </summary>
        private ProjectedMeasureRow? TryProjectRow(
            Dictionary<string, object> row,
            int rowIndex,
            CompiledFieldAccessor dateField,
            CompiledFieldAccessor valueField,
            CompiledFieldAccessor groupField,
            string measureName,
            bool isCountLike,
            bool isCountLast,
            bool isDistinctValueCount,
            bool isRowCount,
            bool useUnitValueFallback,
            List<object?> dateScratch,
            List<object?> valueScratch,
            List<object?> groupScratch,
            List<ProcessingWarningDto> warnings)
        {
            var hasDateValue = TryGetFirstFieldValue(row, dateField, dateScratch, out var dateValue);
            DateTime? rowDate = hasDateValue
                ? TryParseDate(dateValue)
                : null;

            // A missing date key gives a 'not found' warning. A present but null value passes this
            // check and is dropped by the next one without a warning.
            if (!hasDateValue)
            {
                AddFilterWarning(
                    warnings,
                    measureName,
                    ProcessingWarningType.InvalidItemDate,
                    $"Field '{dateField.DottedPath}' not found in row.",
                    rowIndex);
                return null;
            }

            // Dates outside the years 1900 to 2200 also fail here, because TryParseDate rejects
            // them.
            if (!rowDate.HasValue)
            {
                if (dateValue != null)
                {
                    AddFilterWarning(
                        warnings,
                        measureName,
                        ProcessingWarningType.InvalidItemDate,
                        $"Could not parse date from 'dataFieldName'. Value: '{dateValue}' (Type: {dateValue.GetType().Name}).",
                        rowIndex);
                }

                return null;
            }

            // Row counts need no value. The group values decide the categories, and accumulation
            // adds 1.0 per category.
            if (isRowCount)
            {
                return new ProjectedMeasureRow
                {
                    Date = rowDate.Value,
                    Categories = CollectCategories(row, groupField, groupScratch),
                    IsRowCount = true
                };
            }

            // valueScratch ends up holding the collected values, a single 1.0 for the unit
            // fallback, or a single null when no value applies. For example, Sum with no value
            // field gets [null], finds no number below and drops the row without a warning.
            if (valueField.HasPath && !isCountLast)
            {
                TryCollectFieldValues(row, valueField, valueScratch);
            }
            else if (useUnitValueFallback)
            {
                valueScratch.Clear();
                valueScratch.Add(1.0);
            }
            else
            {
                valueScratch.Clear();
                valueScratch.Add(null);
            }

            // When a distinct-count lookup yields nothing, the raw key value is used. A row whose
            // value field holds null therefore still counts once, under the null key
            // double.MinValue.
            if (isDistinctValueCount && valueScratch.Count == 0 && TryGetRawFieldValue(row, valueField, out var distinctValueRaw))
            {
                valueScratch.Add(distinctValueRaw);
            }

            // Warns only for value-based aggregations; the row may still be dropped further down.
            if (!isCountLike && !isCountLast && valueField.HasPath && (valueScratch.Count == 0 || (valueScratch.Count == 1 && valueScratch[0] == null)))
            {
                AddFilterWarning(
                    warnings,
                    measureName,
                    ProcessingWarningType.MissingItemValue,
                    "Field 'valueFieldName' not found or empty.",
                    rowIndex);
            }

            var groupCount = groupField.HasPath && TryCollectFieldValues(row, groupField, groupScratch)
                ? groupScratch.Count
                : 0;

            // Zipping pairs the i-th value with the i-th group value when both fields yield the
            // same number of items, more than one. For example, values [10, 20] with groups ['A',
            // 'B'] put 10 under A and 20 under B, instead of both values under both groups.
            var canZip = !isCountLike
                && !isCountLast
                && valueField.HasPath
                && groupField.HasPath
                && valueScratch.Count > 1
                && groupCount == valueScratch.Count;

            if (canZip)
            {
                var zipValues = new List<double>(valueScratch.Count);
                var zipCategories = new List<string>(valueScratch.Count);

                for (var i = 0; i < valueScratch.Count; i++)
                {
                    var category = groupScratch[i]?.ToString();
                    if (string.IsNullOrWhiteSpace(category))
                    {
                        // Blank group values fall under the default '-' category.
                        category = "-";
                    }

                    var numeric = ConvertToDouble(valueScratch[i]);
                    if (numeric == null)
                    {
                        if (valueScratch[i] != null)
                        {
                            AddFilterWarning(
                                warnings,
                                measureName,
                                ProcessingWarningType.InvalidItemValue,
                                $"Could not convert value '{valueScratch[i]}' to number.",
                                rowIndex);
                        }

                        // A non-numeric entry is skipped together with its category, which keeps
                        // the two arrays aligned.
                        continue;
                    }

                    zipValues.Add(numeric.Value);
                    zipCategories.Add(category);
                }

                // A zipped row with no numeric pair is dropped.
                if (zipValues.Count == 0)
                {
                    return null;
                }

                return new ProjectedMeasureRow
                {
                    Date = rowDate.Value,
                    CanZip = true,
                    NumericValues = zipValues.ToArray(),
                    ZipCategories = zipCategories.ToArray()
                };
            }

            if (isDistinctValueCount)
            {
                if (valueScratch.Count == 0)
                {
                    return null;
                }

                // Each value becomes a double key from GetValueHashForCountDistinct; the
                // accumulator later counts the distinct keys.
                var hashes = new double[valueScratch.Count];
                for (var i = 0; i < valueScratch.Count; i++)
                {
                    hashes[i] = GetValueHashForCountDistinct(valueScratch[i]);
                }

                return new ProjectedMeasureRow
                {
                    Date = rowDate.Value,
                    Categories = CollectCategories(row, groupField, groupScratch),
                    NumericValues = hashes,
                    IsDistinctCount = true
                };
            }

            // Plain shape: every numeric value goes to every category of the row. Non-numeric
            // values that are not null add a warning; nulls are skipped without one.
            var rowNumericValues = new List<double>(valueScratch.Count);
            foreach (var rawValue in valueScratch)
            {
                var numValue = ConvertToDouble(rawValue);
                if (numValue != null)
                {
                    rowNumericValues.Add(numValue.Value);
                }
                else if (rawValue != null)
                {
                    AddFilterWarning(
                        warnings,
                        measureName,
                        ProcessingWarningType.InvalidItemValue,
                        $"Could not convert value '{rawValue}' to number.",
                        rowIndex);
                }
            }

            if (rowNumericValues.Count == 0)
            {
                return null;
            }

            return new ProjectedMeasureRow
            {
                Date = rowDate.Value,
                Categories = CollectCategories(row, groupField, groupScratch),
                NumericValues = rowNumericValues.ToArray()
            };
        }

        /// <summary>
        /// Sorts by ItemIndex, with null indices (compile-time warnings) first, then trims the list
        /// to MaxFilterWarnings. Sorting comes before trimming, so the lowest row indices survive.
        /// Lists of zero or one entries are returned as they are.
        /// </summary>
        private static List<ProcessingWarningDto> CapAndSortWarnings(List<ProcessingWarningDto> warnings)
        {
            if (warnings.Count <= 1)
            {
                return warnings;
            }

            warnings.Sort((left, right) => Nullable.Compare(left.ItemIndex, right.ItemIndex));

            if (warnings.Count > MaxFilterWarnings)
            {
                warnings.RemoveRange(MaxFilterWarnings, warnings.Count - MaxFilterWarnings);
            }

            return warnings;
        }

        /// <summary>
        /// Direct lookup of the three keys, with no flattening or null filtering. A present null
        /// comes back as true with value null.
        /// </summary>
        private static bool TryGetRawFieldValue(
            Dictionary<string, object> row,
            CompiledFieldAccessor field,
            out object? value)
        {
            if (row.TryGetValue(field.NormalizedKey, out value))
            {
                return true;
            }

            if (row.TryGetValue(field.DottedPath, out value))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(field.FallbackKey) && row.TryGetValue(field.FallbackKey, out value))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the row's distinct group labels, or the shared default ['-']. Collections are
        /// expanded, blank labels dropped, and duplicates removed ignoring case while keeping the
        /// first spelling; for example, ['A', 'a', 'B'] gives ['A', 'B']. The row is then counted
        /// once under each label.
        /// </summary>
        private static string[] CollectCategories(
            Dictionary<string, object> row,
            CompiledFieldAccessor groupField,
            List<object?> scratch)
        {
            if (!groupField.HasPath || !TryCollectFieldValues(row, groupField, scratch))
            {
                return DefaultCategory;
            }

            var categories = new List<string>(scratch.Count);
            foreach (var raw in scratch)
            {
                AppendCategory(raw, categories);
            }

            if (categories.Count == 0)
            {
                return DefaultCategory;
            }

            if (categories.Count == 1)
            {
                // A single label skips the Distinct pass.
                return [categories[0]];
            }

            return categories.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Recurses into any value NestedPathNavigator reports as an array, so nested arrays
        /// contribute their leaf labels. Nulls and blank text add nothing.
        /// </summary>
        private static void AppendCategory(object? value, List<string> categories)
        {
            if (value == null)
            {
                return;
            }

            if (NestedPathNavigator.IsArray(value))
            {
                foreach (var item in NestedPathNavigator.ToList(value))
                {
                    AppendCategory(item, categories);
                }

                return;
            }

            var text = value.ToString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                categories.Add(text);
            }
        }

        /// <summary>
        /// Builds one map from category to period key for each requested period. With more than one
        /// period, each period is accumulated on its own task. The rows are only read; each task
        /// writes its finished map into the shared results under a lock, because Dictionary is not
        /// safe for concurrent writes.
        /// </summary>
        private Dictionary<EReportPeriod, Dictionary<string, SortedDictionary<string, double>>> AccumulateProjectedPeriods(
            List<ProjectedMeasureRow> rows,
            List<EReportPeriod> periods,
            EWeekStartDay weekStartDay,
            AggregationType aggType,
            bool hasValueField)
        {
            var results = new Dictionary<EReportPeriod, Dictionary<string, SortedDictionary<string, double>>>(periods.Count);

            if (periods.Count <= 1)
            {
                foreach (var period in periods)
                {
                    AccumulateSinglePeriod(rows, period, weekStartDay, aggType, hasValueField, results);
                }
            }
            else
            {
                Parallel.ForEach(periods, RowParallelOptions, period =>
                    AccumulateSinglePeriod(rows, period, weekStartDay, aggType, hasValueField, results));
            }

            return results;
        }

        /// <summary>
        /// Buckets each row by the period key of its date, feeds its values into one accumulator
        /// per category and period key, and reduces them. The period-key cache is local to this
        /// call, so each parallel task has its own.
        /// </summary>
        private void AccumulateSinglePeriod(
            List<ProjectedMeasureRow> rows,
            EReportPeriod period,
            EWeekStartDay weekStartDay,
            AggregationType aggType,
            bool hasValueField,
            Dictionary<EReportPeriod, Dictionary<string, SortedDictionary<string, double>>> results)
        {
            // Maps category to period key to accumulator; categories are the row labels or '-'.
            var intermediate = new Dictionary<string, Dictionary<string, AggregationAccumulator>>();
            // Maps a calendar day's ticks to its period key, so rows on the same day compute the
            // key once.
            var periodKeyCache = new Dictionary<long, string>();

            foreach (var row in rows)
            {
                var periodKey = GetCachedPeriodKey(row.Date, period, weekStartDay, periodKeyCache);
                AddProjectedRowToPeriod(row, periodKey, intermediate, hasValueField);
            }

            var periodResults = FinalizePeriodAggregations(intermediate, aggType);

            // results is shared by the per-period tasks. Each task writes a distinct key, but
            // Dictionary still needs exclusive access for writes.
            lock (results)
            {
                results[period] = periodResults;
            }
        }

        private static void AddProjectedRowToPeriod(
            ProjectedMeasureRow row,
            string periodKey,
            Dictionary<string, Dictionary<string, AggregationAccumulator>> intermediate,
            bool hasValueField)
        {
            // Zipped rows add each value only to its paired category.
            if (row.CanZip && row.ZipCategories != null)
            {
                for (var i = 0; i < row.NumericValues.Length; i++)
                {
                    AddProjectedValue(intermediate, row.ZipCategories[i], periodKey, row.NumericValues[i], row.Date, hasValueField);
                }

                return;
            }

            // An empty Categories array still counts under '-'.
            var categoryList = row.Categories.Length > 0 ? row.Categories : DefaultCategory;
            foreach (var category in categoryList)
            {
                // Row counts add 1.0 once per category, whatever NumericValues holds.
                if (row.IsRowCount)
                {
                    AddProjectedValue(intermediate, category, periodKey, 1.0, row.Date, hasValueField);
                    continue;
                }

                foreach (var numericValue in row.NumericValues)
                {
                    AddProjectedValue(intermediate, category, periodKey, numericValue, row.Date, hasValueField);
                }
            }
        }

        /// <summary>
        /// Caches by the date's midnight ticks, so every timestamp on one day shares the key
        /// computed for the first one seen.
        /// </summary>
        private static string GetCachedPeriodKey(
            DateTime date,
            EReportPeriod period,
            EWeekStartDay weekStartDay,
            Dictionary<long, string> cache)
        {
            var ticks = date.Date.Ticks;
            if (cache.TryGetValue(ticks, out var cached))
            {
                return cached;
            }

            // The key is the formatted start date of the period containing the date, so all days
            // of one week or month share one key string.
            var value = PeriodCalculator.FormatPeriodDate(
                PeriodCalculator.GetPeriodStartDate(
                    PeriodCalculator.GetPeriod(date, period, weekStartDay),
                    period,
                    weekStartDay));

            cache[ticks] = value;
            return value;
        }

        /// <summary>
        /// Creates the category's period map and the period's accumulator on first use. The
        /// accumulator keeps every value with its date, so date-based aggregations can choose by
        /// time later.
        /// </summary>
        private static void AddProjectedValue(
            Dictionary<string, Dictionary<string, AggregationAccumulator>> intermediate,
            string category,
            string periodKey,
            double value,
            DateTime date,
            bool hasValueField)
        {
            if (!intermediate.TryGetValue(category, out var categoryPeriods))
            {
                categoryPeriods = new Dictionary<string, AggregationAccumulator>();
                intermediate[category] = categoryPeriods;
            }

            if (!categoryPeriods.TryGetValue(periodKey, out var accumulator))
            {
                accumulator = new AggregationAccumulator(date, hasValueField);
                categoryPeriods[periodKey] = accumulator;
            }

            accumulator.AddValue(value, date);
        }

        /// <summary>
        /// Reduces every accumulator and keeps a period only if it has a value or the aggregation
        /// is Count or CountDistinct. For Sum, Count, CountDistinct and SumLast, results within
        /// 1e-7 of zero are dropped; for example, a Sum of 5 and -5 vanishes. A category with no
        /// kept period is left out of the result.
        /// </summary>
        private Dictionary<string, SortedDictionary<string, double>> FinalizePeriodAggregations(
            Dictionary<string, Dictionary<string, AggregationAccumulator>> intermediate,
            AggregationType aggType)
        {
            var result = new Dictionary<string, SortedDictionary<string, double>>();
            foreach (var (category, periodValues) in intermediate)
            {
                var periodResult = new SortedDictionary<string, double>();
                var hasValidPeriod = false;

                // Period keys are visited in sorted order, and SortedDictionary keeps them sorted
                // on insert as well.
                foreach (var (periodKey, accumulator) in periodValues.OrderBy(kvp => kvp.Key))
                {
                    var calculatedValue = accumulator.GetFinalValue(aggType);

                    // Every accumulator built through AddProjectedValue holds at least one
                    // non-null value, since a plain double is passed in, so HasAnyValue is true
                    // here for all of them.
                    if (accumulator.HasAnyValue || aggType is AggregationType.Count or AggregationType.CountDistinct)
                    {
                        if (ShouldFilterZero(aggType))
                        {
                            if (Math.Abs(calculatedValue) > 0.0000001)
                            {
                                periodResult[periodKey] = calculatedValue;
                                hasValidPeriod = true;
                            }
                        }
                        else
                        {
                            periodResult[periodKey] = calculatedValue;
                            hasValidPeriod = true;
                        }
                    }
                }

                if (hasValidPeriod)
                {
                    result[category] = periodResult;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the rows that pass the measure's filters, plus the filter warnings. With no
        /// filters the input list comes back unchanged. Otherwise the filter signature is looked up
        /// in the per-call cache. On a miss the filters are compiled, every row is evaluated (in
        /// parallel from 10,000 rows) and the result is cached under that signature.
        /// </summary>
        private (List<Dictionary<string, object>> Data, List<ProcessingWarningDto> Warnings) ApplyMeasureFilters(
            List<Dictionary<string, object>> data,
            List<FilterDto>? filters,
            string measureName,
            ConcurrentDictionary<string, FilteredMeasureCacheEntry>? filterCache = null)
        {
            var warnings = new List<ProcessingWarningDto>();

            if (filters == null || filters.Count == 0)
            {
                return (data, warnings);
            }

            var filterSignature = BuildFiltersSignature(filters);
            // Only ProcessMeasures passes a cache; ProcessSingleMeasureAsync always filters
            // afresh.
            if (filterCache != null && filterCache.TryGetValue(filterSignature, out var cachedFilteredMeasure))
            {
                // Cached warnings are copied with this measure's name; the rows list is shared as
                // it is.
                return (cachedFilteredMeasure.Rows, CloneWarningsForMeasure(cachedFilteredMeasure.Warnings, measureName));
            }

            var compiled = CompileMeasureFilters(filters, measureName);
            warnings.AddRange(compiled.CompileTimeWarnings);

            // Filters whose groups all lack items keep every row. The unchanged list is still
            // cached, so the next identical spec skips compilation.
            if (!compiled.HasAnyGroup)
            {
                var unchanged = data;
                CacheFilteredResult(filterCache, filterSignature, unchanged, warnings);
                return (unchanged, warnings);
            }

            var filteredData = new List<Dictionary<string, object>>();

            // Serial path: one scratch list, with warnings appended to the shared list in row
            // order after the compile-time warnings.
            if (data.Count < ParallelRowThreshold)
            {
                var scratch = new List<object?>();
                for (var rowIndex = 0; rowIndex < data.Count; rowIndex++)
                {
                    if (RowPassesCompiledFilters(data[rowIndex], compiled.Groups, measureName, rowIndex, warnings, scratch))
                    {
                        filteredData.Add(data[rowIndex]);
                    }
                }
            }
            else
            {
                // One flag per row, written only by that row's iteration. The flags are read
                // afterwards in index order, so filtered rows keep their input order.
                var passed = new bool[data.Count];
                var mergedWarnings = new List<ProcessingWarningDto>();
                var mergeLock = new object();

                Parallel.For(
                    0,
                    data.Count,
                    RowParallelOptions,
                    () => (Scratch: new List<object?>(), Warnings: new List<ProcessingWarningDto>()),
                    (rowIndex, _, local) =>
                    {
                        passed[rowIndex] = RowPassesCompiledFilters(
                            data[rowIndex], compiled.Groups, measureName, rowIndex,
                            local.Warnings, local.Scratch);
                        return local;
                    },
                    local =>
                    {
                        if (local.Warnings.Count == 0)
                        {
                            return;
                        }

                        lock (mergeLock)
                        {
                            mergedWarnings.AddRange(local.Warnings);
                        }
                    });

                // Compile-time warnings are already in warnings. The merged row warnings follow,
                // sorted and capped as a separate list.
                warnings.AddRange(CapAndSortWarnings(mergedWarnings));

                for (var i = 0; i < data.Count; i++)
                {
                    if (passed[i])
                    {
                        filteredData.Add(data[i]);
                    }
                }
            }

            CacheFilteredResult(filterCache, filterSignature, filteredData, warnings);
            return (filteredData, warnings);
        }

        /// <summary>
        /// Does nothing without a cache. A later write for the same signature replaces the earlier
        /// entry.
        /// </summary>
        private static void CacheFilteredResult(
            ConcurrentDictionary<string, FilteredMeasureCacheEntry>? filterCache,
            string signature,
            List<Dictionary<string, object>> rows,
            List<ProcessingWarningDto> warnings)
        {
            if (filterCache == null || string.IsNullOrEmpty(signature))
            {
                return;
            }

            filterCache[signature] = new FilteredMeasureCacheEntry
            {
                Rows = rows,
                Warnings = warnings
            };
        }

        /// <summary>
        /// Cached warnings keep the first measure's name. This makes fresh copies that carry the
        /// requesting measure's name and leaves the cached list untouched.
        /// </summary>
        private static List<ProcessingWarningDto> CloneWarningsForMeasure(
            List<ProcessingWarningDto> source,
            string measureName)
        {
            if (source.Count == 0)
            {
                return [];
            }

            var result = new List<ProcessingWarningDto>(source.Count);
            foreach (var warning in source)
            {
                result.Add(new ProcessingWarningDto
                {
                    MeasureName = measureName,
                    WarningType = warning.WarningType,
                    Details = warning.Details,
                    ItemIndex = warning.ItemIndex
                });
            }

            return result;
        }

        /// <summary>True when a filter value slot is empty (null or JSON null). We do NOT treat <c>""</c> as
        /// empty here: charts commonly split on categories that may include the empty string,
        /// which would drop those rows entirely.</summary>
        private static bool IsNullOrEmptyFilterLookupValue(object? v) =>
            v == null || (v is JsonElement jeLookup && jeLookup.ValueKind == JsonValueKind.Null);

        /// <summary>
        /// Each FilterDto with items becomes one group; its items are combined with AND and the
        /// groups with OR. Groups with null or empty items are dropped, so filters made only of
        /// such groups keep every row.
        /// </summary>
        private CompiledMeasureFilters CompileMeasureFilters(List<FilterDto> filters, string measureName)
        {
            var groups = new List<CompiledFilterGroup>();
            var compileWarnings = new List<ProcessingWarningDto>();

            foreach (var filter in filters)
            {
                if (filter.FilterItems == null || filter.FilterItems.Count == 0)
                {
                    continue;
                }

                var compiledItems = new List<CompiledFilterItem>(filter.FilterItems.Count);
                foreach (var filterItem in filter.FilterItems)
                {
                    // Compile warnings for the items of every group accumulate in one list.
                    compiledItems.Add(CompileFilterItem(filterItem, measureName, compileWarnings));
                }

                groups.Add(new CompiledFilterGroup { Items = compiledItems });
            }

            return new CompiledMeasureFilters
            {
                Groups = groups,
                CompileTimeWarnings = compileWarnings,
                HasAnyGroup = groups.Count > 0
            };
        }

        /// <summary>
        /// Resolves everything about one filter item that does not depend on the row. An item with
        /// no field name is marked Skip. A DateFilterValue is resolved directly; otherwise a plain
        /// Value may still be treated as a legacy date when ShouldTreatLegacyValueAsDate says so.
        /// </summary>
        private CompiledFilterItem CompileFilterItem(
            FilterItemDto filterItem,
            string measureName,
            List<ProcessingWarningDto> compileWarnings)
        {
            if (string.IsNullOrEmpty(filterItem.ValueFieldName))
            {
                return new CompiledFilterItem { ComparisonType = filterItem.ComparisonType, Skip = true };
            }

            var compType = filterItem.ComparisonType;
            DateFilterResolution? resolvedDateFilter = null;
            string? dateError = null;
            string? dateConfigError = null;

            var hasDateFilterValue = filterItem.DateFilterValue != null;
            var useLegacyDateValue = !hasDateFilterValue && ShouldTreatLegacyValueAsDate(filterItem.Value, compType);

            if (hasDateFilterValue)
            {
                // On failure, dateError carries the resolver's message for the warning below.
                if (_dateFilterResolver.TryResolve(filterItem.DateFilterValue!, out var dateRes, out dateError))
                {
                    resolvedDateFilter = dateRes;
                }
            }
            else if (useLegacyDateValue)
            {
                if (_dateFilterResolver.TryResolveLegacy(filterItem.Value, out var legacyDateRes, out dateError))
                {
                    resolvedDateFilter = legacyDateRes;
                }
            }

            // An unresolvable date specification becomes a ConfigError: it adds one compile-time
            // warning, and the item then fails every row.
            if ((hasDateFilterValue || useLegacyDateValue) && resolvedDateFilter == null)
            {
                dateConfigError = dateError ?? "Date filter value is invalid.";
                AddFilterWarning(compileWarnings, measureName, ProcessingWarningType.InvalidFilterDate, dateConfigError);
            }

            // The value is parsed as both a number and a date up front; CompareValuesCompiled uses
            // whichever one matches the row value.
            var filterNumber = ConvertToDouble(filterItem.Value);
            var filterDate = TryParseDate(filterItem.Value);

            // Warns when an ordering or range comparison has a value that is neither a number nor
            // a date; the item is still compiled.
            if (dateConfigError == null && resolvedDateFilter == null
                && IsNumericOrDateComparison(compType) && !filterNumber.HasValue && !filterDate.HasValue)
            {
                AddFilterWarning(
                    compileWarnings,
                    measureName,
                    ProcessingWarningType.InvalidFilterDate,
                    $"Filter value '{filterItem.Value}' is not a valid number or date.");
            }

            // Field keys are prepared like CompileMeasureField but without config-path
            // normalization. The suffix is stripped, the normalized key is taken from the cleaned
            // name, and '>' segments are joined with dots.
            var cleaned = FilterFieldSuffixRegex.Replace(filterItem.ValueFieldName, "").Trim();
            var normalizedKey = FieldNormalizer.NormalizeFieldName(cleaned);
            var dottedPath = cleaned.Contains('>')
                ? string.Join(".", cleaned.Split('>', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
                : cleaned;

            return new CompiledFilterItem
            {
                ComparisonType = compType,
                FilterValue = filterItem.Value,
                FilterString = filterItem.Value?.ToString() ?? "",
                FilterNumber = filterNumber,
                FilterDate = filterDate,
                ResolvedDateFilter = resolvedDateFilter,
                ConfigError = dateConfigError,
                IsNegative = IsNegativeComparison(compType),
                NormalizedKey = normalizedKey,
                DottedPath = dottedPath
            };
        }

        /// <summary>
        /// A row passes if any group passes, and a group passes only when every item passes. For
        /// example, groups [status = 'open' AND region = 'south'] and [priority &gt; 3] accept a
        /// closed row with priority 5. The first failing item ends its group, and the first passing
        /// group ends the search.
        /// </summary>
        private bool RowPassesCompiledFilters(
            Dictionary<string, object> row,
            List<CompiledFilterGroup> groups,
            string measureName,
            int rowIndex,
            List<ProcessingWarningDto> warnings,
            List<object?> scratch)
        {
            foreach (var group in groups)
            {
                var allAndChecksPass = true;
                foreach (var filterItem in group.Items)
                {
                    if (!EvaluateCompiledFilterItem(row, filterItem, measureName, rowIndex, warnings, scratch))
                    {
                        allAndChecksPass = false;
                        break;
                    }
                }

                if (allAndChecksPass)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Evaluates one item against all the values the row yields for its field. Positive
        /// comparisons need any value to match. Negative ones (Different, NotContains, NotBetween)
        /// need every value to satisfy them; for example, Different 'x' fails on ['a', 'x'].
        /// </summary>
        private bool EvaluateCompiledFilterItem(
            Dictionary<string, object> row,
            CompiledFilterItem filterItem,
            string measureName,
            int rowIndex,
            List<ProcessingWarningDto> warnings,
            List<object?> scratch)
        {
            if (filterItem.Skip)
            {
                return true;
            }

            if (filterItem.ConfigError != null)
            {
                return false;
            }

            // A row without the field passes negative comparisons and fails positive ones, so
            // Different 'x' keeps rows that lack the field.
            if (!TryCollectFilterValues(row, filterItem, scratch))
            {
                return filterItem.IsNegative;
            }

            if (filterItem.IsNegative)
            {
                foreach (var value in scratch)
                {
                    if (!CompareCompiledValue(value, filterItem, measureName, rowIndex, warnings))
                    {
                        return false;
                    }
                }

                return true;
            }

            foreach (var value in scratch)
            {
                if (CompareCompiledValue(value, filterItem, measureName, rowIndex, warnings))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the lookup order of TryCollectFieldValues without the fallback key: normalized key,
        /// dotted path, then nested navigation. dest is cleared first because it is a reused
        /// scratch list.
        /// </summary>
        private static bool TryCollectFilterValues(
            Dictionary<string, object> row,
            CompiledFilterItem filterItem,
            List<object?> dest)
        {
            dest.Clear();

            if (TryGetDirectFilterValue(row, filterItem.NormalizedKey, dest))
            {
                return dest.Count > 0;
            }

            if (!string.IsNullOrEmpty(filterItem.DottedPath) &&
                !string.Equals(filterItem.DottedPath, filterItem.NormalizedKey, StringComparison.Ordinal) &&
                TryGetDirectFilterValue(row, filterItem.DottedPath, dest))
            {
                return dest.Count > 0;
            }

            foreach (var navigated in NestedPathNavigator.GetValues(row, filterItem.DottedPath))
            {
                FlattenInto(navigated, dest);
            }

            return dest.Count > 0;
        }

        /// <summary>
        /// Finds a non-null value under an exact key and flattens it into dest. It returns true
        /// even when the value is an empty collection, which leaves dest empty and ends the
        /// caller's search.
        /// </summary>
        private static bool TryGetDirectFilterValue(Dictionary<string, object> row, string key, List<object?> dest)
        {
            if (!string.IsNullOrEmpty(key) && row.TryGetValue(key, out var directVal)
                && !IsNullOrEmptyFilterLookupValue(directVal))
            {
                FlattenInto(directVal, dest);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Expands up to two levels of non-string collections; strings stay whole, although they
        /// are also IEnumerable. For example, [[1, 2], 3] adds 1, 2 and 3, while a third level of
        /// nesting is added as a single collection object.
        /// </summary>
        private static void FlattenInto(object? value, List<object?> dest)
        {
            if (value is IEnumerable enumerable and not string)
            {
                foreach (var outer in enumerable)
                {
                    if (outer is IEnumerable inner and not string)
                    {
                        foreach (var v in inner)
                        {
                            dest.Add(v);
                        }
                    }
                    else
                    {
                        dest.Add(outer);
                    }
                }
            }
            else
            {
                dest.Add(value);
            }
        }

        /// <summary>
        /// Comparisons that need the filter value to be a number or a date, checked at compile
        /// time.
        /// </summary>
        private bool IsNumericOrDateComparison(ComparisonType type)
        {
            return type == ComparisonType.Bigger ||
                   type == ComparisonType.BiggerOrEqual ||
                   type == ComparisonType.Smaller ||
                   type == ComparisonType.SmallerOrEqual ||
                   type == ComparisonType.Between ||
                   type == ComparisonType.NotBetween;
        }

        private static bool IsNegativeComparison(ComparisonType type)
        {
            return type == ComparisonType.Different ||
                   type == ComparisonType.NotContains ||
                   type == ComparisonType.NotBetween;
        }

        /// <summary>
        /// Compares one row value with one item and records comparison warnings. Items with a
        /// resolved date specification need the row value to parse as a date, and then
        /// DateFilterMatcher decides. Ordering comparisons warn only when neither side is a number
        /// or a date. Everything else goes to CompareValuesCompiled.
        /// </summary>
        private bool CompareCompiledValue(
            object? rowValue,
            CompiledFilterItem filterItem,
            string measureName,
            int rowIndex,
            List<ProcessingWarningDto> warnings)
        {
            if (filterItem.ResolvedDateFilter != null)
            {
                if (!DateFilterResolver.TryParseDateOnly(rowValue, out _))
                {
                    AddFilterWarning(
                        warnings,
                        measureName,
                        ProcessingWarningType.InconsistentFilterComparison,
                        $"Field value {rowValue} cannot be compared as a date.",
                        rowIndex);

                    return false;
                }

                return DateFilterMatcher.Matches(rowValue, filterItem.ResolvedDateFilter, filterItem.ComparisonType);
            }

            if (filterItem.ComparisonType is ComparisonType.Bigger or ComparisonType.BiggerOrEqual
                or ComparisonType.Smaller or ComparisonType.SmallerOrEqual)
            {
                var rowNumValue = ConvertToDouble(rowValue);
                var rowDateValue = TryParseDate(rowValue);

                // A row value that is neither a number nor a date, with a usable filter number or
                // date, falls through without a warning and fails in CompareValuesCompiled.
                if (rowNumValue == null && rowDateValue == null)
                {
                    if (filterItem.FilterNumber is null && filterItem.FilterDate is null)
                    {
                        AddFilterWarning(
                            warnings,
                            measureName,
                            ProcessingWarningType.InconsistentFilterComparison,
                            $"Field value {rowValue} cannot be compared.",
                            rowIndex);

                        return false;
                    }
                }
            }

            return CompareValuesCompiled(rowValue, filterItem);
        }

        /// <summary>
        /// Compares numerically when both sides are numbers, then by calendar date when both are
        /// dates, then by the fallback rules for each type. Numeric equality uses a tolerance of
        /// 1e-7, so 5 equals '5.0'. Dates compare by day only, so two timestamps on the same day
        /// are Equal.
        /// </summary>
        private bool CompareValuesCompiled(object? rowValue, CompiledFilterItem filterItem)
        {
            var rowNumValue = ConvertToDouble(rowValue);
            var rowDateValue = TryParseDate(rowValue);

            if (rowNumValue.HasValue && filterItem.FilterNumber.HasValue)
            {
                return filterItem.ComparisonType switch
                {
                    ComparisonType.Equal => Math.Abs(rowNumValue.Value - filterItem.FilterNumber.Value) < 0.0000001,
                    ComparisonType.Different => Math.Abs(rowNumValue.Value - filterItem.FilterNumber.Value) >= 0.0000001,
                    ComparisonType.Bigger => rowNumValue.Value > filterItem.FilterNumber.Value,
                    ComparisonType.BiggerOrEqual => rowNumValue.Value >= filterItem.FilterNumber.Value,
                    ComparisonType.Smaller => rowNumValue.Value < filterItem.FilterNumber.Value,
                    ComparisonType.SmallerOrEqual => rowNumValue.Value <= filterItem.FilterNumber.Value,
                    _ => false
                };
            }

            if (rowDateValue.HasValue && filterItem.FilterDate.HasValue)
            {
                var rowDate = rowDateValue.Value.Date;
                var filterDate = filterItem.FilterDate.Value.Date;

                return filterItem.ComparisonType switch
                {
                    ComparisonType.Equal => rowDate == filterDate,
                    ComparisonType.Different => rowDate != filterDate,
                    ComparisonType.Bigger => rowDate > filterDate,
                    ComparisonType.BiggerOrEqual => rowDate >= filterDate,
                    ComparisonType.Smaller => rowDate < filterDate,
                    ComparisonType.SmallerOrEqual => rowDate <= filterDate,
                    _ => false
                };
            }

            // Fallback when the two sides are not both numbers or both dates. Equality goes
            // through ValuesAreEqualCompiled, and the text comparisons run on GetRowCompareString,
            // ignoring case.
            return filterItem.ComparisonType switch
            {
                ComparisonType.Equal => ValuesAreEqualCompiled(rowValue, filterItem),
                ComparisonType.Different => !ValuesAreEqualCompiled(rowValue, filterItem),
                ComparisonType.Bigger => rowNumValue.HasValue && filterItem.FilterNumber.HasValue && rowNumValue.Value > filterItem.FilterNumber.Value,
                ComparisonType.BiggerOrEqual => rowNumValue.HasValue && filterItem.FilterNumber.HasValue && rowNumValue.Value >= filterItem.FilterNumber.Value,
                ComparisonType.Smaller => rowNumValue.HasValue && filterItem.FilterNumber.HasValue && rowNumValue.Value < filterItem.FilterNumber.Value,
                ComparisonType.SmallerOrEqual => rowNumValue.HasValue && filterItem.FilterNumber.HasValue && rowNumValue.Value <= filterItem.FilterNumber.Value,
                ComparisonType.Contains => GetRowCompareString(rowValue).Contains(filterItem.FilterString, StringComparison.OrdinalIgnoreCase),
                ComparisonType.NotContains => !GetRowCompareString(rowValue).Contains(filterItem.FilterString, StringComparison.OrdinalIgnoreCase),
                ComparisonType.StartsWith => GetRowCompareString(rowValue).StartsWith(filterItem.FilterString, StringComparison.OrdinalIgnoreCase),
                ComparisonType.EndsWith => GetRowCompareString(rowValue).EndsWith(filterItem.FilterString, StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }

        /// <summary>
        /// Text used for string comparisons: JSON strings are unwrapped, other JSON values give
        /// their raw text (so the JSON number 12 reads '12'), and null gives empty text.
        /// </summary>
        private static string GetRowCompareString(object? rowValue)
        {
            if (rowValue == null)
            {
                return "";
            }

            if (rowValue is JsonElement je)
            {
                return je.ValueKind == JsonValueKind.String ? je.GetString() ?? "" : je.GetRawText();
            }

            if (rowValue is string s)
            {
                return s;
            }


            return rowValue.ToString() ?? "";
        }

        /// <summary>
        /// Null equals only null. Numbers compare with a 1e-7 tolerance; otherwise the ToString
        /// texts compare ignoring case, so a row 'Open' equals a filter 'open'.
        /// </summary>
        private bool ValuesAreEqualCompiled(object? rowValue, CompiledFilterItem filterItem)
        {
            if (rowValue == null && filterItem.FilterValue == null)
            {
                return true;
            }

            if (rowValue == null || filterItem.FilterValue == null)
            {
                return false;
            }

            var rowNum = ConvertToDouble(rowValue);
            if (rowNum.HasValue && filterItem.FilterNumber.HasValue)
            {
                // -0.0 is folded into 0.0 before subtracting.
                var r = rowNum.Value == 0.0 ? 0.0 : rowNum.Value;
                var f = filterItem.FilterNumber.Value == 0.0 ? 0.0 : filterItem.FilterNumber.Value;
                return Math.Abs(r - f) < 0.0000001;
            }

            var rowString = rowValue?.ToString() ?? "";
            return string.Equals(rowString, filterItem.FilterString, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Appends a warning unless the list already holds MaxFilterWarnings; later warnings are
        /// dropped without notice. The cap applies per list, which is why per-thread lists are
        /// capped again after merging.
        /// </summary>
        private static void AddFilterWarning(
            List<ProcessingWarningDto> warnings,
            string measureName,
            ProcessingWarningType type,
            string details,
            int? itemIndex = null)
        {
            if (warnings.Count >= MaxFilterWarnings)
            {
                return;
            }

            warnings.Add(new ProcessingWarningDto
            {
                MeasureName = measureName,
                WarningType = type,
                Details = details,
                ItemIndex = itemIndex
            });
        }

        /// <summary>
        /// Stable signature for filter-spec caching. Built once per measure, so the allocation is
        /// trivial compared to the per-row filtering we avoid.
        /// </summary>
        private static string BuildFiltersSignature(List<FilterDto> filters)
        {
            // The signature covers each filter's type and each item's field, comparison number,
            // value and date specification, separated by '|', '~', ';' and '/'. A filter with null
            // items adds '|/'. Identical specs give identical strings, which lets measures share
            // cached filter results.
            var sb = new System.Text.StringBuilder();
            foreach (var f in filters)
            {
                sb.Append(f.FilterType).Append('|');
                if (f.FilterItems == null)
                {
                    sb.Append('/');
                    continue;
                }

                foreach (var item in f.FilterItems)
                {
                    sb.Append(item.ValueFieldName).Append('~')
                      .Append((int)item.ComparisonType).Append('~')
                      .Append(FormatSignatureValue(item.Value)).Append('~')
                      .Append(FormatDateFilterSignature(item.DateFilterValue))
                      .Append(';');
                }

                sb.Append('/');
            }

            return sb.ToString();
        }

        private static string FormatSignatureValue(object? value)
        {
            if (value == null)
            {
                return "";
            }

            // JSON values use their raw text, so the JSON string "5" and the number 5 give
            // different signatures.
            if (value is JsonElement je)
            {
                return je.GetRawText();
            }

            return value.ToString() ?? "";
        }

        /// <summary>
        /// Joins the kind, exact-date ticks, relative offset and unit, preset and both range
        /// boundaries with commas. Absent parts are empty, so each field keeps its position.
        /// </summary>
        private static string FormatDateFilterSignature(DateFilterValueDto? value)
        {
            if (value == null)
            {
                return "";
            }

            return string.Join(",",
            [
                ((int)value.Kind).ToString(),
                value.ExactDate?.Ticks.ToString() ?? "",
                value.RelativeOffset?.ToString() ?? "",
                value.RelativeUnit?.ToString() ?? "",
                value.PeriodPreset?.ToString() ?? "",
                FormatDateBoundarySignature(value.RangeStart),
                FormatDateBoundarySignature(value.RangeEnd)
            ]);
        }

        /// <summary>
        /// Boundary fields are joined with ':' so they stay separate from the outer comma-separated
        /// fields.
        /// </summary>
        private static string FormatDateBoundarySignature(DateFilterBoundaryDto? boundary)
        {
            if (boundary == null)
            {
                return "";
            }

            return string.Join(":",
            [
                ((int)boundary.Kind).ToString(),
                boundary.ExactDate?.Ticks.ToString() ?? "",
                boundary.RelativeOffset?.ToString() ?? "",
                boundary.RelativeUnit?.ToString() ?? ""
            ]);
        }

        /// <summary>
        /// Accepts day names in any case, or the digits 0 to 6 starting from Sunday; null, empty or
        /// any other text means Sunday.
        /// </summary>
        private EWeekStartDay ParseWeekStartDay(string? weekStartDay)
        {
            if (string.IsNullOrEmpty(weekStartDay))
            {
                return EWeekStartDay.Sunday;
            }

            return weekStartDay.ToLower() switch
            {
                "sunday" or "0" => EWeekStartDay.Sunday,
                "monday" or "1" => EWeekStartDay.Monday,
                "tuesday" or "2" => EWeekStartDay.Tuesday,
                "wednesday" or "3" => EWeekStartDay.Wednesday,
                "thursday" or "4" => EWeekStartDay.Thursday,
                "friday" or "5" => EWeekStartDay.Friday,
                "saturday" or "6" => EWeekStartDay.Saturday,
                _ => EWeekStartDay.Sunday
            };
        }

        /// <summary>
        /// The seven periods computed for every measure, in this order, which is also the order of
        /// each measure's MeasureDataDto entries.
        /// </summary>
        private List<EReportPeriod> GetAllPeriods()
        {
            return new List<EReportPeriod>
            {
                EReportPeriod.Day,
                EReportPeriod.Week,
                EReportPeriod.Mensal,
                EReportPeriod.Bimestral,
                EReportPeriod.Quarter,
                EReportPeriod.Semestral,
                EReportPeriod.Anual
            };
        }

        /// <summary>
        /// Parses a row or filter value into a DateTime within the years 1900 to 2200, or returns
        /// null. Native dates pass through and JSON elements are unwrapped. Numbers are tried as
        /// serial dates and Unix timestamps. Text is tried against explicit formats, then
        /// culture-based parsing.
        /// </summary>
        private DateTime? TryParseDate(object? value)
        {
            if (value == null)
            {
                return null;
            }

            // Already a DateTime
            if (value is DateTime dt)
            {
                // A DateTime outside the accepted years is rejected rather than passed on.
                return IsAcceptedDateRange(dt) ? dt : null;
            }

            // DateTimeOffset
            if (value is DateTimeOffset dateTimeOffset)
            {
                // Keeps the clock time as written and drops the offset.
                return IsAcceptedDateRange(dateTimeOffset.DateTime) ? dateTimeOffset.DateTime : null;
            }

            // Handle JsonElement directly
            if (value is JsonElement jsonElement)
            {
                if (jsonElement.ValueKind == JsonValueKind.Null || jsonElement.ValueKind == JsonValueKind.Undefined)
                {
                    return null;
                }
                else if (jsonElement.ValueKind == JsonValueKind.String)
                {
                    value = jsonElement.GetString();
                }
                else if (jsonElement.ValueKind == JsonValueKind.Number)
                {
                    // Integral JSON numbers become long and others become double, so the numeric
                    // timestamp checks below see them.
                    if (jsonElement.TryGetInt64(out var l))
                    {
                        value = l;
                    }
                    else if (jsonElement.TryGetDouble(out var d))
                    {
                        value = d;
                    }
                    else
                    {
                        value = jsonElement.GetRawText();
                    }
                }
                else
                {
                    // Other JSON kinds, such as true, arrays and objects, continue as their raw
                    // text.
                    value = jsonElement.GetRawText();
                }
            }

            // Check for numbers first (Unix timestamp or general numbers like Excel dates)
            if (value is long longValue)
            {
                var ts = TryParseNumericTimestamp(longValue);
                if (ts.HasValue)
                {
                    return ts;
                }
            }

            if (value is int intValue)
            {
                var ts = TryParseNumericTimestamp(intValue);
                if (ts.HasValue)
                {
                    return ts;
                }
            }

            if (value is double doubleValue)
            {
                var ts = TryParseNumericTimestamp(doubleValue);
                if (ts.HasValue)
                {
                    return ts;
                }
            }
            
            if (value is decimal decimalValue)
            {
                var ts = TryParseNumericTimestamp((double)decimalValue);
                if (ts.HasValue)
                {
                    return ts;
                }
            }

            // Convert to string for other manual parsing formats
            var dateStr = value?.ToString();
            // Numbers that fit no timestamp rule continue here as their string form.
            if (string.IsNullOrWhiteSpace(dateStr))
            {
                return null;
            }

            dateStr = dateStr.Trim();

            // Explicit nulls (case-insensitive)
            if (dateStr.Equals("null", StringComparison.OrdinalIgnoreCase) || 
                dateStr.Equals("undefined", StringComparison.OrdinalIgnoreCase) || 
                dateStr.Equals("[]", StringComparison.OrdinalIgnoreCase) || 
                dateStr.Equals("[null]", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Check if it contains brackets (serialized collection from JSON)
            if (dateStr.Length >= 2 && dateStr[0] == '[' && dateStr[^1] == ']')
            {
                try
                {
                    using var doc = JsonDocument.Parse(dateStr);
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        var items = root.EnumerateArray().Take(2).ToList();
                        if (items.Count == 1)
                        {
                            var item = items[0];
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                return TryParseDate(item.GetString());
                            }
                            else if (item.ValueKind == JsonValueKind.Number)
                            {
                                if (item.TryGetInt64(out var l))
                                {
                                    return TryParseDate(l);
                                }
                                if (item.TryGetDouble(out var d))
                                {
                                    return TryParseDate(d);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Ignored
                }
            }

            // Handle formats like "2025-01-01T00:00:00"
            var formats = new[]
            {
                "dd/MM/yyyy",              // Brazilian format
                "dd/MM/yyyy HH:mm:ss",
                "MM/dd/yyyy",              // US format
                "MM/dd/yyyy HH:mm:ss",
                "yyyy-MM-dd",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm:ssZ",   // Para o formato sem milissegundos
                "yyyy-MM-ddTHH:mm:ss.fffZ",
                "yyyy-MM-ddTHH:mm:ss.fff",
                "yyyy-MM-ddTHH:mm:ssK",    // K = offset (+00:00, -03:00)
                "yyyy-MM-ddTHH:mm:ss.fffK",
                "yyyy/MM/dd"
            };

            // Formats are tried in order, so day-first wins when both fit: '03/04/2025' reads as 3
            // April, while '12/31/2025' fails day-first and parses month-first as 31 December.
            foreach (var format in formats)
            {
                if (DateTime.TryParseExact(dateStr, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
                {
                    return IsAcceptedDateRange(parsed) ? parsed : null;
                }
            }

            // Try pt-BR culture
            var ptBrCulture = new System.Globalization.CultureInfo("pt-BR");
            foreach (var format in formats)
            {
                if (DateTime.TryParseExact(dateStr, format, ptBrCulture, System.Globalization.DateTimeStyles.None, out var parsed))
                {
                    return IsAcceptedDateRange(parsed) ? parsed : null;
                }
            }

            // Try default parsing with pt-BR culture
            if (DateTime.TryParse(dateStr, ptBrCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AssumeLocal, out var defaultParsed))
            {
                return IsAcceptedDateRange(defaultParsed) ? defaultParsed : null;
            }

            // Try invariant culture
            if (DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AssumeLocal, out var invariantParsed))
            {
                return IsAcceptedDateRange(invariantParsed) ? invariantParsed : null;
            }

            // Try invariant with no timezone assumptions
            if (DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var invariantNoTz))
            {
                return IsAcceptedDateRange(invariantNoTz) ? invariantNoTz : null;
            }

            return null;
        }

        /// <summary>
        /// Inclusive year window applied to every parsed date; a serial value or timestamp that
        /// lands in 1899 or 2201 is rejected.
        /// </summary>
        private static bool IsAcceptedDateRange(DateTime date)
        {
            return date.Year >= 1900 && date.Year <= 2200;
        }

        /// <summary>
        /// Tries a number first as a serial date through FieldValueConverter, then as Unix
        /// milliseconds (1e12 to 4e12), then as Unix seconds (1e9 to 4e9). Each result must fall
        /// within the accepted years. For example, if the serial conversion gives no accepted date,
        /// 1700000000 falls in the seconds range.
        /// </summary>
        private static DateTime? TryParseNumericTimestamp(double raw)
        {
            if (double.IsNaN(raw) || double.IsInfinity(raw))
            {
                return null;
            }

            var serialDate = FieldValueConverter.ConvertSerialDateToDateTime(raw);
            if (serialDate.HasValue && IsAcceptedDateRange(serialDate.Value))
            {
                return serialDate.Value;
            }

            // Millisecond and second timestamps come back as UTC DateTime values.
            if (raw is >= 1000000000000.0 and <= 4000000000000.0)
            {
                try
                {
                    var date = DateTimeOffset.FromUnixTimeMilliseconds((long)raw).UtcDateTime;
                    if (IsAcceptedDateRange(date))
                    {
                        return date;
                    }
                }
                catch
                {
                }
            }

            if (raw is >= 1000000000 and <= 4000000000)
            {
                try
                {
                    var date = DateTimeOffset.FromUnixTimeSeconds((long)raw).UtcDateTime;
                    if (IsAcceptedDateRange(date))
                    {
                        return date;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Collects every value of one category in one period bucket, with its row date, in
        /// parallel lists aligned by index, and reduces them on demand. The date-based aggregations
        /// read the dates; the others read only the values.
        /// </summary>
        private class AggregationAccumulator
        {
            public bool HasAnyValue => _values.Any(v => v.HasValue);
            private readonly List<double?> _values = [];
            private readonly List<DateTime> _dates = [];
            private readonly bool _hasValueField;
            private DateTime _firstDate;

            public AggregationAccumulator(DateTime firstDate, bool hasValueField)
            {
                _firstDate = firstDate;
                _hasValueField = hasValueField;
            }

            public void AddValue(double? value, DateTime date)
            {
                // Values and dates are appended together, so index i of both lists always belongs
                // to the same contribution.
                _values.Add(value);
                _dates.Add(date);
            }

            /// <summary>
            /// Null values are dropped for the value-based aggregations; the date-based ones
            /// receive the full aligned lists.
            /// </summary>
            public double GetFinalValue(AggregationType aggType)
            {
                var numericValues = _values.Where(v => v.HasValue).Select(v => v!.Value).ToList();

                // Count and CountDistinct behave the same: with a value field they count distinct
                // keys, otherwise the number of contributions (three rows give 3). CountAverage
                // averages the values, which gives 1 under the unit fallback. An enum value not
                // listed gives 0.
                return aggType switch
                {
                    AggregationType.Sum => CalculateSum(numericValues),
                    AggregationType.Average => CalculateAverage(numericValues),
                    AggregationType.Count => _hasValueField ? CalculateCountDistinct(numericValues) : _values.Count,
                    AggregationType.CountDistinct => _hasValueField ? CalculateCountDistinct(numericValues) : _values.Count,
                    AggregationType.Min => numericValues.Count > 0 ? numericValues.Min() : 0,
                    AggregationType.Max => numericValues.Count > 0 ? numericValues.Max() : 0,
                    AggregationType.Median => CalculateMedian(numericValues),
                    AggregationType.First => GetFirstRegisterValue(_values, _dates),
                    AggregationType.Last => GetLastRegisterValue(_values, _dates, false),
                    AggregationType.CountAverage => CalculateAverage(numericValues),
                    AggregationType.CountLast => CalculateCountLast(_values, _dates),
                    AggregationType.SumLast => CalculateSumLast(_values, _dates),
                    AggregationType.CountFirstOne => GetFirstRegisterValue(_values, _dates),
                    AggregationType.GetLastRegisterValue => GetLastRegisterValue(_values, _dates, _hasValueField),
                    _ => 0
                };
            }

            private double CalculateSum(List<double> values)
            {
                return values.Sum();
            }

            private double CalculateAverage(List<double> values)
            {
                if (values.Count <= 0)
                {
                    return 0;
                }

                return values.Average();
            }

            /// <summary>
            /// Counts distinct keys, folding -0.0 into 0.0 so both land on one key; keys 3, 3 and 5
            /// give 2.
            /// </summary>
            private double CalculateCountDistinct(List<double> values)
            {
                var distinctValues = new HashSet<double>();
                foreach (var val in values)
                {
                    var normalizedVal = val == 0.0 ? 0.0 : val;
                    distinctValues.Add(normalizedVal);
                }
                return distinctValues.Count;
            }

            /// <summary>
            /// [3, 1, 10, 2] sorts to [1, 2, 3, 10] and gives (2 + 3) / 2 = 2.5; an odd count takes
            /// the middle value.
            /// </summary>
            private double CalculateMedian(List<double> values)
            {
                if (values.Count == 0)
                {
                    return 0;
                }

                var sortedValues = values.OrderBy(v => v).ToList();
                var mid = sortedValues.Count / 2;

                if (sortedValues.Count % 2 == 0)
                {
                    return (sortedValues[mid - 1] + sortedValues[mid]) / 2.0;
                }
                else
                {
                    return sortedValues[mid];
                }
            }

            /// <summary>
            /// Counts non-null contributions dated on the latest calendar day in the bucket. One
            /// entry on day 1 and two on day 3 at different hours give 2.
            /// </summary>
            private double CalculateCountLast(List<double?> values, List<DateTime> dates)
            {
                if (values.Count == 0 || dates.Count == 0)
                {
                    return 0;
                }

                var count = Math.Min(values.Count, dates.Count);
                // Latest calendar day across all entries of the bucket, with the time ignored.
                var maxDate = dates.Max().Date;
                var countLastCount = 0;
                for (var i = 0; i < count; i++)
                {
                    if (dates[i].Date == maxDate)
                    {
                        if (values[i].HasValue)
                        {
                            countLastCount++;
                        }
                    }
                }

                return countLastCount;
            }

            /// <summary>
            /// Keeps, for each calendar day, the entry with the latest timestamp, then sums those
            /// entries across days. Ties on the timestamp go to the entry added later. For example,
            /// day 1 at 08:00 = 5 and 18:00 = 7, plus day 2 at 09:00 = 3, give 7 + 3 = 10.
            /// </summary>
            private double CalculateSumLast(List<double?> values, List<DateTime> dates)
            {
                if (values.Count == 0 || dates.Count == 0)
                {
                    return 0;
                }

                // Keyed by calendar day; each entry keeps the timestamp it won with, so later
                // entries can compare against it.
                var latestByDay = new Dictionary<DateTime, (DateTime Date, double? Value)>();
                var count = Math.Min(values.Count, dates.Count);
                for (var i = 0; i < count; i++)
                {
                    var day = dates[i].Date;
                    var rowDate = dates[i];
                    var value = values[i];
                    if (!latestByDay.TryGetValue(day, out var current)
                        || rowDate > current.Date
                        || rowDate == current.Date)
                    {
                        latestByDay[day] = (rowDate, value);
                    }
                }

                // A day whose latest entry is null adds nothing to the sum.
                return latestByDay.Values
                    .Where(entry => entry.Value.HasValue)
                    .Sum(entry => entry.Value!.Value);
            }

            /// <summary>
            /// Returns the value at the earliest timestamp; among ties the first added wins, and a
            /// null value reads as 0.
            /// </summary>
            private double GetFirstRegisterValue(List<double?> values, List<DateTime> dates)
            {
                if (values.Count == 0 || dates.Count == 0)
                {
                    return 0;
                }

                // Exact timestamps are compared, so the earliest time within the first day wins.
                var minDate = dates.Min();
                var firstIndex = dates.FindIndex(d => d == minDate);

                if (firstIndex >= 0 && firstIndex < values.Count)
                {
                    return values[firstIndex] ?? 0;
                }

                return 0;
            }

            /// <summary>
            /// Looks only at entries that share the exact latest timestamp. Without distinctByValue
            /// the last-added entry wins. With it, duplicates are removed keeping first
            /// occurrences, and the last distinct value wins. For values [4, 5, 4] at that time
            /// this gives 4 without and 5 with distinctByValue.
            /// </summary>
            private double GetLastRegisterValue(List<double?> values, List<DateTime> dates, bool distinctByValue)
            {
                if (values.Count == 0 || dates.Count == 0)
                {
                    return 0;
                }

                var maxDate = dates.Max();
                var lastValues = new List<double>();
                
                var count = Math.Min(values.Count, dates.Count);
                for (var i = 0; i < count; i++)
                {
                    if (dates[i] == maxDate)
                    {
                        if (values[i].HasValue)
                        {
                            lastValues.Add(values[i]!.Value);
                        }
                    }
                }

                if (lastValues.Count == 0)
                {
                    return 0;
                }

                if (!distinctByValue)
                {
                    return lastValues.Last();
                }

                var distinctLastValues = new List<double>();
                var lastSeenValues = new HashSet<double>();
                foreach (var val in lastValues)
                {
                    var normalizedVal = val == 0.0 ? 0.0 : val;
                    if (lastSeenValues.Add(normalizedVal))
                    {
                        distinctLastValues.Add(val);
                    }
                }

                return distinctLastValues.LastOrDefault();
            }
        }

        /// <summary>
        /// Aggregations whose zero results are dropped from the period map.
        /// </summary>
        private bool ShouldFilterZero(AggregationType t)
        {
            return t == AggregationType.Sum ||
                   t == AggregationType.Count ||
                   t == AggregationType.CountDistinct ||
                   t == AggregationType.SumLast;
        }

        /// <summary>
        /// A null setting means Sum; any other integer is cast straight to AggregationType.
        /// </summary>
        private AggregationType ResolveAggregationType(int? aggregationType)
        {
            // 11 = CountLast, 12 = GetLastRegisterValue
            return aggregationType switch
            {
                11 => AggregationType.CountLast,
                12 => AggregationType.GetLastRegisterValue,
                _ => (AggregationType)(aggregationType ?? (int)AggregationType.Sum)
            };
        }

        /// <summary>
        /// Aggregations that can run without a value field, with each row contributing 1.0.
        /// </summary>
        private bool SupportsUnitValueFallback(AggregationType aggregationType)
        {
            return aggregationType == AggregationType.CountAverage
                   || aggregationType == AggregationType.CountLast
                   || aggregationType == AggregationType.SumLast
                   || aggregationType == AggregationType.CountFirstOne
                   || aggregationType == AggregationType.GetLastRegisterValue;
        }

        /// <summary>
        /// Converts a row or filter value to a finite double, or null. Native numbers pass through
        /// and booleans become 1 or 0. JSON numbers, booleans and strings are unwrapped. Text is
        /// tried first as a time in hours, then cleaned of currency and percent signs and parsed
        /// with the invariant culture.
        /// </summary>
        private double? ConvertToDouble(object? value)
        {
            if (value == null)
            {
                return null;
            }

            // Handle direct numeric types
            if (value is double dbl)
            {
                return (double.IsNaN(dbl) || double.IsInfinity(dbl)) ? null : dbl;
            }
            if (value is float flt)
            {
                return (float.IsNaN(flt) || float.IsInfinity(flt)) ? null : (double)flt;
            }
            if (value is int intVal) return (double)intVal;
            if (value is long lngVal) return (double)lngVal;
            if (value is decimal decVal)
            {
                var d = (double)decVal;
                return (double.IsNaN(d) || double.IsInfinity(d)) ? null : d;
            }
            if (value is bool boolVal) return boolVal ? 1.0 : 0.0;

            // Source providers often expose durations as TimeSpan/DateTime; compare them in hours so
            // stored hh:mm metrics, chart filters and measure aggregations all use the same numeric scale.
            if (value is TimeSpan timeSpan) return timeSpan.TotalHours;
            // A DateTime value contributes only its time of day in hours. For example, 14:30 gives
            // 14.5, and the date part is ignored (the distinct hash keys a DateTime by its ticks).
            if (value is DateTime dateTime) return dateTime.TimeOfDay.TotalHours;

            if (value is JsonElement jsonElement)
            {
                switch (jsonElement.ValueKind)
                {
                    case JsonValueKind.Number:
                        if (jsonElement.TryGetDouble(out var result))
                        {
                            return (double.IsNaN(result) || double.IsInfinity(result))
                                ? null
                                : result;
                        }
                        return null;

                    case JsonValueKind.String:
                        value = jsonElement.GetString();
                        break;

                    case JsonValueKind.True:
                        return 1.0;

                    case JsonValueKind.False:
                        return 0.0;

                    case JsonValueKind.Undefined:
                    case JsonValueKind.Null:
                        return null;

                    default:
                        return null;
                }
            }

            var str = value?.ToString();
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            // Text such as '1:30' becomes 1.5 hours before any number parsing, so colon values
            // never reach double.TryParse.
            if (TryParseTimeAsHours(str, out var hours))
            {
                return hours;
            }

            // Clean up common currency symbols and percentage
            str = str.Replace("R$", "", StringComparison.OrdinalIgnoreCase)
                     .Replace("$", "")
                     .Replace("€", "")
                     .Replace("%", "")
                     .Trim();

            // Brazilian format: remove thousand separators (.) and replace decimal (,) with (.)
            if (str.Contains('.') && str.Contains(','))
            {
                // With both separators, dots are treated as thousands and the comma as the decimal
                // point: 'R$ 1.234,56' becomes '1234.56'.
                str = str.Replace(".", "").Replace(",", ".");
            }
            else
            {
                // A lone comma is the decimal separator, so '3,5' becomes 3.5. Spaces are removed
                // only on this path, so '1 000' becomes 1000.
                if (str.Contains(',') && !str.Contains('.'))
                {
                    str = str.Replace(",", ".");
                }

                str = str.Replace(" ", "");
            }

            // Textual NaN and infinities are rejected before parsing.
            if (str.Equals("NaN", StringComparison.OrdinalIgnoreCase)
                || str.Equals("Infinity", StringComparison.OrdinalIgnoreCase)
                || str.Equals("+Infinity", StringComparison.OrdinalIgnoreCase)
                || str.Equals("-Infinity", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // NumberStyles.Any also accepts signs, parentheses and exponents.
            if (double.TryParse(str, 
                System.Globalization.NumberStyles.Any, 
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            {
                return (double.IsNaN(parsed) || double.IsInfinity(parsed))
                    ? null
                    : parsed;
            }

            return null;
        }

        /// <summary>
        /// Accepts one to three hour digits, then minutes and optional seconds; '01:30:36' gives
        /// 1.51 hours. Text that fits the pattern but fails TimeSpan parsing returns false.
        /// </summary>
        private static bool TryParseTimeAsHours(string value, out double hours)
        {
            hours = 0;
            var candidate = value.Trim();

            if (!Regex.IsMatch(candidate, @"^\d{1,3}:[0-5]\d(:[0-5]\d)?$"))
            {
                return false;
            }

            if (!TimeSpan.TryParse(candidate, System.Globalization.CultureInfo.InvariantCulture, out var timeSpan))
            {
                return false;
            }

            hours = timeSpan.TotalHours;
            return true;
        }

        /// <summary>
        /// Maps a value to a double key for distinct counting. Numeric values map to themselves,
        /// and null maps to double.MinValue. Any other value maps to its string hash folded to
        /// non-negative and shifted by 1,000,000,000, which keeps it away from small numeric
        /// values. For example, a hash of -5 becomes 1000000005 and a hash of 7 becomes 1000000007.
        /// A DateTime maps to its ticks, so its date counts and not only its time of day.
        /// </summary>
        private double GetValueHashForCountDistinct(object? value)
        {
            if (value == null)
            {
                return double.MinValue;
            }
            // Checked before ConvertToDouble, which would reduce a DateTime to its time of day.
            if (value is DateTime date) return date.Ticks;

            var numValue = ConvertToDouble(value);
            if (numValue.HasValue)
            {
                return numValue.Value;
            }

            // Values that are neither numbers nor DateTime are keyed by the hash code of their
            // string. string.GetHashCode is randomized per process in .NET, so these keys can only
            // be compared within one run.
            var hash = (value.ToString() ?? "").GetHashCode();
            if (hash < 0)
            {
                return hash * -1 + 1000000000.0;
            }
            return hash + 1000000000.0;
        }
    }
}
