/*
 * Reads a delimited text file from disk into normalized column names and typed row values, either
 * the whole file (optionally capped and with per-column types) or one page of rows. Both public
 * methods follow the same sequence: open the file, sniff the delimiter from the first line,
 * rewind, then reparse from the start with CsvHelper using the header row. Header names are
 * BOM-stripped and normalized. Each cell becomes a double, bool, DateTime, null or text, unless a
 * configured field type routes it through FieldValueConverter. Failures are not thrown; they come
 * back as a result with Success false and an error message.
 */
using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using MeasureApi.Models;
using MeasureApi.Services.Processing;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.LocalFile;

/// <summary>
/// Serviço para leitura de arquivos CSV com detecção de delimitador
/// </summary>
public class CsvFileService
{
    private readonly ILogger<CsvFileService> _logger;

    public CsvFileService(ILogger<CsvFileService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Lê um arquivo CSV e retorna os dados
    /// </summary>
    public async Task<LocalFileReadResult> ReadCsvAsync(
        string filePath,
        Dictionary<string, FieldValueType>? fieldValueTypes = null,
        int? limitDataCount = null)
    {
        try
        {
            // A missing file returns a failure result instead of throwing; the outer catch turns
            // every other exception, such as an access error, into the same kind of result.
            if (!File.Exists(filePath))
            {
                return new LocalFileReadResult
                {
                    Success = false,
                    Error = $"Arquivo não encontrado: {filePath}"
                };
            }

            // FileShare.ReadWrite allows reading while another process still has the file open for
            // writing. The delimiter preview and the CsvReader share this one stream, so both
            // readers leave it open and only this using disposes it.
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // This must run before any other reader is created, because it consumes part of the
            // stream and then rewinds it to position 0.
            var delimiter = await DetectDelimiterFromStreamAsync(stream);
            var csvConfiguration = CreateCsvConfiguration(delimiter);
            using var reader = CreateUtf8Reader(stream);
            using var csv = new CsvReader(reader, csvConfiguration);

            // The first ReadAsync loads the first record, and ReadHeader registers it as the
            // header that later GetField calls are positioned against.
            await csv.ReadAsync();
            csv.ReadHeader();

            var headerRecord = csv.HeaderRecord;

            if (headerRecord == null || headerRecord.Length == 0)
            {
                return new LocalFileReadResult
                {
                    Success = false,
                    Error = "Nenhum cabeçalho encontrado no arquivo CSV"
                };
            }

            // Lookups in fieldValueTypes and the returned Fields use these normalized names, so
            // the dictionary keys have to be in normalized form to match.
            var normalizedHeaders = headerRecord
                .Select(h => FieldNormalizer.NormalizeFieldName(StripBom(h)))
                .ToList();

            var rows = new List<List<object?>>();
            var rowCount = 0;
            while (await csv.ReadAsync())
            {
                // The limit is tested after a record has already been read, so with limitDataCount
                // 3 the fourth record is read and discarded before stopping; a limit of 0 returns
                // the headers with no rows.
                if (limitDataCount.HasValue && rowCount >= limitDataCount.Value)
                {
                    break;
                }

                var rowData = new List<object?>();

                // Cells are taken by header position: columns beyond the header count are dropped,
                // and every row holds exactly one value per header.
                for (int i = 0; i < normalizedHeaders.Count; i++)
                {
                    var value = csv.GetField(i);
                    var fieldName = normalizedHeaders[i];

                    if (fieldValueTypes != null && fieldValueTypes.TryGetValue(fieldName, out var fieldType))
                    {
                        rowData.Add(ConvertValue(value, fieldType));
                    }
                    else
                    {
                        rowData.Add(InferAndConvertValue(value));
                    }
                }

                rows.Add(rowData);
                rowCount++;
            }

            _logger.LogInformation(
                "CSV lido com sucesso: {FilePath}, {RowCount} linhas, {ColumnCount} colunas",
                filePath,
                rows.Count,
                normalizedHeaders.Count);

            return new LocalFileReadResult
            {
                Success = true,
                Fields = normalizedHeaders,
                Rows = rows
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao ler arquivo CSV: {FilePath}", filePath);
            return new LocalFileReadResult
            {
                Success = false,
                Error = $"Erro ao ler CSV: {ex.Message}"
            };
        }
    }

    private static CsvConfiguration CreateCsvConfiguration(string? delimiter)
    {
        // Invariant culture, trimming and blank-line skipping shape the parsing. Setting
        // MissingFieldFound and BadDataFound to null lets short rows and malformed quoting go
        // through without raising CsvHelper errors.
        return new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            Delimiter = string.IsNullOrEmpty(delimiter) ? "," : delimiter,
            TrimOptions = TrimOptions.Trim,
            IgnoreBlankLines = true
        };
    }

    private static StreamReader CreateUtf8Reader(Stream stream)
    {
        // leaveOpen: true keeps the shared FileStream open when this reader is disposed. A byte
        // order mark, if present, selects the encoding; otherwise UTF-8 is used.
        return new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
    }

    private static async Task<string> DetectDelimiterFromStreamAsync(Stream stream)
    {
        string delimiter = ",";
        // The preview reader buffers ahead of the first line, so the stream position ends up past
        // it; that is why the rewind below is required.
        using (var previewReader = CreateUtf8Reader(stream))
        {
            var firstLine = await previewReader.ReadLineAsync();
            if (firstLine != null)
            {
                delimiter = DetectDelimiter(StripBom(firstLine));
            }
        }

        // Rewinding to 0 lets the CsvReader see the header line again from the start.
        stream.Seek(0, SeekOrigin.Begin);

        return delimiter;
    }

    private static string StripBom(string value)
    {
        // Removes every leading U+FEFF character; null or empty input becomes an empty string.
        return !string.IsNullOrEmpty(value) ? value.TrimStart('\uFEFF') : string.Empty;
    }

    /// <summary>
    /// Detecta o delimitador usado no CSV analisando a primeira linha
    /// </summary>
    private static string DetectDelimiter(string headerLine)
    {
        // Each candidate's character is counted on the raw line, including occurrences inside
        // quoted text.
        var delimiters = new[] { ",", ";", "\t", "|" };
        var counts = delimiters
            .Select(delimiter => new
            {
                Delimiter = delimiter,
                Count = headerLine.Count(ch => ch == delimiter[0])
            })
            .ToList();

        var commaCount = counts.First(c => c.Delimiter == ",").Count;
        // OrderByDescending is stable, so ties keep array order and the comma, listed first, wins
        // them.
        var bestMatch = counts.OrderByDescending(c => c.Count).First();

        // Another delimiter is chosen only with strictly more occurrences than commas. Example:
        // "a;b;c,d" gives 2 for ';' and 1 for ',', so ";" is returned. "a;b,c" ties 1 to 1 and a
        // line with no candidates scores 0 everywhere, so both return ",".
        return bestMatch.Delimiter != "," && bestMatch.Count > commaCount
            ? bestMatch.Delimiter
            : ",";
    }

    /// <summary>
    /// Converte valor string para o tipo correto
    /// </summary>
    private object? ConvertValue(string value, FieldValueType? fieldType)
    {
        // Numeric fields take the number as InferAndConvertValue reads it, so "1,5" is 1.5 here too.
        return FieldValueConverter.ConvertValue(fieldType is FieldValueType.Number or FieldValueType.Currency or FieldValueType.Decimal
            && InferAndConvertValue(value) is double number ? number : value, fieldType);
    }

    /// <summary>
    /// Infere tipo de valor e converte automaticamente
    /// </summary>
    private object? InferAndConvertValue(string value)
    {
        // Empty and whitespace-only cells become null. A null value from a missing field also
        // reaches this branch.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Plain invariant numbers ("1.5") are tried first, then pt-BR ("1,5" is 1.5, "1.234,5" is
        // 1234.5), then invariant with thousands ("1,234.5"). Date-like strings that parse as
        // numbers never reach date parsing.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue)
            || double.TryParse(value, NumberStyles.Any, new CultureInfo("pt-BR"), out doubleValue)
            || double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out doubleValue))
        {
            return doubleValue;
        }

        // bool.TryParse accepts "true" and "false" in any letter case; "1" and "0" have already
        // been taken as numbers above.
        if (bool.TryParse(value, out var boolValue))
        {
            return boolValue;
        }

        var culture = new CultureInfo("pt-BR");
        // Exact formats are tried in order with the day before the month, so "03/04/2024" is 3
        // April 2024; an ISO value such as "2024-04-03" matches the last format.
        string[] dateFormats = new[] { "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss", "dd-MM-yyyy", "yyyy-MM-dd" };

        foreach (var format in dateFormats)
        {
            if (DateTime.TryParseExact(value, format, culture, DateTimeStyles.None, out var dateValue))
            {
                return dateValue;
            }
        }

        // Looser pt-BR parsing, then invariant parsing, catch date shapes the exact formats miss,
        // such as a date with hours and minutes only.
        if (DateTime.TryParse(value,
            culture,
            DateTimeStyles.None,
            out var dateValueCulture))
        {
            return dateValueCulture;
        }

        if (DateTime.TryParse(value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var dateValueIso))
        {
            return dateValueIso;
        }

        // Anything left unparsed is returned as its text, which CsvHelper has already trimmed.
        return value;
    }

    /// <summary>
    /// Returns one zero-based page of rows, repeating ReadCsvAsync's open, delimiter and header
    /// steps. Every cell here is inferred, since no per-field types are taken.
    /// </summary>
    public async Task<LocalFileGetSheetPageResponse> GetPageAsync(
        string filePath,
        int pageNumber,
        int pageSize)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return new LocalFileGetSheetPageResponse
                {
                    Success = false,
                    Error = $"Arquivo não encontrado: {filePath}"
                };
            }

            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var delimiter = await DetectDelimiterFromStreamAsync(stream);
            var csvConfiguration = CreateCsvConfiguration(delimiter);
            using var reader = CreateUtf8Reader(stream);
            using var csv = new CsvReader(reader, csvConfiguration);

            await csv.ReadAsync();
            csv.ReadHeader();

            var headerRecord = csv.HeaderRecord;

            if (headerRecord == null || headerRecord.Length == 0)
            {
                return new LocalFileGetSheetPageResponse
                {
                    Success = false,
                    Error = "Nenhum cabeçalho encontrado no arquivo CSV"
                };
            }

            var normalizedHeaders = headerRecord
                .Select(h => FieldNormalizer.NormalizeFieldName(StripBom(h)))
                .ToList();

            var rows = new List<List<object?>>();

            // pageNumber is zero-based: page 2 with pageSize 50 skips 100 records and returns
            // records 101 to 150.
            var skipRows = pageNumber * pageSize;

            // Skipping stops early at end of file, which leaves the page empty.
            for (int i = 0; i < skipRows; i++)
            {
                if (!await csv.ReadAsync())
                {
                    break;
                }
            }

            var rowsRead = 0;
            // ReadAsync is evaluated before the size test, so once the page is full one more
            // record is read and discarded.
            while (await csv.ReadAsync() && rowsRead < pageSize)
            {
                var rowData = new List<object?>();

                for (int i = 0; i < normalizedHeaders.Count; i++)
                {
                    var value = csv.GetField(i);
                    rowData.Add(InferAndConvertValue(value));
                }

                rows.Add(rowData);
                rowsRead++;
            }

            _logger.LogInformation(
                "Página lida do CSV: {FilePath}, Página: {PageNumber}, Linhas: {RowCount}",
                filePath,
                pageNumber,
                rows.Count);

            // TotalRows is null because the file is not read to its end; TotalCols is the header
            // count.
            return new LocalFileGetSheetPageResponse
            {
                Success = true,
                Headers = normalizedHeaders,
                Rows = rows,
                TotalRows = null,
                TotalCols = normalizedHeaders.Count
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao ler página do arquivo CSV: {FilePath}", filePath);
            return new LocalFileGetSheetPageResponse
            {
                Success = false,
                Error = $"Erro ao ler página: {ex.Message}"
            };
        }
    }
}
