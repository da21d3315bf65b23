using MeasureApi.Models;
using MeasureApi.Services.Api;
using MeasureApi.Services.Processing;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Fetcher para buscar dados de APIs REST
/// </summary>
public class ApiDataFetcher : BaseDataFetcher, IDataFetcher
{
    private readonly IApiService _apiService;
    /// <summary>
    /// Hides the base logger with a typed one; both hold the same instance passed to the base
    /// constructor.
    /// </summary>
    private new readonly ILogger<ApiDataFetcher> _logger;

    public ConnectionType ConnectionType => ConnectionType.API;

    /// <summary>
    /// The cache service is optional; when it is null the base class fetches on every call without
    /// caching.
    /// </summary>
    public ApiDataFetcher(
        IApiService apiService,
        ILogger<ApiDataFetcher> logger,
        ICacheService? cacheService = null)
        : base(cacheService, logger)
    {
        _apiService = apiService;
        _logger = logger;
    }

    /// <summary>
    /// Failures never throw to the caller: a missing endpoint, an API error or any exception comes
    /// back as DataFetchResult.Fail.
    /// </summary>
    public override async Task<DataFetchResult> InternalFetchAsync(CubeProcessRequest request, CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;
        
        try
        {
            var endpoint = request.Cube?.GeneralBusinessIntegratorEndpoint;
            if (endpoint == null)
            {
                return DataFetchResult.Fail("Configurações de endpoint da API não encontradas");
            }

            // Runtime variables (query/path/header/payload templates) must always win over profile defaults.
            var profile = ApplyRuntimeVariables(request.Profile, request.RuntimeVariables);

            // Executa requisição paginada usando infraestrutura existente
            var apiResult = await _apiService.ExecutePaginatedRequestAsync(
                profile,
                endpoint,
                request.Options?.LimitDataCount,
                request.Options?.ForceRefresh ?? false,
                cancellationToken,
                preRequestToken: request.PreRequestToken); // Passa o token pré-obtido (se disponível)

            if (!apiResult.Success)
            {
                return DataFetchResult.Fail(apiResult.Error ?? "Erro ao executar requisição à API");
            }

            // Normaliza field names no resultado da API (converte para snake_case)
            foreach (var row in apiResult.Data ?? new List<Dictionary<string, object>>())
            {
                // Keys are copied with ToList because the loop adds and removes entries in the
                // same dictionary.
                foreach (var key in row.Keys.ToList())
                {
                    var normalizedKey = FieldNormalizer.NormalizeFieldName(key);
                    // When the raw key and its normalized form both exist, the value already under
                    // the normalized key is kept and the raw one is dropped.
                    if (normalizedKey != key)
                    {
                        // Se já existe uma key normalizada, usa ela (não sobrescreve)
                        if (!row.ContainsKey(normalizedKey))
                        {
                            row[normalizedKey] = row[key];
                        }
                        row.Remove(key);
                    }
                }
            }

            // Elapsed time covers the paginated request and the key normalization, but not the
            // flattening that follows.
            var elapsedTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

            // Converte dados da API para Fields e Rows
            var (fields, rows) = ConvertApiDataToFieldsAndRows(apiResult.Data ?? new List<Dictionary<string, object>>());
            
            _logger.LogDebug("API executada: {RowCount} linhas, {ColumnCount} colunas em {Time}ms",
                rows.Count, fields.Count, elapsedTime);

            return new DataFetchResult
            {
                Success = true,
                Fields = fields,
                Rows = rows,
                TimeToGetData = elapsedTime
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar dados da API");
            return DataFetchResult.Fail($"Erro ao processar API: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns a copy of the profile that carries these runtime variables, so the caller's profile,
    /// which other requests may share, is left as it was. The request's variables win; profile
    /// variables it does not name stay.
    /// </summary>
    private static ProfileConnectionConfig? ApplyRuntimeVariables(ProfileConnectionConfig? profile, Dictionary<string, string>? runtimeVariables)
    {
        // An empty or null variable map leaves the profile as it is, so its own values apply.
        if (profile?.ApiConnectionSettings == null || runtimeVariables == null || runtimeVariables.Count == 0)
        {
            return profile;
        }

        profile = System.Text.Json.JsonSerializer.Deserialize<ProfileConnectionConfig>(System.Text.Json.JsonSerializer.Serialize(profile))!;
        var merged = new Dictionary<string, string>(profile.ApiConnectionSettings!.RuntimeVariables ?? new());
        foreach (var (key, value) in runtimeVariables) merged[key] = value;
        profile.ApiConnectionSettings.RuntimeVariables = merged;
        if (profile.ApiConnectionSettings.GlobalApiSettings?.Authentication != null)
        {
            // Keep auth-related runtime variables aligned too (basic/api_key use template rendering)
            profile.ApiConnectionSettings.GlobalApiSettings.Authentication.RuntimeVariables = merged;
        }
        return profile;
    }

    /// <summary>
    /// Converte dados da API (List<Dictionary<string, object>>) para Fields e Rows
    /// </summary>
    private (List<string> Fields, List<List<object?>> Rows) ConvertApiDataToFieldsAndRows(List<Dictionary<string, object>> data)
    {
        // Empty input gives no fields and no rows, not a row of nulls.
        if (data.Count == 0)
        {
            return (new List<string>(), new List<List<object?>>());
        }

        // Achata estruturas aninhadas (objetos e arrays) em dicionários planos
        var flattenedData = new List<Dictionary<string, object>>();
        foreach (var row in data)
        {
            var flattened = new Dictionary<string, object>();
            FlattenObject(row, "", flattened);
            flattenedData.Add(flattened);
        }

        // Extrai todos os campos únicos de todos os objetos achatados (já normalizados)
        var allFields = new HashSet<string>();
        foreach (var row in flattenedData)
        {
            foreach (var key in row.Keys)
            {
                allFields.Add(key); // Já está normalizado no FlattenObject
            }
        }

        // Column order follows HashSet enumeration, so callers must match values by the Fields
        // list and not by a fixed position.
        var fields = allFields.ToList();
        var rows = new List<List<object?>>();

        // Converte cada objeto achatado em uma linha
        foreach (var achatadoRow in flattenedData)
        {
            var rowValues = new List<object?>();
            foreach (var field in fields)
            {
                // Busca o valor pelo campo (já normalizado no FlattenObject)
                if (achatadoRow.TryGetValue(field, out var value))
                {
                    rowValues.Add(value);
                }
                else
                {
                    // A field missing from one record becomes null, so every row has exactly
                    // fields.Count values.
                    rowValues.Add(null);
                }
            }
            rows.Add(rowValues);
        }

        return (fields, rows);
    }

    /// <summary>
    /// Achata um objeto aninhado recursivamente, convertendo objetos aninhados em campos planos.
    /// Exemplo:
    /// - Objeto: { "Ticket": { "Dim": 1 } } → { "Ticket.Dim": 1 }
    /// </summary>
    private void FlattenObject(Dictionary<string, object> source, string prefix, Dictionary<string, object> result)
    {
        // Later keys that normalize to the same path overwrite earlier ones in result.
        foreach (var kvp in source)
        {
            var key = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}.{kvp.Key}";
            var normalizedKey = FieldNormalizer.NormalizeConfigFieldPath(key);

            if (kvp.Value == null)
            {
                // Null values still create the column, so a field that is null in every record
                // still appears in Fields.
                result[normalizedKey] = null!;
                continue;
            }

            // Se o valor for um objeto aninhado (Dictionary), recursivamente achata
            if (kvp.Value is Dictionary<string, object> nestedDict)
            {
                // Passes the raw key, not the normalized one, as prefix; normalization runs once
                // on the full path.
                FlattenObject(nestedDict, key, result);
                continue;
            }

            // Se for JsonElement (vem da API como JsonElement)
            if (kvp.Value is System.Text.Json.JsonElement jsonElement)
            {
                FlattenJsonElement(jsonElement, key, result);
                continue;
            }
            
            // Se for IDictionary genérico
            if (kvp.Value is System.Collections.IDictionary idict)
            {
                var nestedD = new Dictionary<string, object>();
                foreach (var dictKey in idict.Keys)
                {
                    if (dictKey != null)
                    {
                        // Non-string dictionary keys become text through ToString; null keys are
                        // skipped.
                        nestedD[dictKey.ToString() ?? ""] = idict[dictKey]!;
                    }
                }
                FlattenObject(nestedD, key, result);
                continue;
            }

            // Caso padrão: campo simples, armazena normalizado
            result[normalizedKey] = kvp.Value;
        }
    }
    
    /// <summary>
    /// Achata um JsonElement recursivamente
    /// </summary>
    private void FlattenJsonElement(System.Text.Json.JsonElement element, string prefix, Dictionary<string, object> result)
    {
        // For a nested object the prefix is dotted, e.g. "Ticket" and "Dim" give "Ticket.Dim"
        // before normalization.
        var normalizedPrefix = FieldNormalizer.NormalizeConfigFieldPath(prefix);
        
        switch (element.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
                // Objeto aninhado: achata recursivamente
                foreach (var prop in element.EnumerateObject())
                {
                    var propKey = string.IsNullOrEmpty(prefix) ? prop.Name : $"{prefix}.{prop.Name}";
                    FlattenJsonElement(prop.Value, propKey, result);
                }
                break;
                
            case System.Text.Json.JsonValueKind.Array:
                // Array: armazena como lista de valores para preservar estrutura completa
                var arrayElements = new List<object>();
                foreach (var item in element.EnumerateArray())
                {
                    arrayElements.Add(ConvertJsonElementToValue(item));
                }
                // Arrays are not split into columns; the whole list becomes one cell, and nested
                // objects inside it stay dictionaries.
                result[normalizedPrefix] = arrayElements;
                break;
                
            case System.Text.Json.JsonValueKind.String:
                result[normalizedPrefix] = element.GetString()!;
                break;
                
            case System.Text.Json.JsonValueKind.Number:
                // Integral numbers that fit a long stay long, others become double when they fit;
                // otherwise the raw JSON text is kept as a string.
                if (element.TryGetInt64(out var longValue))
                    result[normalizedPrefix] = longValue;
                else if (element.TryGetDouble(out var doubleValue))
                    result[normalizedPrefix] = doubleValue;
                else
                    result[normalizedPrefix] = element.GetRawText();
                break;
                
            case System.Text.Json.JsonValueKind.True:
                result[normalizedPrefix] = true;
                break;
                
            case System.Text.Json.JsonValueKind.False:
                result[normalizedPrefix] = false;
                break;
                
            case System.Text.Json.JsonValueKind.Null:
            case System.Text.Json.JsonValueKind.Undefined:
            default:
                result[normalizedPrefix] = null!;
                break;
        }
    }
    
    /// <summary>
    /// Converte um JsonElement para valor .NET (para uso em arrays)
    /// </summary>
    private object ConvertJsonElementToValue(System.Text.Json.JsonElement element)
    {
        // Same type mapping as FlattenJsonElement, but objects stay dictionaries instead of being
        // flattened.
        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => element.GetString()!,
            System.Text.Json.JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.TryGetDouble(out var d) ? d : element.GetRawText(),
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Null => null!,
            System.Text.Json.JsonValueKind.Object => ConvertJsonObjectToDictionary(element),
            System.Text.Json.JsonValueKind.Array => element.EnumerateArray().Select(ConvertJsonElementToValue).ToList(),
            _ => null!
        };
    }
    
    /// <summary>
    /// Converte um JsonElement objeto para Dictionary
    /// </summary>
    private Dictionary<string, object> ConvertJsonObjectToDictionary(System.Text.Json.JsonElement element)
    {
        var dict = new Dictionary<string, object>();
        foreach (var prop in element.EnumerateObject())
        {
            dict[prop.Name] = ConvertJsonElementToValue(prop.Value);
        }
        return dict;
    }

    /// <summary>
    /// Gera chave de cache baseada nos parâmetros da requisição API
    /// </summary>
    protected override string GenerateCacheKey(CubeProcessRequest request)
    {
        // Normaliza headers e query params para garantir chave consistente independente da ordem
        var normalizedHeaders = request.Profile?.ApiConnectionSettings?.GlobalApiSettings?.Headers?
            .OrderBy(h => h.Key)
            .ToList();
        
        // Sorting by key makes the hash independent of the order in which headers and query params
        // were added.
        var normalizedQueryParams = request.Profile?.ApiConnectionSettings?.GlobalApiSettings?.QueryParams?
            .OrderBy(q => q.Key)
            .ToList();
        
        // Runtime variables (the profile's and the request's) are part of this key; the pre-request
        // token is not, since it follows from the profile and those variables.
        var keyData = new
        {
            ConnectionType = ConnectionType.ToString(),
            CubeId = request.Cube?.GeneralBusinessIntegratorEndpoint?.Id,
            BaseUrl = request.Cube?.GeneralBusinessIntegratorEndpoint?.BaseUrl,
            UrlPath = request.Cube?.GeneralBusinessIntegratorEndpoint?.UrlPath,
            Method = request.Cube?.GeneralBusinessIntegratorEndpoint?.Method?.ToString(),
            ProfileId = request.Profile?.Id,
            LimitDataCount = request.Options?.LimitDataCount,
            Headers = normalizedHeaders,
            QueryParams = normalizedQueryParams,
            RuntimeVariables = new[] { request.Profile?.ApiConnectionSettings?.RuntimeVariables, request.RuntimeVariables },
            Payload = request.Cube?.GeneralBusinessIntegratorEndpoint?.PayloadSettings
        };
        
        // Null members are left out of the JSON before hashing, so a null field and an absent one
        // give the same key.
        return CacheKeyGenerator.GenerateKey(keyData);
    }

    /// <summary>
    /// TTL do cache para API (1 hora por padrão)
    /// </summary>
    protected override int GetCacheTtlMs(CubeProcessRequest request)
    {
        // Uses the base default of one hour.
        return base.GetCacheTtlMs(request);
    }
}
