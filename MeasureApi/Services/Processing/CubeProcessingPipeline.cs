/*
 * Turns one cube's fetched data into a response by building rows (or reusing prebuilt ones) and
 * enriching them with runtime variables. It then runs them through the field processor, optionally
 * joins related cubes' rows and reprocesses them, applies the cube's filters, nulls NaN/Infinity
 * values, truncates the raw payload and computes measures from the full filtered set. ProcessAsync
 * drives these steps in that order, and the join must come before filtering so fields brought in
 * by related cubes can be filtered. Any exception in the pipeline becomes a failed response
 * instead of propagating, while a failure inside measure calculation only leaves the measures
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeasureApi.Models;
using MeasureApi.Services.DataFetching;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Processing
{
    /// <summary>
    /// Pipeline principal de processamento de cubos
    /// </summary>
    public class CubeProcessingPipeline : ICubeProcessingPipeline
    {
        /// <summary>
        /// Applies field mappings and formulas to rows; ProcessAsync calls it once before the join
        /// and, when a join produced new rows, once more after it.
        /// </summary>
        private readonly IFieldProcessor _fieldProcessor;
        /// <summary>
        /// Resolves relationship metadata from the cube fields and then merges related cubes' rows
        /// into the main rows.
        /// </summary>
        private readonly IRelationshipJoiner _relationshipJoiner;
        /// <summary>
        /// Read only for CubeProcessor:MaxRawDataRows when limiting the raw rows returned.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        /// <summary>
        /// Kept so each measure calculation can create a MeasureProcessor with its own typed
        /// logger.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
        private readonly Microsoft.Extensions.Logging.ILogger<CubeProcessingPipeline> _logger;

        public CubeProcessingPipeline(
            IFieldProcessor fieldProcessor,
            IRelationshipJoiner relationshipJoiner,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        {
            _fieldProcessor = fieldProcessor;
            _relationshipJoiner = relationshipJoiner;
            _configuration = configuration;
            _loggerFactory = loggerFactory;
            // The pipeline's logger is derived from the factory rather than injected separately.
            _logger = loggerFactory.CreateLogger<CubeProcessingPipeline>();
        }

        /// <summary>
        /// Runs every step for one cube; relatedCubesData may be null or empty, in which case no
        /// join is attempted and the fetched rows flow straight to filtering.
        /// </summary>
        public async Task<CubeProcessResponse> ProcessAsync(
            CubeProcessRequest request,
            DataFetchResult fetchResult,
            Dictionary<int, List<Dictionary<string, object>>>? relatedCubesData = null,
            CancellationToken cancellationToken = default)
        {
            // Timing starts before row conversion, so TimeToProcessData covers conversion, field
            // processing, joins, filtering and sanitizing, but not measures.
            var processingStart = DateTime.UtcNow;
            // Declared outside the try so the catch block can still report formula errors gathered
            // before the failure.
            var formulaErrors = new List<FormulaErrorDto>();

            try
            {
                // 1. Converter resultado da busca para dicionários
                // Usa as linhas já montadas pelo fetcher quando disponíveis.
                var rows = fetchResult.PrebuiltRows ?? FieldNormalizer.ConvertRowsToDictionaries(
                    fetchResult.Fields,
                    fetchResult.Rows);

                // Runs before field processing, so the rows handed to the field processor already
                // carry whatever the enricher adds.
                RuntimeVariableRowEnricher.Enrich(rows, request.RuntimeVariables);

                // 2. Processar campos (Mappings de Views + Fórmulas de Cubos)
                // Quando SkipFieldProcessing é true, mantém as linhas sem processamento de campos.
                var connectionType = ToConnectionType(request.Cube?.Type);
                var skipFieldProcessing = request.Options?.SkipFieldProcessing ?? false;
                // When field processing is skipped, processedRows is the very same list instance
                // as rows.
                var processedRows = rows;

                if (!skipFieldProcessing)
                {
                    var fieldProcessResult = _fieldProcessor.ProcessRows(
                        rows,
                        request.Cube?.GeneralBusinessIntegratorCubeFields ?? new List<CubeFieldDto>(),
                        connectionType);

                    // From here on the pipeline works on the processor's returned list, not on the
                    // converted rows.
                    processedRows = fieldProcessResult.Rows;
                    formulaErrors.AddRange(fieldProcessResult.Errors);
                }

                // 3. Realizar joins com cubos relacionados (ANTES de filtrar!)
                var joinedRows = processedRows;
                // Without related data, joinedRows stays the same reference as processedRows,
                // which also prevents the second formula pass below.
                if (relatedCubesData != null && relatedCubesData.Count > 0)
                {
                    // Resolver relacionamentos
                    var relationshipsInfo = _relationshipJoiner.ProcessRelationships(
                        request.Cube?.GeneralBusinessIntegratorCubeFields,
                        request.CubesWithRelationship
                    );

                    // If no relationship could be resolved, the rows are left unjoined even though
                    // related data was supplied.
                    if (relationshipsInfo.Count > 0)
                    {
                        _logger.LogInformation(
                            "Realizando join com {RelatedCubeCount} cubos relacionados",
                            relationshipsInfo.Count);

                        // Executar joins
                        joinedRows = _relationshipJoiner.JoinCubeData(
                            processedRows,
                            relatedCubesData,
                            relationshipsInfo
                        );

                        // Logs row counts before and after, since a join can change the number of
                        // rows.
                        _logger.LogInformation(
                            "Join concluído: {BeforeJoin} linhas -> {AfterJoin} linhas",
                            processedRows.Count,
                            joinedRows.Count);
                    }
                }

                // 3.5. Aplicar fórmulas NOVAMENTE após join
                // Isso deve ser feito ANTES do filtro para que campos vindos de cubos
                // relacionados sejam calculados antes de serem filtrados.
                if (!skipFieldProcessing && !ReferenceEquals(joinedRows, processedRows))
                {
                    // The second pass reprocesses every joined row with the same fields and
                    // connection type. It runs only when JoinCubeData returned a different list
                    // instance, which is how the code detects that a join took place.
                    var fieldProcessResult = _fieldProcessor.ProcessRows(
                        joinedRows,
                        request.Cube?.GeneralBusinessIntegratorCubeFields ?? new List<CubeFieldDto>(),
                        connectionType);

                    joinedRows = fieldProcessResult.Rows;
                    formulaErrors = fieldProcessResult.Errors;
                }

                // 4. Aplicar filtros
                var filteredRows = ApplyFilters(
                    joinedRows,
                    request.FilteringData ?? new List<FilterCubeValue>(),
                    request.Cube?.Id);

                // 4.5 Sanitizar valores non numéricos (NaN/Infinity)
                SanitizeInvalidNumbers(filteredRows);

                // Measured before truncation and measure processing, so those costs are excluded
                // from TimeToProcessData.
                var timeToProcessData = (DateTime.UtcNow - processingStart).TotalMilliseconds;

                // 6. Limitar linhas retornadas (performance)
                var limitedRawData = LimitDataForResponse(filteredRows, request);

                // The logged row count is the filtered total, not the possibly truncated count
                // sent back as raw data.
                _logger.LogInformation(
                    "Dados processados: {RowCount} linhas após filtros em {Time}ms, {ErrorCount} erros de fórmula",
                    filteredRows.Count,
                    timeToProcessData,
                    formulaErrors.Count);

                // 7. Processar medidas
                var timeToGetMeasureDataStart = DateTime.UtcNow;
                // Measures are computed from all filtered rows, never from the truncated raw-data
                // list.
                var measureResult = await ProcessMeasuresAsync(request, filteredRows);
                // Also applies to precomputed measures reused from the request, whose category
                // dictionaries are modified in place.
                SanitizeInvalidMeasureNumbers(measureResult.Data);

                var timeToGetMeasureData = (DateTime.UtcNow - timeToGetMeasureDataStart).TotalMilliseconds;

                // 8. Construir resposta
                return BuildResponse(
                    request,
                    limitedRawData,
                    filteredRows.Count,
                    measureResult,
                    formulaErrors,
                    fetchResult,
                    timeToProcessData,
                    timeToGetMeasureData);
            }
            catch (Exception ex)
            {
                // Logs the full exception; the response carries only its message.
                _logger.LogError(ex, "Erro no pipeline de processamento do cubo {CubeId}", request.Cube?.Id);
                // -1 marks a missing cube; FormulaErrors is null when empty, matching what
                // BuildResponse does on success.
                return new CubeProcessResponse
                {
                    CubeId = request.Cube?.Id ?? -1,
                    Success = false,
                    Error = $"Erro no processamento: {ex.Message}",
                    FormulaErrors = formulaErrors.Count > 0 ? formulaErrors : null
                };
            }
        }


        /// <summary>
        /// Aplica os filtros do cubo.
        /// Diferentes filtros usam <c>&&</c>; valores no mesmo filtro usam <c>||</c>.
        /// </summary>
        private List<Dictionary<string, object>> ApplyFilters(
            List<Dictionary<string, object>> rows,
            List<FilterCubeValue> filters,
            int? cubeId)
        {
            // Only filters aimed at this cube apply. For example, with filters for cubes 3 and 7
            // and cube id 3, only cube 3's filter is kept.
            var filtersForCube = filters.Where(f => f.CubeId == cubeId).ToList();

            // With no applicable filters the input list itself is returned, without copying.
            if (filtersForCube.Count == 0)
                return rows;

            return rows.Where(row => RowPassesFilters(row, filtersForCube)).ToList();
        }

        /// <summary>
        /// A row must satisfy every filter (AND), and within one filter any single value may match
        /// (OR). With Region in {North, South} and Status in {Open}, a row with Region "south" and
        /// Status "OPEN" passes, while Region "East" fails.
        /// </summary>
        private bool RowPassesFilters(
            Dictionary<string, object> row,
            List<FilterCubeValue> filters)
        {
            foreach (var filter in filters)
            {
                // A filter with a blank field name is skipped rather than rejecting the row.
                if (string.IsNullOrWhiteSpace(filter.FilterFieldName))
                    continue;

                var fieldName = FieldNormalizer.NormalizeConfigFieldPath(filter.FilterFieldName);
                // The normalized config path is resolved through nested values first, which may
                // yield several values for one path.
                var rowValues = NestedPathNavigator.GetValues(row, fieldName);

                // Fallback: procurar chave normalizada a partir do caminho no row
                if (rowValues == null || rowValues.Count == 0)
                {
                    // First fallback: treat the normalized path as a single flat key in the row.
                    var normalizedName = FieldNormalizer.NormalizeFieldName(fieldName);
                    if (row.TryGetValue(normalizedName, out var directValue))
                        rowValues = ToList(directValue);
                }

                // Fallback: procurar chave normalizada a partir do nome original do filtro
                if (rowValues == null || rowValues.Count == 0)
                {
                    // Second fallback: normalize the filter's original field name and look that
                    // key up directly.
                    var normalizedName = FieldNormalizer.NormalizeFieldName(filter.FilterFieldName);
                    if (row.TryGetValue(normalizedName, out var directValue))
                        rowValues = ToList(directValue);
                }

                // A field that cannot be found in any of the three ways rejects the row.
                if (rowValues == null || rowValues.Count == 0)
                    return false;

                // Filter values are compared by their trimmed string form; null and blank values
                // are dropped.
                var filterValues = filter.FilterValues?
                    .Select(fv => fv.Value?.ToString()?.Trim())
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .ToList() ?? new List<string>();

                // A filter whose values are all blank rejects every row for this cube.
                if (filterValues.Count == 0)
                    return false;

                // Row values are trimmed and matched ignoring case, so a row value " Open "
                // matches a filter value "open"; blank row values never match.
                var hasMatch = rowValues
                    .Select(v => v?.ToString()?.Trim())
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Any(rowValue => filterValues.Any(filterValue =>
                        string.Equals(rowValue, filterValue, StringComparison.OrdinalIgnoreCase)));
                if (!hasMatch)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Strings are wrapped as one item because they are also IEnumerable and would otherwise
        /// split into characters. A null becomes an empty list, which then fails the row.
        /// </summary>
        private List<object> ToList(object? value)
        {
            if (value == null) return new List<object>();
            if (value is string) return new List<object> { value };
            if (value is System.Collections.IEnumerable enumerable)
            {
                var result = new List<object>();
                foreach (var item in enumerable)
                    result.Add(item);
                return result;
            }
            return new List<object> { value };
        }

        private bool ValuesAreEqual(object? value1, object? value2)
        {
            if (value1 == null && value2 == null) return true;
            if (value1 == null || value2 == null) return false;
            var str1 = value1?.ToString()?.Trim() ?? "";
            var str2 = value2?.ToString()?.Trim() ?? "";
            return string.Equals(str1, str2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Limita os dados retornados para evitar problemas de memória e resposta muito grande.
        /// O limite é configurável (CubeProcessor:MaxRawDataRows, padrão 5000 linhas).
        /// </summary>
        private List<Dictionary<string, object>>? LimitDataForResponse(
            List<Dictionary<string, object>> filteredRows,
            CubeProcessRequest request)
        {
            // Falls back to 5000 rows when the configuration key is absent.
            var maxRawDataRows = _configuration.GetValue<int>("CubeProcessor:MaxRawDataRows", 5000);

            // Verificar se deve retornar dados brutos
            var getPreviewData = request.Options?.GetMeasurePreviewData ?? false;
            var doNotSendRawData = request.Options?.DoNotSendCubeRawData ?? false;

            // Raw data is dropped only when both preview and do-not-send are set;
            // DoNotSendCubeRawData alone still returns rows.
            if (getPreviewData && doNotSendRawData)
                return null;

            // Aplicar limite apenas em casos de volume extremo
            if (filteredRows.Count > maxRawDataRows)
            {
                // Keeps the first rows in filtered order. With 7000 filtered rows and the default
                // limit, 5000 are returned, CubeRawDataRowCount is 7000 and BuildResponse marks
                // the data as truncated.
                return filteredRows.Take(maxRawDataRows).ToList();
            }

            // Below the limit the filtered list itself is returned, without copying.
            return filteredRows;
        }

        /// <summary>
        /// Resultado do processamento de medidas
        /// </summary>
        private class MeasureProcessResult
        {
            public List<MeasureDataDto> Data { get; set; } = new();
            public List<ProcessingWarningDto> Warnings { get; set; } = new();
        }

        /// <summary>
        /// Processa medidas do cubo se houver configurações
        /// </summary>
        private async Task<MeasureProcessResult> ProcessMeasuresAsync(
            CubeProcessRequest request,
            List<Dictionary<string, object>> filteredRows)
        {
            // Precomputed measures are reused only when supplied, no filter targets this cube, and
            // their week start day equals the requested one.
            var precomputedMeasures = request.Options?.PrecomputedMeasures;
            var precomputedWeekStartDay = request.Options?.PrecomputedMeasuresWeekStartDay;
            // A missing request week start day is compared as the type's default value.
            var requestedWeekStartDay = request.WeekStartDay ?? default;
            // Uses the same CubeId test as ApplyFilters, so any filter aimed at this cube disables
            // reuse, even one that filtering later ignores for a blank field name.
            var hasFiltersForCube = request.FilteringData?
                .Any(filter => filter.CubeId == request.Cube?.Id) == true;

            if (precomputedMeasures != null &&
                !hasFiltersForCube &&
                precomputedWeekStartDay == requestedWeekStartDay)
            {
                _logger.LogInformation(
                    "Reutilizando {MeasureCount} medidas publicadas do cubo {CubeId}",
                    precomputedMeasures.Count,
                    request.Cube?.Id ?? -1);

                // The request's own list is returned as is, so later sanitizing changes that same
                // list.
                return new MeasureProcessResult
                {
                    Data = precomputedMeasures,
                    Warnings = new List<ProcessingWarningDto>()
                };
            }

            var measureData = new List<MeasureDataDto>();
            var measureWarnings = new List<ProcessingWarningDto>();

            // Without custom variables there is nothing to compute; empty measures and warnings
            // are returned and no processor is created.
            if (request.Cube?.GeneralBusinessConnectorConfigCustomVariables == null ||
                request.Cube.GeneralBusinessConnectorConfigCustomVariables.Count == 0)
            {
                return new MeasureProcessResult { Data = measureData, Warnings = measureWarnings };
            }

            try
            {
                // A new processor is created on each call.
                var measureProcessor = new MeasureProcessor(
                    _loggerFactory.CreateLogger<MeasureProcessor>(),
                    null);

                var getPreviewData = request.Options?.GetMeasurePreviewData ?? false;

                // Passes the original, possibly null WeekStartDay, not the defaulted value used
                // for the reuse check.
                var result = await measureProcessor.ProcessMeasuresAsync(
                    request.Cube.GeneralBusinessConnectorConfigCustomVariables,
                    filteredRows,
                    request.WeekStartDay,
                    getPreviewData);

                // Computed measures are returned sorted by Period in ascending order.
                measureData = result.Data.OrderBy(m => m.Period).ToList();
                measureWarnings = result.Warnings;
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed, so the overall response still reports
                // success, with empty measures and warnings.
                _logger.LogError(ex, "Erro ao processar medidas do cubo {CubeId}", request.Cube?.Id ?? -1);
            }

            return new MeasureProcessResult { Data = measureData, Warnings = measureWarnings };
        }

        private CubeProcessResponse BuildResponse(
            CubeProcessRequest request,
            List<Dictionary<string, object>>? limitedRawData,
            int rawDataRowCount,
            MeasureProcessResult measureResult,
            List<FormulaErrorDto> formulaErrors,
            DataFetchResult fetchResult,
            double timeToProcessData,
            double timeToGetMeasureData)
        {
            return new CubeProcessResponse
            {
                CubeId = request.Cube?.Id ?? -1,
                CubeRawData = limitedRawData,
                CubeRawDataRowCount = rawDataRowCount,
                CubeRawDataTruncated = limitedRawData != null && rawDataRowCount > limitedRawData.Count,
                CubeRawDataFiltered = request.FilteringData?.Any(filter => filter.CubeId == request.Cube?.Id) == true,
                CubeMeasureData = measureResult.Data,
                CubeMeasureWarnings = measureResult.Warnings.Count > 0
                    ? measureResult.Warnings.Take(5000).ToList()
                    : null,
                FormulaErrors = formulaErrors.Count > 0
                    ? formulaErrors.Take(5000).ToList()
                    : null,
                ColumnDefinitions = fetchResult.ColumnDefinitions,
                Success = true,
                TimeToGetData = fetchResult.TimeToGetData,
                TimeToProcessData = timeToProcessData,
                TimeToGetMeasureData = timeToGetMeasureData
            };
        }

        private static ConnectionType? ToConnectionType(int? type)
        {
            // Enum.IsDefined guards the cast, so a numeric type with no ConnectionType member
            // yields null.
            if (!type.HasValue || !Enum.IsDefined(typeof(ConnectionType), type.Value))
                return null;

            return (ConnectionType)type.Value;
        }

        /// <summary>
        /// Zera (null) valores non numéricos (NaN/Infinity) em propriedades de linhas de dados.
        /// Isso evita falhas de serialização JSON de valores calculados com divisão zero.
        /// </summary>
        private void SanitizeInvalidNumbers(List<Dictionary<string, object>> rows)
        {
            // Keys are copied to a list first so values can be replaced while looping over the
            // row.
            foreach (var row in rows)
            {
                foreach (var key in row.Keys.ToList())
                {
                    object? val = row[key];
                    // Only boxed double and float values are checked. For example, a formula value
                    // of 0.0/0.0 is NaN and becomes null, while decimals and integers are left
                    // untouched.
                    if (val is double d)
                    {
                        if (double.IsNaN(d) || double.IsInfinity(d))
                        {
                            row[key] = null;
                            continue;
                        }
                    }

                    // The value is read again before the float check; if the double branch already
                    // nulled it, control has moved on via continue.
                    val = row[key];
                    if (val is float f)
                    {
                        if (float.IsNaN(f) || float.IsInfinity(f))
                        {
                            row[key] = null;
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Remove valores non numéricos (NaN/Infinity) de dicionários de medidas já calculados
        /// </summary>
        private void SanitizeInvalidMeasureNumbers(List<MeasureDataDto> measures)
        {
            // Category values are doubles here, so invalid entries are removed instead of set to
            // null.
            foreach (var measure in measures)
            {
                if (measure.Categories == null)
                    continue;

                foreach (var categoryGroup in measure.Categories)
                {
                    // Keys are snapshotted before entries are removed from the same dictionary. A
                    // category holding {A: 1.5, B: NaN} ends up with only A.
                    foreach (var key in categoryGroup.Value.Keys.ToList())
                    {
                        var value = categoryGroup.Value[key];
                        if (double.IsNaN(value) || double.IsInfinity(value))
                        {
                            categoryGroup.Value.Remove(key);
                        }
                    }
                }
            }
        }
    }
}
