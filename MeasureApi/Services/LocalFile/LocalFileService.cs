/*
 * Reads local spreadsheet data by sending a path and a file-type string to a CSV reader or an
 * Excel reader, and works out which path a local-file connection points to. LocalFilePathResolver
 * picks the path from a server upload id, then a blob upload, then the raw path filtered through
 * an outbound network policy. LocalFileService reads rows, lists sheets or returns one page of a
 * sheet. Unknown types, empty paths and missing files come back as failed responses rather than
 * exceptions.
 */
using MeasureApi.Models;
using Microsoft.Extensions.Logging;
using System.IO;

namespace MeasureApi.Services.LocalFile;

/// <summary>
/// Outcome of a full read: on failure Success is false and Error holds the message, while Fields
/// and Rows start as empty lists.
/// </summary>
public class LocalFileReadResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<string> Fields { get; set; } = new();
    public List<List<object?>> Rows { get; set; } = new();
}

public sealed class LocalFilePathResolver
{
    private readonly IWebLocalUploadResolver _serverUploadResolver;
    private readonly IWebLocalBlobUploadResolver _blobUploadResolver;
    /// <summary>
    /// Only the raw FilePath fallback goes through this policy; upload ids and blob names skip it.
    /// </summary>
    private readonly MeasureApi.Services.Security.OutboundNetworkPolicy _policy;

    public LocalFilePathResolver(
        IWebLocalUploadResolver serverUploadResolver,
        IWebLocalBlobUploadResolver blobUploadResolver,
        MeasureApi.Services.Security.OutboundNetworkPolicy? policy = null)
    {
        _serverUploadResolver = serverUploadResolver;
        _blobUploadResolver = blobUploadResolver;
        // With no policy supplied, the shared Permissive instance is used, so _policy is never
        // null.
        _policy = policy ?? MeasureApi.Services.Security.OutboundNetworkPolicy.Permissive;
    }

    public async Task<string?> ResolveAsync(
        LocalFileConnectionSettings settings,
        string authToken,
        CancellationToken cancellationToken = default)
    {
        string? serverPath;
        // If the resolver cannot match a non-blank ServerUploadId, resolution does not stop there
        // and moves on to the blob and raw-path checks.
        if (!string.IsNullOrWhiteSpace(settings.ServerUploadId)
            && _serverUploadResolver.TryResolveServerUpload(settings.ServerUploadId, out serverPath))
        {
            return serverPath;
        }

        if (!string.IsNullOrWhiteSpace(settings.BlobName))
        {
            // A null token is passed on as an empty string, and the blob result is returned as is,
            // so FilePath is never tried once BlobName is set.
            return await _blobUploadResolver.ResolveBlobUploadAsync(settings, authToken ?? string.Empty, cancellationToken);
        }

        // Last resort: whatever the policy returns for the raw path becomes the result.
        return _policy.FilterRawLocalFilePath(settings.FilePath);
    }
}

public class LocalFileService : ILocalFileService
{
    private readonly CsvFileService _csvFileService;
    private readonly ExcelFileServiceOptimized _excelFileService;
    private readonly ILogger<LocalFileService> _logger;

    public LocalFileService(
        CsvFileService csvFileService,
        ExcelFileServiceOptimized excelFileService,
        ILogger<LocalFileService> logger)
    {
        _csvFileService = csvFileService;
        _excelFileService = excelFileService;
        _logger = logger;
    }

    public async Task<LocalFileReadResult> ReadFileAsync(
        string filePath,
        string fileType,
        string? sheetId = null,
        Dictionary<string, FieldValueType>? fieldValueTypes = null,
        int? limitDataCount = null,
        string? startingCell = null,
        string? orientation = null)
    {
        _logger.LogInformation("Lendo arquivo local: {FilePath}, Tipo: {FileType}", filePath, fileType);

        // ToLower makes the match case-insensitive, so "XLSX" reaches the Excel branch; a null
        // fileType throws here.
        switch (fileType.ToLower())
        {
            case "csv":
                // Sheet, starting cell and orientation are passed only to the Excel reader.
                return await _csvFileService.ReadCsvAsync(filePath, fieldValueTypes, limitDataCount);
            
            case "xlsx":
            case "xls":
                return await _excelFileService.ReadExcelAsync(filePath, sheetId, fieldValueTypes, limitDataCount, startingCell, orientation);
            
            default:
                return new LocalFileReadResult 
                { 
                    Success = false, 
                    Error = $"Tipo de arquivo não suportado: {fileType}" 
                };
        }
    }

    public async Task<LocalFileListSheetsResponse> ListSheetsAsync(string filePath, string fileType)
    {
        _logger.LogInformation("Listando abas do arquivo: {FilePath}, Tipo: {FileType}", filePath, fileType);

        // The empty-path and missing-file checks run before the type is looked at, so an
        // unsupported type with a missing file reports the missing file.
        if (string.IsNullOrEmpty(filePath))
        {
            return new LocalFileListSheetsResponse
            {
                Success = false,
                Error = "Caminho do arquivo não fornecido"
            };
        }

        if (!File.Exists(filePath))
        {
            return new LocalFileListSheetsResponse
            {
                Success = false,
                Error = $"Arquivo não encontrado: {filePath}"
            };
        }

        switch (fileType.ToLower())
        {
            // A CSV has no tabs, so it is shown as one sheet with id "0" named "Sheet1".
            case "csv":
                return new LocalFileListSheetsResponse
                {
                    Success = true,
                    Sheets = new List<SheetInfo> { new SheetInfo { SheetId = "0", Name = "Sheet1" } }
                };
            
            case "xlsx":
            case "xls":
                return await _excelFileService.ListSheetsAsync(filePath);
            
            default:
                return new LocalFileListSheetsResponse
                {
                    Success = false,
                    Error = $"Tipo de arquivo não suportado: {fileType}"
                };
        }
    }

    public async Task<LocalFileGetSheetPageResponse> GetSheetPageAsync(string filePath, string fileType, int sheetIndex, int pageNumber, int pageSize, string? startingCell = null)
    {
        _logger.LogInformation("Buscando página do arquivo: {FilePath}, Tipo: {FileType}, Sheet: {SheetIndex}, Página: {PageNumber}, Tamanho: {PageSize}", 
            filePath, fileType, sheetIndex, pageNumber, pageSize);

        if (string.IsNullOrEmpty(filePath))
        {
            return new LocalFileGetSheetPageResponse
            {
                Success = false,
                Error = "Caminho do arquivo não fornecido"
            };
        }

        if (!File.Exists(filePath))
        {
            return new LocalFileGetSheetPageResponse
            {
                Success = false,
                Error = $"Arquivo não encontrado: {filePath}"
            };
        }

        LocalFileGetSheetPageResponse result;
        
        switch (fileType.ToLower())
        {
            case "csv":
                // The CSV branch does not use sheetIndex and startingCell.
                result = await _csvFileService.GetPageAsync(filePath, pageNumber, pageSize);
                break;
            
            case "xlsx":
            case "xls":
                result = await _excelFileService.GetSheetPageAsync(filePath, sheetIndex, pageNumber, pageSize, startingCell);
                break;
            
            default:
                result = new LocalFileGetSheetPageResponse
                {
                    Success = false,
                    Error = $"Tipo de arquivo não suportado: {fileType}"
                };
                break;
        }

        // Tratar headers duplicados adicionando sufixo
        if (result.Success && result.Headers.Count > 0)
        {
            // Each count is taken against the list as it is being rewritten, so the last copy
            // keeps its plain name: for ["a","a","a"], index 0 sees three matches and becomes
            // "a_0", index 1 sees two and becomes "a_1", and index 2 sees one and stays "a".
            for (int i = 0; i < result.Headers.Count; i++)
            {
                var header = result.Headers[i];
                var duplicateCount = result.Headers.Count(h => h == header);
                if (duplicateCount > 1)
                {
                    result.Headers[i] = $"{header}_{i}";
                }
            }
        }

        // Failed results and results without headers are returned unchanged.
        return result;
    }
}
