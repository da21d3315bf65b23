/*
 * Reads a tabular file for a cube request, treating it as CSV when no file type is set. It picks
 * the source in this order: a server upload id that resolves, then a blob upload resolved with the
 * request's auth token, then the profile's raw FilePath as filtered by the outbound network
 * policy. It collects explicit field types from the cube's selected fields and hands parsing to
 * ILocalFileService. The cache key follows the same path choice and adds the file's size and
 * modification time. The cache lifetime depends on whether a row limit is set.
 */
using MeasureApi.Models;
using MeasureApi.Services.LocalFile;
using MeasureApi.Services.Processing;
using MeasureApi.Services.Security;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.DataFetching;

public class LocalFileDataFetcher : BaseDataFetcher, IDataFetcher
{
    private readonly ILocalFileService _localFileService;
    private readonly IWebLocalUploadResolver _webUploadResolver;
    private readonly OutboundNetworkPolicy _networkPolicy;
    private readonly IWebLocalBlobUploadResolver? _webBlobUploadResolver;
    private readonly ILogger<LocalFileDataFetcher> _logger;

    public ConnectionType ConnectionType => ConnectionType.LocalFile;

    public LocalFileDataFetcher(
        ILocalFileService localFileService,
        IWebLocalUploadResolver webUploadResolver,
        ILogger<LocalFileDataFetcher> logger,
        ICacheService? cacheService = null,
        IWebLocalBlobUploadResolver? webBlobUploadResolver = null,
        OutboundNetworkPolicy? networkPolicy = null)
        : base(cacheService, logger)
    {
        // When no policy is injected, raw paths are filtered through the Permissive instance.
        _networkPolicy = networkPolicy ?? OutboundNetworkPolicy.Permissive;
        _localFileService = localFileService;
        _webUploadResolver = webUploadResolver;
        _webBlobUploadResolver = webBlobUploadResolver;
        _logger = logger;
    }

    public override async Task<DataFetchResult> InternalFetchAsync(
        CubeProcessRequest request,
        CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;

        try
        {
            var settings = request.Profile?.LocalFileConnectionSettings;
            if (settings == null)
            {
                return DataFetchResult.Fail("Configurações de arquivo local não encontradas");
            }

            // The filtered raw path is only the fallback; a resolved upload below replaces it.
            var effectivePath = _networkPolicy.FilterRawLocalFilePath(settings.FilePath);

            // A server upload that resolves wins over both the blob and the raw path. An id that
            // fails to resolve falls through to the blob check.
            if (!string.IsNullOrWhiteSpace(settings.ServerUploadId)
                && _webUploadResolver.TryResolveServerUpload(settings.ServerUploadId!, out var uploadPath))
            {
                effectivePath = uploadPath;
                _logger.LogDebug("Usando arquivo enviado ao servidor (uploadId): {UploadId}", settings.ServerUploadId);
            }
            else if (_webBlobUploadResolver != null && !string.IsNullOrWhiteSpace(settings.BlobName))
            {
                // A missing AuthToken is passed as an empty string. If the resolver returns a
                // blank path, the filtered raw path stays in place.
                var resolvedPath = await _webBlobUploadResolver.ResolveBlobUploadAsync(
                    settings,
                    request.AuthToken ?? "",
                    cancellationToken);

                if (!string.IsNullOrWhiteSpace(resolvedPath))
                {
                    effectivePath = resolvedPath;
                    _logger.LogDebug("Usando arquivo enviado ao Blob: {BlobName}", settings.BlobName);
                }
            }

            if (string.IsNullOrEmpty(effectivePath))
            {
                return DataFetchResult.Fail("Caminho do arquivo ou upload no servidor não informado");
            }

            // The text of FileType is lower-cased before it reaches the reader; with no FileType
            // the reader gets "csv".
            var fileType = settings.FileType?.ToString()?.ToLower() ?? "csv";
            // The cube sheet's SheetId is passed on as the name of the sheet to read.
            var sheetName = request.Cube?.GeneralBusinessIntegratorCubeSheet?.SheetId;

            // Construir dicionário de tipos explícitos vindos do frontend
            var explicitFieldTypes = new Dictionary<string, FieldValueType>();
            // A field contributes only if it is selected, named and has a FieldValueType. Entries
            // are keyed by the name from FieldNormalizer, so when two fields normalize to the same
            // name the later type wins.
            foreach (var field in request.Cube?.GeneralBusinessIntegratorCubeFields ?? new List<CubeFieldDto>())
            {
                if (field.IsSelected && !string.IsNullOrEmpty(field.Name))
                {
                    if (field.FieldValueType.HasValue)
                    {
                        var normalizedName = FieldNormalizer.NormalizeFieldName(field.Name);
                        explicitFieldTypes[normalizedName] = field.FieldValueType.Value;
                    }
                }
            }

            // effectivePath is non-empty here because of the check above. The row limit, start
            // cell and orientation are passed through as given and may be null.
            var result = await _localFileService.ReadFileAsync(
                effectivePath!,
                fileType,
                sheetName,
                explicitFieldTypes,
                request.Options?.LimitDataCount,
                request.Cube?.GeneralBusinessIntegratorCubeSheet?.StartCell,
                request.Cube?.GeneralBusinessIntegratorCubeSheet?.Orientation);

            if (!result.Success)
            {
                return DataFetchResult.Fail(result.Error ?? "Erro ao ler arquivo local");
            }

            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogDebug(
                "Arquivo local lido: {RowCount} linhas, {ColumnCount} colunas em {Time}ms",
                result.Rows.Count, result.Fields.Count, elapsed);

            return new DataFetchResult
            {
                Success = true,
                Fields = result.Fields,
                Rows = result.Rows,
                TimeToGetData = elapsed
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar dados do arquivo local");
            return DataFetchResult.Fail($"Erro ao processar arquivo local: {ex.Message}");
        }
    }

    /// <summary>
    /// Repeats the server-upload choice made in InternalFetchAsync but not the blob resolution. A
    /// blob-backed request is therefore keyed on the filtered raw path plus the blob name and
    /// token.
    /// </summary>
    protected override string GenerateCacheKey(CubeProcessRequest request)
    {
        var settings = request.Profile?.LocalFileConnectionSettings;
        var pathForKey = _networkPolicy.FilterRawLocalFilePath(settings?.FilePath);
        if (!string.IsNullOrWhiteSpace(settings?.ServerUploadId)
            && _webUploadResolver.TryResolveServerUpload(settings.ServerUploadId!, out var uploadPath))
        {
            pathForKey = uploadPath;
        }

        // The file's size and last write time change the key whenever the file on disk is
        // rewritten. A missing file leaves both null.
        var fileInfo = !string.IsNullOrEmpty(pathForKey) && File.Exists(pathForKey)
            ? new FileInfo(pathForKey)
            : null;

        // Selected fields are sorted by name before entering the key, so their order in the cube
        // does not change it. Selected fields without a type still count.
        return CacheKeyGenerator.GenerateKey(new
        {
            connectionType = ConnectionType.ToString(),
            filePath = pathForKey,
            // A blob upload is read with the request's token, so its data is kept per blob and token.
            blobName = settings?.BlobName,
            authToken = string.IsNullOrWhiteSpace(settings?.BlobName) ? null : request.AuthToken,
            fileType = request.Profile?.LocalFileConnectionSettings?.FileType?.ToString(),
            sheetName = request.Cube?.GeneralBusinessIntegratorCubeSheet?.SheetId,
            fileLastModified = fileInfo?.LastWriteTimeUtc,
            fileSize = fileInfo?.Length,
            limitDataCount = request.Options?.LimitDataCount,
            profileId = request.Profile?.Id,
            explicitFieldTypes = request.Cube?.GeneralBusinessIntegratorCubeFields?
                .Where(f => f.IsSelected)
                .OrderBy(f => f.Name)
                .Select(f => new { Name = f.Name, Type = f.FieldValueType })
                .ToList()
        });
    }

    /// <summary>
    /// With no row limit, or no Options at all, the TTL is 0. Any limit, for example LimitDataCount
    /// = 100, gives 300,000 ms.
    /// </summary>
    protected override int GetCacheTtlMs(CubeProcessRequest request)
    {
        if (request.Options?.LimitDataCount.HasValue != true)
        {
            return 0;
        }

        return 300000; // 5 minutos para arquivos locais
    }
}
