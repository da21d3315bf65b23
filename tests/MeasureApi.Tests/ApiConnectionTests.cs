/*
 * Exercises the API-connection features end to end. Each test fills a JSON template and posts it
 * to one of the program's routes through the factory's in-memory client. The program then calls
 * LocalApi, and the assertions read back LocalApi's recorded calls (path, headers, query, body) or
 * the route's JSON answer. The later tests resolve services straight from the factory's container
 * to check variable interpolation, token extraction, pagination and field extraction without a
 * route. Both fixtures live for the whole class, so LocalApi's call log and the program's caches
 * carry over between tests. Assertions therefore read the last call or a difference in counts,
 * never an absolute count.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MeasureApi.Models;
using MeasureApi.Services.Api;
using MeasureApi.Services.DataFetching;
using MeasureApi.Tests.ApiConnection;
using Microsoft.Extensions.DependencyInjection;

namespace MeasureApi.Tests;

/// <summary>
/// API connections (issue #6) through the program, against a local HTTP API (LocalApi).
/// Tests of one class run one after another, so call counts on LocalApi are per test.
/// Pre-request results are cached per profile id, hence a new id per test (NewId).
/// </summary>
public class ApiConnectionTests : IClassFixture<MeasureApiFactory>, IClassFixture<LocalApi>
{
    /// <summary>
    /// Shared by every test in the class; its Services container is also used directly by the tests
    /// that bypass the HTTP routes.
    /// </summary>
    private readonly MeasureApiFactory _factory;
    /// <summary>
    /// Shared like the factory, so its call log keeps the calls of earlier tests.
    /// </summary>
    private readonly LocalApi _api;
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own client,
    /// but all clients talk to the same in-memory server.
    /// </summary>
    private readonly HttpClient _client;

    public ApiConnectionTests(MeasureApiFactory factory, LocalApi api)
    {
        _factory = factory;
        _api = api;
        _client = factory.CreateClient();
    }

    private string Api => _api.BaseUrl;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and the range keeps the first 8. The
    /// result is "p-" plus 8 hex characters, 10 characters in all. A fresh id keeps one test from
    /// reusing pre-request results cached under another test's profile id.
    /// </summary>
    private static string NewId() => "p-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Posts the JSON after replacing each (token, value), then $API (the local API) and $ID (a new profile id).</summary>
    private async Task<(HttpStatusCode Status, JsonElement Json)> PostAsync(string route, string json, params (string Token, string Value)[] values)
    {
        // Caller tokens are replaced first, so a value may itself contain $API or $ID and still be
        // filled in below, as the $PROFILE fragment in the error test relies on. Passing ("$ID",
        // id) pins the id and leaves nothing for the NewId replacement below, so repeated posts
        // share one profile.
        foreach (var (token, value) in values)
            json = json.Replace(token, value);
        // NewId is called once per post, so every $ID in one body gets the same id, while two
        // unpinned posts get different ids.
        json = json.Replace("$API", Api).Replace("$ID", NewId());
        var response = await _client.PostAsync(route, new StringContent(json, Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        // Parsing requires every route to answer with JSON, error answers included; a plain-text
        // answer would throw here before any assertion runs.
        return (response.StatusCode, JsonDocument.Parse(text).RootElement);
    }

    /// <summary>
    /// Keeps the order in which the program lists the fields, since the array assertions compare
    /// element by element.
    /// </summary>
    private static string[] FieldNames(JsonElement result) =>
        result.GetProperty("extractedFields").EnumerateArray().Select(f => f.GetProperty("name").GetString()!).ToArray();

    // ---- jobs, through the program ----

    [Theory]
    [InlineData("/api/api-connection/send")]
    [InlineData("/api/database/temporary-executions")]
    public async Task Send_calls_the_api_with_runtime_variables_and_extracts_fields(string route)
    {
        // The same request goes to both routes. It carries @q and @tok, which must be resolved
        // from runtimeVariables before the call to LocalApi is built.
        var (status, result) = await PostAsync(route, """
            {"profile":{"id":"$ID","connectionType":1,"apiConnectionSettings":{
               "globalApiSettings":{"baseUrl":"$API","headers":[{"key":"Accept","value":"application/json"}],
                 "authentication":{"type":"Bearer","token":"@tok"}},
               "runtimeVariables":{"q":"hello","tok":"secret-1"}}},
             "endpoint":{"urlPath":"/items","method":"GET","dataExtractionPath":"items","payloadSettings":{"params":[{"key":"q","value":"@q"}]}}}
            """);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(result.GetProperty("success").GetBoolean());
        // The resolved @q param is appended as a query string to base URL plus path.
        Assert.Equal($"{Api}/items?q=hello", result.GetProperty("requestDetails").GetProperty("finalUrl").GetString());
        // The Bearer token comes from @tok, so this proves authentication values are interpolated
        // too. Last() is used because earlier tests may also have called /items.
        Assert.Equal("Bearer secret-1", _api.CallsTo("/items").Last().Headers["Authorization"]);
        // A nested array of objects is flattened: "tags" is listed, followed by its inner key as
        // the dotted name "tags.k".
        Assert.Equal(["id", "name", "amount", "created", "tags", "tags.k"], FieldNames(result));
    }

    /// <summary>
    /// The type is given as text in varying case or as the number 3. The API-key cases cover
    /// header, query and cookie placement. The OAuth2 case relies on a stored authenticatedResponse
    /// rather than a fresh token exchange.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"basic","username":"u","password":"p"}""", "Authorization", "Basic dTpw")]
    [InlineData("""{"type":3,"apiKey":"k-1","placement":"header","paramName":"X-Api-Key"}""", "X-Api-Key", "k-1")]
    [InlineData("""{"type":"OAuth2","authenticatedResponse":{"access_token":"at-9"}}""", "Authorization", "Bearer at-9")]
    [InlineData("""{"type":3,"apiKey":"k-1","placement":"query","paramName":"access_token"}""", "access_token", "k-1")]
    [InlineData("""{"type":3,"apiKey":"k-1","placement":"cookie","paramName":"sid"}""", "Cookie", "sid=k-1")]
    public async Task Send_authenticates_by_type(string authentication, string header, string expected)
    {
        // The base URL ends with "/" and the path has no leading "/", yet the call must still
        // reach /items.
        var (_, result) = await PostAsync("/api/api-connection/send", """
            {"profile":{"id":"$ID","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API/","authentication":$AUTH}}},
             "endpoint":{"urlPath":"items"}}
            """, ("$AUTH", authentication));

        Assert.True(result.GetProperty("success").GetBoolean());
        var call = _api.CallsTo("/items").Last();
        // The header is looked up first and the query second, so the query-placement case is found
        // through the fallback.
        Assert.Equal(expected, call.Headers.GetValueOrDefault(header) ?? call.Query.GetValueOrDefault(header));
    }

    /// <summary>
    /// The first case reads the token from a JSON body path and sends it as a header with a prefix.
    /// The second reads it from a response header and sends it as a query parameter.
    /// </summary>
    [Theory]
    [InlineData("Body", "data.token", """{"target":"Header","paramName":"Authorization","prefix":"Bearer"}""", "tok-123", "Bearer tok-123")]
    [InlineData("Header", "X-Auth-Token", """{"target":"QueryParam","paramName":"access_token"}""", "hdr-456", "hdr-456")]
    public async Task Send_runs_the_pre_request_and_places_its_token(string source, string path, string placement, string token, string sent)
    {
        // The pre-request body holds @pw, which must be resolved from runtimeVariables before
        // /login is called, as the body assertion shows.
        var (_, result) = await PostAsync("/api/api-connection/send", """
            {"profile":{"id":"$ID","temporaryExecutionKey":"tk-1","apiConnectionSettings":{
               "globalApiSettings":{"baseUrl":"$API","authentication":{"type":"PreRequest",
                 "preRequestUrl":"$API/login","preRequestMethod":"POST","preRequestBody":"{\"user\":\"u\",\"pass\":\"@pw\"}",
                 "preRequestBodyFormat":"json","tokenExtraction":{"source":"$SOURCE","path":"$PATH"},"tokenPlacement":$PLACEMENT}},
               "runtimeVariables":{"pw":"pw1"}}},
             "endpoint":{"urlPath":"items","dataExtractionPath":"items"}}
            """, ("$SOURCE", source), ("$PATH", path), ("$PLACEMENT", placement));

        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal("""{"user":"u","pass":"pw1"}""", _api.CallsTo("/login").Last().Body);
        // The reported token is the raw extracted value, without the placement prefix.
        Assert.Equal(token, result.GetProperty("requestDetails").GetProperty("preRequest").GetProperty("extractedToken").GetString());
        var call = _api.CallsTo("/items").Last();
        // With the "Bearer" prefix the header is the prefix, a space and the token. Without a
        // prefix the query value is the bare token.
        Assert.Equal(sent, call.Headers.GetValueOrDefault("Authorization") ?? call.Query.GetValueOrDefault("access_token"));
    }

    [Fact]
    public async Task Send_keeps_an_answer_that_is_not_json_as_text()
    {
        // LocalApi's /text route answers with plain text rather than JSON.
        var (_, result) = await PostAsync("/api/api-connection/send", """
            {"profile":{"id":"$ID","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API"}}},"endpoint":{"urlPath":"text"}}
            """);

        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal("plain text", result.GetProperty("body").GetString());
        // A non-JSON answer is kept as a string in "body" and yields no fields.
        Assert.Empty(FieldNames(result));
    }

    [Fact]
    public async Task Send_posts_a_json_array_body_as_it_is()
    {
        // The payload body is a JSON string holding an array; LocalApi must receive exactly that
        // text, not an object wrapper or a re-serialised form.
        var (_, result) = await PostAsync("/api/api-connection/send", """
            {"profile":{"id":"$ID","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API"}}},
             "endpoint":{"urlPath":"items","method":"POST","payloadSettings":{"body":"[{\"id\":1},{\"id\":2}]"}}}
            """);

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal("""[{"id":1},{"id":2}]""", _api.CallsTo("/items").Last().Body);

        // A configured Content-Type with a charset is sent as given.
        (_, result) = await PostAsync("/api/api-connection/send", """
            {"profile":{"id":"$ID","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API",
               "headers":[{"key":"Content-Type","value":"application/json; charset=utf-8"}]}}},
             "endpoint":{"urlPath":"items","method":"POST","payloadSettings":{"body":"[{\"id\":3}]"}}}
            """);

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // The configured header, charset and all, arrives unchanged rather than replaced by a
        // default JSON content type.
        Assert.Equal("application/json; charset=utf-8", _api.CallsTo("/items").Last().Headers["Content-Type"]);
    }

    [Fact]
    public async Task Send_uses_an_absolute_path_as_is_when_the_global_base_url_is_off()
    {
        // The base URL's host lies under the reserved .invalid domain, which never resolves. The
        // send can only succeed if dontUseGlobalBaseUrl makes the absolute urlPath be used on its
        // own.
        var (_, result) = await PostAsync("/api/api-connection/send", """
            {"profile":{"id":"$ID","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"http://unused.invalid"}}},
             "endpoint":{"urlPath":"$API/items","dontUseGlobalBaseUrl":true,"dataExtractionPath":"items"}}
            """);

        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal($"{Api}/items", result.GetProperty("requestDetails").GetProperty("finalUrl").GetString());
    }

    [Fact]
    public async Task Send_reports_a_missing_endpoint_an_api_error_and_a_failed_pre_request()
    {
        // The fragment is reused for all three posts. Its $ID and $API are filled in after
        // $PROFILE is substituted, so each post still gets a new id.
        var profile = ("$PROFILE", """{"id":"$ID","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API"}}}""");

        var (status, result) = await PostAsync("/api/api-connection/send", """{"profile":$PROFILE}""", profile);
        // A profile with no endpoint is refused outright with 400 and an error text.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Endpoint da API não fornecido", result.GetProperty("error").GetString());

        (status, result) = await PostAsync("/api/api-connection/send", """{"profile":$PROFILE,"endpoint":{"urlPath":"missing"}}""", profile);
        // An upstream error is not an HTTP error of the route: the route answers 200 with success
        // false and reports LocalApi's 404 in statusCode.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Equal(404, result.GetProperty("statusCode").GetInt32());

        // The count is taken before the last post so the final assertion can prove that a failed
        // pre-request stops the main request from being sent.
        var itemCalls = _api.CallsTo("/items").Length;
        (status, result) = await PostAsync("/api/api-connection/send", """
            {"profile":{"id":"$ID","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API",
               "authentication":{"type":"PreRequest","preRequestUrl":"$API/missing","tokenExtraction":{"path":"token"}}}}},
             "endpoint":{"urlPath":"items"}}
            """);
        Assert.Equal(HttpStatusCode.OK, status);
        // The pre-request targets a missing path, so the error text starts with the pre-request
        // failure prefix.
        Assert.StartsWith("Pre-request failed", result.GetProperty("error").GetString());
        Assert.Equal(itemCalls, _api.CallsTo("/items").Length);
    }

    /// <summary>
    /// Every route that works on a profile or authentication settings is expected to answer an
    /// empty object with 400.
    /// </summary>
    [Theory]
    [InlineData("/api/api-connection/send")]
    [InlineData("/api/api-connection/test-pre-request")]
    [InlineData("/api/api-connection/test-authentication")]
    [InlineData("/api/api-connection/resolve-profile")]
    [InlineData("/api/database/temporary-executions")]
    [InlineData("/api/database/pre-request-auth/test")]
    [InlineData("/api/database/auth/test")]
    [InlineData("/api/database/auth/resolve-profile")]
    public async Task A_request_without_a_profile_is_refused(string route)
    {
        var (status, _) = await PostAsync(route, "{}");

        Assert.Equal(HttpStatusCode.BadRequest, status);
    }

    [Theory]
    [InlineData("/api/api-connection/extract-fields")]
    [InlineData("/api/database/temporary-executions/extract-fields")]
    public async Task ExtractFields_reads_the_fields_at_the_path(string route)
    {
        // The body is given inline, so no outside call is made; only the rows array at the path
        // data.rows is inspected.
        var (_, result) = await PostAsync(route, """
            {"body":{"data":{"rows":[{"id":1,"when":"2024-05-01"}]}},"extractionPath":"data.rows"}
            """);

        var fields = result.GetProperty("extractedFields").EnumerateArray()
            .Select(f => $"{f.GetProperty("name").GetString()}:{f.GetProperty("fieldType").GetString()}:{f.GetProperty("fieldValueType").GetString()}");
        // The numeric field comes out as Value with value type Number, and the date-shaped string
        // as Date with value type Date.
        Assert.Equal(["id:Value:Number", "when:Date:Date"], fields);
    }

    [Fact]
    public async Task ExtractFields_takes_numbers_with_thousands_separators_as_values()
    {
        // No extractionPath is given, so the root array is read. Strings written with "." as
        // thousands separator and "," as decimal mark must still be classed as values.
        var (_, result) = await PostAsync("/api/api-connection/extract-fields", """{"body":[{"a":"1.234,56","b":"12,50"}]}""");

        Assert.Equal(["a:Value", "b:Value"], result.GetProperty("extractedFields").EnumerateArray()
            .Select(f => $"{f.GetProperty("name").GetString()}:{f.GetProperty("fieldType").GetString()}"));
    }

    [Theory]
    [InlineData("/api/api-connection/test-pre-request")]
    [InlineData("/api/database/pre-request-auth/test")]
    public async Task TestPreRequest_sends_the_form_and_extracts_the_header_token(string route)
    {
        // The authentication object is posted at the top level, not inside a profile. The body
        // format is form, and the token comes from a response header.
        var (status, result) = await PostAsync(route, """
            {"authentication":{"type":"PreRequest","preRequestUrl":"$API/login","preRequestBody":"user=u&pass=p",
               "preRequestBodyFormat":"form","tokenExtraction":{"source":"Header","path":"X-Auth-Token"},
               "tokenPlacement":{"target":"QueryParam","paramName":"access_token"}},"validateTokenExtraction":true}
            """);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal("hdr-456", result.GetProperty("extractedToken").GetString());
        // The placement is reported as its target, a colon and space, then the parameter name.
        Assert.Equal("QueryParam: access_token", result.GetProperty("tokenPlacement").GetString());
        var login = _api.CallsTo("/login").Last();
        Assert.Equal("user=u&pass=p", login.Body);
        // StartsWith allows a charset to follow the form media type.
        Assert.StartsWith("application/x-www-form-urlencoded", login.Headers["Content-Type"]);
    }

    /// <summary>
    /// With no client auth method the secret goes in the form body. With client_secret_basic it
    /// must go in a Basic Authorization header instead.
    /// </summary>
    [Theory]
    [InlineData("/api/api-connection/test-authentication", null)]
    [InlineData("/api/database/auth/test", "client_secret_basic")]
    public async Task TestAuthentication_exchanges_an_oauth2_code(string route, string? clientAuthMethod)
    {
        // oAuthAuthorizationCode is the code to be exchanged at tokenEndpointUrl on LocalApi.
        var (_, result) = await PostAsync(route, """
            {"profile":{"id":"$ID","apiConnectionSettings":{"globalApiSettings":{"authentication":{"type":"OAuth2",
               "clientId":"cid","clientSecret":"cs","tokenEndpointUrl":"$API/oauth/token","redirectUri":"http://localhost/cb",
               "tokenEndpointClientAuthMethod":$METHOD}}}},
             "oAuthAuthorizationCode":"abc"}
            """, ("$METHOD", JsonSerializer.Serialize(clientAuthMethod)));

        Assert.True(result.GetProperty("success").GetBoolean());
        // The answer returns the profile with the token response stored under
        // authenticatedResponse, where later sends read it, as the OAuth2 case of the
        // authentication-type test does.
        Assert.Equal("at-1", result.GetProperty("profile").GetProperty("apiConnectionSettings").GetProperty("globalApiSettings")
            .GetProperty("authentication").GetProperty("authenticatedResponse").GetProperty("access_token").GetString());
        var call = _api.CallsTo("/oauth/token").Last();
        // The form body is URL-encoded, so the redirect URI's ":" becomes %3A and each "/" becomes
        // %2F.
        Assert.StartsWith("grant_type=authorization_code&code=abc&redirect_uri=http%3A%2F%2Flocalhost%2Fcb&client_id=cid", call.Body);
        if (clientAuthMethod == null)
            Assert.EndsWith("&client_secret=cs", call.Body);
        else
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("cid:cs")), call.Headers["Authorization"]);
    }

    /// <summary>
    /// The PreRequest case expects the extracted token back as a runtime variable. The first Bearer
    /// case expects the resolved header at /items. The last case has no endpoint and expects a
    /// failure message.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"PreRequest","preRequestUrl":"$API/login","tokenExtraction":{"path":"data.token"}}""", true, true, "tok-123")]
    [InlineData("""{"type":"Bearer","token":"@tok"}""", true, true, "Bearer secret-1")]
    [InlineData("""{"type":"Bearer","token":"@tok"}""", false, false, "API endpoint is required to test authentication")]
    public async Task TestAuthentication_tests_each_type(string authentication, bool withEndpoint, bool success, string expected)
    {
        // The fragment carries its own trailing comma, so the JSON stays valid when it is empty.
        // The endpoint sits inside apiConnectionSettings here, not at the request's top level.
        var endpoint = withEndpoint ? "\"endpoint\":{\"urlPath\":\"items\"}," : "";
        var (_, result) = await PostAsync("/api/api-connection/test-authentication", """
            {"profile":{"id":"$ID","apiConnectionSettings":{$ENDPOINT"runtimeVariables":{"tok":"secret-1"},
               "globalApiSettings":{"baseUrl":"$API","authentication":$AUTH}}}}
            """, ("$ENDPOINT", endpoint), ("$AUTH", authentication));

        Assert.Equal(success, result.GetProperty("success").GetBoolean());
        // Picks what to compare by case: the failure message, the "preRequest.token" runtime
        // variable, or the Authorization header LocalApi received.
        var actual = !success ? result.GetProperty("message").GetString()
            : authentication.Contains("PreRequest") ? result.GetProperty("runtimeVariables").GetProperty("preRequest.token").GetString()
            : _api.CallsTo("/items").Last().Headers["Authorization"];
        Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData("/api/api-connection/resolve-profile")]
    [InlineData("/api/database/auth/resolve-profile")]
    public async Task ResolveProfile_opens_the_temporary_payload(string route)
    {
        // The temporary payload is the profile's settings as UTF-8 JSON in Base64, which the route
        // must decode.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            """{"apiConnectionSettings":{"globalApiSettings":{"baseUrl":"http://hidden","authentication":{"type":"bearer","token":"t"}}}}"""));

        // A fixed id is enough because this route is not expected to call LocalApi.
        var (status, result) = await PostAsync(route, """
            {"profile":{"id":"p5","connectionType":1,"temporaryExecutionKey":"k","temporaryExecutionPayload":"$PAYLOAD"}}
            """, ("$PAYLOAD", payload));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("k", result.GetProperty("temporaryExecutionKey").GetString());
        // The resolved profile keeps the execution key but no longer carries the payload it was
        // built from.
        Assert.False(result.TryGetProperty("temporaryExecutionPayload", out _));
        // Settings that existed only inside the payload now appear on the returned profile.
        Assert.Equal("http://hidden", result.GetProperty("apiConnectionSettings").GetProperty("globalApiSettings").GetProperty("baseUrl").GetString());

        (status, result) = await PostAsync(route, """{"profile":{"id":"p5","temporaryExecutionPayload":"%%not-base64"}}""");
        // A payload that is not Base64 is refused with 400 and an error text with a fixed prefix.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.StartsWith("Payload temporário de execução inválido", result.GetProperty("error").GetString());

        (status, _) = await PostAsync(route, """{"profile":{"id":"p5","temporaryExecutionPayload":"e30=","temporaryExecutionExpiresAt":"2020-01-01T00:00:00Z"}}""");
        // A well-formed payload whose expiry lies in the past is also refused.
        Assert.Equal(HttpStatusCode.BadRequest, status);
    }

    [Fact]
    public async Task ApiCube_is_processed_page_by_page()
    {
        // The cube fetches /items two rows per page and selects "id" and "amount"; amount has
        // fieldValueType 5.
        var (_, result) = await PostAsync("/api/cubeprocessor/process", """
            {"profile":{"id":"$ID","connectionType":1,"apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API"}}},
             "cube":{"id":7,"name":"Itens","type":1,
               "generalBusinessIntegratorEndpoint":{"urlPath":"items","dataExtractionPath":"items",
                 "paginationSettings":{"type":"PageNumber","paramName":"page","pageSize":2,"pageSizeParamName":"size"}},
               "generalBusinessIntegratorCubeFields":[{"name":"id","isSelected":true},{"name":"amount","isSelected":true,"fieldValueType":5}]}}
            """);

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // Three rows in all, one amount each, collected from the two pages.
        Assert.Equal([10.5, 20.5, 30.5], result.GetProperty("cubeRawData").EnumerateArray().Select(r => r.GetProperty("amount").GetDouble()));
        // Page numbers start at 1, and the two most recent /items calls are the two pages of this
        // run.
        Assert.Equal(["1", "2"], _api.CallsTo("/items").TakeLast(2).Select(c => c.Query["page"]));
    }

    [Fact]
    public async Task ApiCube_runs_its_pre_request_first()
    {
        // runtimeVariables sit at the request level here, not in the profile, and must still
        // resolve @pw in the pre-request body.
        var (_, result) = await PostAsync("/api/cubeprocessor/process", """
            {"profile":{"id":"$ID","connectionType":1,"apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API",
               "authentication":{"type":"PreRequest","preRequestUrl":"$API/login","preRequestBody":"{\"pass\":\"@pw\"}",
                 "tokenExtraction":{"path":"data.token"},"tokenPlacement":{"target":"QueryParam","paramName":"access_token"}}}}},
             "runtimeVariables":{"pw":"s3"},
             "cube":{"id":8,"name":"Itens","type":1,"generalBusinessIntegratorEndpoint":{"urlPath":"items","dataExtractionPath":"items"},
               "generalBusinessIntegratorCubeFields":[{"name":"id","isSelected":true}]}}
            """);

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // Getting all three rows shows the main request ran after the pre-request.
        Assert.Equal(3, result.GetProperty("cubeRawData").GetArrayLength());
        Assert.Equal("""{"pass":"s3"}""", _api.CallsTo("/login").Last().Body);
        // The token from data.token is sent as the access_token query parameter, as tokenPlacement
        // asks.
        Assert.Equal("tok-123", _api.CallsTo("/items").Last().Query["access_token"]);
    }

    /// <summary>
    /// Case one: the profile has no tk, the first run sends TK-77 and the second sends WRONG. The
    /// second call must carry WRONG, not a value kept from the first run. Case two: the profile has
    /// tk and the runs set only x, so the profile's TK-77 must be sent.
    /// </summary>
    [Theory]
    [InlineData("{}", """{"tk":"TK-77"}""", """{"tk":"WRONG"}""", "WRONG")]
    [InlineData("""{"tk":"TK-77"}""", """{"x":"1"}""", """{"x":"2"}""", "TK-77")]
    public async Task ApiCube_sends_the_runtime_variables_of_each_run_over_the_profile_ones(
        string profileVariables, string firstRun, string secondRun, string sent)
    {
        // Pinned so both runs use one profile id, which is where a stored value from the first run
        // could show up.
        var id = NewId();
        const string body = """
            {"profile":{"id":"$ID","connectionType":1,"apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API"},"runtimeVariables":$PV}},
             "runtimeVariables":$RV,
             "cube":{"id":9,"name":"Itens","type":1,"generalBusinessIntegratorEndpoint":{"urlPath":"items","dataExtractionPath":"items",
               "payloadSettings":{"params":[{"key":"access_token","value":"@tk"}]}},"generalBusinessIntegratorCubeFields":[{"name":"id","isSelected":true}]}}
            """;

        await PostAsync("/api/cubeprocessor/process", body, ("$ID", id), ("$PV", profileVariables), ("$RV", firstRun));
        await PostAsync("/api/cubeprocessor/process", body, ("$ID", id), ("$PV", profileVariables), ("$RV", secondRun));

        // Only the latest /items call matters: it is the second run's.
        Assert.Equal(sent, _api.CallsTo("/items").Last().Query["access_token"]);
    }

    /// <summary>
    /// The same large number must survive three shapes of answer: an array under "items", a root
    /// array (?root=1 with an empty path), and one indexed element ("items.0").
    /// </summary>
    [Theory]
    [InlineData("big", "items")]
    [InlineData("big?root=1", "")]
    [InlineData("big", "items.0")]
    public async Task ApiCube_keeps_a_large_integer_whole(string urlPath, string extractionPath)
    {
        var (_, result) = await PostAsync("/api/cubeprocessor/process", """
            {"profile":{"id":"$ID","connectionType":1,"apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API"}}},
             "cube":{"id":10,"name":"Big","type":1,"generalBusinessIntegratorEndpoint":{"urlPath":"$PATH","dataExtractionPath":"$EXTRACT"},
               "generalBusinessIntegratorCubeFields":[{"name":"id","isSelected":true}]}}
            """, ("$PATH", urlPath), ("$EXTRACT", extractionPath));

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // The 19-digit value is above 2^53 (9,007,199,254,740,992), so passing it through a double
        // would change its last digits. The raw JSON text is compared to catch that.
        Assert.Equal("1234567890123456789", result.GetProperty("cubeRawData")[0].GetProperty("id").GetRawText());
    }

    [Fact]
    public async Task ApiFetcher_leaves_a_shared_profile_as_it_was()
    {
        // The fetcher is resolved directly so the very same profile object can be handed to two
        // runs.
        var fetcher = _factory.Services.GetRequiredService<IDataFetcherFactory>().GetFetcher(ConnectionType.API);
        var profile = new ProfileConnectionConfig
        {
            Id = NewId(),
            ConnectionType = ConnectionType.API,
            ApiConnectionSettings = new ApiConnectionSettings
            {
                GlobalApiSettings = new GlobalApiSettingsDto { BaseUrl = Api },
                RuntimeVariables = new Dictionary<string, string> { ["tk"] = "TK-77" }
            }
        };
        var cube = new CubeDto
        {
            Id = 11,
            GeneralBusinessIntegratorEndpoint = new EndpointDto
            {
                UrlPath = "items",
                DataExtractionPath = "items",
                PayloadSettings = new EndpointPayloadSettingsDto { Params = [new KeyValueDto { Key = "access_token", Value = "@tk" }] }
            }
        };
        var options = new ProcessingOptions { ForceRefresh = true };

        // One run with its own variables, then one without, both on the same profile object.
        await fetcher.FetchAsync(new CubeProcessRequest { Cube = cube, Profile = profile, Options = options, RuntimeVariables = new() { ["tk"] = "RUN-1" } });
        // This run has no runtime variables of its own, so @tk must come from the profile.
        await fetcher.FetchAsync(new CubeProcessRequest { Cube = cube, Profile = profile, Options = options });

        // The second call carrying TK-77 shows the first run's RUN-1 was not written into the
        // shared profile's variables.
        Assert.Equal(["RUN-1", "TK-77"], _api.CallsTo("/items").TakeLast(2).Select(c => c.Query["access_token"]));
    }

    // ---- rules the jobs rest on ----

    [Theory]
    [InlineData("/x/@q/y", "/x/hello/y")]
    [InlineData("@Q", "hello")]
    [InlineData("@user.name.", "ann.")]
    [InlineData("@today", "2024-03-31")]
    [InlineData("@today-2d", "2024-03-29")]
    [InlineData("@today-1w", "2024-03-24")]
    [InlineData("@today+1m", "2024-04-30")]
    [InlineData("@today-1y", "2023-03-31")]
    [InlineData("@unknown", "@unknown")]
    [InlineData("{profile}@q {data}q", "{profile}@q {data}q")]
    [InlineData(null, "")]
    public void Interpolator_resolves_runtime_variables_and_relative_dates(string? input, string expected)
    {
        var interpolator = _factory.Services.GetRequiredService<IRequestRuntimeVariableInterpolator>();
        var variables = new Dictionary<string, string> { ["q"] = "hello", ["user.name"] = "ann" };

        // The fixed instant is the 31st of a month followed by a 30-day month. So +1m is expected
        // to land on that month's 30th, while -2d and -1w step back 2 and 7 days. Names match
        // case-insensitively ("@Q"), dotted names resolve with a trailing "." kept, unknown names
        // stay as written, and null yields an empty string.
        Assert.Equal(expected, interpolator.Resolve(input!, new DateTimeOffset(2024, 3, 31, 12, 0, 0, TimeSpan.Zero), variables));
    }

    /// <summary>
    /// A null source falls back to the body. Body paths match case-insensitively, a number is
    /// returned as its text, and a missing path yields null. A header name is found regardless of
    /// case, since the stored key is lower case.
    /// </summary>
    [Theory]
    [InlineData(null, "data.token", "tok-123")]
    [InlineData(PreRequestTokenSource.Body, "DATA.Token", "tok-123")]
    [InlineData(PreRequestTokenSource.Body, "expiresIn", "3600")]
    [InlineData(PreRequestTokenSource.Body, "data.missing", null)]
    [InlineData(PreRequestTokenSource.Header, "X-Auth-Token", "hdr-456")]
    public void PreRequest_token_is_read_from_the_body_or_a_header(PreRequestTokenSource? source, string path, string? expected)
    {
        var response = new ApiSingleResult
        {
            Data = JsonDocument.Parse("""{"data":{"token":"tok-123"},"expiresIn":3600}""").RootElement,
            Headers = new Dictionary<string, string> { ["x-auth-token"] = "hdr-456" }
        };

        // ExtractToken is static, so it is checked without going through the service container.
        Assert.Equal(expected, PreRequestAuthService.ExtractToken(response, new TokenExtractionConfigDto { Source = source, Path = path }));
    }

    [Fact]
    public async Task PreRequest_token_is_cached_per_profile_and_runtime_variables()
    {
        // One pinned id across all three sends, so they share a cache entry unless the variables
        // differ.
        var id = NewId();
        const string body = """
            {"profile":{"id":"$ID","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API","authentication":{"type":"PreRequest",
               "preRequestUrl":"$API/login","preRequestBody":"{\"pass\":\"@pw\"}","tokenExtraction":{"path":"data.token"}}},
               "runtimeVariables":{"pw":"$PW"}}},"endpoint":{"urlPath":"items"}}
            """;
        // The count starts from the log's current size because the log is shared with earlier
        // tests.
        var before = _api.CallsTo("/login").Length;

        await PostAsync("/api/api-connection/send", body, ("$ID", id), ("$PW", "a"));
        await PostAsync("/api/api-connection/send", body, ("$ID", id), ("$PW", "a"));
        // Two sends with the same profile and password cause only one /login call; the second
        // reuses the cached token.
        Assert.Equal(before + 1, _api.CallsTo("/login").Length);

        await PostAsync("/api/api-connection/send", body, ("$ID", id), ("$PW", "b"));
        // A changed password gives new runtime variables, so the cached token is not reused and
        // /login is called again.
        Assert.Equal(before + 2, _api.CallsTo("/login").Length);
    }

    [Fact]
    public async Task PreRequest_failure_is_not_cached()
    {
        var id = NewId();
        const string body = """
            {"profile":{"id":"$ID","apiConnectionSettings":{"globalApiSettings":{"baseUrl":"$API","authentication":{"type":"PreRequest",
               "preRequestUrl":"$API/$LOGIN","tokenExtraction":{"path":"data.token"}}}}},"endpoint":{"urlPath":"items"}}
            """;

        // This pre-request hits a missing path and fails. The next send with the same id must run
        // the pre-request again and succeed, which it could not do if the failure had been cached.
        await PostAsync("/api/api-connection/send", body, ("$ID", id), ("$LOGIN", "missing"));
        var (_, result) = await PostAsync("/api/api-connection/send", body, ("$ID", id), ("$LOGIN", "login"));

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
    }

    /// <summary>
    /// Each case gives the expected call count and row count against LocalApi's three items.
    /// PageNumber with size 2 or 3 takes 2 calls, and size 1 with a limit of 2 stops after 2 rows.
    /// The date ranges split into 3 monthly periods. The "same" path expects 2 calls and 2 rows.
    /// </summary>
    [Theory]
    [InlineData("items", """{"type":"PageNumber","paramName":"page","pageSize":2,"pageSizeParamName":"size"}""", null, 2, 3)]
    [InlineData("items", """{"type":"PageNumber","paramName":"page","pageSize":3,"pageSizeParamName":"size"}""", null, 2, 3)]
    [InlineData("items", """{"type":"PageNumber","paramName":"page","pageSize":1,"pageSizeParamName":"size"}""", 2, 2, 2)]
    [InlineData("items", """{"type":"OffsetLimit","offsetParamName":"offset","limitParamName":"limit","limitValue":2}""", null, 2, 3)]
    [InlineData("items?paged=1", """{"type":"Cursor","cursorParamName":"cursor","nextCursorPath":"nextCursor"}""", null, 2, 3)]
    [InlineData("items?paged=1", """{"type":"LinkInBody","nextLinkPath":"next"}""", null, 2, 3)]
    [InlineData("items?paged=1", """{"type":"LinkInHeader"}""", null, 2, 3)]
    [InlineData("items?paged=1&fields=a,b", """{"type":"LinkInHeader"}""", null, 2, 3)]
    [InlineData("items", """{"type":"DateRange","initialDate":"2024-01-01","endDate":"2024-03-15","datePeriod":"Month"}""", null, 3, 3)]
    [InlineData("items", """{"type":"DateRange","initialDate":"2023-12-01","endDate":"2024-02-15","datePeriod":"Month","location":"Header"}""", null, 3, 2)]
    [InlineData("same", """{"type":"PageNumber","paramName":"page","pageSize":2,"pageSizeParamName":"size"}""", null, 2, 2)]
    public async Task Pagination_stops_at_the_last_page(string urlPath, string pagination, int? limit, int calls, int rows)
    {
        // The service is used directly so the call count covers exactly one paginated run.
        var apiService = _factory.Services.GetRequiredService<IApiService>();
        var profile = new ProfileConnectionConfig
        {
            Id = NewId(),
            ApiConnectionSettings = new ApiConnectionSettings { GlobalApiSettings = new GlobalApiSettingsDto { BaseUrl = Api } }
        };
        var endpoint = new EndpointDto
        {
            UrlPath = urlPath,
            DataExtractionPath = "items",
            PaginationSettings = JsonSerializer.Deserialize<PaginationSettingsDto>(pagination)
        };
        // Counts calls to every path, since a run may also call other routes.
        var before = _api.Calls.Count;

        // The third argument is the optional row limit; null means no limit.
        var result = await apiService.ExecutePaginatedRequestAsync(profile, endpoint, limit);

        Assert.True(result.Success, result.Error);
        Assert.Equal(rows, result.Data!.Count);
        // Calls made by this run alone: the total now minus the total before.
        Assert.Equal(calls, _api.Calls.Count - before);
    }

    /// <summary>
    /// The path may use "." or " &gt; " as separator and may index arrays ("data.0"). An array of
    /// plain values is reported as one "value" field. A null path flattens the whole body, nested
    /// objects included. An unmatched path yields no fields.
    /// </summary>
    [Theory]
    [InlineData("""{"data":{"rows":[{"id":1}]}}""", "data.rows", "id:Value")]
    [InlineData("""{"data":{"rows":[{"id":1}]}}""", "data > rows", "id:Value")]
    [InlineData("""{"data":[{"rows":[{"id":1}]}]}""", "data.0.rows", "id:Value")]
    [InlineData("""{"items":[{"name":"a"},{"name":"b"}]}""", "items.name", "value:Category")]
    [InlineData("""[{"id":"2024-05-01","ok":true}]""", null, "id:Date,ok:Category")]
    [InlineData("""{"id":1,"who":{"n":"x"},"tags":[{"k":"x"}]}""", null, "id:Value,who:Object,who.n:Category,tags:Object,tags.k:Category")]
    [InlineData("""{"data":{"id":1,"who":{"n":"x"}}}""", "data", "id:Value,who:Object,who.n:Category")]
    [InlineData("""{"rows":[{"id":1}]}""", "nope", "")]
    public void Fields_are_extracted_at_the_path_and_flattened(string body, string? path, string expected)
    {
        var extractor = _factory.Services.GetRequiredService<IApiResponseFieldExtractor>();

        // The null cases pass through the null-forgiving operator, so the extractor receives an
        // actual null path.
        var fields = extractor.ExtractFields(JsonDocument.Parse(body).RootElement, path!);

        // Joins name and type pairs in extraction order, so an empty result compares as an empty
        // string.
        Assert.Equal(expected, string.Join(",", fields.Select(f => $"{f.Name}:{f.FieldType}")));
    }
}
