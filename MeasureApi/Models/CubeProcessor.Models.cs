/*
 * Defines the data shapes that carry a cube's connection profile, pagination, authentication, file
 * source and processing options between JSON and C#. Most properties carry attributes for both
 * Newtonsoft.Json and System.Text.Json, so either serializer reads and writes the same camelCase
 * or snake_case names. The types nest: RelationshipCubeWithProfile holds a
 * ProfileConnectionConfig, which holds optional database, API or local-file settings, and the API
 * settings in turn nest global request settings, authentication, token extraction and token
 * placement. Almost every member is nullable with no initializer, so a field missing from the JSON
 * arrives as null and each consumer has to check for it. The only logic is in
 * DbConnectionSettings, whose two database-name aliases fill each other in an order-dependent way.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MeasureApi.Models;

/// <summary>
/// One flat bag of pagination settings. Each field is nullable, so a stored cube keeps only the
/// values it sets, and the rest deserialize to null rather than to zero or an empty string.
/// </summary>
public class PaginationSettingsDto
{
    /// <summary>
    /// Both serializers get a custom converter here instead of the stock string-enum converter used
    /// elsewhere in this file. Any change to how the type is written on the wire has to be made in
    /// both converters, or Newtonsoft and System.Text.Json round trips will disagree.
    /// </summary>
    [JsonProperty("type")]
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    [JsonConverter(typeof(FlexiblePaginationTypeNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(FlexiblePaginationTypeJsonConverter))]
    public PaginationType? Type { get; set; }
    [JsonProperty("paramName")]
    [System.Text.Json.Serialization.JsonPropertyName("paramName")]
    public string? ParamName { get; set; }
    /// <summary>
    /// Nullable, so "not configured" (null) can be told apart from an explicit starting page of 0.
    /// </summary>
    [JsonProperty("initialPage")]
    [System.Text.Json.Serialization.JsonPropertyName("initialPage")]
    public int? InitialPage { get; set; }
    [JsonProperty("pageSizeParamName")]
    [System.Text.Json.Serialization.JsonPropertyName("pageSizeParamName")]
    public string? PageSizeParamName { get; set; }
    [JsonProperty("pageSize")]
    [System.Text.Json.Serialization.JsonPropertyName("pageSize")]
    public int? PageSize { get; set; }
    [JsonProperty("offsetParamName")]
    [System.Text.Json.Serialization.JsonPropertyName("offsetParamName")]
    public string? OffsetParamName { get; set; }
    [JsonProperty("limitParamName")]
    [System.Text.Json.Serialization.JsonPropertyName("limitParamName")]
    public string? LimitParamName { get; set; }
    /// <summary>
    /// Nullable for the same reason as InitialPage: a missing value stays null instead of becoming
    /// offset 0.
    /// </summary>
    [JsonProperty("initialOffset")]
    [System.Text.Json.Serialization.JsonPropertyName("initialOffset")]
    public int? InitialOffset { get; set; }
    [JsonProperty("limitValue")]
    [System.Text.Json.Serialization.JsonPropertyName("limitValue")]
    public int? LimitValue { get; set; }
    [JsonProperty("cursorParamName")]
    [System.Text.Json.Serialization.JsonPropertyName("cursorParamName")]
    public string? CursorParamName { get; set; }
    // Backwards-compatible: older cubes stored the starting cursor here. Newer cubes should use StartCursor from runtime variables.
    [JsonProperty("initialCursor")]
    [System.Text.Json.Serialization.JsonPropertyName("initialCursor")]
    public string? InitialCursor { get; set; }
    /// <summary>
    /// The path string is kept verbatim; nothing in this class checks or parses it.
    /// </summary>
    [JsonProperty("nextCursorPath")]
    [System.Text.Json.Serialization.JsonPropertyName("nextCursorPath")]
    public string? NextCursorPath { get; set; }
    [JsonProperty("nextLinkPath")]
    [System.Text.Json.Serialization.JsonPropertyName("nextLinkPath")]
    public string? NextLinkPath { get; set; }
    [JsonProperty("rel")]
    [System.Text.Json.Serialization.JsonPropertyName("rel")]
    public string? Rel { get; set; }
    /// <summary>
    /// The date-window parameter names and the dates below are plain strings, so no date type or
    /// format is applied to them during deserialization.
    /// </summary>
    [JsonProperty("startDateParamName")]
    [System.Text.Json.Serialization.JsonPropertyName("startDateParamName")]
    public string? StartDateParamName { get; set; }
    [JsonProperty("endDateParamName")]
    [System.Text.Json.Serialization.JsonPropertyName("endDateParamName")]
    public string? EndDateParamName { get; set; }
    // Backwards-compatible: older cubes stored the starting date here. Newer cubes should use StartDate from runtime variables.
    [JsonProperty("initialDate")]
    [System.Text.Json.Serialization.JsonPropertyName("initialDate")]
    public string? InitialDate { get; set; }
    // Backwards-compatible: older cubes stored the ending date here. Newer cubes should use EndDate from runtime variables.
    [JsonProperty("endDate")]
    [System.Text.Json.Serialization.JsonPropertyName("endDate")]
    public string? EndDate { get; set; }
    // Backwards-compatible: older date-window cubes kept their formatting token here. Newer cubes should use Format from runtime variables.
    [JsonProperty("dateFormat")]
    [System.Text.Json.Serialization.JsonPropertyName("dateFormat")]
    public string? DateFormat { get; set; }
    /// <summary>
    /// The stock string-enum converters make this enum read and write as its member name rather
    /// than its number, in both serializers.
    /// </summary>
    [JsonProperty("datePeriod")]
    [System.Text.Json.Serialization.JsonPropertyName("datePeriod")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public PaginationDatePeriod? DatePeriod { get; set; }
    [JsonProperty("location")]
    [System.Text.Json.Serialization.JsonPropertyName("location")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public PaginationLocation? Location { get; set; }

}

/// <summary>
/// Has no serializer attributes, so its wire names come from the property names and whatever naming
/// settings the serializer is given.
/// </summary>
public class CubeSheetDto
{
    public string? SheetId { get; set; }
    public string? TabName { get; set; }
    public string? StartCell { get; set; }
    public string? Orientation { get; set; }
}

/// <summary>
/// Has one slot per connection kind. Nothing here makes sure that only one slot is filled or that
/// the filled slot matches ConnectionType.
/// </summary>
public class ProfileConnectionConfig
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Unlike most enums in this file, this one uses the number-enum converter pair, so its wire
    /// form differs from the string-named enums like AuthenticationType.
    /// </summary>
    [JsonProperty("connectionType")]
    [System.Text.Json.Serialization.JsonPropertyName("connectionType")]
    [JsonConverter(typeof(NewtonsoftNumberEnumConverterNullable<ConnectionType>))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonNumberEnumConverterNullable<ConnectionType>))]
    public ConnectionType? ConnectionType { get; set; }
    [JsonProperty("webhookToken")]
    [System.Text.Json.Serialization.JsonPropertyName("webhookToken")]
    public string? WebhookToken { get; set; }
    [JsonProperty("temporaryExecutionKey")]
    [System.Text.Json.Serialization.JsonPropertyName("temporaryExecutionKey")]
    public string? TemporaryExecutionKey { get; set; }
    [JsonProperty("temporaryExecutionPayload")]
    [System.Text.Json.Serialization.JsonPropertyName("temporaryExecutionPayload")]
    public string? TemporaryExecutionPayload { get; set; }
    /// <summary>
    /// DateTimeOffset keeps the offset carried in the JSON, so the expiry instant stays the same
    /// whatever the server's local time zone.
    /// </summary>
    [JsonProperty("temporaryExecutionExpiresAt")]
    [System.Text.Json.Serialization.JsonPropertyName("temporaryExecutionExpiresAt")]
    public DateTimeOffset? TemporaryExecutionExpiresAt { get; set; }

    /// <summary>
    /// These three settings properties have no JsonProperty attributes and rely on the serializer's
    /// default name matching.
    /// </summary>
    public DbConnectionSettings? DbConnectionSettings { get; set; }
    public ApiConnectionSettings? ApiConnectionSettings { get; set; }
    public LocalFileConnectionSettings? LocalFileConnectionSettings { get; set; }
}

/// <summary>
/// Connection details for a database profile. The only code here is the pair of aliased accessors
/// for the database name.
/// </summary>
public class DbConnectionSettings
{
    [JsonProperty("databaseType")]
    [System.Text.Json.Serialization.JsonPropertyName("databaseType")]
    [JsonConverter(typeof(NewtonsoftNumberEnumConverterNullable<DatabaseType>))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonNumberEnumConverterNullable<DatabaseType>))]
    public DatabaseType? DatabaseType { get; set; }
    [JsonProperty("host")]
    [System.Text.Json.Serialization.JsonPropertyName("host")]
    public string? Host { get; set; }
    /// <summary>
    /// Only System.Text.Json gets a custom converter for this property. Newtonsoft reads it with
    /// its own default int? handling.
    /// </summary>
    [JsonProperty("port")]
    [System.Text.Json.Serialization.JsonPropertyName("port")]
    [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleNullableIntConverter))]
    public int? Port { get; set; }
    // The UI historically stored the database identifier under `database`, while newer connector definitions use
    // `databaseName`. Keeping both aliases lets older connection profiles continue to load without a schema migration.
    private string? _databaseName;

    /// <summary>
    /// Getter and setter together keep the two aliases in step. Setting either one fills the other
    /// only while the other is still null, so whichever JSON key is read first seeds both.
    /// </summary>
    [JsonProperty("databaseName")]
    [System.Text.Json.Serialization.JsonPropertyName("databaseName")]
    public string? DatabaseName
    {
        // Falls back to the legacy alias, so a profile that has only "database" still reports a
        // name here.
        get => _databaseName ?? _database;
        set
        {
            _databaseName = value;
            // Fills the other alias only when it is still empty. Example: with
            // {"database":"x","databaseName":"y"}, reading "database" first stores x in both
            // fields; "databaseName" then overwrites only its own field, so DatabaseName is y and
            // Database stays x.
            if (value != null && _database == null)
            {
                _database = value;
            }
        }
    }

    /// <summary>
    /// The backing field for the legacy "database" key. It is separate from _databaseName so the
    /// two can differ once both keys are set.
    /// </summary>
    private string? _database;

    [JsonProperty("database")]
    [System.Text.Json.Serialization.JsonPropertyName("database")]
    public string? Database
    {
        // Mirrors DatabaseName: it prefers its own field and falls back to the newer alias.
        get => _database ?? _databaseName;
        set
        {
            _database = value;
            // Same fill-once rule as the DatabaseName setter. Setting null here clears only this
            // field, and the getter then falls back to _databaseName.
            if (value != null && _databaseName == null)
            {
                _databaseName = value;
            }
        }
    }

    [JsonProperty("username")]
    [System.Text.Json.Serialization.JsonPropertyName("username")]
    public string? Username { get; set; }
    [JsonProperty("name")]
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonProperty("password")]
    [System.Text.Json.Serialization.JsonPropertyName("password")]
    public string? Password { get; set; }
    [JsonProperty("connectionString")]
    [System.Text.Json.Serialization.JsonPropertyName("connectionString")]
    public string? ConnectionString { get; set; }
    /// <summary>
    /// For SqlServer: Enable encrypted connection.
    /// </summary>
    [JsonProperty("encrypt")]
    [System.Text.Json.Serialization.JsonPropertyName("encrypt")]
    [System.Text.Json.Serialization.JsonConverter(typeof(FlexibleNullableBoolConverter))]
    public bool? Encrypt { get; set; }

    /// <summary>
    /// Prefers the databaseName value and falls back to database. In the example above it returns
    /// y, and it returns null only when neither key was ever set.
    /// </summary>
    public string? GetDatabaseName() => DatabaseName ?? Database;
}

/// <summary>
/// Settings for an API profile: the endpoint, shared request settings and a free-form variable map.
/// </summary>
public class ApiConnectionSettings
{
    [JsonProperty("endpoint")]
    [System.Text.Json.Serialization.JsonPropertyName("endpoint")]
    public EndpointDto? Endpoint { get; set; }
    [JsonProperty("globalApiSettings")]
    [System.Text.Json.Serialization.JsonPropertyName("globalApiSettings")]
    public GlobalApiSettingsDto? GlobalApiSettings { get; set; }
    // Dynamic variables collected after authentication (e.g. auth tokens, org IDs)
    [JsonProperty("runtimeVariables")]
    [System.Text.Json.Serialization.JsonPropertyName("runtimeVariables")]
    public Dictionary<string, string>? RuntimeVariables { get; set; }
}

/// <summary>
/// Request settings shared across calls. Every field is nullable, so "not set" stays distinct from
/// zero or empty.
/// </summary>
public class GlobalApiSettingsDto
{
    [JsonProperty("baseUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; set; }
    /// <summary>
    /// The header, query and token-endpoint lists all go through the same custom list converter
    /// pair, so a change to their wire shape has to be made in both converter classes.
    /// </summary>
    [JsonProperty("headers")]
    [System.Text.Json.Serialization.JsonPropertyName("headers")]
    [JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? Headers { get; set; }
    [JsonProperty("queryParams")]
    [System.Text.Json.Serialization.JsonPropertyName("queryParams")]
    [JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? QueryParams { get; set; }
    [JsonProperty("authentication")]
    [System.Text.Json.Serialization.JsonPropertyName("authentication")]
    public AuthenticationConfigDto? Authentication { get; set; }
    /// <summary>
    /// Read and written as the enum member name in both serializers, through the stock string-enum
    /// converters.
    /// </summary>
    [JsonProperty("method")]
    [System.Text.Json.Serialization.JsonPropertyName("method")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public ApiHttpMethod? Method { get; set; }
    /// <summary>
    /// The body is a raw string, and BodyFormat on its own says how it is meant to be read; nothing
    /// here parses or validates it.
    /// </summary>
    [JsonProperty("body")]
    [System.Text.Json.Serialization.JsonPropertyName("body")]
    public string? Body { get; set; }
    [JsonProperty("bodyFormat")]
    [System.Text.Json.Serialization.JsonPropertyName("bodyFormat")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public BodyFormat? BodyFormat { get; set; }
    [JsonProperty("timeout")]
    [System.Text.Json.Serialization.JsonPropertyName("timeout")]
    public int? Timeout { get; set; }
    [JsonProperty("maxRequestsPerMinute")]
    [System.Text.Json.Serialization.JsonPropertyName("maxRequestsPerMinute")]
    public int? MaxRequestsPerMinute { get; set; }
}

/// <summary>
/// One flat class holding the fields for every authentication type. The groups marked by the
/// comments below sit side by side, and nothing here clears the fields that Type does not use.
/// </summary>
public class AuthenticationConfigDto
{
    [JsonProperty("type")]
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public AuthenticationType? Type { get; set; }
    // Auto-captured values such as oauth1.*, oauth2.*, preRequest.*, auth.tokens.* (and any legacy-prefixed values migrated on read).
    [JsonProperty("runtimeVariables")]
    [System.Text.Json.Serialization.JsonPropertyName("runtimeVariables")]
    public Dictionary<string, string>? RuntimeVariables { get; set; }

    // Basic Auth
    [JsonProperty("username")]
    [System.Text.Json.Serialization.JsonPropertyName("username")]
    public string? Username { get; set; }
    [JsonProperty("password")]
    [System.Text.Json.Serialization.JsonPropertyName("password")]
    public string? Password { get; set; }

    // Bearer Token
    [JsonProperty("token")]
    [System.Text.Json.Serialization.JsonPropertyName("token")]
    public string? Token { get; set; }

    // API Key
    [JsonProperty("apiKey")]
    [System.Text.Json.Serialization.JsonPropertyName("apiKey")]
    public string? ApiKey { get; set; }
    /// <summary>
    /// Serialized by name through the stock string-enum converters, like Type above.
    /// </summary>
    [JsonProperty("placement")]
    [System.Text.Json.Serialization.JsonPropertyName("placement")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public ApiKeyPlacement? Placement { get; set; }
    [JsonProperty("paramName")]
    [System.Text.Json.Serialization.JsonPropertyName("paramName")]
    public string? ParamName { get; set; }

    // OAuth 2.0
    [JsonProperty("clientId")]
    [System.Text.Json.Serialization.JsonPropertyName("clientId")]
    public string? ClientId { get; set; }
    [JsonProperty("clientSecret")]
    [System.Text.Json.Serialization.JsonPropertyName("clientSecret")]
    public string? ClientSecret { get; set; }
    [JsonProperty("authorizationEndpointUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("authorizationEndpointUrl")]
    public string? AuthorizationEndpointUrl { get; set; }
    [JsonProperty("tokenEndpointUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("tokenEndpointUrl")]
    public string? TokenEndpointUrl { get; set; }
    /// <summary>
    /// A list of strings here, while OAuth2ResponseDto.Scope is a single string, so the requested
    /// and granted scopes have different shapes.
    /// </summary>
    [JsonProperty("scopes")]
    [System.Text.Json.Serialization.JsonPropertyName("scopes")]
    public List<string>? Scopes { get; set; }
    [JsonProperty("redirectUri")]
    [System.Text.Json.Serialization.JsonPropertyName("redirectUri")]
    public string? RedirectUri { get; set; }
    [JsonProperty("tokenEndpointClientAuthMethod")]
    [System.Text.Json.Serialization.JsonPropertyName("tokenEndpointClientAuthMethod")]
    public string? TokenEndpointClientAuthMethod { get; set; }
    [JsonProperty("additionalTokenEndpointParams")]
    [System.Text.Json.Serialization.JsonPropertyName("additionalTokenEndpointParams")]
    [JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? AdditionalTokenEndpointParams { get; set; }
    [JsonProperty("additionalTokenEndpointHeaders")]
    [System.Text.Json.Serialization.JsonPropertyName("additionalTokenEndpointHeaders")]
    [JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? AdditionalTokenEndpointHeaders { get; set; }
    /// <summary>
    /// Holds the token response that was received, using the snake_case names of a standard OAuth
    /// 2.0 token response.
    /// </summary>
    [JsonProperty("authenticatedResponse")]
    [System.Text.Json.Serialization.JsonPropertyName("authenticatedResponse")]
    public OAuth2ResponseDto? AuthenticatedResponse { get; set; }

    // Pre-request authentication
    [JsonProperty("preRequestUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("preRequestUrl")]
    public string? PreRequestUrl { get; set; }
    /// <summary>
    /// Kept as a free string rather than the ApiHttpMethod enum used by
    /// GlobalApiSettingsDto.Method, so no enum conversion is applied to it.
    /// </summary>
    [JsonProperty("preRequestMethod")]
    [System.Text.Json.Serialization.JsonPropertyName("preRequestMethod")]
    public string? PreRequestMethod { get; set; }
    [JsonProperty("preRequestHeaders")]
    [System.Text.Json.Serialization.JsonPropertyName("preRequestHeaders")]
    [JsonConverter(typeof(KeyValueListNewtonsoftConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(KeyValueListJsonConverter))]
    public List<KeyValueDto>? PreRequestHeaders { get; set; }
    [JsonProperty("preRequestBody")]
    [System.Text.Json.Serialization.JsonPropertyName("preRequestBody")]
    public string? PreRequestBody { get; set; }
    [JsonProperty("preRequestBodyFormat")]
    [System.Text.Json.Serialization.JsonPropertyName("preRequestBodyFormat")]
    public string? PreRequestBodyFormat { get; set; } // 'json' or 'form'
    [JsonProperty("tokenExtraction")]
    [System.Text.Json.Serialization.JsonPropertyName("tokenExtraction")]
    public TokenExtractionConfigDto? TokenExtraction { get; set; }
    [JsonProperty("tokenPlacement")]
    [System.Text.Json.Serialization.JsonPropertyName("tokenPlacement")]
    public TokenPlacementConfigDto? TokenPlacement { get; set; }
}

/// <summary>
/// Says where a token is read from in the pre-request response and at what path.
/// </summary>
public class TokenExtractionConfigDto
{
    [JsonProperty("source")]
    [System.Text.Json.Serialization.JsonPropertyName("source")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public PreRequestTokenSource? Source { get; set; }
    [JsonProperty("path")]
    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string? Path { get; set; }
}

/// <summary>
/// Says where an extracted token is attached on later requests, under which parameter name and with
/// which prefix.
/// </summary>
public class TokenPlacementConfigDto
{
    [JsonProperty("target")]
    [System.Text.Json.Serialization.JsonPropertyName("target")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public PreRequestTokenTarget? Target { get; set; }
    [JsonProperty("paramName")]
    [System.Text.Json.Serialization.JsonPropertyName("paramName")]
    public string? ParamName { get; set; }
    /// <summary>
    /// A prefix string such as "Bearer " is kept as given; no separator is added here.
    /// </summary>
    [JsonProperty("prefix")]
    [System.Text.Json.Serialization.JsonPropertyName("prefix")]
    public string? Prefix { get; set; }
}

/// <summary>
/// The property names use snake_case to match a token endpoint's response body directly. ExpiresIn
/// is nullable, so a response without expires_in gives null, not 0.
/// </summary>
public class OAuth2ResponseDto
{
    [JsonProperty("access_token")]
    [System.Text.Json.Serialization.JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }
    [JsonProperty("token_type")]
    [System.Text.Json.Serialization.JsonPropertyName("token_type")]
    public string? TokenType { get; set; }
    [JsonProperty("expires_in")]
    [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
    public int? ExpiresIn { get; set; }
    [JsonProperty("refresh_token")]
    [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }
    [JsonProperty("scope")]
    [System.Text.Json.Serialization.JsonPropertyName("scope")]
    public string? Scope { get; set; }
}

/// <summary>
/// Describes a file-backed source. FilePath has no attributes while the other fields do, so its
/// wire name depends on the serializer's naming settings.
/// </summary>
public class LocalFileConnectionSettings
{
    [JsonProperty("fileType")]
    [System.Text.Json.Serialization.JsonPropertyName("fileType")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public FileType? FileType { get; set; }
    public string? FilePath { get; set; }
    [JsonProperty("serverUploadId")]
    [System.Text.Json.Serialization.JsonPropertyName("serverUploadId")]
    public string? ServerUploadId { get; set; }
    [JsonProperty("blobName")]
    [System.Text.Json.Serialization.JsonPropertyName("blobName")]
    public string? BlobName { get; set; }
    [JsonProperty("blobFileName")]
    [System.Text.Json.Serialization.JsonPropertyName("blobFileName")]
    public string? BlobFileName { get; set; }
    /// <summary>
    /// Kept as a string, so the timestamp is stored exactly as received and is not converted to a
    /// date type.
    /// </summary>
    [JsonProperty("lastSyncTimestamp")]
    [System.Text.Json.Serialization.JsonPropertyName("lastSyncTimestamp")]
    public string? LastSyncTimestamp { get; set; }
}

/// <summary>
/// Names one cube and one field to filter, with the list of values to match.
/// </summary>
public class FilterCubeValue
{
    public int? CubeId { get; set; } // cubeId of the measure that needs to be filtered.
    public string? FilterFieldName { get; set; } // Name of the field that will be filtered
    public List<FilterValue>? FilterValues { get; set; }
}

public class FilterValue
{
    /// <summary>
    /// Typed as object, so the runtime type depends on the serializer. System.Text.Json yields a
    /// JsonElement; Newtonsoft yields primitives for simple values and JToken types for objects and
    /// arrays.
    /// </summary>
    public object? Value { get; set; }
}

/// <summary>
/// Per-run switches for processing. The bool properties default to false when absent, and the
/// nullable ones to null.
/// </summary>
public class ProcessingOptions
{
    [JsonProperty("getMeasurePreviewData")]
    [System.Text.Json.Serialization.JsonPropertyName("getMeasurePreviewData")]
    public bool GetMeasurePreviewData { get; set; } = false; // if true, will return the preview data for the measures. That is the measured measures meaning for a particular profile's data.

    /// <summary>
    /// Nullable, so null means no limit was given, which is distinct from 0.
    /// </summary>
    [JsonProperty("limitDataCount")]
    [System.Text.Json.Serialization.JsonPropertyName("limitDataCount")]
    public int? LimitDataCount { get; set; }

    [JsonProperty("googleSheetsTokens")]
    [System.Text.Json.Serialization.JsonPropertyName("googleSheetsTokens")]
    public GoogleSheetsTokens? GoogleSheetsTokens { get; set; }

    [JsonProperty("dbPath")]
    [System.Text.Json.Serialization.JsonPropertyName("dbPath")]
    public string? DbPath { get; set; } // used to set the database path for SQLite
    /// <summary>
    /// A plain bool, so leaving out forceRefresh is the same as sending false.
    /// </summary>
    [JsonProperty("forceRefresh")]
    [System.Text.Json.Serialization.JsonPropertyName("forceRefresh")]
    public bool ForceRefresh { get; set; }

    [JsonProperty("doNotSendCubeRawData")]
    [System.Text.Json.Serialization.JsonPropertyName("doNotSendCubeRawData")]
    public bool DoNotSendCubeRawData { get; set; } // used when TableauTDS type - this means the tableau TDS is the cube we've generated and only need to send that to save time.

    [JsonProperty("skipFieldProcessing")]
    [System.Text.Json.Serialization.JsonPropertyName("skipFieldProcessing")]
    public bool SkipFieldProcessing { get; set; } // used to mostly for extracting fields from Cube quickly. Currently used for TDS generation.

    // When present, these precomputed measures are used instead of re-measuring.
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public List<MeasureDataDto>? PrecomputedMeasures { get; set; }

    /// <summary>
    /// Ignored by both serializers, like PrecomputedMeasures, so it lives only in memory next to
    /// those measures.
    /// </summary>
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public EWeekStartDay? PrecomputedMeasuresWeekStartDay { get; set; }
}

/// <summary>
/// The properties are non-nullable but have no initializers, so any token field missing from the
/// JSON is still left null at runtime.
/// </summary>
public class GoogleSheetsTokens
{
    [JsonProperty("access_token")]
    [System.Text.Json.Serialization.JsonPropertyName("access_token")]
    public string AccessToken { get; set; }
    [JsonProperty("refresh_token")]
    [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; }
    [JsonProperty("scope")]
    [System.Text.Json.Serialization.JsonPropertyName("scope")]
    public string Scope { get; set; }
    [JsonProperty("token_type")]
    [System.Text.Json.Serialization.JsonPropertyName("token_type")]
    public string TokenType { get; set; }
    /// <summary>
    /// A non-nullable int, so a missing expires_in deserializes as 0 rather than null.
    /// </summary>
    [JsonProperty("expires_in")]
    [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}

/// <summary>
/// Has no serializer attributes. Its wire names follow the property names and the serializer's
/// naming settings.
/// </summary>
public class ApiConfig
{
    public string? ClientId { get; set; }
    public string? RedirectUri { get; set; }
    public string? CsharpApiUrl { get; set; }
    public string? AuthToken { get; set; }
}

/// <summary>
/// Bundles a cube with its connection profile and optional Google Sheets credential so they can be
/// passed around together.
/// </summary>
public class RelationshipCubeWithProfile
{
    public CubeDto? Cube { get; set; }
    public ProfileConnectionConfig? Profile { get; set; }
    public GoogleSheetsCredential? GoogleSheetsCredential { get; set; }
}

/// <summary>
/// Wraps the tokens under a "Credential" property, so the JSON has one extra level of nesting
/// around the token fields.
/// </summary>
public class GoogleSheetsCredential
{
    public GoogleSheetsTokens? Credential { get; set; }
}
