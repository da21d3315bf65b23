/*
 * Runs cube processing requests: each request's profile, and each related cube's profile, is
 * passed through the temporary execution profile resolver. A pre-request auth token is obtained
 * when the profile's authentication type is PreRequest, and rows are fetched through a fetcher
 * chosen by connection type. That fetch result is handed to the pipeline together with rows from
 * related cubes, which are fetched and field-processed first, one at a time. Failures inside a
 * cube's processing come back as error responses instead of exceptions. Batches run requests
 * concurrently up to a configured limit, keep results in input order and, when a tenant id is
 * given, push snapshots as cubes move from queued to processing to processed.
 */
using MeasureApi.Models;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.Api;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Implementação do orquestrador de processamento de cubos
/// </summary>
public class CubeProcessingOrchestrator : ICubeProcessingOrchestrator
{
    /// <summary>
    /// Compared with the depth argument: related cubes are processed only while depth is below 5.
    /// </summary>
    private const int MaxRecursionDepth = 5;
    private readonly IDataFetcherFactory _fetcherFactory;
    private readonly ICubeProcessingPipeline _pipeline;
    private readonly IFieldProcessor _fieldProcessor;
    private readonly IConfiguration _configuration;
    private readonly IPreRequestAuthService _preRequestAuthService;
    private readonly ICubeBatchProgressNotifier _batchProgressNotifier;
    private readonly ITemporaryExecutionProfileResolver _temporaryExecutionProfileResolver;
    private readonly ILogger<CubeProcessingOrchestrator> _logger;

    public CubeProcessingOrchestrator(
        IDataFetcherFactory fetcherFactory,
        ICubeProcessingPipeline pipeline,
        IFieldProcessor fieldProcessor,
        IConfiguration configuration,
        IPreRequestAuthService preRequestAuthService,
        ICubeBatchProgressNotifier batchProgressNotifier,
        ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
        ILogger<CubeProcessingOrchestrator> logger)
    {
        _fetcherFactory = fetcherFactory;
        _pipeline = pipeline;
        _fieldProcessor = fieldProcessor;
        _configuration = configuration;
        _preRequestAuthService = preRequestAuthService;
        _batchProgressNotifier = batchProgressNotifier;
        _temporaryExecutionProfileResolver = temporaryExecutionProfileResolver;
        _logger = logger;
    }

    /// <summary>
    /// Starts at depth 0; errors raised while processing the cube come back as a failed response
    /// because ProcessCubeInternalAsync catches them.
    /// </summary>
    public Task<CubeProcessResponse> ProcessCubeAsync(
        CubeProcessRequest request,
        CancellationToken cancellationToken = default)
    {
        return ProcessCubeInternalAsync(request, 0, cancellationToken);
    }

    private async Task<CubeProcessResponse> ProcessCubeInternalAsync(
        CubeProcessRequest request,
        int depth,
        CancellationToken cancellationToken)
    {
        // Taken before any step, so the logged elapsed time covers profile resolution, pre-request
        // auth, related cubes, fetch and pipeline.
        var startTime = DateTime.UtcNow;
        
        try
        {
            // The key is read before the profile is replaced, so the key later passed to the
            // pre-request service comes from the profile as the request arrived.
            var temporaryExecutionKey = request.Profile?.TemporaryExecutionKey;
            if (request.Profile != null)
            {
                request.Profile = _temporaryExecutionProfileResolver.DecryptProfile(request.Profile);
            }

            // The same capture is done for each related cube, keyed by relationship key for
            // GetRelatedPreRequestTokenAsync; a null value means that related cube had no profile
            // or no key.
            var relatedTemporaryExecutionKeys = new Dictionary<string, string?>();
            if (request.CubesWithRelationship != null)
            {
                foreach (var (key, relationshipCube) in request.CubesWithRelationship)
                {
                    relatedTemporaryExecutionKeys[key] = relationshipCube.Profile?.TemporaryExecutionKey;
                    if (relationshipCube.Profile != null)
                    {
                        relationshipCube.Profile = _temporaryExecutionProfileResolver.DecryptProfile(relationshipCube.Profile);
                    }
                }
            }

            _logger.LogInformation(
                "Iniciando processamento do cubo {CubeId} - {CubeName} - Tipo: {Type} - Profundidade: {Depth}",
                request.Cube?.Id, request.Cube?.Name, request.Profile?.ConnectionType, depth);

            // Runs before the fetch so request.PreRequestToken is set for the fetcher and can be
            // reused by related cubes that share the main profile id.
            await ExecutePreRequestIfNeededAsync(request, temporaryExecutionKey, cancellationToken);

            // Obter fetcher apropriado
            var connectionType = request.Profile?.ConnectionType;
            // A null profile also ends here, because connectionType is then null.
            if (connectionType == null)
            {
                return CreateErrorResponse(request.Cube?.Id, "Tipo de conexão não informado");
            }

            var fetcher = _fetcherFactory.GetFetcher(connectionType.Value);
            if (fetcher == null)
            {
                return CreateErrorResponse(
                    request.Cube?.Id,
                    $"Tipo de conexão não suportado: {connectionType}");
            }

            // Processar cubos relacionados primeiro
            Dictionary<int, List<Dictionary<string, object?>>>? relatedCubesData = null;
            // Related data stays null, not an empty dictionary, when there are no related cubes or
            // the depth limit is reached; the pipeline receives that null.
            if (request.CubesWithRelationship != null && 
                request.CubesWithRelationship.Count > 0 && 
                depth < MaxRecursionDepth)
            {
                relatedCubesData = await ProcessRelatedCubesAsync(
                    request,
                    relatedTemporaryExecutionKeys,
                    cancellationToken);
            }

            // Buscar dados
            var fetchResult = await fetcher.FetchAsync(request, cancellationToken);
            
            // A failed fetch with no error text falls back to a generic message.
            if (!fetchResult.Success)
            {
                return CreateErrorResponse(
                    request.Cube?.Id,
                    fetchResult.Error ?? "Erro ao buscar dados");
            }

            // Processar através do pipeline
            var response = await _pipeline.ProcessAsync(
                request,
                fetchResult,
                relatedCubesData,
                cancellationToken);

            var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
            _logger.LogInformation(
                "Cubo {CubeId} processado em {Elapsed}ms",
                request.Cube?.Id, elapsed);

            return response;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and turned into a failed response
            // carrying the exception message.
            _logger.LogError(ex, "Erro ao processar cubo {CubeId}", request.Cube?.Id);
            return CreateErrorResponse(request.Cube?.Id, ex.Message);
        }
    }

    /// <summary>
    /// Fetches a token only when the request has none yet and the profile uses PreRequest
    /// authentication; a failed call only logs, and processing goes on without a token.
    /// </summary>
    private async Task ExecutePreRequestIfNeededAsync(
        CubeProcessRequest request,
        string? temporaryExecutionKey,
        CancellationToken cancellationToken)
    {
        // Se já tem token de pre-request, não precisa executar novamente
        if (!string.IsNullOrEmpty(request.PreRequestToken))
        {
            return;
        }

        // Verificar se profile tem configuração de pre-request
        var authConfig = request.Profile?.ApiConnectionSettings?.GlobalApiSettings?.Authentication;
        // A missing profile, settings or authentication gives a null Type, which is not
        // PreRequest, so past this point authConfig is non-null.
        if (authConfig?.Type != AuthenticationType.PreRequest)
        {
            return;
        }

        // Injetar variáveis de runtime no config para interpolação na requisição de pré-login
        authConfig.RuntimeVariables = request.RuntimeVariables;

        // Profiles without an Id share the "default" profile id sent to the auth service.
        var profileId = request.Profile?.Id ?? "default";
        var result = await _preRequestAuthService.ExecutePreRequestAsync(
            profileId,
            authConfig,
            temporaryExecutionKey,
            cancellationToken);

        // A call that reports success but returns an empty token is handled as a failure.
        if (result.Success && !string.IsNullOrEmpty(result.Token))
        {
            request.PreRequestToken = result.Token;
            _logger.LogInformation("Pre-request auth successful for profile {ProfileId}", profileId);
        }
        else
        {
            _logger.LogWarning("Pre-request auth failed for profile {ProfileId}: {Error}",
                profileId, result.Error);
        }
    }

    /// <summary>
    /// Related cubes are fetched one after another and their rows run through the field processor.
    /// Invalid or failing entries are logged and skipped, so the dictionary holds only cubes that
    /// succeeded. Keys are cube ids: if two relationships point to the same cube id, the later one
    /// overwrites the earlier.
    /// </summary>
    private async Task<Dictionary<int, List<Dictionary<string, object?>>>?> ProcessRelatedCubesAsync(
        CubeProcessRequest request,
        IReadOnlyDictionary<string, string?> relatedTemporaryExecutionKeys,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<int, List<Dictionary<string, object?>>>();

        if (request.CubesWithRelationship == null)
        {
            return result;
        }

        foreach (var (key, relationshipCube) in request.CubesWithRelationship)
        {
            var cube = relationshipCube.Cube;
            var profile = relationshipCube.Profile;

            // Entries with no cube id or no profile cannot be fetched or keyed, so they are
            // skipped.
            if (cube?.Id == null || profile == null)
            {
                _logger.LogWarning(
                    "Cubo relacionado inválido: {Key}", key);
                continue;
            }

            var cubeId = cube.Id.Value;

            try
            {
                _logger.LogInformation(
                    "Processando cubo relacionado {CubeId} - {CubeName}",
                    cubeId, cube.Name);

                // The token is resolved before the derived request is built, because the request
                // carries it as PreRequestToken.
                var relatedPreRequestToken = await GetRelatedPreRequestTokenAsync(
                    request,
                    key,
                    profile,
                    relatedTemporaryExecutionKeys,
                    cancellationToken);

                // Criar request para o cubo relacionado
                var relatedRequest = new CubeProcessRequest
                {
                    Cube = cube,
                    Profile = profile,
                    FilteringData = request.FilteringData,
                    WeekStartDay = request.WeekStartDay,
                    Options = new ProcessingOptions
                    {
                        GetMeasurePreviewData = false,
                        DoNotSendCubeRawData = false,
                        ForceRefresh = request.Options?.ForceRefresh ?? false,
                        DbPath = request.Options?.DbPath,
                        GoogleSheetsTokens = relationshipCube.GoogleSheetsCredential?.Credential
                    },
                    ApiConfig = request.ApiConfig,
                    PreRequestToken = relatedPreRequestToken,
                    RuntimeVariables = request.RuntimeVariables,
                    AuthToken = request.AuthToken,
                    BaseUrl = request.BaseUrl,
                    CubesWithRelationship = null // Evitar recursão infinita
                };

                var connectionType = profile.ConnectionType;
                if (connectionType == null)
                {
                    _logger.LogWarning(
                        "Tipo de conexão não informado para cubo relacionado {CubeId}",
                        cubeId);
                    continue;
                }
                var fetcher = _fetcherFactory.GetFetcher(connectionType.Value);

                if (fetcher == null)
                {
                    _logger.LogWarning(
                        "Tipo de conexão não suportado para cubo relacionado {CubeId}: {Type}",
                        cubeId, connectionType);
                    continue;
                }

                // The derived request copies filtering data, week start, API config, runtime
                // variables, auth token and base URL from the parent, turns preview data off and
                // sets no related cubes of its own.
                var fetchResult = await fetcher.FetchAsync(relatedRequest, cancellationToken);
                
                if (!fetchResult.Success)
                {
                    _logger.LogWarning(
                        "Erro ao buscar dados do cubo relacionado {CubeId}: {Error}",
                        cubeId, fetchResult.Error);
                    continue;
                }

                // Fetched fields and rows become dictionaries, then are processed against the
                // cube's field list, or an empty list when the cube has none.
                var rawRows = FieldNormalizer.ConvertRowsToDictionaries(
                    fetchResult.Fields, fetchResult.Rows);
                var processedResult = _fieldProcessor.ProcessRows(
                    rawRows,
                    cube.GeneralBusinessIntegratorCubeFields ?? new List<CubeFieldDto>(),
                    cubeType: connectionType);

                result[cubeId] = processedResult.Rows;
                
                _logger.LogInformation(
                    "Cubo relacionado {CubeId} processado: {RowCount} linhas",
                    cubeId, processedResult.Rows.Count);
            }
            catch (Exception ex)
            {
                // An exception in one related cube does not stop the others; that cube id is
                // simply absent from the result.
                _logger.LogError(ex,
                    "Erro ao processar cubo relacionado {CubeId}", cubeId);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns null when the related profile does not use PreRequest authentication or the call
    /// fails, and reuses the main request's token when both profiles share an id.
    /// </summary>
    private async Task<string?> GetRelatedPreRequestTokenAsync(
        CubeProcessRequest request,
        string relationshipKey,
        ProfileConnectionConfig relatedProfile,
        IReadOnlyDictionary<string, string?> relatedTemporaryExecutionKeys,
        CancellationToken cancellationToken)
    {
        var authConfig = relatedProfile.ApiConnectionSettings?.GlobalApiSettings?.Authentication;
        if (authConfig?.Type != AuthenticationType.PreRequest)
        {
            return null;
        }

        authConfig.RuntimeVariables = request.RuntimeVariables;

        var profileId = relatedProfile.Id ?? "default";
        // Example: main Id "p1", related Id "p1" and main token "abc" returns "abc" without a
        // call; main Id null and related Id "p2" compares "default" with "p2", so a new
        // pre-request is executed.
        var sameProfileAsMain = profileId == (request.Profile?.Id ?? "default");
        if (sameProfileAsMain && !string.IsNullOrEmpty(request.PreRequestToken))
        {
            return request.PreRequestToken;
        }

        // When the key is absent, relationshipExecutionKey stays null and null is passed to the
        // service.
        relatedTemporaryExecutionKeys.TryGetValue(relationshipKey, out var relationshipExecutionKey);
        var result = await _preRequestAuthService.ExecutePreRequestAsync(
            profileId,
            authConfig,
            relationshipExecutionKey,
            cancellationToken);

        if (result.Success && !string.IsNullOrEmpty(result.Token)) 
        {
            return result.Token;
        }

        _logger.LogWarning("Pre-request auth failed for related cube profile {ProfileId}: {Error}",
            profileId, result.Error);
        return null;
    }

    /// <inheritdoc />
    public async Task<List<CubeProcessResponse>> ProcessCubeBatchAsync(
        List<CubeProcessRequest> requests,
        int? progressTenantId = null,
        CancellationToken cancellationToken = default)
    {
        // Falls back to 3 when the setting is absent.
        var maxConcurrency = _configuration.GetValue<int>("CubeProcessor:MaxConcurrentProcessing", 3);
        _logger.LogInformation(
            "Processando {Count} cubos com concorrência máxima de {MaxConcurrency}",
            requests.Count, maxConcurrency);

        // An empty batch returns before any notification, so the tenant receives neither status
        // nor finished events.
        if (requests.Count == 0)
        {
            return new List<CubeProcessResponse>();
        }

        // The state is shared by all tasks; every change goes through Mutate under this lock.
        var lockObj = new object();
        var state = new CubeProcessingStatusPayload
        {
            Queued = requests.Select(r => r.Cube?.Name ?? "Unnamed Cube").ToList(),
            Processing = new List<string>(),
            ProcessedStatus = new List<CubeProcessedStatusItem>(),
        };

        // Each call applies the change, increments Sequence and returns a copy, all under the
        // lock, so snapshots are numbered in the order changes happened. Example with two cubes:
        // the initial snapshot is 1, each cube adds a started and a finished snapshot, so the last
        // one is 5.
        CubeProcessingStatusPayload Mutate(Action? mutate = null)
        {
            lock (lockObj)
            {
                mutate?.Invoke();
                state.Sequence++;
                return CloneStatus(state);
            }
        }

        // Caps how many cubes are processed at the same time.
        var semaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency);

        // Usar index para garantir preservação da ordem
        var results = new CubeProcessResponse[requests.Count];

        // The first snapshot lists every cube as queued, before any task waits on the semaphore.
        if (progressTenantId.HasValue)
        {
            await _batchProgressNotifier.NotifyCubeProcessingStatusAsync(
                Mutate(), progressTenantId, cancellationToken);
        }

        // Select is lazy: the lambdas start when Task.WhenAll enumerates them, and the index
        // overload gives each request its position.
        var tasks = requests.Select(async (request, index) =>
        {
            var cubeName = request.Cube?.Name ?? "Unnamed Cube";
            // The wait sits outside the try, so Release runs only after a slot was acquired; a
            // cancellation while waiting ends that task with an exception that Task.WhenAll
            // rethrows.
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                var startedStatus = Mutate(() =>
                {
                    // Remove drops the first equal name, so cubes sharing a name, such as several
                    // "Unnamed Cube" entries, still balance by count.
                    state.Queued.Remove(cubeName);
                    state.Processing.Add(cubeName);
                });
                if (progressTenantId.HasValue)
                {
                    await _batchProgressNotifier.NotifyCubeProcessingStatusAsync(
                        startedStatus, progressTenantId, cancellationToken);
                }

                var result = await ProcessCubeAsync(request);

                // The recorded cube id takes the response's id, then the request's, then -1, with
                // the date in round-trip format.
                var finishedStatus = Mutate(() =>
                {
                    state.Processing.Remove(cubeName);
                    state.ProcessedStatus.Add(new CubeProcessedStatusItem
                    {
                        CubeId = result.CubeId ?? request.Cube?.Id ?? -1,
                        Date = DateTime.UtcNow.ToString("o"),
                        Success = result.Success,
                        ErrorMessage = result.Error ?? string.Empty,
                    });
                });
                if (progressTenantId.HasValue)
                {
                    await _batchProgressNotifier.NotifyCubeProcessingStatusAsync(
                        finishedStatus, progressTenantId, cancellationToken);
                }

                // Writing by index keeps input order: if the second request finishes first, its
                // result still lands in slot 1.
                results[index] = result;
            }
            finally
            {
                semaphore.Release();
            }
        });

        await Task.WhenAll(tasks);
        var finalResults = results.ToList();
        
        if (progressTenantId.HasValue)
        {
            // Sent once, after every task has finished, with the results in input order.
            await _batchProgressNotifier.NotifyCubeProcessingFinishedAsync(
                finalResults, progressTenantId, cancellationToken);
        }
        
        return finalResults;
    }

    /// <summary>
    /// Copies the lists and every item, so a snapshot given to the notifier does not change when
    /// later Mutate calls edit the shared state.
    /// </summary>
    private static CubeProcessingStatusPayload CloneStatus(CubeProcessingStatusPayload s) =>
        new()
        {
            Sequence = s.Sequence,
            Processing = s.Processing.ToList(),
            Queued = s.Queued.ToList(),
            ProcessedStatus = s.ProcessedStatus.Select(p => new CubeProcessedStatusItem
            {
                CubeId = p.CubeId,
                Date = p.Date,
                Success = p.Success,
                ErrorMessage = p.ErrorMessage,
            }).ToList(),
        };

    /// <summary>
    /// Failed response with cube id -1 when the id is unknown.
    /// </summary>
    private static CubeProcessResponse CreateErrorResponse(int? cubeId, string error)
    {
        return new CubeProcessResponse
        {
            CubeId = cubeId ?? -1,
            Success = false,
            Error = error
        };
    }
}
