/*
 * Reads a Google Sheets tab through the Sheets v4 client and returns a header list plus rows of
 * typed cell values, either the whole sheet at once (GetSheetDataAsync) or one page at a time
 * (GetSheetPageAsync). Both paths build a SheetsService whose requests carry the caller's access
 * token through an interceptor, parse the start cell into a zero-based column and row, read the
 * header row, sample number formats with GetColumnTypesAsync, then read data rows as unformatted
 * values with serial-number dates. Every Execute call goes through CallSheetsApiWithRetryAsync,
 * which backs off on quota and server errors. Cells are mapped by the sampled column type: numeric
 * serials in DATE or DATE_TIME columns become DateTime, blank strings become null, and columns
 * left of the start cell are dropped at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using Google.Apis.Services;
using Google.Apis.Http;

using SpreadsheetsResource = Google.Apis.Sheets.v4.SpreadsheetsResource;

namespace MeasureApi.Services.GoogleSheets
{
    /// <summary>
    /// Keeps no per-call state beyond the logger; each call creates and disposes its own
    /// SheetsService, so calls share nothing but the logger.
    /// </summary>
    public class GoogleSheetsService : IGoogleSheetsService
    {
        private readonly ILogger<GoogleSheetsService> _logger;
        /// <summary>
        /// 3,600,000 ms is 60 × 60 × 1000, one hour; an entry whose age reaches this value is
        /// treated as stale and the sheet is read again.
        /// </summary>
        private const int CACHE_TTL_MS = 3600000; // 1 hora
        /// <summary>
        /// Maximum number of rows requested per Values.Get call in the full read; the page method
        /// uses the caller's page size instead, capped at 1000.
        /// </summary>
        private const int PAGE_SIZE = 25000; // Tamanho de página para leitura paginada da planilha

        public GoogleSheetsService(ILogger<GoogleSheetsService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Lê dados de uma planilha usando OAuth2 (via SheetsService do Google)
        /// </summary>
        public async Task<GoogleSheetsReadResult> GetSheetDataAsync(
            string spreadsheetId,
            string sheetName,
            string startCell,
            Models.GoogleSheetsTokens tokens,
            bool forceRefresh = false,
            string? dbPath = null)
        {
            // Any exception below, from the API, the client or parsing, is caught and turned into
            // Success = false carrying the exception message, so callers always get a result
            // object.
            try
            {
                // Only null or empty ids are rejected here; a whitespace-only id passes this
                // check, whereas the page method rejects it.
                if (string.IsNullOrEmpty(spreadsheetId))
                {
                    return new GoogleSheetsReadResult
                    {
                        Success = false,
                        Error = "spreadsheetId não informado!"
                    };
                }

                // A missing access token is rejected before any request; TokenType may still be
                // null and becomes Bearer when the client is built.
                if (tokens == null || string.IsNullOrEmpty(tokens.AccessToken))
                {
                    return new GoogleSheetsReadResult
                    {
                        Success = false,
                        Error = "Tokens do Google Sheets não fornecidos"
                    };
                }

                // A null start cell falls back to A1; an empty string is kept, and ParseCellRef
                // also maps it to column 0, row 0 because its pattern does not match.
                startCell = startCell ?? "A1";

                // Criar fingerprint e hash para cache
                var fingerprint = CreateFingerprint(spreadsheetId, sheetName, startCell, tokens);
                // The cache key is the lowercase hex MD5 of the JSON fingerprint, a 32-character
                // string that depends only on spreadsheet id, sheet name and start cell.
                var cacheKey = ComputeMD5Hash(fingerprint);

                // Tentar buscar do cache se não forçar refresh
                if (!forceRefresh)
                {
                    var cachedRow = await GetCacheDataAsync(dbPath, cacheKey);
                    
                    if (cachedRow != null)
                    {
                        // Age is measured against DateTime.UtcNow, so Timestamp must be stored in
                        // UTC; an entry exactly CACHE_TTL_MS old or older falls through to a fresh
                        // read.
                        var age = DateTime.UtcNow - cachedRow.Timestamp;
                        if (age.TotalMilliseconds < CACHE_TTL_MS)
                        {
                            _logger.LogInformation("Dados do Google Sheets recuperados do cache: {CacheKey}", cacheKey);
                            return new GoogleSheetsReadResult
                            {
                                Success = true,
                                Fields = cachedRow.Fields,
                                Rows = cachedRow.Rows,
                                FromCache = true
                            };
                        }
                    }
                }

                // Configurar SheetsService com HttpClientFactory customizada
                using var service = CreateSheetsService(tokens);

                // Ler dados usando SheetsService
                // Determinar a linha de início e número de colunas pela range startCell
                // Se startCell = "C1", isso significa que o cabeçalho está na linha 1 (índice 0), 
                // mas começa na coluna C (índice 2). Então pulamos as primeiras 2 colunas (A e B) e a primeira linha.
                var (headerStartCol, headerRowIndex) = ParseCellRef(startCell);
                // Example: startCell C3 gives headerStartCol 2 and headerRowIndex 2, so the header
                // is sheet row 3 and data begins at sheet row 4.
                var dataStartRow = headerRowIndex + 2; // headerRowIndex é 0-based, então +2 para pegar a próxima linha (1-based)
                
                // Buscar apenas o cabeçalho primeiro para saber quantas colunas lidar
                var headerRange = $"'{sheetName.Replace("'", "''")}'!{headerRowIndex + 1}:{headerRowIndex + 1}";
                // The header range is the whole sheet row, such as 'Data'!3:3, so fields are read
                // from column A and columns before the start cell are trimmed only at the end;
                // single quotes in the sheet name are doubled, as A1 notation requires inside a
                // quoted name.
                var headerRequest = service.Spreadsheets.Values.Get(spreadsheetId, headerRange);

                // Five attempts with a 1000 ms base delay; an authentication failure is rethrown
                // at once and ends in the outer catch.
                var headerResponse = await CallSheetsApiWithRetryAsync(
                    () => headerRequest.ExecuteAsync(),
                    5,
                    1000
                );

                // Each header cell becomes text and null cells become empty strings; a missing
                // Values collection or an absent first row yields an empty list.
                var rawFields = headerResponse.Values?.FirstOrDefault()?
                    .Select(value => value?.ToString() ?? "")
                    .ToList() ?? new List<string>();

                // With no header cells there is nothing to map, so an empty successful result is
                // returned without reading data or saving to the cache.
                if (rawFields.Count == 0)
                {
                    return new GoogleSheetsReadResult
                    {
                        Success = true,
                        Fields = new List<string>(),
                        Rows = new List<List<object?>>()
                    };
                }

                // columnCount counts from column A, so the end column covers every header cell: 5
                // header cells give E, 28 give AB.
                var columnCount = rawFields.Count;
                var pageEndCol = ToColumnName(columnCount);

                // Contar as linhas de dados abaixo do cabeçalho
                var dataCountRange = $"'{sheetName.Replace("'", "''")}'!A{dataStartRow}:{pageEndCol}";
                // The count range is open at the bottom, for example A4:E, so the API returns rows
                // down to the last one holding data and their number becomes dataCount.
                var dataCountRequest = service.Spreadsheets.Values.Get(spreadsheetId, dataCountRange);
                // These values serve only to count rows; the rows themselves are fetched again
                // page by page further down.
                dataCountRequest.ValueRenderOption = SpreadsheetsResource.ValuesResource.GetRequest.ValueRenderOptionEnum.UNFORMATTEDVALUE;

                var dataCountResponse = await CallSheetsApiWithRetryAsync(
                    () => dataCountRequest.ExecuteAsync(),
                    5,
                    1000
                );

                var dataCount = dataCountResponse.Values?.Count ?? 0;

                // With a header but no data rows, the normalized field names are returned with no
                // rows and nothing is saved to the cache.
                if (dataCount == 0)
                {
                    return new GoogleSheetsReadResult
                    {
                        Success = true,
                        Fields = Services.Processing.FieldNormalizer.NormalizeFieldNames(rawFields),
                        Rows = new List<List<object?>>()
                    };
                }

                // Ler os dados em blocos de PAGE_SIZE linhas até a última linha de dados
                var columnTypes = await GetColumnTypesAsync(service, spreadsheetId, sheetName, headerRowIndex, columnCount, dataCount);

                // Column types come from at most five rows directly under the header and are
                // indexed from column A, matching cell positions in each returned row.
                var processedRows = new List<List<object?>>();
                // lastRow is the 1-based sheet row of the last data row: with the header on row 1
                // and 30000 data rows it is 30001, so pages cover rows 2 to 25001 and then 25002
                // to 30001.
                var lastRow = headerRowIndex + 1 + dataCount;
                var currentRow = dataStartRow;

                while (currentRow <= lastRow)
                {
                    // Ler um bloco de linhas a partir da linha atual
                    var endRow = Math.Min(currentRow + PAGE_SIZE - 1, lastRow);
                    // Each page range spans column A to the header's last column and at most
                    // PAGE_SIZE rows, for example A2:E25001.
                    var dataRange = $"'{sheetName.Replace("'", "''")}'!A{currentRow}:{pageEndCol}{endRow}";

                    var dataRequest = service.Spreadsheets.Values.Get(spreadsheetId, dataRange);
                    // Unformatted values together with serial-number dates make date cells arrive
                    // as numbers, which the type-driven mapping below turns into DateTime.
                    dataRequest.ValueRenderOption = SpreadsheetsResource.ValuesResource.GetRequest.ValueRenderOptionEnum.UNFORMATTEDVALUE;
                    dataRequest.DateTimeRenderOption = SpreadsheetsResource.ValuesResource.GetRequest.DateTimeRenderOptionEnum.SERIALNUMBER;

                    var values = await CallSheetsApiWithRetryAsync(
                        () => dataRequest.ExecuteAsync(),
                        5,
                        1000
                    );

                    // A page whose rows are all empty comes back without Values and adds no rows,
                    // so processedRows can end up shorter than dataCount.
                    var valueList = values.Values;

                    // Log para debug: verificar se a primeira linha tem dados
                    if (processedRows.Count == 0 && valueList != null && valueList.Count > 0)
                    {
                        // Logged once, for the first page that has data, because processedRows is
                        // still empty only then.
                        _logger.LogInformation("Primeira página recebida: {RowCount} linhas. Primeira linha tem {ColCount} colunas. Primeira célula: {FirstCell} (tipo: {FirstCellType})",
                            valueList.Count,
                            valueList[0]?.Count ?? 0,
                            valueList[0]?.FirstOrDefault(),
                            valueList[0]?.FirstOrDefault()?.GetType().Name ?? "null");
                    }

                    // Processar e adicionar linhas deste bloco
                    if (valueList != null)
                    {
                        for (int pageRowIndex = 0; pageRowIndex < valueList.Count; pageRowIndex++)
                        {
                            // Calcular o índice real da linha para logging
                            var actualRowIndex = processedRows.Count;
                            
                            // actualRowIndex is the zero-based position in the whole result and
                            // serves only to limit the debug logs to the first three data rows.
                            var row = valueList[pageRowIndex];
                            var processedRow = new List<object?>();
                            // Every output row gets exactly columnCount cells; the API omits
                            // trailing empty cells, so positions beyond row.Count are padded with
                            // null.
                            for (int colIndex = 0; colIndex < columnCount; colIndex++)
                            {
                                if (colIndex < row.Count)
                                {
                                    var value = row[colIndex];
                                    // Columns without a sampled type are treated as UNKNOWN, which
                                    // keeps text as text and numbers as doubles.
                                    var columnType = colIndex < columnTypes.Count ? columnTypes[colIndex] : "UNKNOWN";

                                    // Log para debug: verificar processamento de datas (apenas nas primeiras linhas de dados)
                                    if (actualRowIndex < 3 && colIndex < 30)
                                    {
                                        _logger.LogInformation("Processando linha {RowIndex}, coluna {ColIndex}, Tipo detectado: {Type}, Valor bruto: '{Value}', Tipo do valor: {ValueType}, Tamanho da linha: {RowSize}",
                                            actualRowIndex, colIndex, columnType, value ?? "(null)", value?.GetType().Name ?? "null", row.Count);
                                    }

                                    if (value == null)
                                    {
                                        processedRow.Add(null);
                                    }
                                    else
                                    {
                                        // SheetsService pode retornar números como string ou número dependendo do contexto
                                        // Vamos processar baseado no tipo detectado, mas também verificar o tipo do valor recebido
                                        
                                        if (value is string strValue)
                                        {
                                            // Se o valor é string vazia, pode ser um problema com a API
                                            if (string.IsNullOrWhiteSpace(strValue))
                                            {
                                                if (actualRowIndex < 3)
                                                {
                                                    _logger.LogWarning("String vazia encontrada para tipo {Type} na linha {RowIndex}, coluna {ColIndex}. Pode ser um problema com a API retornando valor incorreto.",
                                                        columnType, actualRowIndex, colIndex);
                                                }
                                                // Blank or whitespace-only text becomes null in
                                                // every column type.
                                                processedRow.Add(null);
                                            }
                                            else
                                            {
                                                // Se já é string e o tipo é DATE/DATE_TIME/NUMBER, tentar converter se for número válido
                                                if ((columnType == "DATE" || columnType == "DATE_TIME" || columnType == "NUMBER") &&
                                                    double.TryParse(strValue, NumberStyles.Any,
                                                        CultureInfo.InvariantCulture, out var numFromString))
                                                {
                                        // Se for DATE ou DATE_TIME, converter serial para DateTime
                                        if ((columnType == "DATE" || columnType == "DATE_TIME") && numFromString >= 1 && numFromString < 100000)
                                        {
                                            // Converter sempre para DateTime (sem aplicar fuso horário)
                                            var dateValue = ConvertGSheetDateToDateTime(numFromString);
                                            // A serial from 1 up to 100000 in a date column goes
                                            // through the conversion; when that conversion rejects
                                            // the year it returns the same double, so the cell
                                            // keeps the parsed number.
                                            processedRow.Add(dateValue is DateTime ? dateValue : numFromString);
                                        }
                                        else
                                        {
                                            // NumberStyles.Any with the invariant culture accepts
                                            // thousands separators and exponents, so "1,234.5"
                                            // becomes 1234.5 and "1e3" becomes 1000 in NUMBER or
                                            // date columns.
                                            processedRow.Add(numFromString);
                                        }
                                    }
                                    else
                                    {
                                        // Text in other column types, or text that does not parse
                                        // as a number, is kept unchanged.
                                        processedRow.Add(strValue);
                                    }
                                            }
                                        }
                                        else
                                        {
                                            // Se não é string, pode ser número, DateTime ou outro tipo
                                            // Tentar converter para número primeiro
                                            double? numValue = null;
                                            
                                            // Verificar diferentes tipos numéricos
                                            if (value is double dblValue)
                                            {
                                                // Each common numeric runtime type is widened to
                                                // double, so the date check below works on one type
                                                // whichever type the client produced.
                                                numValue = dblValue;
                                            }
                                            else if (value is int intValue)
                                            {
                                                numValue = intValue;
                                            }
                                            else if (value is long longValue)
                                            {
                                                numValue = longValue;
                                            }
                                            else if (value is decimal decValue)
                                            {
                                                // A decimal cast to double keeps only about 15 to 17
                                                // significant digits.
                                                numValue = (double)decValue;
                                            }
                                            else if (value is float fltValue)
                                            {
                                                numValue = fltValue;
                                            }

                                            // Se conseguiu converter para número e é DATE/DATE_TIME, tratar como serial
                                            if (numValue.HasValue)
                                            {
                                                // Numbers in date columns are always passed to the
                                                // serial conversion, which itself returns the double
                                                // when the serial is outside 1 to 100000 or the
                                                // resulting year is outside 1900 to 2200.
                                                if (columnType == "DATE" || columnType == "DATE_TIME")
                                                {
                                                    // Converter serial do Sheets para DateTime
                                                    var dateValue = ConvertGSheetDateToDateTime(numValue.Value);
                                                    
                                                    // Log para debug: verificar conversão
                                                    if (actualRowIndex < 3)
                                                    {
                                                        _logger.LogInformation("Conversão de data: Serial={Serial}, Resultado={Result}, Tipo resultado={ResultType}",
                                                            numValue.Value, dateValue, dateValue?.GetType().Name ?? "null");
                                                    }
                                                    
                                                    processedRow.Add(dateValue is DateTime ? dateValue : numValue.Value);
                                                }
                                                else
                                                {
                                                    // NUMBER and all non-date column types keep the
                                                    // value as a double, so an integer cell 7 comes back
                                                    // as 7.0.
                                                    processedRow.Add(numValue.Value);
                                                }
                                            }
                                            else
                                            {
                                                // Se já é DateTime, manter como está
                                                if (value is DateTime dtValue)
                                                {
                                                    processedRow.Add(dtValue);
                                                }
                                                else
                                                {
                                                    // Log se for DATE/DATE_TIME mas não conseguiu converter
                                                    if (actualRowIndex < 3 && (columnType == "DATE" || columnType == "DATE_TIME"))
                                                    {
                                                        _logger.LogWarning("Valor não convertido para data na linha {RowIndex}, coluna {ColIndex}. Tipo: {Type}, Valor: {Value}, Tipo do valor: {ValueType}",
                                                            actualRowIndex, colIndex, columnType, value, value?.GetType().Name ?? "null");
                                                    }
                                                    // Any other runtime type, such as a boolean cell, is
                                                    // passed through untouched.
                                                    processedRow.Add(value);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    processedRow.Add(null);
                                }
                            }

                            processedRows.Add(processedRow);
                        }
                    }

                    // Avançar para o próximo bloco
                    currentRow += PAGE_SIZE;
                }

                // Normalizar fields raw (arrays no browser usam índice numérico)
                var normalizedFields = Services.Processing.FieldNormalizer.NormalizeFieldNames(rawFields);

                // Remover colunas iniciais vazias baseado no startCell
                if (headerStartCol > 0)
                {
                    // Skipping headerStartCol entries in the fields and in every row drops the
                    // columns left of the start cell: for C1, columns A and B go and index 0
                    // becomes column C. Names are normalized first over the full header, so
                    // normalization sees those columns too.
                    normalizedFields = normalizedFields.Skip(headerStartCol).ToList();
                    processedRows = processedRows.Select(row => row.Skip(headerStartCol).ToList()).ToList();
                }

                var result = new GoogleSheetsReadResult
                {
                    Success = true,
                    Fields = normalizedFields,
                    Rows = processedRows
                };

                // Salvar no cache
                await SaveCacheDataAsync(dbPath, cacheKey, normalizedFields, processedRows);

                return result;
            }
            catch (Exception ex)
            {
                // Also reached by the login-required exception from the retry helper, whose
                // message then becomes the result's Error.
                _logger.LogError(ex, "Erro ao obter dados do Google Sheets: {SpreadsheetId}, {SheetName}",
                    spreadsheetId, sheetName);

                return new GoogleSheetsReadResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Retorna uma página específica dos dados da planilha, com o cabeçalho.
        /// Busca pageSize + 1 linhas para saber se existe uma próxima página.
        /// </summary>
        public async Task<Models.GoogleSheetsGetSheetPageResponse> GetSheetPageAsync(
            string spreadsheetId,
            string sheetName,
            string startCell,
            Models.GoogleSheetsTokens tokens,
            int pageNumber,
            int pageSize,
            bool forceRefresh = false,
            string? dbPath = null)
        {
            try
            {
                // Each check returns a PageError result without calling the API; pageNumber is
                // zero-based and pageSize must be 1 to 1000.
                if (string.IsNullOrWhiteSpace(spreadsheetId))
                {
                    return PageError("spreadsheetId não informado!");
                }

                if (string.IsNullOrWhiteSpace(sheetName))
                {
                    return PageError("sheetName não informado!");
                }

                if (tokens == null || string.IsNullOrWhiteSpace(tokens.AccessToken))
                {
                    return PageError("Tokens do Google Sheets não fornecidos");
                }

                if (pageNumber < 0)
                {
                    return PageError("pageNumber deve ser maior ou igual a zero");
                }

                if (pageSize < 1 || pageSize > 1000)
                {
                    return PageError("pageSize deve estar entre 1 e 1000");
                }

                // Unlike the full read, an empty or whitespace-only start cell also falls back to
                // A1.
                startCell = string.IsNullOrWhiteSpace(startCell) ? "A1" : startCell;

                // Não usa cache
                // Criar SheetsService
                using var sheetsService = CreateSheetsService(tokens);

                var (headerStartCol, headerRowIndex) = ParseCellRef(startCell);
                var dataStartRow = headerRowIndex + 2; // 1-based row following the header

                // The sheet name is escaped once, doubling single quotes, and reused for both
                // ranges.
                var escapedSheetName = sheetName.Replace("'", "''");

                // Obter cabeçalho com retry
                var headerRange = $"'{escapedSheetName}'!{headerRowIndex + 1}:{headerRowIndex + 1}";
                var headerRequest = sheetsService.Spreadsheets.Values.Get(spreadsheetId, headerRange);

                var headerResponse = await CallSheetsApiWithRetryAsync(
                    () => headerRequest.ExecuteAsync(),
                    5,
                    1000
                );

                var rawFields = headerResponse.Values?.FirstOrDefault()?
                    .Select(value => value?.ToString() ?? "")
                    .ToList() ?? new List<string>();

                // A header that ends at or before the start column, for example 2 cells with
                // startCell C1, leaves no visible columns, so an empty successful page is
                // returned.
                if (rawFields.Count <= headerStartCol)
                {
                    return new Models.GoogleSheetsGetSheetPageResponse
                    {
                        Success = true,
                        TotalCols = 0,
                        HasNextPage = false
                    };
                }

                // Counted from column A, like the full read, so the range end column covers the
                // whole header.
                var columnCount = rawFields.Count;
                var pageEndCol = ToColumnName(columnCount);

                // Example: startCell A1, pageNumber 2 and pageSize 100 give dataStartRow 2,
                // firstDataRow 202 and lastDataRow 302, a span of 101 rows.
                var firstDataRow = dataStartRow + (pageNumber * pageSize);
                // The extra row only reveals whether another page follows; it is never returned.
                var rowsToFetch = pageSize + 1;
                var lastDataRow = firstDataRow + rowsToFetch - 1;

                var dataRange = $"'{escapedSheetName}'!A{firstDataRow}:{pageEndCol}{lastDataRow}";
                var pageRequest = sheetsService.Spreadsheets.Values.Get(spreadsheetId, dataRange);
                pageRequest.ValueRenderOption = SpreadsheetsResource.ValuesResource.GetRequest.ValueRenderOptionEnum.UNFORMATTEDVALUE;
                pageRequest.DateTimeRenderOption = SpreadsheetsResource.ValuesResource.GetRequest.DateTimeRenderOptionEnum.SERIALNUMBER;

                var pageResponse = await CallSheetsApiWithRetryAsync(
                    () => pageRequest.ExecuteAsync(),
                    5,
                    1000
                );

                // Each API row is copied into a List so it fits ProcessPageRows; a page past the
                // end has no Values and yields an empty list.
                var rawRows = pageResponse.Values?
                    .Select(row => row.ToList())
                    .ToList()
                    ?? new List<List<object?>>();

                // If all 101 rows of the example come back, hasNextPage is true and only the first
                // 100 are kept; a shorter response marks the last page.
                var hasNextPage = rawRows.Count > pageSize;
                var visibleRows = rawRows.Take(pageSize).ToList();

                // Types are sampled from the rows directly under the header, not from this page;
                // the visible row count only sets the sample size, the smaller of five and that
                // count, with a minimum of one.
                var columnTypes = await GetColumnTypesAsync(
                    sheetsService,
                    spreadsheetId,
                    sheetName,
                    headerRowIndex,
                    columnCount,
                    Math.Max(1, visibleRows.Count)
                );

                // Gives each row exactly columnCount cells under the same type mapping as the full
                // read.
                var processedRows = ProcessPageRows(visibleRows, columnTypes, columnCount);
                // Names are normalized over the full header and then trimmed by headerStartCol, so
                // Headers and each row line up column for column.
                var normalizedFields = Services.Processing.FieldNormalizer
                    .NormalizeFieldNames(rawFields)
                    .Skip(headerStartCol)
                    .ToList();

                if (headerStartCol > 0)
                {
                    processedRows = processedRows
                        .Select(row => row.Skip(headerStartCol).ToList())
                        .ToList();
                }

                // TotalRows is known only on the last page: pageNumber 2, pageSize 100 and 40
                // remaining rows give 240; while more pages exist it is null.
                return new Models.GoogleSheetsGetSheetPageResponse
                {
                    Success = true,
                    Headers = normalizedFields,
                    Rows = processedRows,
                    TotalRows = hasNextPage ? null : (pageNumber * pageSize) + processedRows.Count,
                    TotalCols = normalizedFields.Count,
                    HasNextPage = hasNextPage
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao obter página do Google Sheets: {SpreadsheetId}, {SheetName}, página {PageNumber}",
                    spreadsheetId, sheetName, pageNumber);

                return PageError(ex.Message);
            }
        }

        /// <summary>
        /// Builds a failed page response carrying only the message; Headers, Rows and the totals
        /// stay at their defaults.
        /// </summary>
        private static Models.GoogleSheetsGetSheetPageResponse PageError(string error)
        {
            return new Models.GoogleSheetsGetSheetPageResponse
            {
                Success = false,
                Error = error
            };
        }

        /// <summary>
        /// Maps raw page rows to rows of exactly columnCount cells using the sampled types: null,
        /// missing or blank cells become null; numeric text and numbers in DATE or DATE_TIME
        /// columns go through the serial conversion; numbers elsewhere become doubles; all other
        /// values pass through unchanged.
        /// </summary>
        private List<List<object?>> ProcessPageRows(
            IReadOnlyList<List<object?>> rows,
            IReadOnlyList<string> columnTypes,
            int columnCount)
        {
            return rows.Select(row =>
            {
                var processedRow = new List<object?>(columnCount);

                for (int colIndex = 0; colIndex < columnCount; colIndex++)
                {
                    if (colIndex >= row.Count || row[colIndex] == null)
                    {
                        processedRow.Add(null);
                        continue;
                    }

                    var value = row[colIndex];
                    var columnType = colIndex < columnTypes.Count ? columnTypes[colIndex] : "UNKNOWN";

                    if (value is string strValue)
                    {
                        if (string.IsNullOrWhiteSpace(strValue))
                        {
                            processedRow.Add(null);
                            continue;
                        }

                        // In date columns the conversion itself rejects serials outside 1 to
                        // 100000 and returns the double, so text such as "250000" stays a number.
                        if ((columnType == "DATE" || columnType == "DATE_TIME" || columnType == "NUMBER") &&
                            double.TryParse(strValue, NumberStyles.Any,
                                CultureInfo.InvariantCulture, out var numFromString))
                        {
                            processedRow.Add(columnType == "DATE" || columnType == "DATE_TIME"
                                ? ConvertGSheetDateToDateTime(numFromString)
                                : numFromString);
                            continue;
                        }

                        processedRow.Add(strValue);
                        continue;
                    }

                    // Widens each common numeric type to double and yields null for anything else,
                    // such as bool or DateTime, which then passes through unchanged.
                    double? numValue = value switch
                    {
                        double dblValue => dblValue,
                        int intValue => intValue,
                        long longValue => longValue,
                        decimal decValue => (double)decValue,
                        float fltValue => fltValue,
                        _ => null
                    };

                    if (numValue.HasValue)
                    {
                        processedRow.Add(columnType == "DATE" || columnType == "DATE_TIME"
                            ? ConvertGSheetDateToDateTime(numValue.Value)
                            : numValue.Value);
                        continue;
                    }

                    processedRow.Add(value);
                }

                return processedRow;
            }).ToList();
        }

        /// <summary>
        /// Builds a client with no credential object; authorization comes only from the
        /// interceptor, which puts the given access token on each outgoing request and uses Bearer
        /// when TokenType is null. The caller owns and disposes the returned service.
        /// </summary>
        private SheetsService CreateSheetsService(Models.GoogleSheetsTokens tokens)
        {
            var interceptor = new TokenInterceptor(tokens.AccessToken ?? "", tokens.TokenType ?? "Bearer");
            var httpClientFactory = new CustomHttpClientFactory(interceptor);

            var initializer = new BaseClientService.Initializer
            {
                ApplicationName = "BranoNor Measure API",
                HttpClientFactory = httpClientFactory
            };

            return new SheetsService(initializer);
        }

        /// <summary>
        /// Runs apiCall up to maxRetries times, classifying failures only by text in the exception
        /// message: 401, or 403 with invalid_token, ends at once; 429, 500, 503 and 403 quota or
        /// rate-limit messages are retried; anything else is rethrown unchanged.
        /// </summary>
        private async Task<T> CallSheetsApiWithRetryAsync<T>(
            Func<Task<T>> apiCall,
            int maxRetries = 5,
            int initialDelayMs = 1000)
        {
            int attempt = 0;
            while (attempt < maxRetries)
            {
                try
                {
                    return await apiCall();
                }
                catch (Exception ex)
                {
                    // Autenticação falhada (401): não recuperável - fazer login novamente
                    if (ex.Message.Contains("401") || (ex.Message.Contains("403") && ex.Message.Contains("invalid_token")))
                    {
                        // Thrown on the first such failure without waiting; callers see only this
                        // login-required message, and the original exception is not attached.
                        throw new Exception("Falha na autenticação. É necessário fazer login no Google novamente.");
                    }

                    // Rate limit (429), Erros de Servidor (5xx) ou Erros de Quota Diária/User Rate Limit (403)
                    bool isRateLimitOrTransient = ex.Message.Contains("429") ||
                                                  ex.Message.Contains("500") ||
                                                  ex.Message.Contains("503") ||
                                                  (ex.Message.Contains("403") && (ex.Message.Contains("rate limit", StringComparison.OrdinalIgnoreCase) ||
                                                                                   ex.Message.Contains("quota exceeded", StringComparison.OrdinalIgnoreCase) ||
                                                                                   ex.Message.Contains("userratelimitexceeded", StringComparison.OrdinalIgnoreCase)));

                    // With 5 attempts and 1000 ms, the waits are 1000, 2000, 4000 and 8000 ms plus
                    // 0 to 999 ms of jitter each, about 15 to 19 seconds in all; the fifth failure
                    // is logged and rethrown.
                    if (isRateLimitOrTransient && attempt < maxRetries - 1)
                    {
                        // Backoff exponencial com jitter aleatório de até 1s
                        int backoffTime = (int)(Math.Pow(2, attempt) * initialDelayMs + new Random().Next(0, 1000));
                        _logger.LogWarning("Chamada à API do Sheets falhou (tentativa {Attempt}/{MaxRetries}) com erro: {Error}. Tentando novamente em {BackoffTime}ms...",
                            attempt + 1, maxRetries, ex.Message, backoffTime);

                        await Task.Delay(backoffTime);
                        attempt++;
                    }
                    else
                    {
                        _logger.LogError("Chamada à API do Sheets falhou após {Attempt} tentativas ou com erro não recuperável: {Error}",
                            attempt + 1, ex.Message);
                        throw;
                    }
                }
            }

            // Reached only when maxRetries is zero or negative, since each loop pass either
            // returns, waits and retries, or throws.
            throw new Exception("Número máximo de tentativas atingido para chamada à API do Sheets.");
        }

        // ==================== Utilitários ====================

        /// <summary>
        /// Converte número de coluna para nome (1 = "A", 2 = "B", ..., 27 = "AA")
        /// </summary>
        private string ToColumnName(int columnNumber)
        {
            // Base 26 without a zero digit: 28 gives remainder 1 (B), then 1 gives remainder 0
            // (A), producing AB; 26 gives Z, and 0 or less gives an empty string.
            var result = "";
            while (columnNumber > 0)
            {
                var mod = (columnNumber - 1) % 26;
                result = (char)('A' + mod) + result;
                columnNumber = (columnNumber - 1) / 26;
            }
            return result;
        }

        /// <summary>
        /// Converte referência de célula (A1, B2, etc.) em (colIndex, rowIndex) baseados em zero
        /// </summary>
        private (int colIndex, int rowIndex) ParseCellRef(string cellRef)
        {
            // Accepts only letters followed by digits, case-insensitive, after trimming; anything
            // else, such as a range like A1:B2, a sheet-qualified reference or an empty string,
            // falls back to (0, 0), which is A1.
            var match = Regex.Match(cellRef.Trim(), @"^([A-Z]+)(\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return (0, 0);
            }

            var colStr = match.Groups[1].Value.ToUpper();
            // Row 0 would give -1, so the index is clamped to 0; a digit run too large for int
            // makes int.Parse throw, and the callers' catch turns that into a failed result.
            var rowIndex = Math.Max(0, int.Parse(match.Groups[2].Value) - 1);

            var colNum = 0;
            foreach (var ch in colStr)
            {
                // Example: AB gives 1 × 26 + 2 = 28, so colIndex is 27.
                colNum = colNum * 26 + (ch - 'A' + 1);
            }
            var colIndex = Math.Max(0, colNum - 1);

            return (colIndex, rowIndex);
        }

        /// <summary>
        /// Busca o formato numérico das primeiras linhas de dados (até 5) para detectar o tipo de cada coluna.
        /// O primeiro tipo conhecido encontrado em cada coluna é usado (NUMBER, DATE, DATE_TIME etc.).
        /// </summary>
        private async Task<List<string>> GetColumnTypesAsync(SheetsService service, string spreadsheetId, string sheetName, int headerRowIndex, int columnCount, int dataCount)
        {
            try
            {
                // Sample rows start at sheet row headerRowIndex + 2, the first data row; with the
                // header on row 1 and 3 data rows the ranges are rows 2, 3 and 4, each requested
                // as its own full-row range.
                const int sampleCount = 5;
                // A dataCount of zero or less still samples one row.
                var safeDataCount = Math.Max(1, dataCount);
                var sampleRowsCount = Math.Min(sampleCount, safeDataCount);
                var ranges = new List<string>();

                for (int index = 0; index < sampleRowsCount; index++)
                {
                    ranges.Add($"'{sheetName.Replace("'", "''")}'!{headerRowIndex + 2 + index}:{headerRowIndex + 2 + index}");
                }

                var formatRequest = service.Spreadsheets.Get(spreadsheetId);
                formatRequest.Ranges = ranges;
                // The field mask limits the response to each cell's effective number format type,
                // so no values or other formatting come back.
                formatRequest.Fields = "sheets.data.rowData.values.effectiveFormat.numberFormat.type";

                var response = await CallSheetsApiWithRetryAsync(
                    () => formatRequest.ExecuteAsync(),
                    5,
                    1000
                );

                var columnTypes = new List<string>();

                // Encontrar o sheet correto pelo nome
                Sheet? targetSheet = null;
                // Sheets are matched by exact, case-sensitive title; if none matches, the first
                // returned sheet is used and a warning is logged.
                if (response.Sheets != null)
                {
                    foreach (var sheet in response.Sheets)
                    {
                        if (sheet.Properties?.Title == sheetName)
                        {
                            targetSheet = sheet;
                            break;
                        }
                    }
                    
                    // Se não encontrou pelo nome, usar o primeiro sheet
                    if (targetSheet == null && response.Sheets.Count > 0)
                    {
                        targetSheet = response.Sheets[0];
                        _logger.LogWarning("Sheet '{SheetName}' não encontrado pelo nome na resposta, usando primeiro sheet disponível", sheetName);
                    }
                }

                // Every column starts as UNKNOWN; each GridData holds one sampled row, and a known
                // format type from it fills a column only while that column is still UNKNOWN, so
                // the first GridData in the response with a known type wins.
                if (targetSheet?.Data != null)
                {
                    for (int col = 0; col < columnCount; col++)
                    {
                        columnTypes.Add("UNKNOWN");
                    }

                    foreach (var gridData in targetSheet.Data)
                    {
                        if (gridData?.RowData?[0]?.Values != null)
                        {
                            var cellDataList = gridData.RowData[0].Values;
                            // Cells beyond the header width are ignored, and columns with no
                            // formatted cell in the sample stay UNKNOWN.
                            for (int col = 0; col < Math.Min(columnCount, cellDataList.Count); col++)
                            {
                                var cellData = cellDataList[col];
                                var type = cellData?.EffectiveFormat?.NumberFormat?.Type;
                                if (!string.IsNullOrEmpty(type) && type != "UNKNOWN")
                                {
                                    if (columnTypes[col] == "UNKNOWN" || string.IsNullOrEmpty(columnTypes[col]))
                                    {
                                        columnTypes[col] = type;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without sheet data every column is UNKNOWN, which leaves the caller's values
                    // unconverted except for widening numbers to double.
                    while (columnTypes.Count < columnCount)
                    {
                        columnTypes.Add("UNKNOWN");
                    }
                }

                return columnTypes;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Não foi possível obter tipos de coluna, usando UNKNOWN para todas");
                // Any failure here, including the login-required exception from the retry helper,
                // degrades to all UNKNOWN instead of failing the read.
                return Enumerable.Repeat("UNKNOWN", columnCount).ToList();
            }
        }

        /// <summary>
        /// Converte data serial do GSheets para DateTime
        /// GSheets/Excel contam os dias desde 1899-12-30 (1 = 1899-12-31)
        /// Range aceito: de 1 até menos de 100000
        /// Usa DateTime.FromOADate (epoch 1899-12-30)
        /// </summary>
        private object? ConvertGSheetDateToDateTime(double dateSerial)
        {
            // Valores aceitos como datas GSheets: 1 até menos de 100000
            // Números muito grandes (como 642572364) são IDs, não datas
            if (dateSerial >= 1 && dateSerial < 100000)
            {
                // FromOADate turns the whole part of the serial into days and the fraction into
                // time of day, so a serial ending in .5 carries 12 hours. The smallest serials
                // fall before year 1900 and are returned as the double, as is any result after
                // 2200.
                try
                {
                    // Usar OADate (Google Sheets/Excel) - epoch 1899-12-30, com proteção contra overflow
                    var date = DateTime.FromOADate(dateSerial);
                    
                    // Validar se a data é razoável (entre 1900 e 2200)
                    if (date.Year >= 1900 && date.Year <= 2200)
                    {
                        // Converter sempre para DateTime sem kind específico
                        // Não aplicar offset de timezone - manter a data original da planilha
                        return DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Erro ao converter data serial {DateSerial} para DateTime", dateSerial);
                }
            }
            
            // Se não for um serial de data válido, retorna o número original
            return dateSerial;
        }

        /// <summary>
        /// Cria fingerprint de forma determinística
        /// </summary>
        private string CreateFingerprint(
            string spreadsheetId,
            string sheetName,
            string startCell,
            Models.GoogleSheetsTokens tokens)
        {
            // Only spreadsheet id, sheet name and start cell are serialized, in a fixed property
            // order, so equal inputs always give identical JSON and therefore the same key.
            var data = new
            {
                spreadsheetId = spreadsheetId,
                sheetName = sheetName,
                startCell = startCell
            };

            return JsonSerializer.Serialize(data);
        }

        /// <summary>
        /// Calcula hash MD5 de uma string
        /// </summary>
        private string ComputeMD5Hash(string input)
        {
            // Formats the 16-byte digest as 32 lowercase hex characters by removing the dashes
            // BitConverter inserts.
            using var md5 = System.Security.Cryptography.MD5.Create();
            var bytes = System.Text.Encoding.UTF8.GetBytes(input);
            var hashBytes = md5.ComputeHash(bytes);
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Busca dados em cache (sem cache disponível, sempre retorna null)
        /// </summary>
        private async Task<CachedSheetData?> GetCacheDataAsync(string? dbPath, string cacheKey)
        {
            await Task.CompletedTask;
            return null;
        }

        /// <summary>
        /// Salva dados em cache (sem cache disponível, não faz nada)
        /// </summary>
        private async Task SaveCacheDataAsync(
            string? dbPath,
            string cacheKey,
            List<string> fields,
            List<List<object?>> rows)
        {
            await Task.CompletedTask;
        }

        // ==================== Classes Auxiliares ====================

        private class TokenInterceptor : IHttpExecuteInterceptor
        {
            private readonly string _accessToken;
            private readonly string _tokenType;

            public TokenInterceptor(string accessToken, string tokenType)
            {
                _accessToken = accessToken;
                _tokenType = tokenType;
            }

            /// <summary>
            /// Runs for each request the client sends and replaces any existing Authorization
            /// header with the token type followed by the token.
            /// </summary>
            public Task InterceptAsync(System.Net.Http.HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.Headers.Authorization =
                    new AuthenticationHeaderValue(_tokenType, _accessToken);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Wraps the library's default HttpClientFactory so that every client it creates has the
        /// token interceptor registered.
        /// </summary>
        private class CustomHttpClientFactory : Google.Apis.Http.IHttpClientFactory
        {
            private readonly IHttpExecuteInterceptor _interceptor;

            public CustomHttpClientFactory(IHttpExecuteInterceptor interceptor)
            {
                _interceptor = interceptor;
            }

            public ConfigurableHttpClient CreateHttpClient(CreateHttpClientArgs args)
            {
                var httpClient = new HttpClientFactory().CreateHttpClient(args);
                httpClient.MessageHandler.AddExecuteInterceptor(_interceptor);
                return httpClient;
            }
        }

        /// <summary>
        /// Shape of a cache entry: Timestamp is compared with DateTime.UtcNow against the one-hour
        /// TTL, and on a hit Fields and Rows are returned as they are.
        /// </summary>
        private class CachedSheetData
        {
            public DateTime Timestamp { get; set; }
            public List<string> Fields { get; set; } = new();
            public List<List<object?>> Rows { get; set; } = new();
        }
    }
}
