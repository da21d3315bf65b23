/*
 * Reads a Google Sheets tab for a cube request. It first checks the cube's sheet settings and the
 * request's tokens, then hands the read to IGoogleSheetsService. It wraps the returned fields and
 * rows in a DataFetchResult, with the elapsed time and the service's cache flag. Any exception
 * becomes a failed result instead of propagating. The cache key and TTL methods override hooks of
 * the base class.
 */
using MeasureApi.Models;
using MeasureApi.Services.GoogleSheets;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.DataFetching;

public class GoogleSheetsDataFetcher : BaseDataFetcher, IDataFetcher
{
    private readonly IGoogleSheetsService _googleSheetsService;
    private readonly ILogger<GoogleSheetsDataFetcher> _logger;

    public ConnectionType ConnectionType => ConnectionType.GoogleSheet;

    public GoogleSheetsDataFetcher(
        IGoogleSheetsService googleSheetsService,
        ILogger<GoogleSheetsDataFetcher> logger,
        ICacheService? cacheService = null) 
        : base(cacheService, logger)
    {
        _googleSheetsService = googleSheetsService;
        _logger = logger;
    }

    public override async Task<DataFetchResult> InternalFetchAsync(
        CubeProcessRequest request,
        CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;

        try
        {
            // A missing settings object, an empty SheetId or absent tokens each return a Fail with
            // its own message before the service is called.
            if (request.Cube?.GeneralBusinessIntegratorCubeSheet == null)
            {
                return DataFetchResult.Fail("Configurações da planilha do Google Sheets não encontradas");
            }

            var sheetSettings = request.Cube.GeneralBusinessIntegratorCubeSheet;
            var sheetId = sheetSettings.SheetId;
            // An unset tab name falls back to "Sheet1" and an unset start cell to "A1".
            var sheetName = sheetSettings.TabName ?? "Sheet1";
            var startCell = sheetSettings.StartCell ?? "A1";

            if (string.IsNullOrEmpty(sheetId))
            {
                return DataFetchResult.Fail("ID da planilha do Google Sheets não informado");
            }

            if (request.Options?.GoogleSheetsTokens == null)
            {
                return DataFetchResult.Fail("Tokens do Google Sheets não fornecidos");
            }

            // ForceRefresh counts as false when Options does not set it. Whether the service
            // reused its own cached data comes back in result.FromCache.
            var result = await _googleSheetsService.GetSheetDataAsync(
                sheetId,
                sheetName,
                startCell,
                request.Options.GoogleSheetsTokens,
                request.Options?.ForceRefresh ?? false,
                request.Options?.DbPath);

            if (!result.Success)
            {
                return DataFetchResult.Fail(result.Error ?? "Erro ao buscar dados do Google Sheets");
            }

            // The elapsed time is measured from the start of this method, so it covers the checks
            // as well as the service call.
            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogDebug(
                "Google Sheet lido: {RowCount} linhas, {ColumnCount} colunas em {Time}ms, Cache: {FromCache}",
                result.Rows.Count, result.Fields.Count, elapsed, result.FromCache);

            return new DataFetchResult
            {
                Success = true,
                Fields = result.Fields,
                Rows = result.Rows,
                TimeToGetData = elapsed,
                FromCache = result.FromCache
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar dados do Google Sheets");
            return DataFetchResult.Fail($"Erro ao processar Google Sheet: {ex.Message}");
        }
    }

    /// <summary>
    /// The key combines sheet id, tab, start cell, row limit and profile id, so a change to any of
    /// them selects a different cached entry. The tokens are not part of the key.
    /// </summary>
    protected override string GenerateCacheKey(CubeProcessRequest request)
    {
        var settings = request.Cube?.GeneralBusinessIntegratorCubeSheet;
        return CacheKeyGenerator.GenerateKey(new
        {
            connectionType = ConnectionType.ToString(),
            sheetId = settings?.SheetId,
            tabName = settings?.TabName,
            startCell = settings?.StartCell,
            limitDataCount = request.Options?.LimitDataCount,
            profileId = request.Profile?.Id
        });
    }

    protected override int GetCacheTtlMs(CubeProcessRequest request)
    {
        // A fixed TTL of 3,600,000 ms, whatever the request contains.
        return 3600000; // 1 hora para Google Sheets
    }
}
