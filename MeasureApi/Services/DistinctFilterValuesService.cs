/*
 * Produces up to 100 distinct value/label pairs, each with an optional group, for one field pair
 * of a cube, reading from either a SQL source or any other data fetcher.
 * GetDistinctFilterValuesAsync validates the request and cleans the field names, then sends
 * database profiles to a SQL path and every other connection type to an in-memory scan of the
 * fetcher's rows. The SQL path first tries to turn the filter blocks into a WHERE wrapper and
 * reads the cache before running a dialect-specific SELECT DISTINCT. On an exception, an empty
 * result or filters it cannot express, it falls back to running the query with a 200-row cap and
 * deduplicating in memory. Filter blocks always mean OR between blocks and AND within a block,
 * date items resolve to a day range through one shared DateFilterResolver, and only the database
 * path reads or writes the cache.
 */
using MeasureApi.Models;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.Database;
using MeasureApi.Services.Processing;
using System.Data;
using System.Text.RegularExpressions;

namespace MeasureApi.Services
{
    /// <summary>
    /// Service for obtaining distinct filter values for dynamic dropdowns
    /// </summary>
    public partial class DistinctFilterValuesService : IDistinctFilterValuesService
    {
        /// <summary>
        /// Consulted only on the non-database path, to get the fetcher for the profile's connection
        /// type.
        /// </summary>
        private readonly IDataFetcherFactory _fetcherFactory;
        /// <summary>
        /// Runs both the pushed-down DISTINCT query and the capped fallback query on the database
        /// path.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        /// <summary>
        /// Applied to fetched rows only when the cube has at least one selected custom field.
        /// </summary>
        private readonly IFieldProcessor _fieldProcessor;
        /// <summary>
        /// Optional; when null every cache read and write is skipped and each request goes straight
        /// to the source.
        /// </summary>
        private readonly ICacheService? _cacheService;
        private readonly ILogger<DistinctFilterValuesService> _logger;
        /// <summary>
        /// Shared by the SQL WHERE builder and the in-memory matcher, so both turn a date item into
        /// the same day range.
        /// </summary>
        private readonly DateFilterResolver _dateFilterResolver;
        /// <summary>
        /// Caps the values returned by every path: the SQL dialects write it into TOP, LIMIT,
        /// ROWNUM or FIRST, and the in-memory loops stop once they hold this many.
        /// </summary>
        private const int MaxResults = 100;
        private const int CacheTtlMs = 1800000; // 30 minutes

        /// <summary>
        /// Only the fetcher factory, database service, field processor and logger are required;
        /// when no resolver is given a new DateFilterResolver is created, so date filters always
        /// have one.
        /// </summary>
        public DistinctFilterValuesService(
            IDataFetcherFactory fetcherFactory,
            IDatabaseService databaseService,
            IFieldProcessor fieldProcessor,
            ILogger<DistinctFilterValuesService> logger,
            ICacheService? cacheService = null,
            DateFilterResolver? dateFilterResolver = null)
        {
            _fetcherFactory = fetcherFactory;
            _databaseService = databaseService;
            _fieldProcessor = fieldProcessor;
            _cacheService = cacheService;
            _logger = logger;
            _dateFilterResolver = dateFilterResolver ?? new DateFilterResolver();
        }

        /// <summary>
        /// Returns an error response for a bad request instead of throwing: every validation
        /// failure and every exception inside the try becomes Success false with a message and the
        /// elapsed milliseconds. The checks run in the order profile, cube, field names, connection
        /// type, so the first missing piece decides the message.
        /// </summary>
        public async Task<GetDistinctFilterValuesResponse> GetDistinctFilterValuesAsync(GetDistinctFilterValuesRequest request)
        {
            var startTime = DateTime.UtcNow;

            try
            {
                if (request.Profile == null)
                {
                    return CreateErrorResponse("Configuração de perfil não fornecida", startTime);
                }

                if (request.Cube == null)
                {
                    return CreateErrorResponse("Configuração de cubo não fornecida", startTime);
                }

                // These checks run on the raw strings, so a whitespace-only name passes here and
                // is rejected further down after trimming and cleaning.
                if (string.IsNullOrEmpty(request.ValueField) || string.IsNullOrEmpty(request.LabelField))
                {
                    return CreateErrorResponse("ValueField e LabelField são obrigatórios", startTime);
                }

                if (!request.Profile.ConnectionType.HasValue)
                {
                    return CreateErrorResponse("Tipo de conexão não informado", startTime);
                }

                var connectionType = request.Profile.ConnectionType.Value;

                // Sanitize field names to prevent SQL injection; other sources keep nested paths ("a>b", "a.b") and spaces
                Func<string, string> sanitize = connectionType == ConnectionType.Database ? SanitizeFieldName : name => name;
                // Trimming happens before cleaning. For a database profile " cod-cliente " becomes
                // "codcliente"; for other sources "Cliente > Nome" keeps its spaces and ">" until
                // the path normalization later.
                var valueField = sanitize(request.ValueField.Trim());
                var labelField = sanitize(request.LabelField.Trim());
                // A blank or whitespace-only GroupField means no grouping. The query builders and
                // cache converters test for null to leave the group column out.
                var groupField = string.IsNullOrWhiteSpace(request.GroupField) ? null : sanitize(request.GroupField.Trim());

                // Catches names that became empty after Trim, and names made only of characters
                // the database cleaner drops; for example "--" becomes an empty string.
                if (string.IsNullOrEmpty(valueField) || string.IsNullOrEmpty(labelField))
                {
                    return CreateErrorResponse("Nomes de campos inválidos após sanitização", startTime);
                }

                _logger.LogInformation(
                    "Buscando valores distintos - Tipo: {ConnectionType}, ValueField: {ValueField}, LabelField: {LabelField}, GroupField: {GroupField}",
                    connectionType, valueField, labelField, groupField ?? "(none)");

                // Each branch returns at most MaxResults entries.
                List<DistinctFilterValue> distinctValues;

                // Handle Database vs other data sources differently
                if (connectionType == ConnectionType.Database)
                {
                    distinctValues = await GetDistinctValuesFromDatabaseAsync(request, valueField, labelField, groupField);
                }
                else
                {
                    distinctValues = await GetDistinctValuesFromOtherSourcesAsync(request, valueField, labelField, groupField);
                }

                // Measured from the same startTime as the error responses, so success and failure
                // report comparable times.
                var executionTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

                _logger.LogInformation("Valores distintos obtidos: {Count} valores em {Time}ms", distinctValues.Count, executionTime);

                return new GetDistinctFilterValuesResponse
                {
                    Success = true,
                    Data = distinctValues,
                    ExecutionTimeMs = executionTime
                };
            }
            catch (Exception ex)
            {
                // Exceptions from either path end here and do not reach the caller. This includes
                // the ArgumentException thrown for missing database settings and the
                // NotSupportedException thrown for an unknown connection type.
                _logger.LogError(ex, "Erro ao obter valores distintos");
                return CreateErrorResponse($"Erro interno: {ex.Message}", startTime);
            }
        }

        /// <summary>
        /// SQL path. Results are tried in order: cache, then the pushed-down DISTINCT, then the
        /// in-memory fallback, and the first that yields values wins. A non-empty DISTINCT result
        /// or any fallback result is stored under one cache key.
        /// </summary>
        private async Task<List<DistinctFilterValue>> GetDistinctValuesFromDatabaseAsync(
            GetDistinctFilterValuesRequest request,
            string valueField,
            string labelField,
            string? groupField = null)
        {
            // These throws are caught by GetDistinctFilterValuesAsync and turned into an error
            // response.
            if (request.Cube?.Query == null)
            {
                throw new ArgumentException("Query SQL não fornecida no cubo");
            }

            if (request.Profile?.DbConnectionSettings == null)
            {
                throw new ArgumentException("Configurações de banco de dados não encontradas");
            }

            // Get base query from cube
            string originalQuery = request.Cube.Query.TrimEnd(';', ' ');
            // originalQuery stays free of the filter wrapper so the fallback can rerun it
            // unfiltered when filters must be matched in memory. Trailing semicolons and spaces
            // were cut so the query can sit inside a subquery: "SELECT * FROM t; " becomes "SELECT
            // * FROM t".
            string baseQuery = originalQuery;
            // Set when at least one filter item cannot be written as SQL; the DISTINCT query is
            // then skipped and all filtering happens row by row in the fallback.
            bool requiresInMemoryFiltering = false;

            // Add DataFilters if passed
            if (request.DataFilters != null && request.DataFilters.Count > 0)
            {
                // TryBuildWhereClause is all or nothing: a single unsupported item makes it return
                // false, and none of the filters are pushed into SQL.
                if (TryBuildWhereClause(request.DataFilters, request.Profile.DbConnectionSettings?.DatabaseType, out var whereClause))
                {
                    // No leading "_": Firebird rejects such an alias. The CTEs stay in front of the wrapper, and
                    // SQL Server, which rejects an ORDER BY in a derived table without TOP or OFFSET, loses it.
                    var (ctes, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(baseQuery);
                    // When the outer query has TOP or OFFSET, its ORDER BY is kept. SQL Server
                    // accepts it in a derived table in that case, and it decides which rows TOP or
                    // OFFSET keep.
                    if (request.Profile.DbConnectionSettings?.DatabaseType == DatabaseType.SQLServer &&
                        !DatabaseQueryHelpers.HasTopAtDepthZero(mainQuery) && !DatabaseQueryHelpers.HasOffsetAtDepthZero(mainQuery))
                    {
                        mainQuery = DatabaseQueryHelpers.StripOrderBy(mainQuery);
                    }
                    // With filter X, "WITH c AS (...) SELECT a FROM c" becomes "WITH c AS (...)
                    // SELECT * FROM (SELECT a FROM c) filtered_for_distinct WHERE (X)". TrimStart
                    // drops the leading space left when there are no CTEs.
                    baseQuery = $"{ctes} SELECT * FROM ({mainQuery}) filtered_for_distinct WHERE {whereClause}".TrimStart();
                }
                else
                {
                    requiresInMemoryFiltering = true;
                    _logger.LogInformation("Filtro não representável com segurança em SQL; usando processamento em memória");
                }
            }

            var dbSettings = request.Profile.DbConnectionSettings;
            var dbType = dbSettings.DatabaseType;

            // Check cache first
            var cacheKey = GenerateDistinctValuesCacheKey(request, valueField, labelField, groupField);
            // Decides whether cached rows carry a third "group" column, so reading and writing use
            // the same layout.
            var hasGroup = groupField != null;
            // A cache hit returns before any SQL runs, whether the stored rows came from the
            // DISTINCT query or from the fallback.
            if (_cacheService != null)
            {
                var cachedResult = await _cacheService.GetAsync(cacheKey, CacheTtlMs);
                if (cachedResult != null)
                {
                    _logger.LogDebug("Valores distintos recuperados do cache: {CacheKey}", cacheKey);
                    return ConvertDataFetchResultToDistinctValues(cachedResult, hasGroup);
                }
            }

            // Execute DISTINCT query directly on database
            List<DistinctFilterValue> distinctValues;
            // Any exception here, including a failed query or missing value/label columns, is
            // logged as a warning, and control falls through to the fallback.
            try
            {
                // null means the push-down was skipped because the filters must run in memory.
                distinctValues = requiresInMemoryFiltering
                    ? null
                    : await TryExecuteDistinctQueryAsync(baseQuery, valueField, labelField, dbType, dbSettings, groupField);

                // An empty DISTINCT result is neither cached nor returned; it also goes on to the
                // fallback, which matches columns by the source's own names.
                if (distinctValues != null && distinctValues.Count > 0)
                {
                    if (_cacheService != null)
                    {
                        var resultToCache = ConvertDistinctValuesToDataFetchResult(distinctValues, hasGroup);
                        await _cacheService.SetAsync(cacheKey, resultToCache, CacheTtlMs);
                        _logger.LogDebug("Valores distintos salvos no cache: {CacheKey}", cacheKey);
                    }

                    return distinctValues;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Falha ao executar DISTINCT via SQL, tentando processamento em memória");
            }

            // Fallback: Process in memory for complex queries
            _logger.LogInformation("Usando processamento em memória para query complexa");
            // When filters need memory matching, the unfiltered original query runs and the filter
            // blocks are passed along. Otherwise the already wrapped query runs with no further
            // filtering.
            distinctValues = await GetDistinctValuesFromComplexQueryAsync(
                requiresInMemoryFiltering ? originalQuery : baseQuery,
                valueField,
                labelField,
                dbSettings,
                groupField,
                requiresInMemoryFiltering ? request.DataFilters : null);

            // Cache the result
            if (_cacheService != null)
            {
                // The fallback result is cached even when empty, so later identical requests get
                // the empty list from the cache.
                var resultToCache = ConvertDistinctValuesToDataFetchResult(distinctValues, hasGroup);
                await _cacheService.SetAsync(cacheKey, resultToCache, CacheTtlMs);
                _logger.LogDebug("Valores distintos (fallback) salvos no cache: {CacheKey}", cacheKey);
            }

            return distinctValues;
        }

        /// <summary>
        /// Builds and runs the dialect-specific DISTINCT query, then maps its value, label and
        /// optional group columns. A failed query or missing columns throws, so the caller falls
        /// back.
        /// </summary>
        private async Task<List<DistinctFilterValue>> TryExecuteDistinctQueryAsync(
            string baseQuery,
            string valueField,
            string labelField,
            DatabaseType? dbType,
            DbConnectionSettings dbSettings,
            string? groupField = null)
        {
            // Build DISTINCT query based on database type
            string distinctQuery = BuildDistinctQuery(baseQuery, valueField, labelField, dbType, groupField);

            _logger.LogDebug("Executando query DISTINCT: {Query}", distinctQuery);

            // Execute query
            var result = await _databaseService.ExecuteQueryAsync(
                dbSettings,
                distinctQuery
            );

            if (!result.Success)
            {
                throw new Exception(result.Error ?? "Erro ao executar query DISTINCT");
            }

            // Convert results to DistinctFilterValue
            var distinctValues = new List<DistinctFilterValue>();

            // Find column indices (Oracle and SAP HANA return unquoted aliases in upper case)
            int valueIndex = result.Fields.FindIndex(f => string.Equals(f, "value", StringComparison.OrdinalIgnoreCase));
            int labelIndex = result.Fields.FindIndex(f => string.Equals(f, "label", StringComparison.OrdinalIgnoreCase));
            // When no column named "group" is found the index is -1, and Group stays null on every
            // value.
            int groupIndex = groupField != null ? result.Fields.IndexOf("group") : -1;

            if (valueIndex < 0 || labelIndex < 0)
            {
                throw new Exception("Campos 'value' ou 'label' não encontrados no resultado");
            }

            foreach (var row in result.Rows)
            {
                // Rows too short to hold both columns are skipped instead of throwing.
                if (row.Count > Math.Max(valueIndex, labelIndex))
                {
                    // Value keeps the raw database object, so numbers and dates reach the caller
                    // with their own type. Only Label and Group become text, and a null label
                    // becomes an empty string.
                    var distinctValue = new DistinctFilterValue
                    {
                        Value = row[valueIndex],
                        Label = row[labelIndex]?.ToString() ?? string.Empty
                    };
                    if (groupIndex >= 0 && row.Count > groupIndex)
                    {
                        distinctValue.Group = row[groupIndex]?.ToString();
                    }
                    distinctValues.Add(distinctValue);
                }
            }

            return distinctValues;
        }

        private string BuildDistinctQuery(string baseQuery, string valueField, string labelField, DatabaseType? dbType, string? groupField = null)
        {
            // Extract CTEs from baseQuery so the outer wrapper can see them
            var (ctes, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(baseQuery);

            // Remove ORDER BY from main query as it's invalid in a subquery context
            mainQuery = DatabaseQueryHelpers.StripOrderBy(mainQuery);

            // A null or unlisted database type takes the default arm: double-quoted names and
            // LIMIT. PostgreSQL and SAP HANA share that form, and MySQL only swaps the quote for a
            // backtick.
            return dbType switch
            {
                DatabaseType.SQLServer => BuildSqlServerDistinctQuery(ctes, mainQuery, valueField, labelField, groupField),
                DatabaseType.PostgreSQL => BuildStandardDistinctQuery(ctes, mainQuery, valueField, labelField, groupField),
                DatabaseType.MySQL => BuildStandardDistinctQuery(ctes, mainQuery, valueField, labelField, groupField, "`"),
                DatabaseType.OracleDB => BuildOracleDistinctQuery(ctes, mainQuery, valueField, labelField, groupField),
                DatabaseType.Firebird => BuildFirebirdDistinctQuery(ctes, mainQuery, valueField, labelField, groupField),
                DatabaseType.SAPHANA => BuildStandardDistinctQuery(ctes, mainQuery, valueField, labelField, groupField),
                // The server behind ODBC is unknown: "x" is a string literal on MySQL, so names stay unquoted.
                DatabaseType.Odbc => BuildStandardDistinctQuery(ctes, mainQuery, valueField, labelField, groupField, ""),
                _ => BuildStandardDistinctQuery(ctes, mainQuery, valueField, labelField, groupField)
            };
        }

        /// <summary>
        /// With value "cod" and label "nome" this yields SELECT DISTINCT TOP 100 [cod] AS value,
        /// [nome] AS label FROM (...) AS _sub_query_for_distinct.
        /// </summary>
        private string BuildSqlServerDistinctQuery(string ctes, string mainQuery, string valueField, string labelField, string? groupField = null)
        {
            // SQL Server doesn't allow ORDER BY in subqueries without TOP, so we need to handle this
            var groupFieldSelect = groupField != null ? $", [{groupField}] AS [group]" : string.Empty;
            var query = $@"SELECT DISTINCT TOP {MaxResults} [{valueField}] AS value, [{labelField}] AS label{groupFieldSelect} FROM ({mainQuery}) AS _sub_query_for_distinct";
            
            // Every builder places CTEs the same way: the WITH text, a space, then the DISTINCT
            // statement.
            if (!string.IsNullOrEmpty(ctes))
            {
                return $"{ctes} {query}";
            }
            return query;
        }

        /// <summary>
        /// quote defaults to a double quote; MySQL passes a backtick and ODBC an empty string. With
        /// value "cod" and label "nome", ODBC yields SELECT DISTINCT cod AS value, nome AS label
        /// FROM (...) AS _sub_query_for_distinct LIMIT 100.
        /// </summary>
        private string BuildStandardDistinctQuery(string ctes, string mainQuery, string valueField, string labelField, string? groupField = null, string quote = "\"")
        {
            // GROUP is reserved, so its alias is quoted even behind ODBC: "group" is an alias on MySQL too.
            var groupFieldSelect = groupField != null ? $", {quote}{groupField}{quote} AS {(quote == "" ? "\"group\"" : $"{quote}group{quote}")}" : string.Empty;
            // LIMIT follows the DISTINCT over the derived table, so the cap counts distinct pairs
            // rather than source rows.
            var query = $@"SELECT DISTINCT {quote}{valueField}{quote} AS value, {quote}{labelField}{quote} AS label{groupFieldSelect} FROM ({mainQuery}) AS _sub_query_for_distinct LIMIT {MaxResults}";
            
            if (!string.IsNullOrEmpty(ctes))
            {
                return $"{ctes} {query}";
            }
            return query;
        }

        /// <summary>
        /// Field names stay unquoted, so the database resolves them by its own case rules; only the
        /// "group" alias is quoted, because the word is reserved.
        /// </summary>
        private string BuildOracleDistinctQuery(string ctes, string mainQuery, string valueField, string labelField, string? groupField = null)
        {
            // Oracle limits rows through ROWNUM in an outer query; an unquoted alias may not start with "_"
            var groupFieldSelect = groupField != null ? $", {groupField} AS \"group\"" : string.Empty;
            var groupFieldSelectOuter = groupField != null ? ", \"group\"" : string.Empty;
            // DISTINCT runs in the inner SELECT and ROWNUM filters the outer one, so the cap of
            // 100 counts distinct pairs. With ROWNUM in the same SELECT, the rows would be cut
            // before deduplication.
            var query = $@"SELECT value, label{groupFieldSelectOuter} FROM (SELECT DISTINCT {valueField} AS value, {labelField} AS label{groupFieldSelect} FROM ({mainQuery}) sub_query_for_distinct) WHERE ROWNUM <= {MaxResults}";
            
            if (!string.IsNullOrEmpty(ctes))
            {
                return $"{ctes} {query}";
            }
            return query;
        }

        /// <summary>
        /// Names stay unquoted except the three aliases. With value "cod" and label "nome" this
        /// yields SELECT FIRST 100 DISTINCT cod AS "value", nome AS "label" FROM (...) AS
        /// sub_query_for_distinct.
        /// </summary>
        private string BuildFirebirdDistinctQuery(string ctes, string mainQuery, string valueField, string labelField, string? groupField = null)
        {
            // Firebird doesn't allow ORDER BY in subqueries
            var groupFieldSelect = groupField != null ? $", {groupField} AS \"group\"" : string.Empty;
            // FIRST comes before DISTINCT; VALUE is reserved and an alias may not start with "_".
            var query = $@"SELECT FIRST {MaxResults} DISTINCT {valueField} AS ""value"", {labelField} AS ""label""{groupFieldSelect} FROM ({mainQuery}) AS sub_query_for_distinct";
            
            if (!string.IsNullOrEmpty(ctes))
            {
                return $"{ctes} {query}";
            }
            return query;
        }

        /// <summary>
        /// Non-database path. The connection's fetcher loads the whole cube and optional custom
        /// fields are applied. Rows are then filtered with MatchesDataFilters and scanned for
        /// distinct values along field paths that may be nested.
        /// </summary>
        private async Task<List<DistinctFilterValue>> GetDistinctValuesFromOtherSourcesAsync(
            GetDistinctFilterValuesRequest request,
            string valueField,
            string labelField,
            string? groupField = null)
        {
            // Both null-forgiving operators rely on GetDistinctFilterValuesAsync having already
            // rejected a missing profile or connection type.
            var connectionType = request.Profile!.ConnectionType!.Value;

            // Get appropriate data fetcher
            var fetcher = _fetcherFactory.GetFetcher(connectionType);
            // The NotSupportedException is reported by the entry method as an error response.
            if (fetcher == null)
            {
                throw new NotSupportedException($"Tipo de conexão não suportado: {connectionType}");
            }

            // Create request for data fetcher
            var dataFetchRequest = new CubeProcessRequest
            {
                Cube = request.Cube!,
                Profile = request.Profile,
                Options = new ProcessingOptions
                {
                    GetMeasurePreviewData = false, // Don't need preview data
                    DoNotSendCubeRawData = false,
                    ForceRefresh = false,
                    DbPath = request.DbPath,
                    GoogleSheetsTokens = request.GoogleSheetsCredential?.Credential
                }
            };

            // The fetch request carries the cube and profile unchanged, with preview data off and
            // ForceRefresh off. The request's DbPath and Google Sheets credential are passed
            // through.
            var fetchResult = await fetcher.FetchAsync(dataFetchRequest);

            // A failed fetch throws with the fetcher's error text, or with a generic message when
            // none is set.
            if (!fetchResult.Success)
            {
                throw new Exception(fetchResult.Error ?? "Erro ao buscar dados");
            }

            // Convert rows to dictionaries
            var rows = FieldNormalizer.ConvertRowsToDictionaries(
                fetchResult.Fields,
                fetchResult.Rows);

            // Apply custom fields if available
            if (request.Cube?.GeneralBusinessIntegratorCubeFields?.Any(f => f.IsSelected) == true)
            {
                // The connection type comes from the cube's Type when that maps to a defined
                // ConnectionType, otherwise from the profile. The processor's rows replace the
                // fetched ones before filtering, so filters see the processed rows.
                rows = _fieldProcessor.ProcessRows(
                    rows,
                    request.Cube.GeneralBusinessIntegratorCubeFields,
                    ToConnectionType(request.Cube.Type) ?? request.Profile?.ConnectionType
                ).Rows;
            }

            // Normalize field names (convert '>' to '.', remove spaces)
            var normalizedValueField = valueField.Contains('>') ? valueField.Replace(">", ".").Replace(" ", "") : valueField;
            // Paths written with ">" become dotted with all spaces removed, so "Cliente > Nome"
            // becomes "Cliente.Nome". Names without ">" are kept as they are here.
            var normalizedLabelField = labelField.Contains('>') ? labelField.Replace(">", ".").Replace(" ", "") : labelField;

            // Apply normalization rules
            if (!normalizedValueField.Contains('.'))
            {
                // Only names without a dot go through FieldNormalizer.NormalizeFieldName, so
                // dotted paths reach NestedPathNavigator with their segments untouched.
                normalizedValueField = FieldNormalizer.NormalizeFieldName(normalizedValueField);
            }
            if (!normalizedLabelField.Contains('.'))
            {
                normalizedLabelField = FieldNormalizer.NormalizeFieldName(normalizedLabelField);
            }

            string? normalizedGroupField = null;
            if (groupField != null)
            {
                // The group field follows the same two rules as value and label.
                normalizedGroupField = groupField.Contains('>') ? groupField.Replace(">", ".").Replace(" ", "") : groupField;
                if (!normalizedGroupField.Contains('.'))
                {
                    normalizedGroupField = FieldNormalizer.NormalizeFieldName(normalizedGroupField);
                }
            }

            // Filter rows by DataFilters if provided
            if (request.DataFilters != null && request.DataFilters.Count > 0)
            {
                // Filtering happens before the scan, so the cap of 100 counts only matching rows.
                rows = rows.Where(row => MatchesDataFilters(row, request.DataFilters)).ToList();
            }

            // Extract distinct values
            var distinctValues = new List<DistinctFilterValue>();
            // Compared ignoring case: "SP" and "sp" count as one value, and the first one seen
            // keeps its casing and label.
            var seenValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                // A path may yield several values for one row, and each entry becomes a separate
                // candidate.
                var valueList = NestedPathNavigator.GetValues(row, normalizedValueField);
                var labelList = NestedPathNavigator.GetValues(row, normalizedLabelField);
                var groupValueList = normalizedGroupField != null ? NestedPathNavigator.GetValues(row, normalizedGroupField) : null;

                // When the path lookup finds nothing but the exact key is present with a null
                // value, the row contributes one null entry instead of being skipped, so a null
                // option can still appear.
                if (valueList.Count == 0 && row.TryGetValue(normalizedValueField, out var exactValue) && exactValue == null)
                {
                    valueList = new List<object?> { null };
                }

                // Same treatment for a label key that exists with a null value.
                if (labelList.Count == 0 && row.TryGetValue(normalizedLabelField, out var exactLabel) && exactLabel == null)
                {
                    labelList = new List<object?> { null };
                }

                // A row with no value or no label at all adds nothing.
                if (valueList.Count == 0 || labelList.Count == 0)
                {
                    continue;
                }

                for (int i = 0; i < valueList.Count; i++)
                {
                    var valueObj = valueList[i];
                    // Values and labels are paired by position, and the first label is reused when
                    // the label list is shorter. Values [1, 2, 3] with labels ["a"] give the
                    // labels "a", "a", "a".
                    var labelObj = i < labelList.Count ? labelList[i] : (labelList.Count > 0 ? labelList[0] : valueObj);

                    var label = labelObj?.ToString() ?? string.Empty;
                    // valueStr is only the dedupe key; the object itself is what goes into Value.
                    var valueStr = valueObj?.ToString() ?? string.Empty;

                    if (valueObj == null)
                    {
                        // All nulls share this key, so at most one null option is added. Its
                        // leading control character keeps it apart from a real text value "NULL".
                        valueStr = "\u0001NULL";
                    }
                    else if (string.IsNullOrWhiteSpace(valueStr))
                    {
                        // Non-null values whose text is empty or whitespace are dropped.
                        continue;
                    }

                    // Deduplicate
                    if (!seenValues.Contains(valueStr))
                    {
                        seenValues.Add(valueStr);
                        
                        string? groupValue = null;
                        if (groupValueList != null)
                        {
                            // The group is picked by the same positional rule, and is null when
                            // the group path yields nothing.
                            var groupObj = i < groupValueList.Count ? groupValueList[i] : (groupValueList.Count > 0 ? groupValueList[0] : null);
                            groupValue = groupObj?.ToString();
                        }

                        distinctValues.Add(new DistinctFilterValue
                        {
                            Value = valueObj,
                            Label = label,
                            Group = groupValue
                        });

                        // Limit results
                        if (distinctValues.Count >= MaxResults)
                        {
                            // This break leaves only the inner loop; the check below stops the row
                            // loop as well.
                            break;
                        }
                    }
                }

                if (distinctValues.Count >= MaxResults)
                {
                    break;
                }
            }

            return distinctValues;
        }

        /// <summary>
        /// Normalizes a value to always be a List, whether it's a single value or already a list
        /// </summary>
        private List<object?> ToList(object? value)
        {
            if (value == null)
                return new List<object?>();
            
            if (value is string)
                return new List<object?> { value };
            
            // Check if it's already a list/array
            if (value is System.Collections.IEnumerable enumerable && !(value is string))
            {
                var list = new List<object?>();
                foreach (var item in enumerable)
                {
                    list.Add(item);
                }
                return list;
            }
            
            // Single value, wrap in list
            return new List<object?> { value };
        }

        /// <summary>
        /// Fallback for the SQL path. It runs the query without ORDER BY and with a 200-row cap,
        /// then finds the value, label and group columns by name. It can apply filter blocks to
        /// each row and keeps the first 100 distinct values in row order.
        /// </summary>
        private async Task<List<DistinctFilterValue>> GetDistinctValuesFromComplexQueryAsync(
            string baseQuery,
            string valueField,
            string labelField,
            DbConnectionSettings dbSettings,
            string? groupField = null,
            List<DistinctFilterConditionBlock>? inMemoryFilters = null)
        {
            // Extract CTEs from baseQuery so the outer wrapper can see them
            var (ctes, mainQuery) = DatabaseQueryHelpers.SplitCTEAndMainQuery(baseQuery);
            // ORDER BY is removed before the cap is added, and each Apply...Limit method then
            // decides whether to add its own ordering.
            mainQuery = DatabaseQueryHelpers.StripOrderBy(mainQuery);

            // Execute the original query with a safety limit
            var limitedQuery = ApplyLimitToQuery(mainQuery, dbSettings.DatabaseType);
            // CTEs go back in front only after the cap is applied, so the limit logic sees only
            // the main SELECT.
            var finalQuery = string.IsNullOrEmpty(ctes) ? limitedQuery : $"{ctes} {limitedQuery}";

            _logger.LogDebug("Executando query limitada (sem ORDER BY) para processamento em memória: {Query}", finalQuery);

            // The cap of 200 is set both in the SQL text and as limitDataCount. Values past the
            // first 200 rows are therefore not seen, and fewer than 100 may come back when values
            // repeat.
            var result = await _databaseService.ExecuteQueryAsync(
                dbSettings,
                finalQuery,
                queryReplacements: null,
                limitDataCount: 200 // Safety limit for memory processing
            );

            if (!result.Success)
            {
                throw new Exception(result.Error ?? "Erro ao executar query original");
            }

            // Find column indices (case-insensitive search)
            int valueFieldIndex = result.Fields.FindIndex(f =>
                string.Equals(f, valueField, StringComparison.OrdinalIgnoreCase) ||
                f.Contains($"AS {valueField}", StringComparison.OrdinalIgnoreCase) ||
                f.Contains($"AS [{valueField}]", StringComparison.OrdinalIgnoreCase) ||
                f.Contains($"AS \"{valueField}\"", StringComparison.OrdinalIgnoreCase));

            // A column matches by exact name ignoring case, or when its reported name contains "AS
            // name", "AS [name]" or "AS \"name\"". With label field "nome", a column reported as
            // "c.nm AS nome" matches.
            int labelFieldIndex = result.Fields.FindIndex(f =>
                string.Equals(f, labelField, StringComparison.OrdinalIgnoreCase) ||
                f.Contains($"AS {labelField}", StringComparison.OrdinalIgnoreCase) ||
                f.Contains($"AS [{labelField}]", StringComparison.OrdinalIgnoreCase) ||
                f.Contains($"AS \"{labelField}\"", StringComparison.OrdinalIgnoreCase));

            // If field names don't match directly, try simple field name matching
            if (valueFieldIndex < 0)
            {
                valueFieldIndex = result.Fields.FindIndex(f =>
                    string.Equals(f, valueField, StringComparison.OrdinalIgnoreCase));
            }

            if (labelFieldIndex < 0)
            {
                labelFieldIndex = result.Fields.FindIndex(f =>
                    string.Equals(f, labelField, StringComparison.OrdinalIgnoreCase));
            }

            // Unlike the DISTINCT path, the names searched here are the cleaned request names, not
            // "value" and "label", because this query returns the source's own columns.
            if (valueFieldIndex < 0 || labelFieldIndex < 0)
            {
                throw new Exception($"Campos '{valueField}' ou '{labelField}' não encontrados no resultado da query");
            }

            int groupFieldIndex = -1;
            if (groupField != null)
            {
                // Without a matching group column the index stays -1 and every Group is null.
                groupFieldIndex = result.Fields.FindIndex(f => string.Equals(f, groupField, StringComparison.OrdinalIgnoreCase));
            }

            // Extract distinct values from results
            var distinctValues = new List<DistinctFilterValue>();
            // Uses the default case-sensitive comparer, so "SP" and "sp" are separate values here.
            // Null and empty both map to the key "", so only the first of them is kept.
            var seenValues = new HashSet<string>();

            foreach (var row in result.Rows)
            {
                // Apply in-memory filters if provided
                if (inMemoryFilters != null && inMemoryFilters.Count > 0)
                {
                    // Each row becomes a one-row dictionary so MatchesDataFilters can look fields
                    // up by name, as on the non-database path.
                    var normalizedRow = FieldNormalizer.ConvertRowsToDictionaries(result.Fields, new List<List<object?>> { row })[0];
                    // Rows are filtered here only when the SQL push-down was impossible; otherwise
                    // inMemoryFilters is null and every row is considered.
                    if (!MatchesDataFilters(normalizedRow, inMemoryFilters))
                    {
                        continue;
                    }
                }

                // Rows too short for the value or label column are skipped.
                if (row.Count > Math.Max(valueFieldIndex, labelFieldIndex))
                {
                    var valueObj = row[valueFieldIndex];
                    var label = row[labelFieldIndex]?.ToString() ?? string.Empty;
                    var valueStr = valueObj?.ToString() ?? string.Empty;

                    // Deduplicate
                    if (!seenValues.Contains(valueStr))
                    {
                        seenValues.Add(valueStr);

                        var distinctValue = new DistinctFilterValue
                        {
                            Value = valueObj,
                            Label = label
                        };
                        if (groupFieldIndex >= 0 && row.Count > groupFieldIndex)
                        {
                            distinctValue.Group = row[groupFieldIndex]?.ToString();
                        }
                        distinctValues.Add(distinctValue);

                        // Limit results
                        if (distinctValues.Count >= MaxResults)
                        {
                            // With a single loop, this break ends the whole scan.
                            break;
                        }
                    }
                }
            }

            return distinctValues;
        }

        private string RemoveOrderByFromQuery(string query)
        {
            return DatabaseQueryHelpers.StripOrderBy(query);
        }

        /// <summary>
        /// Adds a 200-row cap in the syntax of the database type; MySQL, ODBC and unknown types
        /// take the LIMIT form. Trailing semicolons are removed so text can be appended at the end.
        /// </summary>
        private string ApplyLimitToQuery(string query, DatabaseType? dbType)
        {
            // Remove any existing trailing semicolon
            query = query.Trim().TrimEnd(';');

            return dbType switch
            {
                DatabaseType.SQLServer => ApplySqlServerLimit(query),
                DatabaseType.PostgreSQL => ApplyStandardLimit(query),
                DatabaseType.OracleDB => ApplyOracleLimit(query),
                DatabaseType.Firebird => ApplyFirebirdLimit(query),
                DatabaseType.SAPHANA => ApplySapHanaLimit(query),
                _ => ApplyStandardLimit(query)
            };
        }

        /// <summary>
        /// Any "TOP n" already in the text leaves the query as it is. Otherwise TOP 200 is inserted
        /// after the first SELECT, and ORDER BY 1 is appended when the query has no ORDER BY,
        /// ordering by the first column.
        /// </summary>
        private string ApplySqlServerLimit(string query)
        {
            // Check if query already has TOP
            if (Regex.IsMatch(query, @"\bTOP\s+\d+", RegexOptions.IgnoreCase))
            {
                return query;
            }

            // Check if query has ORDER BY
            if (Regex.IsMatch(query, @"\bORDER\s+BY\b", RegexOptions.IgnoreCase))
            {
                // Add TOP N to the main SELECT (after any DISTINCT)
                return DatabaseQueryHelpers.AddTopAfterFirstSelect(query, 200);
            }

            // Without ORDER BY: add TOP and ORDER BY 1
            return DatabaseQueryHelpers.AddTopAfterFirstSelect(query, 200) + " ORDER BY 1";
        }

        private string ApplyStandardLimit(string query)
        {
            // Check if query already has LIMIT
            if (Regex.IsMatch(query, @"\bLIMIT\s+\d+", RegexOptions.IgnoreCase))
            {
                return query;
            }

            // Add ORDER BY if not present (required for stable results with LIMIT)
            if (!Regex.IsMatch(query, @"\bORDER\s+BY\b", RegexOptions.IgnoreCase))
            {
                // Without an ORDER BY, ORDER BY 1 is added before the cap, so the rows kept are
                // fixed by the first column. "SELECT a, b FROM t" becomes "SELECT a, b FROM t
                // ORDER BY 1 LIMIT 200".
                query += " ORDER BY 1";
            }

            return $"{query} LIMIT {200}";
        }

        /// <summary>
        /// Any ROWNUM in the text counts as an existing cap. Otherwise the query is wrapped:
        /// "SELECT a FROM t" becomes "SELECT * FROM (SELECT a FROM t) WHERE ROWNUM &lt;= 200".
        /// </summary>
        private string ApplyOracleLimit(string query)
        {
            // Check if query already has ROWNUM
            if (Regex.IsMatch(query, @"\bROWNUM\b", RegexOptions.IgnoreCase))
            {
                return query;
            }

            // Oracle uses ROWNUM in WHERE clause
            // Wrap the query with ROWNUM limit
            return $"SELECT * FROM ({query}) WHERE ROWNUM <= {200}";
        }

        /// <summary>
        /// An existing "FIRST n" is kept; otherwise FIRST 200 with a skip of 0 is placed after the
        /// first SELECT.
        /// </summary>
        private string ApplyFirebirdLimit(string query)
        {
            // Check if query already has FIRST
            if (Regex.IsMatch(query, @"\bFIRST\s+\d+", RegexOptions.IgnoreCase))
            {
                return query;
            }

            // Firebird uses FIRST after the main SELECT
            return DatabaseQueryHelpers.AddFirstSkipAfterFirstSelect(query, 200, 0);
        }

        /// <summary>
        /// Appends LIMIT 200 without adding an ORDER BY, unlike the standard form. A query that
        /// already contains "LIMIT n" is unchanged.
        /// </summary>
        private string ApplySapHanaLimit(string query)
        {
            // Check if query already has LIMIT
            if (Regex.IsMatch(query, @"\bLIMIT\s+\d+", RegexOptions.IgnoreCase))
            {
                return query;
            }

            // SAP HANA uses LIMIT at the end
            return $"{query} LIMIT {200}";
        }


        /// <summary>
        /// Keeps letters, digits and underscores, using char.IsLetterOrDigit so accented letters
        /// stay. "nome_cliente" is kept whole, "cliente.nome" becomes "clientenome" and "Nome
        /// Cliente" becomes "NomeCliente".
        /// </summary>
        private string SanitizeFieldName(string fieldName)
        {
            // Remove any characters that aren't alphanumeric or underscore
            // This prevents SQL injection through field names
            return new string(fieldName.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        }

        /// <summary>
        /// Every input that changes the SQL or where it runs goes into the key. That covers
        /// database type, name, host and port, the cube query, the three cleaned field names, the
        /// profile and cube ids, and the filter blocks.
        /// </summary>
        private string GenerateDistinctValuesCacheKey(GetDistinctFilterValuesRequest request, string valueField, string labelField, string? groupField = null)
        {
            return CacheKeyGenerator.GenerateKey(new object?[] {
                "distinct-filter-values",
                "Database", // Fixed identifier
                request.Profile?.DbConnectionSettings?.DatabaseType?.ToString(),
                request.Profile?.DbConnectionSettings?.GetDatabaseName(),
                request.Profile?.DbConnectionSettings?.Host,
                request.Profile?.DbConnectionSettings?.Port,
                request.Cube?.Query,
                valueField,
                labelField,
                groupField,
                request.Profile?.Id,
                request.Cube?.Id,
                request.DataFilters
            });
        }

        /// <summary>
        /// Reverses ConvertDistinctValuesToDataFetchResult by finding columns by the exact names
        /// "value", "label" and, when hasGroup, "group". A cached entry without value or label
        /// yields an empty list, which the caller returns without querying the database.
        /// </summary>
        private List<DistinctFilterValue> ConvertDataFetchResultToDistinctValues(DataFetchResult cachedResult, bool hasGroup = false)
        {
            var distinctValues = new List<DistinctFilterValue>();
            
            // Find column indices
            int valueIndex = cachedResult.Fields.IndexOf("value");
            int labelIndex = cachedResult.Fields.IndexOf("label");
            // An entry written without a group column leaves Group null even when hasGroup is
            // true.
            int groupIndex = hasGroup ? cachedResult.Fields.IndexOf("group") : -1;

            if (valueIndex < 0 || labelIndex < 0)
            {
                _logger.LogWarning("Campos 'value' ou 'label' não encontrados no cache, retornando lista vazia");
                return distinctValues;
            }

            foreach (var row in cachedResult.Rows)
            {
                if (row.Count > Math.Max(valueIndex, labelIndex))
                {
                    var distinctValue = new DistinctFilterValue
                    {
                        Value = row[valueIndex],
                        Label = row[labelIndex]?.ToString() ?? string.Empty
                    };
                    if (groupIndex >= 0 && row.Count > groupIndex)
                    {
                        distinctValue.Group = row[groupIndex]?.ToString();
                    }
                    distinctValues.Add(distinctValue);
                }
            }

            return distinctValues;
        }

        /// <summary>
        /// Packs values into a DataFetchResult for the cache. Each row is [Value, Label], plus
        /// Group when hasGroup, under the field names ConvertDataFetchResultToDistinctValues looks
        /// up.
        /// </summary>
        private DataFetchResult ConvertDistinctValuesToDataFetchResult(List<DistinctFilterValue> distinctValues, bool hasGroup = false)
        {
            var rows = new List<List<object?>>();
            foreach (var distinctValue in distinctValues)
            {
                var row = new List<object?>
                {
                    distinctValue.Value,
                    distinctValue.Label
                };
                if (hasGroup)
                {
                    row.Add(distinctValue.Group);
                }
                rows.Add(row);
            }

            var fields = new List<string> { "value", "label" };
            if (hasGroup)
            {
                fields.Add("group");
            }

            return new DataFetchResult
            {
                Success = true,
                Fields = fields,
                Rows = rows
            };
        }

        /// <summary>
        /// Tries to convert DataFilter blocks into a SQL WHERE clause
        /// </summary>
        private bool TryBuildWhereClause(List<DistinctFilterConditionBlock> filters, DatabaseType? dbType, out string whereClause)
        {
            // Builds "(block OR block ...)", where each block is its items joined with AND: blocks
            // [A, B] and [C] give "((A AND B) OR C)", and a one-item block gets no extra
            // parentheses. Returns false with an empty clause when any item cannot be expressed or
            // no block yields a condition.
            whereClause = string.Empty;
            var blockConditions = new List<string>();

            foreach (var block in filters)
            {
                var itemConditions = new List<string>();

                foreach (var item in block.FilterItems)
                {
                    // Skip empty items
                    if (string.IsNullOrEmpty(item.ValueFieldName) ||
                        !item.ComparisonType.HasValue)
                    {
                        // Items with no field name or no comparison type add nothing, just as
                        // MatchesDataFilters treats them as passing.
                        continue;
                    }

                    // Sanitize fields
                    var normalizedField = SanitizeFieldName(item.ValueFieldName);
                    // The field name must pass SanitizeFieldName unchanged. "nome cliente" would
                    // lose its space, so the whole filter set goes to in-memory matching rather
                    // than filtering on a different column.
                    if (string.IsNullOrEmpty(normalizedField) || !string.Equals(normalizedField, item.ValueFieldName, StringComparison.Ordinal))
                    {
                        return false;
                    }

                    // Quoting matches the DISTINCT builders: brackets for SQL Server, backticks
                    // for MySQL, none behind ODBC and double quotes otherwise.
                    string safeField = dbType == DatabaseType.SQLServer ? $"[{normalizedField}]" : dbType == DatabaseType.MySQL ? $"`{normalizedField}`" : dbType == DatabaseType.Odbc ? normalizedField : $"\"{normalizedField}\"";

                    // Date items are tried first. These are explicit DateFilterValue objects, and
                    // plain strings that parse as dates or pass the legacy-alias check.
                    if (TryResolveDateFilter(item, out var resolution))
                    {
                        var safeStart = resolution.Start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        // The resolved End day is inclusive, so the upper bound is the following
                        // day with "<". Days S to E become field >= S AND field < E+1, which also
                        // keeps rows with a time of day on E.
                        var safeEndExclusive = resolution.End.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

                        // Bigger means after the whole range (>= E+1) and Smaller means before it
                        // (< S). Equal and Between share one form, as do Different and NotBetween.
                        // Dates are written as yyyy-MM-dd with the invariant culture, so the
                        // current locale never changes them.
                        var dateCondition = ((ComparisonType)item.ComparisonType.Value) switch
                        {
                            ComparisonType.Equal => $"({safeField} >= '{safeStart}' AND {safeField} < '{safeEndExclusive}')",
                            ComparisonType.Different => $"({safeField} < '{safeStart}' OR {safeField} >= '{safeEndExclusive}')",
                            ComparisonType.Bigger => $"{safeField} >= '{safeEndExclusive}'",
                            ComparisonType.BiggerOrEqual => $"{safeField} >= '{safeStart}'",
                            ComparisonType.Smaller => $"{safeField} < '{safeStart}'",
                            ComparisonType.SmallerOrEqual => $"{safeField} < '{safeEndExclusive}'",
                            ComparisonType.Between => $"({safeField} >= '{safeStart}' AND {safeField} < '{safeEndExclusive}')",
                            ComparisonType.NotBetween => $"({safeField} < '{safeStart}' OR {safeField} >= '{safeEndExclusive}')",
                            _ => null
                        };

                        // Any other comparison, such as Contains, has no date form and makes the
                        // whole clause fail.
                        if (dateCondition == null)
                        {
                            return false;
                        }

                        itemConditions.Add(dateCondition);
                        continue;
                    }

                    // From here the item is plain text. A DateFilterValue that did not resolve,
                    // Between or NotBetween without a date range, or a missing ValueFixedString
                    // cannot be written as SQL, so the method gives up.
                    if (item.DateFilterValue != null ||
                        item.ComparisonType == (int)ComparisonType.Between ||
                        item.ComparisonType == (int)ComparisonType.NotBetween ||
                        item.ValueFixedString == null)
                    {
                        // Filter could not be represented safely in SQL
                        return false;
                    }

                    // Escape the value to prevent SQL injection
                    var sanitizedValue = item.ValueFixedString.Replace("'", "''");

                    // Values always go in as string literals with single quotes doubled, so d'agua
                    // becomes 'd''agua'. Contains, NotContains, StartsWith and EndsWith become
                    // LIKE patterns with % on the matching sides.
                    var itemCondition = ((ComparisonType)item.ComparisonType.Value) switch
                    {
                        ComparisonType.Equal => $"{safeField} = '{sanitizedValue}'",
                        ComparisonType.Bigger => $"{safeField} > '{sanitizedValue}'",
                        ComparisonType.BiggerOrEqual => $"{safeField} >= '{sanitizedValue}'",
                        ComparisonType.Smaller => $"{safeField} < '{sanitizedValue}'",
                        ComparisonType.SmallerOrEqual => $"{safeField} <= '{sanitizedValue}'",
                        ComparisonType.Different => $"{safeField} <> '{sanitizedValue}'",
                        ComparisonType.Contains => $"{safeField} LIKE '%{sanitizedValue}%'",
                        ComparisonType.NotContains => $"{safeField} NOT LIKE '%{sanitizedValue}%'",
                        ComparisonType.StartsWith => $"{safeField} LIKE '{sanitizedValue}%'",
                        ComparisonType.EndsWith => $"{safeField} LIKE '%{sanitizedValue}'",
                        _ => null
                    };

                    if (itemCondition == null)
                    {
                        // Unsupported comparison type for SQL
                        return false;
                    }

                    itemConditions.Add(itemCondition);
                }

                // A block whose items were all skipped adds nothing to the OR list.
                if (itemConditions.Count > 0)
                {
                    blockConditions.Add(itemConditions.Count == 1 ? itemConditions[0] : $"({string.Join(" AND ", itemConditions)})");
                }
            }

            // With no conditions at all the caller falls back to memory, where those empty items
            // all pass.
            if (blockConditions.Count == 0) return false;

            whereClause = $"({string.Join(" OR ", blockConditions)})";
            return true;
        }

        /// <summary>
        /// Checks if a row (as a dictionary) matches the provided DataFilters (OR between blocks, AND inside blocks)
        /// </summary>
        private bool MatchesDataFilters(Dictionary<string, object?> row, List<DistinctFilterConditionBlock> filters)
        {
            // In-memory form of the WHERE clause: a row passes when any block has all of its items
            // true, and an item with no field or comparison counts as true. A block with no items
            // passes, because All is true on an empty sequence.
            return filters.Any(block => 
                block.FilterItems.All(item => 
                {
                    // Skip empty items
                    if (string.IsNullOrEmpty(item.ValueFieldName) || 
                        !item.ComparisonType.HasValue)
                    {
                        return true;
                    }

                    // Find value in row
                    var normalizedField = FieldNormalizer.NormalizeFieldName(item.ValueFieldName);
                    // The field is looked up first under FieldNormalizer.NormalizeFieldName and
                    // then under the raw name, so filters work whether or not the row keys were
                    // normalized.
                    if (!row.TryGetValue(normalizedField, out var rowValueObj)) 
                    {
                        // Fallback to direct field name
                        if (!row.TryGetValue(item.ValueFieldName, out rowValueObj)) {
                            return false; // Field doesn't exist in row
                        }
                    }

                    // A missing field or a null value fails the item for every comparison,
                    // including Different and NotContains.
                    if (rowValueObj == null) return false;

                    var rowValueStr = rowValueObj.ToString() ?? string.Empty;
                    var filterValueStr = item.ValueFixedString ?? string.Empty;

                    // Date items are checked by DateFilterMatcher against the resolved range. A
                    // DateFilterValue that does not resolve fails the item instead of being
                    // compared as text.
                    if (TryResolveDateFilter(item, out var resolution))
                    {
                        return DateFilterMatcher.Matches(rowValueObj, resolution, (ComparisonType)item.ComparisonType.Value);
                    }

                    if (item.DateFilterValue != null) return false;

                    // Equal, Different and the text comparisons ignore case. The ordering
                    // comparisons need both sides to parse as double with the current culture:
                    // "10" > "9" is true, while "abc" fails every ordering test. An empty filter
                    // string makes Contains, StartsWith and EndsWith true, and Between and
                    // NotBetween fail without a date range.
                    return ((ComparisonType)item.ComparisonType.Value) switch
                    {
                        ComparisonType.Equal => string.Equals(rowValueStr, filterValueStr, StringComparison.OrdinalIgnoreCase),
                        ComparisonType.Bigger => double.TryParse(rowValueStr, out var v1) && double.TryParse(filterValueStr, out var f1) && v1 > f1,
                        ComparisonType.BiggerOrEqual => double.TryParse(rowValueStr, out var v2) && double.TryParse(filterValueStr, out var f2) && v2 >= f2,
                        ComparisonType.Smaller => double.TryParse(rowValueStr, out var v3) && double.TryParse(filterValueStr, out var f3) && v3 < f3,
                        ComparisonType.SmallerOrEqual => double.TryParse(rowValueStr, out var v4) && double.TryParse(filterValueStr, out var f4) && v4 <= f4,
                        ComparisonType.Different => !string.Equals(rowValueStr, filterValueStr, StringComparison.OrdinalIgnoreCase),
                        ComparisonType.Contains => rowValueStr.Contains(filterValueStr, StringComparison.OrdinalIgnoreCase),
                        ComparisonType.NotContains => !rowValueStr.Contains(filterValueStr, StringComparison.OrdinalIgnoreCase),
                        ComparisonType.StartsWith => rowValueStr.StartsWith(filterValueStr, StringComparison.OrdinalIgnoreCase),
                        ComparisonType.EndsWith => rowValueStr.EndsWith(filterValueStr, StringComparison.OrdinalIgnoreCase),
                        _ => false
                    };
                }));
        }

        /// <summary>
        /// An explicit DateFilterValue always goes to TryResolve. Otherwise ValueFixedString is
        /// resolved only when it parses as a date-only value or passes IsLegacyDateAlias, so
        /// ordinary text never reaches the legacy resolver. On false, resolution is null and
        /// callers must not read it.
        /// </summary>
        private bool TryResolveDateFilter(DistinctFilterConditionItem item, out DateFilterResolution resolution)
        {
            resolution = null!;

            if (item.DateFilterValue != null)
            {
                return _dateFilterResolver.TryResolve(item.DateFilterValue, out resolution!, out _);
            }

            string? rawValue = item.ValueFixedString;
            if (!DateFilterResolver.TryParseDateOnly(rawValue, out _) &&
                !IsLegacyDateAlias(rawValue))
            {
                return false;
            }

            return _dateFilterResolver.TryResolveLegacy(rawValue, out resolution!, out _);
        }

        /// <summary>
        /// Used for every failure, so error responses also report how long the request ran.
        /// </summary>
        private GetDistinctFilterValuesResponse CreateErrorResponse(string error, DateTime startTime)
        {
            return new GetDistinctFilterValuesResponse
            {
                Success = false,
                Error = error,
                ExecutionTimeMs = (DateTime.UtcNow - startTime).TotalMilliseconds
            };
        }

        /// <summary>
        /// Converts the cube's numeric type only when it names a defined ConnectionType member. Any
        /// other number, or null, gives null, so the profile's connection type is used instead.
        /// </summary>
        private static ConnectionType? ToConnectionType(int? type)
        {
            return type.HasValue && Enum.IsDefined(typeof(ConnectionType), type.Value)
                ? (ConnectionType)type.Value
                : null;
        }
    }
}
