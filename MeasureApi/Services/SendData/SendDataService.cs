/*
 * Sends a batch of cubes to blob storage. Each cube's rows are fetched by a fetcher chosen by
 * connection type, joined with rows from related cubes, and uploaded through a SAS URL, and the
 * API is then notified once per project. SendCubesDataAsync decrypts the temporary profiles in
 * place and logs in once for each distinct pre-request profile and variable set. It then calls
 * SendSingleCubeDataAsync one cube at a time, API cubes first. SendSingleCubeDataAsync chains
 * FetchCubeDataAsync, relationship processing, FetchRelatedCubesDataAsync and the upload, turning
 * each failure into a CubeSendResult carrying an error instead of throwing.
 */
using MeasureApi.Models;
using MeasureApi.Services.Api;
using MeasureApi.Services.BlobUpload;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.Processing;
using System.Text.Json;

namespace MeasureApi.Services.SendData;

/// <summary>
/// Serviço para buscar dados dos cubos e enviar para o Blob Storage.
/// Implementação completa com processamento, relacionamentos e upload.
/// </summary>
public class SendDataService : ISendDataService
{
    /// <summary>
    /// The factory can return null for a connection type, which FetchCubeDataAsync reports as an
    /// unsupported type.
    /// </summary>
    private readonly IDataFetcherFactory _fetcherFactory;
    private readonly IFieldProcessor _fieldProcessor;
    private readonly IRelationshipJoiner _relationshipJoiner;
    private readonly IBlobUploadService _blobUploadService;
    private readonly IPreRequestAuthService _preRequestAuthService;
    private readonly ITemporaryExecutionProfileResolver _temporaryExecutionProfileResolver;
    private readonly ILogger<SendDataService> _logger;

    public SendDataService(
        IDataFetcherFactory fetcherFactory,
        IFieldProcessor fieldProcessor,
        IRelationshipJoiner relationshipJoiner,
        IBlobUploadService blobUploadService,
        IPreRequestAuthService preRequestAuthService,
        ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
        ILogger<SendDataService> logger)
    {
        _fetcherFactory = fetcherFactory;
        _fieldProcessor = fieldProcessor;
        _relationshipJoiner = relationshipJoiner;
        _blobUploadService = blobUploadService;
        _preRequestAuthService = preRequestAuthService;
        _temporaryExecutionProfileResolver = temporaryExecutionProfileResolver;
        _logger = logger;
    }

    /// <summary>
    /// Descriptografa perfis enviados temporariamente pela API, inclusive os dos cubos relacionados.
    /// </summary>
    private void ResolveTemporaryExecutionProfiles(IEnumerable<CubeToSendDto> cubes)
    {
        // Replaces each Profile on the DTOs in place, so every later step, including the
        // API/non-API split, reads the decrypted profiles.
        foreach (var cube in cubes)
        {
            if (cube.Profile != null)
            {
                cube.Profile = _temporaryExecutionProfileResolver.DecryptProfile(cube.Profile);
            }

            // A cube without a relationship map still keeps its own decrypted profile; only the
            // inner loop is skipped.
            if (cube.CubesWithRelationship == null)
            {
                continue;
            }

            foreach (var relationship in cube.CubesWithRelationship.Values)
            {
                if (relationship.Profile != null)
                {
                    relationship.Profile = _temporaryExecutionProfileResolver.DecryptProfile(relationship.Profile);
                }
            }
        }
    }

    public async Task<SendCubeDataResponse> SendCubesDataAsync(SendCubeDataRequest request)
    {
        // Shared by the success path and the catch block, so TotalTimeMs is reported even when the
        // batch throws.
        var startTime = DateTime.UtcNow;
        var results = new List<CubeSendResult>();
        // A set, so a project with several cubes is notified only once after all cubes are sent.
        var projectIds = new HashSet<int>();

        try
        {
            // An empty batch returns before any login or notification, and the response has no
            // Results list.
            if (request.Cubes == null || request.Cubes.Count == 0)
            {
                return new SendCubeDataResponse
                {
                    Success = false,
                    Error = "Nenhum cubo para enviar"
                };
            }

            _logger.LogInformation(
                "Iniciando envio de {Count} cubos",
                request.Cubes.Count);

            // Must run before the split below, because ConnectionType is read from the profiles
            // this call replaces.
            ResolveTemporaryExecutionProfiles(request.Cubes);

            // ===== FASE 1: Autenticação (pré-request + profile token) =====
            var apiCubes = request.Cubes
                .Where(c => c.Profile?.ConnectionType == ConnectionType.API)
                .ToList();
            // A cube whose Profile is null lands here, because a null ConnectionType is not API;
            // SendSingleCubeDataAsync then returns an error result for it.
            var nonApiCubes = request.Cubes
                .Where(c => c.Profile?.ConnectionType != ConnectionType.API)
                .ToList();

            // Cleared before this batch's logins. Phase 2 reads tokens only from the local
            // preRequestTokens dictionary, never from that cache.
            _preRequestAuthService.ClearCache();

            var preRequestTokens = new Dictionary<string, string>();

            // Deduplicates logins by cache key: two cubes on profile "p1" with no runtime
            // variables both map to "p1" and trigger one login. With variables {x=1} and {x=2}
            // they map to "p1::x=1" and "p1::x=2" and trigger two.
            var uniqueProfiles = apiCubes
                .Where(c => c.Profile?.ApiConnectionSettings?.GlobalApiSettings?.Authentication?.Type == AuthenticationType.PreRequest)
                .Select(c =>
                {
                    var authCfg = c.Profile!.ApiConnectionSettings!.GlobalApiSettings!.Authentication!;
                    authCfg.RuntimeVariables = c.RuntimeVariables;
                    // A profile without an Id falls back to "default", so all such profiles share
                    // one cache key per variable set. The token lookup in phase 2 must use the same
                    // fallback or it misses.
                    var profileId = c.Profile!.Id ?? "default";
                    return (ProfileId: profileId, CacheKey: BuildPreRequestCacheKey(profileId, c.RuntimeVariables), Auth: authCfg);
                })
                .GroupBy(x => x.CacheKey)
                .Select(g => g.First());

            // Logins run one after another. A failed login is only logged, and the affected cubes
            // are still fetched, just without a pre-request token.
            foreach (var (profileId, preRequestCacheKey, profileAuthConfig) in uniqueProfiles)
            {
                var authResult = await _preRequestAuthService.ExecutePreRequestAsync(profileId, profileAuthConfig);

                if (authResult.Success && !string.IsNullOrEmpty(authResult.Token))
                {
                    // Stored under the cache key, not the profile id, so runs of one profile with
                    // different variables keep separate tokens.
                    preRequestTokens[preRequestCacheKey] = authResult.Token;
                    _logger.LogInformation(
                        "Pre-request auth successful for profile {ProfileId}",
                        profileId);
                }
                else
                {
                    _logger.LogWarning(
                        "Pre-request auth failed for profile {ProfileId}: {Error}",
                        profileId, authResult.Error);
                }
            }

            // ===== FASE 2: Processar e Enviar Cubos (Sequencial) =====

            // 2a. Processar cubos API (sequencial, apenas busca + processamento de dados)
            foreach (var cubeToSend in apiCubes)
            {
                // Builds the key with the same "default" fallback and variables as phase 1. A cube
                // whose login failed, or whose profile is not PreRequest, finds no entry and gets
                // a null token.
                var preRequestCacheKey = BuildPreRequestCacheKey(cubeToSend.Profile?.Id ?? "default", cubeToSend.RuntimeVariables);
                var preRequestToken = preRequestTokens.GetValueOrDefault(preRequestCacheKey);

                var result = await SendSingleCubeDataAsync(
                    cubeToSend,
                    request.AuthToken,
                    request.BaseUrl,
                    request.IsScheduled,
                    request.ApiConfig,
                    preRequestToken);

                // Results follow processing order, API cubes first and then the rest, not the
                // order of the request.
                results.Add(result);
                // Added whether or not the cube succeeded, so a project is notified even if all of
                // its cubes failed.
                projectIds.Add(cubeToSend.ProjectId);
            }

            // 2b. Processar cubos não-API (sequencial)
            foreach (var cubeToSend in nonApiCubes)
            {
                // Non-API cubes never get a phase 1 token; the parameter keeps its null default.
                var result = await SendSingleCubeDataAsync(
                    cubeToSend,
                    request.AuthToken,
                    request.BaseUrl,
                    request.IsScheduled,
                    request.ApiConfig);
                results.Add(result);
                projectIds.Add(cubeToSend.ProjectId);
            }

            // Notificar API para processar dados em background (1 chamada por projectId)
            foreach (var projectId in projectIds)
            {
                // An exception here falls into the catch below, which still returns the per-cube
                // results collected so far.
                await _blobUploadService.NotifyConnectorJobProcessAsync(projectId, request.AuthToken, request.BaseUrl);
            }

            var totalTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            // Results cannot be empty here because the batch was checked to be non-empty, so All
            // cannot succeed on an empty list.
            var allSuccess = results.All(r => r.Success);

            return new SendCubeDataResponse
            {
                Success = allSuccess,
                Results = results,
                TotalTimeMs = totalTime,
                Error = allSuccess ? null : "Alguns cubos falharam no envio"
            };
        }
        catch (Exception ex)
        {
            // Per-cube failures are caught inside SendSingleCubeDataAsync, so this path handles
            // exceptions raised outside it, such as during login or notification.
            _logger.LogError(ex, "Erro crítico ao enviar cubos");
            return new SendCubeDataResponse
            {
                Success = false,
                Error = $"Erro crítico: {ex.Message}",
                Results = results,
                TotalTimeMs = (DateTime.UtcNow - startTime).TotalMilliseconds
            };
        }
    }

    /// <summary>
    /// Processa um único cubo: busca dados, processa relacionamentos e envia.
    /// </summary>
    public async Task<CubeSendResult> SendSingleCubeDataAsync(
        CubeToSendDto cubeToSend,
        string? authToken,
        string? baseUrl,
        bool isScheduled,
        ApiConfig? apiConfig,
        string? preRequestToken = null)
    {
        // The -1, "Unknown" and 0 fallbacks let logs and error results still be built when the
        // cube or its integration options are missing.
        var startTime = DateTime.UtcNow;
        var cube = cubeToSend.Cube;
        var cubeId = cube?.Id ?? -1;
        var cubeName = cube?.Name ?? "Unknown";
        var companyId = cubeToSend.IntegrationOptions?.CompanyId ?? 0;

        try
        {
            _logger.LogInformation(
                "Processando cubo {CubeId} - {CubeName} para empresa {CompanyId}",
                cubeId, cubeName, companyId);

            // Checked inside the try so that this case, like every other failure, comes back as a
            // result instead of an exception.
            if (cube == null || cubeToSend.Profile == null)
            {
                return CreateErrorResult(cubeId, cubeName, companyId, startTime, 
                    "Cubo ou perfil de conexão não informado");
            }

            // 1. Buscar dados do cubo principal
            var (success, rawData, fetchError) = await FetchCubeDataAsync(
                cubeToSend, apiConfig, preRequestToken, authToken, baseUrl);

            // A fetch failure stops the cube before any upload, so its existing blob is left
            // untouched.
            if (!success)
            {
                return CreateErrorResult(cubeId, cubeName, companyId, startTime, 
                    fetchError ?? "Erro ao buscar dados");
            }

            // FetchCubeDataAsync returns non-null data whenever it reports success.
            var mainData = rawData!;

            // 2. Processar relacionamentos (SubCubes)
            var relationshipFieldsMap = _relationshipJoiner.ProcessRelationships(
                cube.GeneralBusinessIntegratorCubeFields,
                cubeToSend.CubesWithRelationship);

            // The map's keys are the ids of the related cubes the join needs; an empty map skips
            // related fetching entirely.
            var requiredRelatedCubeIds = relationshipFieldsMap.Keys.ToArray();

            if (requiredRelatedCubeIds.Length > 0)
            {
                // A single failed related cube aborts the whole cube and nothing is uploaded; the
                // partial related data is discarded.
                var (relatedCubesData, relatedDataError) = await FetchRelatedCubesDataAsync(cubeToSend, apiConfig, requiredRelatedCubeIds, authToken, baseUrl);

                if (relatedDataError != null)
                {
                    return CreateErrorResult(cubeId, cubeName, companyId, startTime, relatedDataError);
                }

                // 3. Aplicar JOIN com dados dos relacionados
                if (relatedCubesData.Count > 0)
                {
                    // The join is followed by a second ProcessRows pass over the cube's field
                    // list. The cube's own Type is used when it is a defined ConnectionType,
                    // otherwise the profile's. The all-null row filter from FetchCubeDataAsync is
                    // not applied again.
                    mainData = _relationshipJoiner.JoinCubeData(mainData, relatedCubesData, relationshipFieldsMap);
                    
                    // 4. Reprocessar campos após JOIN (passando campos dos relacionados adicionados)
                    mainData = _fieldProcessor.ProcessRows(
                        mainData, 
                        cube.GeneralBusinessIntegratorCubeFields ?? new(),
                        ToConnectionType(cube.Type) ?? cubeToSend.Profile?.ConnectionType).Rows;
                }
            }

            // 5. Obter SAS URL para upload (ANTES de verificar dados vazios - para poder limpar o blob)
            var (sasUrl, blobKey, sasError) = await _blobUploadService.GetBlobSasUrlAsync(
                companyId, cubeId, cubeToSend.ProjectId, authToken, baseUrl);

            // Any non-empty error string aborts the cube before upload, even if a URL was also
            // returned.
            if (!string.IsNullOrEmpty(sasError))
            {
                return CreateErrorResult(cubeId, cubeName, companyId, startTime, 
                    $"Erro ao obter URL de upload: {sasError}");
            }

            // 6. Upload para Blob Storage (mesmo se vazio - para limpar dados antigos do cubo)
            var uploadResult = await _blobUploadService.UploadDataAsync(sasUrl!, mainData);

            // The upload runs even for zero rows, so a cube that now returns nothing overwrites
            // its older data.
            if (!uploadResult.Success)
            {
                return CreateErrorResult(cubeId, cubeName, companyId, startTime, 
                    $"Erro no upload: {uploadResult.Error}");
            }

            var processingTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
            
            _logger.LogInformation(
                "Cubo {CubeId} enviado com sucesso: {RowCount} linhas em {Elapsed}ms",
                cubeId, mainData.Count, processingTime);

            // RowCount is taken after the join and reprocessing, so it can differ from the number
            // of rows fetched.
            return new CubeSendResult
            {
                CubeId = cubeId,
                CubeName = cubeName,
                CompanyId = companyId,
                Success = true,
                RowCount = mainData.Count,
                ProcessingTimeMs = processingTime
            };
        }
        catch (Exception ex)
        {
            // Catches anything the collaborators throw for this cube, so the batch loop moves on
            // to the next cube.
            _logger.LogError(ex, "Erro ao processar cubo {CubeId}", cubeId);
            return CreateErrorResult(cubeId, cubeName, companyId, startTime, ex.Message);
        }
    }

    /// <summary>
    /// Busca dados usando o DataFetcher apropriado.
    /// </summary>
    private async Task<(bool Success, List<Dictionary<string, object?>>? Data, string? Error)> FetchCubeDataAsync(
        CubeToSendDto cubeToSend,
        ApiConfig? apiConfig,
        string? preRequestToken = null,
        string? authToken = null,
        string? baseUrl = null)
    {
        try
        {
            var profile = cubeToSend.Profile;
            // The pattern fails for a null profile and for a null ConnectionType alike, giving one
            // error for both.
            if (profile?.ConnectionType is not ConnectionType connectionType)
            {
                return (false, null, "Tipo de conexão não informado");
            }

            var fetcher = _fetcherFactory.GetFetcher(connectionType);

            if (fetcher == null)
            {
                return (false, null, $"Tipo de conexão não suportado: {connectionType}");
            }

            // Sempre ForceRefresh para dados sendo enviados para produção (bypass no cliente API)
            var processRequest = new CubeProcessRequest
            {
                Cube = cubeToSend.Cube,
                Profile = profile,
                Options = new ProcessingOptions 
                { 
                    ForceRefresh = true,
                    GoogleSheetsTokens = cubeToSend.GoogleSheetsTokens
                },
                ApiConfig = apiConfig,
                PreRequestToken = preRequestToken,
                AuthToken = authToken,
                BaseUrl = baseUrl,
                RuntimeVariables = cubeToSend.RuntimeVariables
            };

            // Every fetch sets ForceRefresh, including fetches of related cubes, because they also
            // go through this method.
            var fetchResult = await fetcher.FetchAsync(processRequest);

            // Returns the fetcher's own error text, which the caller reports as is or replaces
            // with a generic message when null.
            if (!fetchResult.Success)
            {
                return (false, null, fetchResult.Error);
            }

            // Converter rows em dicionários
            var data = FieldNormalizer.ConvertRowsToDictionaries(fetchResult.Fields!, fetchResult.Rows!);

            // Runs before ProcessRows, so field processing sees the rows as this call leaves them.
            RuntimeVariableRowEnricher.Enrich(data, cubeToSend.RuntimeVariables);

            // Processar campos
            var processed = _fieldProcessor.ProcessRows(
                data,
                cubeToSend.Cube.GeneralBusinessIntegratorCubeFields ?? new(),
                ToConnectionType(cubeToSend.Cube?.Type) ?? cubeToSend.Profile?.ConnectionType);

            // Filtrar linhas completamente vazias para economizar tokens SAS e storage
            var filteredData = processed.Rows
                .Where(row => row.Values.Any(v => v != null))
                .ToList();

            // Rows whose values are all null are excluded. For example {a:null,b:null} is dropped
            // while {a:null,b:0} is kept, and a row with no keys is also dropped because Any is
            // false.
            return (true, filteredData, null);
        }
        catch (Exception ex)
        {
            // Uses Cube?.Id so logging cannot throw when the cube is missing.
            _logger.LogError(ex, "Erro ao buscar dados do cubo {CubeId}", cubeToSend.Cube?.Id);
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Busca dados de cubos relacionados para join local.
    /// A chave da resposta é o CubeId do cubo relacionado, independentemente do profileId.
    /// </summary>
    private async Task<(Dictionary<int, List<Dictionary<string, object?>>>, string? Error)> FetchRelatedCubesDataAsync(
        CubeToSendDto cubeToSend,
        ApiConfig? apiConfig,
        IReadOnlyCollection<int> requiredRelatedCubeIds,
        string? authToken,
        string? baseUrl)
    {
        // Returned even on error, though SendSingleCubeDataAsync ignores it whenever an error
        // message is present.
        var result = new Dictionary<int, List<Dictionary<string, object?>>>();

        // Related cubes are fetched one at a time, and the first failure stops the loop.
        foreach (var cubeId in requiredRelatedCubeIds)
        {
            // Relationships are matched by the related cube's id, not by map key; if several
            // match, the first in enumeration order is used.
            var relationship = cubeToSend.CubesWithRelationship?.Values.FirstOrDefault(r => r.Cube?.Id == cubeId);
            
            if (relationship == null)
            {
                return (result, $"Cubo relacionado {cubeId} não encontrado para publicação");
            }

            var relatedCube = relationship.Cube;
            var relatedProfile = relationship.Profile;

            // Id is checked again because the relationship may still carry a cube whose Id is
            // null.
            if (relatedCube?.Id == null || relatedProfile == null)
            {
                return (result, $"Cubo ou perfil relacionado {cubeId} não disponível para publicação");
            }

            try
            {
                // The related cube inherits the parent's integration options and runtime variables;
                // only the Google Sheets tokens come from the relationship itself.
                var relatedCubeToSend = new CubeToSendDto
                {
                    Cube = relatedCube,
                    Profile = relatedProfile,
                    IntegrationOptions = cubeToSend.IntegrationOptions,
                    RuntimeVariables = cubeToSend.RuntimeVariables,
                    // Passar tokens OAuth do cubo relacionado (Google Sheets, etc.)
                    GoogleSheetsTokens = relationship.GoogleSheetsCredential?.Credential
                };

                // It is fetched with the request's auth token and base URL, as the main cube. A
                // PreRequest profile logs in as in phase 1 (the service caches its token).
                var authCfg = relatedProfile.ApiConnectionSettings?.GlobalApiSettings?.Authentication;
                // Related cubes do not use the phase 1 token dictionary; each PreRequest related
                // profile logs in here on its own.
                string? preRequestToken = null;
                if (authCfg?.Type == AuthenticationType.PreRequest)
                {
                    // Writes the parent's runtime variables into the related profile's auth
                    // settings before the login reads them.
                    authCfg.RuntimeVariables = cubeToSend.RuntimeVariables;
                    // Only Token is read. On a failed login the fetch below runs with a null
                    // pre-request token, and no error is reported at this point.
                    preRequestToken = (await _preRequestAuthService.ExecutePreRequestAsync(relatedProfile.Id ?? "default", authCfg)).Token;
                }
                // Goes through the same fetch, processing and empty-row filtering as a main cube.
                var (success, data, error) = await FetchCubeDataAsync(relatedCubeToSend, apiConfig, preRequestToken, authToken, baseUrl);

                // Also guards data == null, so a success without rows is treated as a failure of
                // the related cube.
                if (!success || data == null)
                {
                    return (result, $"Erro ao buscar cubo relacionado {cubeId}: {error ?? "dados indisponíveis"}");
                }

                // Usar cubeId como chave independentemente do profileId, conforme requisito de que cubos relacionados
                // podem vir de perfis diferentes
                result[cubeId] = data;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar cubo relacionado {CubeId}", cubeId);
                return (result, $"Erro ao buscar cubo relacionado {cubeId}: {ex.Message}");
            }
        }

        // A null error tells the caller every required related cube was fetched.
        return (result, null);
    }

    /// <summary>
    /// RowCount is left at its default on every error result.
    /// </summary>
    private CubeSendResult CreateErrorResult(int cubeId, string cubeName, int companyId, DateTime startTime, string error)
    {
        return new CubeSendResult
        {
            CubeId = cubeId,
            CubeName = cubeName,
            CompanyId = companyId,
            Success = false,
            Error = error,
            ProcessingTimeMs = (DateTime.UtcNow - startTime).TotalMilliseconds
        };
    }

    /// <summary>
    /// Monta chave de cache do token de pré-requisição por profile + variáveis de execução.
    /// Dessa forma, profiles compartilhados com execuções diferentes usam/invalidam tokens corretos.
    /// </summary>
    private static string BuildPreRequestCacheKey(string profileId, IReadOnlyDictionary<string, string>? runtimeVariables)
    {
        // Without variables the key is just the profile id, so "p1" with null or empty variables
        // shares one token.
        if (runtimeVariables == null || runtimeVariables.Count == 0)
        {
            return profileId;
        }

        // Blank keys are skipped, keys are sorted case-insensitively and then trimmed. For
        // {"b":"2"," a ":"1"} the signature is "a=1|b=2", whatever the dictionary's order. Sorting
        // ignores case, but "A" and "a" still produce different text.
        var variablesSignature = string.Join("|",
            runtimeVariables
                .Where(v => !string.IsNullOrWhiteSpace(v.Key))
                .OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase)
                .Select(v => $"{v.Key.Trim()}={v.Value}"));

        // If every key was blank the result is "p1::", which is a different key from "p1".
        return $"{profileId}::{variablesSignature}";
    }

    /// <summary>
    /// Converte o tipo numérico do cubo em ConnectionType, quando for um valor definido.
    /// </summary>
    private static ConnectionType? ToConnectionType(int? type)
    {
        // A null or undefined numeric type gives null, so callers fall back to the profile's
        // ConnectionType.
        if (!type.HasValue || !Enum.IsDefined(typeof(ConnectionType), type.Value))
        {
            return null;
        }

        return (ConnectionType)type.Value;
    }

}
