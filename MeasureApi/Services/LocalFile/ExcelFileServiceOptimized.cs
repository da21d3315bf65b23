/*
 * Reads a sheet of a local .xlsx file through MiniExcel and turns it into normalized field names
 * plus rows of converted values. ReadExcelAsync resolves the sheet and then takes one of two
 * paths. In vertical mode it hands off to ReadExcelVerticalAsync, which reads names down the first
 * used column and builds one output row per later column. Otherwise it streams the sheet in
 * chunks, takes the first row with a non-blank cell as the header row, and queues raw rows that
 * ProcessBatch converts column by column, in parallel, with delegates from BuildConverters.
 * GetSheetPageAsync returns one page of converted rows with its headers, and ListSheetsAsync
 * reports sheet positions that ResolveSheetName accepts back as sheet ids.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using MeasureApi.Models;
using Microsoft.Extensions.Logging;
using MiniExcelLibs;
using MiniExcelLibs.OpenXml;

namespace MeasureApi.Services.LocalFile
{
    /// <summary>
    /// Leitura de arquivos Excel locais com conversão de valores em lote e em paralelo.
    /// </summary>
    public class ExcelFileServiceOptimized
    {
        /// <summary>
        /// Used for logging failures in the catch blocks and the sheet count in ListSheetsAsync.
        /// </summary>
        private readonly ILogger<ExcelFileServiceOptimized> _logger;
        public ExcelFileServiceOptimized(ILogger<ExcelFileServiceOptimized> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Turns a 1-based column number into spreadsheet letters, the inverse of GetColumnIndex.
        /// Example: 28 gives modulo 1, so 'B', then index (28 - 1) / 26 = 1, which gives 'A', for
        /// "AB". Zero or a negative number yields an empty string.
        /// </summary>
        private static string GetColumnName(int index)
        {
            string columnName = "";
            while (index > 0)
            {
                int modulo = (index - 1) % 26;
                columnName = Convert.ToChar(65 + modulo) + columnName;
                index = (index - modulo) / 26;
            }
            return columnName;
        }
        /// <summary>
        /// Turns column letters back into the 1-based number, case-insensitively: "ab" becomes 1 *
        /// 26 + 2 = 28. Each character adds (c - 'A' + 1), so only keys made of the letters A–Z map
        /// to real columns. Rows queried with useHeaderRow: false are keyed by such column letters.
        /// </summary>
        private static int GetColumnIndex(string columnName)
        {
            int index = 0;
            string columnNameUpper = columnName.ToUpper();
            for (int i = 0; i < columnNameUpper.Length; i++)
            {
                char c = columnNameUpper[i];
                index = index * 26 + (c - 'A' + 1);
            }
            return index;
        }

        /// <summary>
        /// Uses Parallel.ForEach + minimal allocations
        /// </summary>
        public async Task<LocalFileReadResult> ReadExcelAsync(
            string filePath,
            string sheetId = null,
            Dictionary<string, FieldValueType> fieldValueTypes = null,
            int? limitDataCount = null,
            string startingCell = null,
            string orientation = null)
        {
            // Every failure comes back as Success = false with an Error text instead of throwing.
            // That includes a missing file, an unknown sheet and an exception while reading, and
            // exceptions are also logged.
            try
            {
                if (!File.Exists(filePath))
                {
                    return new LocalFileReadResult { Success = false, Error = $"Arquivo não encontrado: {filePath}" };
                }

                var sheetNames = MiniExcelLibs.MiniExcel.GetSheetNames(filePath);
                // sheetId may be a zero-based position or an exact sheet name; a null result means
                // neither matched.
                var resolvedSheetName = ResolveSheetName(sheetNames, sheetId);
                if (string.IsNullOrEmpty(resolvedSheetName))
                {
                    return new LocalFileReadResult { Success = false, Error = "Worksheet não encontrada." };
                }

                // Branch: vertical orientation (parameters in column A, values in column B)
                if (string.Equals(orientation, "vertical", StringComparison.OrdinalIgnoreCase))
                {
                    // The vertical reader opens its own stream and applies limitDataCount to its
                    // transposed output records, not to sheet rows. Any other orientation value,
                    // including null, takes the horizontal path below.
                    return await ReadExcelVerticalAsync(filePath, resolvedSheetName, fieldValueTypes, limitDataCount, startingCell);
                }

                // Horizontal mode (default): discover headers at first non-empty row
                List<string>? initialHeaders = null;
                // Header state is filled once, from the first row that holds a non-blank cell.
                // firstRowCells and firstRowCellOrder list every column letter from the leftmost
                // to the rightmost non-blank header cell, and firstRowCellIndexMap maps each
                // letter to its slot in the raw rows.
                var firstRowCells = new List<string>(64);
                string[]? firstRowCellOrder = null;
                Dictionary<string, int>? firstRowCellIndexMap = null; // O(1) lookup por coluna no loop
                // preparedRows counts raw rows queued with at least one non-blank cell, and it
                // drives limitDataCount before conversion. Rows that ProcessBatch later drops
                // therefore still count toward the limit.
                int preparedRows = 0;
                bool headersReady = false;
                // convertedRows gathers the output of every ProcessBatch call in sheet order. Its
                // initial capacity follows limitDataCount when one is given.
                var convertedRows = new List<List<object>>(limitDataCount ?? 1024);
                var batch = new List<object[]>(5000);
                Func<object, object>[]? converters = null; // Pre-built delegates per column

                // FileShare.ReadWrite lets the file be opened while another process still has it
                // open for writing.
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // When startingCell is given, MiniExcel starts the query from that cell; otherwise
                // reading starts at A1.
                var queryRange = string.IsNullOrWhiteSpace(startingCell) ? "A1" : startingCell;

                // The lazy query is grouped into arrays of 5000 rows by LINQ Chunk, so the header
                // search and the copy loop work on one chunk of raw dictionaries at a time.
                foreach (var chunk in stream
                    .Query(useHeaderRow: false, sheetName: resolvedSheetName, excelType: ExcelType.XLSX,
                    startCell: queryRange, configuration: new OpenXmlConfiguration { EnableSharedStringCache = false })
                    .Cast<IDictionary<string, object>>()
                    .Chunk(5000))
                {
                    // Once the limit is reached, no further chunks are read.
                    if (limitDataCount.HasValue && preparedRows >= limitDataCount.Value)
                        break;

                    // Index of the first data row in this chunk. It stays 0 for every chunk after
                    // the one that held the header row.
                    int startIndexInChunk = 0;

                    // Cabeçalho em formato tabela: detectar offset das colunas numa pré-passada leve (só headers)
                    if (!headersReady)
                    {
                        // Scans this chunk for the header row, which is the first row where some
                        // keyed cell has non-whitespace text. Blank rows above it are skipped, and
                        // if the whole chunk is blank the search continues in the next chunk.
                        for (int prePass = 0; prePass < chunk.Length; prePass++)
                        {
                            var prePassRow = chunk[prePass];
                            var keys = prePassRow.Where(c => !string.IsNullOrEmpty(c.Key) && !string.IsNullOrWhiteSpace(c.Value?.ToString())).Select(c => c.Key).ToList();
                            if (keys.Count == 0)
                                continue;

                            initialHeaders = new List<string>(64);

                            // The header span runs from the leftmost to the rightmost non-blank
                            // header cell, so blank header cells inside it still get a slot.
                            // Example: headers in B, C and E give slots B, C, D and E, and D is
                            // named by normalizing "Column3" because two names precede it.
                            var minColIndex = keys.Min(c => GetColumnIndex(c));
                            var maxColIndex = keys.Max(c => GetColumnIndex(c));

                            var normalizedHeaders = new List<string>();
                            for (int i = minColIndex; i <= maxColIndex; i++)
                            {
                                var colName = GetColumnName(i);
                                firstRowCells.Add(colName);
                                var headerStr = "";
                                if (prePassRow.TryGetValue(colName, out var value) && value != null)
                                    headerStr = value.ToString() ?? "";
                                if (string.IsNullOrWhiteSpace(headerStr))
                                    normalizedHeaders.Add(Services.Processing.FieldNormalizer.NormalizeFieldName($"Column{normalizedHeaders.Count + 1}"));
                                else
                                    normalizedHeaders.Add(Services.Processing.FieldNormalizer.NormalizeFieldName(headerStr));
                            }

                            // The code pairs these by position: slot i of every raw row is
                            // converted by converters[i] and reported under initialHeaders[i].
                            initialHeaders = Services.Processing.FieldNormalizer.MakeHeadersUnique(normalizedHeaders);
                            firstRowCellOrder = firstRowCells.ToArray();

                            // Pré-computar índice coluna->posição (O(1) em vez de .Contains() que é O(n) dentro de loop = O(n²))
                            firstRowCellIndexMap = new Dictionary<string, int>(firstRowCellOrder.Length, StringComparer.Ordinal);
                            for (int j = 0; j < firstRowCellOrder.Length; j++)
                                firstRowCellIndexMap[firstRowCellOrder[j]] = j;
                            // Converters are built once from the names returned by
                            // MakeHeadersUnique, so fieldValueTypes keys take effect only when
                            // they match those names.
                            converters = BuildConverters(initialHeaders, fieldValueTypes);
                            headersReady = true;
                            // Data starts right after the header row, inside the same chunk.
                            startIndexInChunk = prePass + 1;
                            break;
                        }

                        // No header row was found in this chunk, so the loop moves to the next
                        // chunk without copying any rows.
                        if (!headersReady)
                            continue;
                    }

                    // All four values are assigned before headersReady becomes true, so past this
                    // point they are set for every later chunk.
                    if (initialHeaders == null || firstRowCellOrder == null || firstRowCellIndexMap == null || converters == null)
                    {
                        return new LocalFileReadResult { Success = false, Error = "Falha ao detectar cabeçalhos do Excel." };
                    }

                    int colCount = firstRowCellOrder.Length;
                    // Both paths fill rawRow the same way and ignore cells outside the header
                    // span. With 60 or more header columns, the code walks the row's own cells and
                    // looks each key up in firstRowCellIndexMap. With fewer, it probes the row
                    // once per header column.
                    bool useFastPath = colCount >= 60;

                    for (int curr = startIndexInChunk; curr < chunk.Length; curr++)
                    {
                        if (limitDataCount.HasValue && preparedRows >= limitDataCount.Value)
                            break;

                        var row = chunk[curr];

                        // rawRow has one slot per header column. Slots stay null for missing, null
                        // or whitespace-only cells, and any other value is kept unconverted for
                        // ProcessBatch.
                        var rawRow = new object[colCount];
                        bool hasDataInRow = false;

                        if (useFastPath)
                        {
                            foreach (var cell in row)
                            {
                                if (cell.Value == null || string.IsNullOrEmpty(cell.Key))
                                    continue;
                                if (!firstRowCellIndexMap.TryGetValue(cell.Key, out int colIdx))
                                    continue;
                                if (cell.Value is string str)
                                {
                                    if (string.IsNullOrWhiteSpace(str)) continue;
                                    rawRow[colIdx] = str;
                                }
                                else
                                    rawRow[colIdx] = cell.Value;
                                hasDataInRow = true;
                            }
                        }
                        else
                        {
                            // Slow path: TryGetValue O(1) por coluna
                            for (int i = 0; i < colCount; i++)
                            {
                                if (row.TryGetValue(firstRowCellOrder[i], out var val) && val != null)
                                {
                                    if (val is string str)
                                    {
                                        if (string.IsNullOrWhiteSpace(str))
                                            continue;
                                        rawRow[i] = str;
                                    }
                                    else
                                    {
                                        rawRow[i] = val;
                                    }
                                    hasDataInRow = true;
                                }
                            }
                        }

                        // Rows whose cells under the header span are all blank are dropped here
                        // and do not count toward limitDataCount.
                        if (hasDataInRow)
                        {
                            batch.Add(rawRow);
                            preparedRows++;

                            // A batch is converted once it reaches 30000 rows or the limit is hit,
                            // which bounds how many unconverted rows are held at once. Batch size
                            // and chunk size are independent, so one batch can span several
                            // chunks.
                            if (batch.Count >= 30000 || (limitDataCount.HasValue && preparedRows >= limitDataCount.Value))
                            {
                                ProcessBatch(batch, converters, convertedRows);
                                batch.Clear();
                            }
                        }
                    }
                }

                // Processar batch restante
                if (batch.Count > 0)
                {
                    // Converts whatever is left after the last chunk, which is the whole output
                    // when fewer than 30000 rows were queued.
                    ProcessBatch(batch, converters, convertedRows);
                    batch.Clear();
                }

                // This is reached when no row of the sheet had a non-blank cell, so no header row
                // was found.
                if (!headersReady || initialHeaders == null)
                {
                    return new LocalFileReadResult { Success = false, Error = "A planilha está vazia ou não contém cabeçalho/dados legíveis." };
                }
                return new LocalFileReadResult
                {
                    Success = true,
                    Fields = initialHeaders,
                    Rows = convertedRows
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao ler arquivo Excel: {FilePath}", filePath);
                return new LocalFileReadResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Lê Excel em orientação vertical: parâmetros (headers) na coluna A,
        /// valores na coluna B.
        /// </summary>
        private async Task<LocalFileReadResult> ReadExcelVerticalAsync(
            string filePath,
            string sheetName,
            Dictionary<string, FieldValueType> fieldValueTypes,
            int? limitDataCount,
            string startingCell)
        {
            // Unlike the horizontal reader, this keeps every non-blank sheet row in memory. The
            // column span and the number of values per name are only known after the whole sheet
            // has been scanned.
            try
            {
                var queryRange = string.IsNullOrWhiteSpace(startingCell) ? "A1" : startingCell;

                // Read all non-empty rows from the sheet
                var rows = new List<IDictionary<string, object>>();

                // Find the bounding box of the data (columns may not always start at A)
                int minColIndex = int.MaxValue;
                int maxColIndex = int.MinValue;

                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var queryResult = MiniExcelLibs.MiniExcel
                        .Query(stream, useHeaderRow: false, sheetName: sheetName, excelType: ExcelType.XLSX,
                            startCell: queryRange, configuration: new OpenXmlConfiguration { EnableSharedStringCache = false });

                    foreach (IDictionary<string, object> row in queryResult.Cast<IDictionary<string, object>>())
                    {
                        var cells = row.Where(c => !string.IsNullOrEmpty(c.Key) && !string.IsNullOrWhiteSpace(c.Value?.ToString())).Select(c => c.Key).ToList();
                        if (cells.Count == 0) continue;

                        rows.Add(row);

                        // The bounding box covers the non-blank cells of every row, so a value far
                        // to the right in a single row widens every projected row.
                        int minIdx = cells.Min(c => GetColumnIndex(c));
                        int maxIdx = cells.Max(c => GetColumnIndex(c));
                        if (minIdx < minColIndex) minColIndex = minIdx;
                        if (maxIdx > maxColIndex) maxColIndex = maxIdx;
                    }
                }

                // With no non-blank row the bounds keep their sentinel values and there is no
                // column range to build.
                if (rows.Count == 0 || minColIndex == int.MaxValue || maxColIndex == int.MinValue)
                {
                    return new LocalFileReadResult { Success = false, Error = "A planilha está vazia ou não contém cabeçalho/dados legíveis." };
                }

                // Each sub-array in `rows` contains all cells from a single row, keyed by cell reference.

                // Convert List<IDictionary<string, object>> to List<List<object>> using the detected bounds
                var allRows = new List<List<object>>(rows.Count);
                // Columns are the letters of the bounding box in order. Every projected row
                // therefore has the same length, and position 0 is always the leftmost used
                // column.
                var columnNames = Enumerable.Range(minColIndex, maxColIndex - minColIndex + 1).Select(GetColumnName).ToArray();

                foreach (var rowDict in rows)
                {
                    var cells = new List<object>(columnNames.Length);
                    foreach (var col in columnNames)
                    {
                        // Missing cells become null so that each value keeps its column position.
                        if (rowDict.TryGetValue(col, out var val))
                            cells.Add(val);
                        else
                            cells.Add(null);
                    }
                    allRows.Add(cells);
                }

                // Position 0 of each row is the parameter name, and the remaining positions are
                // its values, one per column to the right. Rows with a blank first cell are
                // dropped. Example: A1 "Temp", B1 20, C1 21 and A2 "Press", B2 1.5 give fields
                // Temp and Press with values [20, 21] and [1.5, null].
                var verticalFields = allRows
                    .Select(r => (Header: (r.ElementAtOrDefault(0)?.ToString() ?? string.Empty).Trim(), Values: r.Skip(1).ToList()))
                    .Where(x => !string.IsNullOrWhiteSpace(x.Header))
                    .ToList();

                if (verticalFields.Count == 0)
                {
                    return new LocalFileReadResult { Success = false, Error = "Falha ao detectar cabeçalhos do Excel." };
                }

                // Names whose values are all null, DBNull or whitespace are dropped, unless that
                // would drop every name. In that case all names are kept, and the result holds no
                // rows because every record is empty.
                var meaningfulDataFields = verticalFields.Where(x => x.Values.Any(IsMeaningfulValue)).ToList();
                var effectiveFields = meaningfulDataFields.Count > 0 ? meaningfulDataFields : verticalFields;
                var resultHeaders = Services.Processing.FieldNormalizer.MakeHeadersUnique(
                    effectiveFields.Select((item, index) => string.IsNullOrWhiteSpace(item.Header)
                        ? Services.Processing.FieldNormalizer.NormalizeFieldName($"Column{index + 1}")
                        : Services.Processing.FieldNormalizer.NormalizeFieldName(item.Header)).ToList());
                // converters[fieldIndex], effectiveFields[fieldIndex] and resultHeaders are paired
                // by position.
                var converters = BuildConverters(resultHeaders, fieldValueTypes);
                // Every projected row has the same length, so this equals the number of columns to
                // the right of the name column. A sheet that uses a single column gives 0 and an
                // empty but successful result.
                var maxDataVersions = Math.Max(0, effectiveFields.Max(item => item.Values.Count));
                var resultRows = new List<List<object>>(Math.Max(1, maxDataVersions));

                // The data is transposed: output record dataIndex takes the dataIndex-th value of
                // every field, so each column to the right of the names becomes one record. In the
                // example the records before conversion are [20, 1.5] and [21, null].
                for (int dataIndex = 0; dataIndex < maxDataVersions; dataIndex++)
                {
                    // The limit counts output records, not sheet rows.
                    if (limitDataCount.HasValue && resultRows.Count >= limitDataCount.Value)
                        break;

                    var resultRow = new List<object>(resultHeaders.Count);
                    bool hasData = false;

                    for (int fieldIndex = 0; fieldIndex < effectiveFields.Count; fieldIndex++)
                    {
                        var rawValue = dataIndex < effectiveFields[fieldIndex].Values.Count ? effectiveFields[fieldIndex].Values[dataIndex] : null;
                        if (rawValue == null || rawValue is DBNull)
                        {
                            resultRow.Add(null);
                            continue;
                        }

                        // Whitespace-only text counts as empty and is not passed to the converter.
                        if (rawValue is string emptyText && string.IsNullOrWhiteSpace(emptyText))
                        {
                            resultRow.Add(null);
                            continue;
                        }

                        hasData = true;
                        resultRow.Add(converters[fieldIndex](rawValue));
                    }

                    // A record with every field empty is not emitted.
                    if (hasData)
                        resultRows.Add(resultRow);
                }

                return new LocalFileReadResult
                {
                    Success = true,
                    Fields = resultHeaders,
                    Rows = resultRows
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao ler arquivo Excel em orientação vertical: {FilePath}", filePath);
                return new LocalFileReadResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Returns true for any non-null value other than whitespace-only text, so 0 and false
        /// still count as data.
        /// </summary>
        private static bool IsMeaningfulValue(object? value)
        {
            if (value == null || value is DBNull)
                return false;

            return value is not string text || !string.IsNullOrWhiteSpace(text);
        }

        /// <summary>
        /// Pre-build delegates for each column (compilar apenas 1 vez por coluna)
        /// </summary>
        private Func<object, object>[] BuildConverters(List<string> headers, Dictionary<string, FieldValueType> fieldValueTypes)
        {
            // Each delegate is chosen once per header. An entry in fieldValueTypes, matched by
            // that dictionary's own comparer, routes to FieldValueConverter.ConvertValue with that
            // type; otherwise ConvertValueForHeader decides from the header keywords and the
            // value. headerName and ft are declared inside the loop, so each lambda captures its
            // own column's values.
            var converters = new Func<object, object>[headers.Count];
            for (int i = 0; i < headers.Count; i++)
            {
                string headerName = headers[i];
                if (fieldValueTypes != null && fieldValueTypes.TryGetValue(headerName, out var ft))
                {
                    converters[i] = (v) => Services.Processing.FieldValueConverter.ConvertValue(v, ft);
                }
                else
                {
                    converters[i] = (v) => ConvertValueForHeader(headerName, v);
                }
            }
            return converters;
        }

        /// <summary>
        /// PARALLEL BATCH PROCESSING - Usa Parallel.ForEach por coluna
        /// Processamento em lote com delegates pré-construídos
        /// </summary>
        private void ProcessBatch(
            List<object[]> batch,
            Func<object, object>[] converters,
            List<List<object>> finalDestination)
        {
            // Converts a batch into finalDestination and keeps the batch's row order, because
            // results are collected by row index.
            int batchSize = batch.Count;
            int colCount = converters.Length;

            // Allocate temporary array for results (1 allocation per batch)
            var tempResult = new object[batchSize][];
            // Each row gets its own result array before the parallel loops start. Concurrent
            // iterations therefore write only to distinct cells and need no locking.
            for (int i = 0; i < batchSize; i++)
                tempResult[i] = new object[colCount];

            // COLUNA A COLUNA! Transformar bateladas cruzadas em acesso linear de memória de delegates constantes
            for (int c = 0; c < colCount; c++)
            {
                // Columns run one after another while the rows of one column run in parallel.
                // Parallel.ForEach returns before c advances, so the captured c stays fixed for
                // each loop. The same converter is called from several threads at once, so
                // converters must tolerate concurrent calls.
                var converter = converters[c];
                Parallel.ForEach(batch, (rawRow, state, index) =>
                {
                    // Null, DBNull, or a slot past the end of a short row becomes null without
                    // calling the converter.
                    if (c >= rawRow.Length || rawRow[c] == null || rawRow[c] is DBNull)
                    {
                        tempResult[index][c] = null;
                        return;
                    }

                    tempResult[index][c] = converter(rawRow[c]);
                });
            }

            // Recollect results (single-threaded)
            for (int i = 0; i < batchSize; i++)
            {
                // A converted row is kept only if some cell is neither null nor an empty string.
                // Rows whose values all convert to null are dropped, even though the caller
                // already counted them.
                var convertedRow = tempResult[i];
                bool hasData = false;
                for (int c = 0; c < colCount; c++)
                {
                    if (convertedRow[c] != null && !(convertedRow[c] is string s && s.Length == 0))
                    {
                        hasData = true;
                        break;
                    }
                }

                // Add only if hasData
                if (hasData)
                    finalDestination.Add(new List<object>(convertedRow));
            }
        }

        /// <summary>
        /// Process single row: aplica o conversor de cada coluna
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private List<object> ProcessRow(
            object[] rawRow,
            Func<object, object>[] converters,
            int colCount)
        {
            // Converts one row sequentially with the same delegates, turning null, DBNull and
            // empty strings into null without calling the converter. colCount must not exceed the
            // length of rawRow or converters.
            var row = new List<object>(colCount);

            for (int i = 0; i < colCount; i++)
            {
                var cellValue = rawRow[i];
                if (cellValue == null || cellValue is DBNull)
                {
                    row.Add(null);
                    continue;
                }

                if (cellValue is string s && s.Length == 0)
                {
                    row.Add(null);
                    continue;
                }

                var converter = converters[i];
                var convertedValue = converter(cellValue);
                row.Add(convertedValue);
            }

            return row;
        }

        /// <summary>
        /// Lê uma página de uma aba: headers da primeira linha não vazia, linhas da página correspondente.
        /// </summary>
        public async Task<LocalFileGetSheetPageResponse> GetSheetPageAsync(string filePath, int sheetIndex, int pageNumber, int pageSize, string startingCell = null)
        {
            // The MiniExcel reads are synchronous, so they run on a thread-pool thread through
            // Task.Run. Failures come back as Success = false with the exception message and are
            // logged.
            return await Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(filePath))
                        return new LocalFileGetSheetPageResponse { Success = false, Error = "Arquivo não encontrado." };

                    var sheetNames = MiniExcelLibs.MiniExcel.GetSheetNames(filePath);
                    // sheetIndex is zero-based, matching the SheetId values from ListSheetsAsync.
                    if (sheetIndex < 0 || sheetIndex >= sheetNames.Count)
                        return new LocalFileGetSheetPageResponse { Success = false, Error = "Índice inválido." };

                    var targetSheetName = sheetNames[sheetIndex];
                    // The total comes from the sheet's stored dimensions, read on a separate
                    // stream before any rows are queried.
                    var totalRows = GetTotalRows(filePath, sheetIndex);

                    List<string>? headers = null;
                    List<string>? rawHeaders = null; // Raw date header names ("yyyy-MM-dd") for frontend display
                    Dictionary<string, string>? headerCellMap = null;
                    var pageRows = new List<List<object>>();
                    // pageNumber is zero-based: with pageSize 50, page 2 skips the first 100 data
                    // rows and returns up to the next 50.
                    var skipUntil = pageNumber * pageSize;
                    int currentlyProcessed = 0;
                    int rowsAddedToPage = 0;

                    // Query the stream sequentially
                    using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var queryRange = string.IsNullOrWhiteSpace(startingCell) ? "A1" : startingCell;
                    // Unlike ReadExcelAsync, no OpenXmlConfiguration is passed, so MiniExcel's
                    // default configuration applies.
                    var queryResult = MiniExcelLibs.MiniExcel
                        .Query(stream, useHeaderRow: false, sheetName: targetSheetName, excelType: ExcelType.XLSX, startCell: queryRange);

                    var headerCells = new List<string>();
                    foreach (IDictionary<string, object> row in queryResult.Cast<IDictionary<string, object>>())
                    {
                        if (headers == null)
                        {
                            // Header detection follows ReadExcelAsync: it uses the first row with
                            // a non-blank keyed cell, spans its leftmost to rightmost non-blank
                            // cells, and names blank slots from Column{n}.
                            var keys = row.Where(c => !string.IsNullOrEmpty(c.Key) && !string.IsNullOrWhiteSpace(c.Value?.ToString())).Select(c => c.Key).ToList();
                            if (keys.Count == 0)
                                continue;

                            var minColIndex = keys.Min(c => GetColumnIndex(c));
                            var maxColIndex = keys.Max(c => GetColumnIndex(c));
                            var headerNames = new List<string>();
                            var dateHeadersIso = new Dictionary<int, string>(); // raw "yyyy-MM-dd" for DateTime headers
                            for (int i = minColIndex; i <= maxColIndex; i++)
                            {
                                var colName = GetColumnName(i);
                                headerCells.Add(colName);
                                string headerStr = "";
                                if (row.TryGetValue(colName, out var value) && value != null)
                                {
                                    // DateTime header cells are recorded by slot so that
                                    // rawHeaders can show them as ISO text, whatever ToString and
                                    // NormalizeFieldName make of them.
                                    headerStr = value.ToString() ?? "";
                                    // Capture raw ISO date before normalization mangles it
                                    if (value is DateTime headerDt)
                                        dateHeadersIso[headerNames.Count] = FormatHeaderDateIso(headerDt);
                                }

                                if (string.IsNullOrWhiteSpace(headerStr))
                                    headerNames.Add(Services.Processing.FieldNormalizer.NormalizeFieldName($"Column{headerNames.Count + 1}"));
                                else
                                    headerNames.Add(Services.Processing.FieldNormalizer.NormalizeFieldName(headerStr));
                            }

                            headers = Services.Processing.FieldNormalizer.MakeHeadersUnique(headerNames);

                            // rawHeaders: use raw ISO date name for DateTime columns so the
                            // frontend displays it verbatim
                            if (dateHeadersIso.Count > 0)
                            {
                                // rawHeaders is set only when at least one header cell is a
                                // DateTime; otherwise it stays null. Slots that are not dates
                                // repeat the normalized name.
                                rawHeaders = headers.Select((h, idx) =>
                                    dateHeadersIso.TryGetValue(idx, out var rawIso) ? rawIso : h
                                ).ToList();
                            }

                            // Maps each name returned by MakeHeadersUnique to the column letter at
                            // the same position, and cell lookups below go through this map.
                            headerCellMap = new Dictionary<string, string>();
                            for (int i = 0; i < headers.Count; i++)
                            {
                                headerCellMap[headers[i]] = headerCells[i];
                            }
                            // The header row itself is never counted as data.
                            continue;
                        }

                        // Only rows with data under a header are counted as skipped, as only they
                        // fill a slot on the page.
                        if (currentlyProcessed < skipUntil)
                        {
                            if (headerCells.Any(c => row.TryGetValue(c, out var r) && !string.IsNullOrWhiteSpace(r?.ToString())))
                                currentlyProcessed++;
                            continue;
                        }

                        // Reading stops as soon as the page is full, so later rows of the sheet
                        // are not read. With pageSize 0, no row is returned.
                        if (rowsAddedToPage >= pageSize)
                            break;

                        var rowData = new List<object>();
                        bool hasData = false;
                        foreach (var h in headers)
                        {
                            var cell = headerCellMap[h];
                            object v = null;
                            // Cells are converted with ConvertValueForHeader only, with no
                            // fieldValueTypes override as in ReadExcelAsync. Whitespace-only cells
                            // are returned as null.
                            if (row.TryGetValue(cell, out var r) && r != null && !string.IsNullOrWhiteSpace(r.ToString()))
                            {
                                hasData = true;
                                v = ConvertValueForHeader(h, r);
                            }
                            rowData.Add(v);
                        }

                        // A row with no non-blank header cell is left off the page but does not
                        // stop the loop.
                        if (hasData)
                        {
                            pageRows.Add(rowData);
                            rowsAddedToPage++;
                        }

                        currentlyProcessed++;
                    }

                    // When no header row is found, Success is still true, Headers and Rows are
                    // empty, and TotalRows and TotalCols are null.
                    return new LocalFileGetSheetPageResponse
                    {
                        Success = true,
                        Headers = headers ?? new List<string>(),
                        RawHeaders = rawHeaders,
                        Rows = pageRows,
                        TotalRows = headers != null ? totalRows : null,
                        TotalCols = headers?.Count
                    };
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao ler página: {FilePath}", filePath);
                    return new LocalFileGetSheetPageResponse { Success = false, Error = ex.Message };
                }
            });
        }
        /// <summary>
        /// Resolves sheetId to a sheet name. Null or empty picks the first sheet, an integer within
        /// range picks by zero-based position, and anything else must equal a sheet name exactly.
        /// Position is tried first, so with three sheets "1" picks the second sheet even if another
        /// sheet is named "1", while "7" falls through to a name match. Returns null when nothing
        /// matches or the workbook has no sheets.
        /// </summary>
        private string ResolveSheetName(System.Collections.Generic.IList<string> sheetNames, string sheetId)
        {
            if (sheetNames.Count == 0) return null;
            if (string.IsNullOrEmpty(sheetId)) return sheetNames[0];
            if (int.TryParse(sheetId, out var idx) && idx >= 0 && idx < sheetNames.Count)
                return sheetNames[idx];
            if (!sheetNames.Contains(sheetId)) return null;
            return sheetId;
        }

        /// <summary>
        /// Reports the stored row count of the sheet minus one, leaving out the first row. A
        /// sheetIndex past the dimension list gives 0, and any error while reading dimensions gives
        /// null. Opening the stream happens outside the try, so a failure there propagates to the
        /// caller's catch.
        /// </summary>
        private int? GetTotalRows(string filePath, int sheetIndex)
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            try
            {
                var dimensions = MiniExcelLibs.MiniExcel.GetSheetDimensions(stream);
                return dimensions.Count > sheetIndex ? dimensions[sheetIndex].Rows.Count - 1 : 0;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lista os nomes das abas de um arquivo Excel local.
        /// </summary>
        public async Task<LocalFileListSheetsResponse> ListSheetsAsync(string filePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        return new LocalFileListSheetsResponse
                        {
                            Success = false,
                            Error = $"Arquivo não encontrado: {filePath}"
                        };
                    }

                    var sheetNames = MiniExcelLibs.MiniExcel.GetSheetNames(filePath);
                    // SheetId is the zero-based position as text, which ResolveSheetName accepts
                    // and which matches GetSheetPageAsync's sheetIndex.
                    var sheets = sheetNames.Select((name, index) => new MeasureApi.Models.SheetInfo
                    {
                        SheetId = index.ToString(),
                        Name = name
                    }).ToList();

                    _logger.LogInformation("Listadas {Count} abas do arquivo Excel: {FilePath}", sheets.Count, filePath);

                    return new LocalFileListSheetsResponse
                    {
                        Success = true,
                        Sheets = sheets
                    };
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao listar abas do arquivo Excel: {FilePath}", filePath);
                    return new LocalFileListSheetsResponse
                    {
                        Success = false,
                        Error = $"Erro ao listar abas: {ex.Message}"
                    };
                }
            });
        }

        /// <summary>
        /// Formats a DateTime header value to ISO date-time for frontend normalization.
        /// Ensures "2026-03-17" stays "2026-03-17" (not US slash format), while
        /// values with a time of day are written as "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        private static string FormatHeaderDateIso(DateTime value)
        {
            // InvariantCulture keeps the output independent of the server's current culture.
            return value.ToString(
                value.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converte o valor de uma célula em tipo nativo (número, data, hora, booleano) quando possível.
        /// Textos vazios viram null.
        /// </summary>
        private object ConvertValue(object value)
        {
            if (value == null) return null;
            // Fast path: if value is already double, DateTime, TimeSpan, bool, int, long, decimal, skip type checks
            if (value is double d) return d;
            if (value is DateTime dt) return dt;
            if (value is TimeSpan ts) return ts;
            if (value is bool b) return b;
            // int, long and decimal become double, so all numeric cells share one type.
            if (value is int i32) return (double)i32;
            if (value is long i64) return (double)i64;
            if (value is decimal dec) return (double)dec;

            string str = value as string;
            // Any other non-string value, such as a float, is returned as its ToString text.
            if (str == null) return value.ToString();
            if (str.Length == 0) return null; // Force empty strings to JSON null

            // Check if it's a time pattern (contains : and valid TimeSpan)
            if (str.Contains(':') && TimeSpan.TryParse(str, out TimeSpan parsedTime))
                return parsedTime;

            // The time check runs first, so "10:30" becomes a TimeSpan rather than a DateTime.
            // Text starting with a letter is returned unchanged. Numeric text is not parsed:
            // "12.5" has no colon, is shorter than 6 characters, and comes back as the string.
            if (char.IsLetter(str[0])) return str; // Letters are always strings
            // DateTime.TryParse uses the current culture, so how day and month order is read
            // depends on the server. It is tried only on text of 6 to 25 characters that holds
            // '/', '-' or ':'.
            if (str.Length >= 6 && str.Length <= 25)
            {
                // Only try DateTime.TryParse if it has date/time symbols
                if ((str.Contains('/') || str.Contains('-') || str.Contains(':')) && DateTime.TryParse(str, out DateTime parsedDateTime))
                    return parsedDateTime;
            }
            if (bool.TryParse(str, out bool parsedBool)) return parsedBool;
            return str;
        }

        /// <summary>
        /// Header keywords take priority over the value's own type. Under a date-like header, a
        /// number goes to FieldValueConverter.ConvertSerialDateToDateTime; under a time-like
        /// header, it goes to ConvertSerialTimeToTimeSpan. Date is tried first, so a header that
        /// starts with "data" and also contains "hora" yields a DateTime when the value converts.
        /// Values the keyword path cannot handle, such as text under a date header, fall through to
        /// ConvertValue.
        /// </summary>
        private object ConvertValueForHeader(string header, object value)
        {
            if (value == null)
                return null;

            if (IsDateLikeHeader(header))
            {
                var date = ConvertValueToDateTime(value);
                if (date.HasValue)
                    return date.Value;
            }

            if (IsTimeLikeHeader(header))
            {
                var time = ConvertValueToTimeSpan(value);
                if (time.HasValue)
                    return time.Value;
            }

            return ConvertValue(value);
        }

        /// <summary>
        /// Only DateTime and numeric values convert here; strings and other types give null, so the
        /// caller falls back.
        /// </summary>
        private static DateTime? ConvertValueToDateTime(object value)
        {
            if (value is DateTime dateValue)
                return dateValue;

            return value switch
            {
                double number => Services.Processing.FieldValueConverter.ConvertSerialDateToDateTime(number),
                int number => Services.Processing.FieldValueConverter.ConvertSerialDateToDateTime(number),
                long number => Services.Processing.FieldValueConverter.ConvertSerialDateToDateTime(number),
                decimal number => Services.Processing.FieldValueConverter.ConvertSerialDateToDateTime((double)number),
                float number => Services.Processing.FieldValueConverter.ConvertSerialDateToDateTime(number),
                _ => null
            };
        }

        /// <summary>
        /// Also takes the time-of-day part of a DateTime and parses text with
        /// FieldValueConverter.ParseTime; other types give null.
        /// </summary>
        private static TimeSpan? ConvertValueToTimeSpan(object value)
        {
            if (value is TimeSpan timeValue)
                return timeValue;

            if (value is DateTime dateTimeValue)
                return dateTimeValue.TimeOfDay;

            return value switch
            {
                double number => Services.Processing.FieldValueConverter.ConvertSerialTimeToTimeSpan(number),
                int number => Services.Processing.FieldValueConverter.ConvertSerialTimeToTimeSpan(number),
                long number => Services.Processing.FieldValueConverter.ConvertSerialTimeToTimeSpan(number),
                decimal number => Services.Processing.FieldValueConverter.ConvertSerialTimeToTimeSpan((double)number),
                float number => Services.Processing.FieldValueConverter.ConvertSerialTimeToTimeSpan(number),
                string text => Services.Processing.FieldValueConverter.ParseTime(text),
                _ => null
            };
        }

        /// <summary>
        /// Uses substring matches on the accent-free lower-case header. "Horário" (as "horario")
        /// counts as time-like, and so does any name that merely contains "tempo", such as
        /// "Temporada".
        /// </summary>
        private static bool IsTimeLikeHeader(string header)
        {
            var normalized = NormalizeHeader(header);
            return normalized.Contains("hora")
                || normalized.Contains("horario")
                || normalized.Contains("hour")
                || normalized.Contains("duracao")
                || normalized.Contains("duration")
                || normalized.Contains("tempo")
                || normalized.Contains("minuto");
        }

        /// <summary>
        /// The first four keywords must start the header, while the rest may appear anywhere. "Mês
        /// Ref" and "Data Emissão" match but "Ref Data" does not, and prefix matching also accepts
        /// longer words such as "Mesa".
        /// </summary>
        private static bool IsDateLikeHeader(string header)
        {
            var normalized = NormalizeHeader(header);
            return normalized.StartsWith("data")
                || normalized.StartsWith("date")
                || normalized.StartsWith("mes")
                || normalized.StartsWith("month")
                || normalized.Contains("competencia")
                || normalized.Contains("periodo")
                || normalized.Contains("vencimento")
                || normalized.Contains("emissao");
        }

        /// <summary>
        /// Strips accents by decomposing to FormD, dropping non-spacing marks and recomposing, and
        /// lower-cases with invariant rules: "Emissão" becomes "emissao". Null or whitespace gives
        /// an empty string, which matches no keyword.
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = value.Normalize(System.Text.NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder(normalized.Length);
            foreach (var c in normalized)
            {
                var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (category != System.Globalization.UnicodeCategory.NonSpacingMark)
                    builder.Append(char.ToLowerInvariant(c));
            }

            return builder.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Parse de string quando todos os tipos nativos de célula falharam (fallback).
        /// </summary>
        private object ParseString(string text)
        {
            // Tries a number, then a date, then a boolean, and returns the text itself when all
            // fail. Empty or whitespace text gives null.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Tentar número
            char firstChar = text[0];
            // Numbers are parsed with InvariantCulture and NumberStyles.Any, so "1,234.5" becomes
            // 1234.5 and the comma is read as a group separator. The first-character check skips
            // the attempt for text that cannot start a number.
            if ((char.IsDigit(firstChar) || firstChar == '-' || firstChar == '+' || firstChar == '.') &&
                double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double number))
                return number;

            // Tentar data
            if (text.Length > 5 && text.Length < 30 && DateTime.TryParse(text, out DateTime dt))
                return dt;

            // Dates were tried only on text of 6 to 29 characters, using the current culture,
            // before this boolean check.
            if (bool.TryParse(text, out bool b))
                return b;

            return text;
        }
    }
}
