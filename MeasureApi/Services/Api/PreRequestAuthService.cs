using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using MeasureApi.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Api;

/// <summary>
/// Result of pre-request authentication execution
/// </summary>
public class PreRequestAuthResult
{
    /// <summary>Whether the pre-request succeeded and token was extracted</summary>
    public bool Success { get; set; }

    /// <summary>The extracted token value</summary>
    public string? Token { get; set; }

    /// <summary>Error message if failed</summary>
    public string? Error { get; set; }

    /// <summary>When the cached token expires (UTC)</summary>
    public DateTimeOffset? ExpiresAtUtc { get; set; }
}

/// <summary>
/// Fully resolved preliminary request, with variables already substituted and Content-Type filled
/// in.
/// </summary>
public sealed class PreRequestExecutionConfig
{
    public string Url { get; set; } = "";
    public string Method { get; set; } = "POST";
    public Dictionary<string, string> Headers { get; set; } = new();
    public string? Body { get; set; }
}

/// <summary>
/// Service for executing pre-request authentication
/// </summary>
public class PreRequestAuthService : IPreRequestAuthService
{
    // Static JSON serializer options — avoids creating new options per call
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private readonly IApiService _apiService;
    private readonly IRequestRuntimeVariableInterpolator _variableInterpolator;
    private readonly ITemporaryExecutionProfileResolver _temporaryExecutionProfileResolver;
    private readonly ILogger<PreRequestAuthService> _logger;
    /// <summary>
    /// Keyed by BuildCacheKey, so one profile with different runtime variables holds separate
    /// tokens. Only successful results are stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, PreRequestAuthResult> _tokenCache = new();

    // Per-profile semaphores to serialize non-cached pre-request calls
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _profileLocks = new();

    public PreRequestAuthService(
        IApiService apiService,
        IRequestRuntimeVariableInterpolator variableInterpolator,
        ITemporaryExecutionProfileResolver temporaryExecutionProfileResolver,
        ILogger<PreRequestAuthService> logger)
    {
        _apiService = apiService;
        _variableInterpolator = variableInterpolator;
        _temporaryExecutionProfileResolver = temporaryExecutionProfileResolver;
        _logger = logger;
    }

    /// <summary>
    /// Executes the pre-request if configured and cached token is expired/missing.
    /// Returns a valid token or null if no pre-request is configured.
    /// </summary>
    public async Task<PreRequestAuthResult> ExecutePreRequestAsync(
        string profileId,
        AuthenticationConfigDto authentication,
        CancellationToken cancellationToken = default)
        => await ExecutePreRequestAsync(profileId, authentication, temporaryExecutionKey: null, cancellationToken);

    /// <summary>
    /// Only a successful result is cached; a failed one is tried again on the next call.
    /// </summary>
    public async Task<PreRequestAuthResult> ExecutePreRequestAsync(
        string profileId,
        AuthenticationConfigDto authentication,
        string? temporaryExecutionKey,
        CancellationToken cancellationToken = default)
    {
        // Checked before building the key, since an empty ID would make every profile share one
        // cache entry.
        if (string.IsNullOrEmpty(profileId))
        {
            return new PreRequestAuthResult { Success = false, Error = "Profile ID is required" };
        }

        var cacheKey = BuildCacheKey(profileId, authentication.RuntimeVariables);

        // Check cache first — fast path, no locking needed
        if (_tokenCache.TryGetValue(cacheKey, out var cached) && IsCacheValid(cached))
        {
            _logger.LogDebug("Using cached pre-request token for profile {ProfileId}", profileId);
            return cached;
        }

        // Acquire per-profile lock to serialize the pre-request call.
        // This prevents concurrent requests from all firing the pre-request simultaneously.
        var profileLock = _profileLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
        // Waiting can throw on cancellation before the try, so Release runs only once the
        // semaphore is held.
        await profileLock.WaitAsync(cancellationToken);
        try
        {
            // Double-check cache after acquiring lock — another request may have populated it
            if (_tokenCache.TryGetValue(cacheKey, out var cachedAfterLock) && IsCacheValid(cachedAfterLock))
            {
                return cachedAfterLock;
            }

            // Only the first waiter reaches here; later waiters return the entry it stored when
            // they re-check, or try again if it failed.
            var result = await ExecutePreRequestInternalAsync(authentication, temporaryExecutionKey, cancellationToken);

            // Cache the result when it succeeded
            if (result.Success)
                _tokenCache[cacheKey] = result;

            return result;
        }
        finally
        {
            profileLock.Release();
        }
    }

    /// <summary>
    /// Clears all cached pre-request tokens
    /// </summary>
    public void ClearCache()
    {
        // Per-key semaphores are left in place, so clearing tokens does not break callers waiting
        // on a lock.
        _tokenCache.Clear();
    }

    /// <summary>
    /// A token is treated as expired one minute early, so it is not sent just as it lapses.
    /// </summary>
    private static bool IsCacheValid(PreRequestAuthResult cached)
    {
        // If no expiration was extracted, cache is always valid
        if (cached.ExpiresAtUtc == null)
            return true;

        // Use 1-minute buffer when checking actual expiration time
        return cached.ExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1);
    }

    /// <summary>
    /// Test and call the pre-request configuration without storing the result
    /// </summary>
    public async Task<ApiSingleResult> TestPreRequestAsync(ProfileConnectionConfig profile, CancellationToken cancellationToken = default)
    {
        var temporaryExecutionKey = profile.TemporaryExecutionKey;
        // The key is read from the incoming profile before decryption and passed on for variable
        // resolution.
        var decryptedProfile = _temporaryExecutionProfileResolver.DecryptProfile(profile);
        var auth = decryptedProfile.ApiConnectionSettings?.GlobalApiSettings?.Authentication;

        if (auth == null)
        {
            return new ApiSingleResult
            {
                Success = false,
                Error = "Pre-request authentication config is required",
                StatusCode = 0,
                Headers = new Dictionary<string, string>()
            };
        }

        return await TestPreRequestAsync(auth, temporaryExecutionKey, cancellationToken);
    }

    /// <summary>
    /// Test and call the pre-request configuration without storing the result
    /// </summary>
    public async Task<ApiSingleResult> TestPreRequestAsync(AuthenticationConfigDto authentication, CancellationToken cancellationToken = default)
        => await TestPreRequestAsync(authentication, temporaryExecutionKey: null, cancellationToken);

    /// <summary>
    /// Sends exactly what a real run would send but skips the cache and status checks, returning
    /// the raw reply.
    /// </summary>
    public async Task<ApiSingleResult> TestPreRequestAsync(AuthenticationConfigDto authentication, string? temporaryExecutionKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(authentication.PreRequestUrl))
        {
            return new ApiSingleResult
            {
                Success = false,
                Error = "Pre-request URL is not configured",
                StatusCode = 0,
                Headers = new Dictionary<string, string>()
            };
        }

        var preRequestExecution = BuildPreRequestExecutionConfig(authentication, temporaryExecutionKey);

        _logger.LogInformation("Testing pre-request auth: {Method} {Url}", preRequestExecution.Method, preRequestExecution.Url);

        return await _apiService.ExecuteRequestAsync(
            preRequestExecution.Url,
            preRequestExecution.Method,
            preRequestExecution.Headers,
            preRequestExecution.Body,
            cancellationToken);
    }

    /// <summary>
    /// Any non-2xx status counts as failure even when the transport reports success.
    /// </summary>
    private async Task<PreRequestAuthResult> ExecutePreRequestInternalAsync(
        AuthenticationConfigDto authentication,
        string? temporaryExecutionKey,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(authentication.PreRequestUrl))
        {
            return new PreRequestAuthResult { Success = false, Error = "Pre-request URL is not configured" };
        }

        var preRequestExecution = BuildPreRequestExecutionConfig(authentication, temporaryExecutionKey);

        _logger.LogInformation("Executing pre-request auth: {Method} {Url}", preRequestExecution.Method, preRequestExecution.Url);


        var response = await _apiService.ExecuteRequestAsync(
            preRequestExecution.Url,
            preRequestExecution.Method,
            preRequestExecution.Headers,
            preRequestExecution.Body,
            cancellationToken);

        if (!response.Success || response.StatusCode < 200 || response.StatusCode >= 300)
        {
            var preRequestError = $"Pre-request failed with status {response.StatusCode}: {response.Error}";
            _logger.LogError(preRequestError);
            return new PreRequestAuthResult { Success = false, Error = preRequestError };
        }

        // An empty string is handled the same as a missing token.
        var extractedToken = ExtractToken(response, authentication.TokenExtraction);

        if (string.IsNullOrEmpty(extractedToken))
        {
            return new PreRequestAuthResult
            {
                Success = false,
                Error = $"Failed to extract token from pre-request response using path '{authentication.TokenExtraction?.Path}'"
            };
        }

        _logger.LogInformation("Pre-request auth successful, token extracted");

        return new PreRequestAuthResult
        {
            Success = true,
            Token = extractedToken,
            ExpiresAtUtc = ReadExpiresAt(response.Data)
        };
    }

    /// <summary>
    /// Reads "expiresIn" only as an absolute Unix time in milliseconds. Values below
    /// 1_000_000_000_000 (before 2001) are ignored, so a relative count such as 3600 gives no
    /// expiry and the token is cached until cleared.
    /// </summary>
    private static DateTimeOffset? ReadExpiresAt(object? data)
    {
        if (data is not JsonElement root || root.ValueKind != JsonValueKind.Object)
            return null;

        if (root.TryGetProperty("expiresIn", out var expiresProp)
            && expiresProp.ValueKind == JsonValueKind.Number
            && expiresProp.TryGetInt64(out var ms)
            && ms >= 1_000_000_000_000L)
        {
            // Guards against numbers beyond the range DateTimeOffset can hold.
            try { return DateTimeOffset.FromUnixTimeMilliseconds(ms); }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        return null;
    }

    private PreRequestExecutionConfig BuildPreRequestExecutionConfig(
        AuthenticationConfigDto authentication,
        string? temporaryExecutionKey = null)
    {
        var preRequestMethod = authentication.PreRequestMethod ?? "POST";
        // One timestamp is shared by URL, headers and body, so time-based variables resolve to the
        // same instant in each.
        var resolutionTimestamp = DateTimeOffset.Now;
        var runtimeVariables = authentication.RuntimeVariables;
        var preRequestUrl = _variableInterpolator.Resolve(authentication.PreRequestUrl,
            resolutionTimestamp,
            runtimeVariables,
            temporaryExecutionKey);
        var preRequestHeaders = new Dictionary<string, string>();
        if (authentication.PreRequestHeaders != null)
        {
            // Headers with empty names are dropped before resolution; later duplicates overwrite
            // earlier ones.
            foreach (var header in _variableInterpolator.ResolveDictionary(
                authentication.PreRequestHeaders
                    .Where(h => !string.IsNullOrEmpty(h.Key))
                    .Select(h => new KeyValuePair<string, string>(h.Key, h.Value)),
                resolutionTimestamp,
                runtimeVariables,
                temporaryExecutionKey))
            {
                preRequestHeaders[header.Key] = header.Value;
            }
        }

        var preRequestBody = authentication.PreRequestBody != null
            ? _variableInterpolator.Resolve(authentication.PreRequestBody,
                resolutionTimestamp,
                runtimeVariables,
                temporaryExecutionKey)
            : null;

        // A caller-supplied Content-Type, in any letter case, always wins. Otherwise "form" gives
        // urlencoded and anything else, including no format, gives JSON.
        if (!string.IsNullOrEmpty(preRequestBody) &&
            !preRequestHeaders.Any(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)))
        {
            var bodyFormat = authentication.PreRequestBodyFormat?.ToLower() ?? "json";
            preRequestHeaders["Content-Type"] = bodyFormat == "form"
                ? "application/x-www-form-urlencoded"
                : "application/json";
        }

        return new PreRequestExecutionConfig
        {
            Url = preRequestUrl,
            Method = preRequestMethod,
            Headers = preRequestHeaders,
            Body = preRequestBody
        };
    }

    /// <summary>
    /// Variables are sorted by key ignoring case and keys are trimmed, so {B=2,a=1} and {a=1,B=2}
    /// both give "p::a=1|B=2". Blank keys are left out, so a set holding only blank keys gives
    /// "p::" rather than "p".
    /// </summary>
    private static string BuildCacheKey(string profileId, IReadOnlyDictionary<string, string>? runtimeVariables)
    {
        if (runtimeVariables == null || runtimeVariables.Count == 0)
        {
            return profileId;
        }

        var runtimeVariableFingerprint = string.Join(
            "|",
            runtimeVariables
                .Where(v => !string.IsNullOrWhiteSpace(v.Key))
                .OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase)
                .Select(v => $"{v.Key.Trim()}={v.Value}"));

        return $"{profileId}::{runtimeVariableFingerprint}";
    }

    /// <summary>
    /// Extracts a token value from a response using the token extraction config.
    /// </summary>
    public static string? ExtractToken(ApiSingleResult response, TokenExtractionConfigDto? extraction)
    {
        if (extraction == null || string.IsNullOrEmpty(extraction.Path))
        {
            return null;
        }

        // A missing Source is treated as the JSON body, not a header.
        if (extraction.Source.GetValueOrDefault() == PreRequestTokenSource.Header)
        {
            // The lowered path is looked up, so this matches only if response header names are
            // stored in lower case.
            if (response.Headers != null && response.Headers.TryGetValue(extraction.Path.ToLower(), out var headerValue))
            {
                return headerValue;
            }
            return null;
        }

        // Extract from JSON path
        return ExtractValueFromJsonPath(response.Data, extraction.Path);
    }

    /// <summary>
    /// Extracts a value from a JSON path (dot notation).
    /// </summary>
    public static string? ExtractValueFromJsonPath(object? data, string path)
    {
        if (data == null || string.IsNullOrEmpty(path))
        {
            return null;
        }

        try
        {
            JsonElement element;

            if (data is JsonElement je)
            {
                element = je;
            }
            else
            {
                // Non-JsonElement data is round-tripped through JSON so the same path walk works
                // on any object.
                var json = JsonSerializer.Serialize(data, _jsonOptions);
                element = JsonSerializer.Deserialize<JsonElement>(json, _jsonOptions);
            }

            // "$" returns the whole reply; non-string values come back as raw JSON text.
            if (path == "$") // Root path - return entire object as string
            {
                // If root value is a string, return it directly without JSON encoding
                if (element.ValueKind == JsonValueKind.String)
                {
                    return element.GetString();
                }
                // Otherwise return raw JSON (e.g., for numbers, booleans, arrays, objects)
                return element.GetRawText().Trim('"');
            }

            // Parse path segments (e.g., "data.token")
            var segments = path.Split('.');
            var current = element;

            // Dot segments only walk objects; reaching an array or scalar before the last segment
            // yields null, so indexes like "items.0" are not supported.
            foreach (var segment in segments)
            {
                if (current.ValueKind == JsonValueKind.Object)
                {
                    // An exact-case match is tried first; a case-insensitive scan runs only when
                    // it fails, and takes the first matching name.
                    if (current.TryGetProperty(segment, out var prop))
                    {
                        current = prop;
                    }
                    else
                    {
                        // Case-insensitive fallback
                        var found = false;
                        if (current.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var property in current.EnumerateObject())
                            {
                                if (property.Name.Equals(segment, StringComparison.OrdinalIgnoreCase))
                                {
                                    current = property.Value;
                                    found = true;
                                    break;
                                }
                            }
                        }
                        if (!found) return null;
                    }
                }
                else
                {
                    return null;
                }
            }

            // If extracted value is a string, return it directly without JSON encoding
            if (current.ValueKind == JsonValueKind.String)
            {
                return current.GetString();
            }

            // Otherwise return raw JSON (e.g., for numbers, booleans, arrays, objects)
            return current.GetRawText().Trim('"');
        }
        catch
        {
            // Any serialization or parse failure is reported as "no token" rather than thrown.
            return null;
        }
    }
}
