using System.IO.Compression;
using System.Text.Json.Nodes;
using MeasureApi.Tests.ApiConnection;
using MeasureApi.Tests.Send;
using Microsoft.AspNetCore.Hosting;

namespace MeasureApi.Tests;

/// <summary>
/// Sending cubes, the last published snapshot and distinct values, against the cloud stand-in and
/// Azurite that tests/services/cloud.sh starts.
/// </summary>
public class SendTests : IClassFixture<MeasureApiFactory>
{
    /// <summary>
    /// The fixed company id becomes the first segment of every uploaded blob path,
    /// cube-data/42/{project}/{cube}.json.gz.
    /// </summary>
    private const int Company = 42;
    private readonly MeasureApiFactory _factory;
    private readonly string _dir = Directory.CreateTempSubdirectory("send-tests-").FullName;

    public SendTests(MeasureApiFactory factory)
    {
        // xUnit builds a new class instance per test but shares the factory, and ConfigureWebHost
        // reads Settings only when the host is first built, so this must run before the first
        // Client is created.
        factory.Settings["HubCountApi:BaseUrl"] = Cloud.Url;
        _factory = factory;
    }

    /// <summary>
    /// Each access makes a new HttpClient on the same host; tests that send more than once keep one
    /// in a local.
    /// </summary>
    private HttpClient Client => _factory.CreateClient();

    private string Csv(string text)
    {
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Every named field is marked selected, so each becomes a column of the sent cube.
    /// </summary>
    private static object Fields(params string[] names) => names.Select(name => new { name, isSelected = true }).ToArray();

    /// <summary>
    /// Wraps one cube with its project, company and source profile in the shape /send takes; the
    /// cube's name is derived from its id, as "Cubo 123".
    /// </summary>
    private static object CubeToSend(int project, int cubeId, object profile, params string[] fields) => new
    {
        projectId = project,
        integrationOptions = new { companyId = Company },
        cube = new { id = cubeId, name = $"Cubo {cubeId}", generalBusinessIntegratorCubeFields = Fields(fields) },
        profile
    };

    /// <summary>
    /// Reads the given local CSV path, with connectionType 3 paired with
    /// localFileConnectionSettings as in the other tests.
    /// </summary>
    private static object CsvProfile(string path) => new { id = "p1", connectionType = 3, localFileConnectionSettings = new { fileType = "Csv", filePath = path } };

    private static Task<JsonNode> SendAsync(HttpClient client, params object[] cubes) =>
        Cloud.PostAsync(client, "/api/cubeprocessor/send", new { authToken = Cloud.Token, baseUrl = Cloud.Url, isScheduled = false, cubes });

    /// <summary>Lines of a gzip NDJSON blob, each parsed.</summary>
    private static List<JsonNode> Ndjson(byte[] blob)
    {
        using var reader = new StreamReader(new GZipStream(new MemoryStream(blob), CompressionMode.Decompress));
        // RemoveEmptyEntries drops the blank piece after the trailing newline, and an empty blob
        // gives an empty list, which the no-rows test depends on.
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!).ToList();
    }

    private async Task<(int Project, int Cube)> PublishVendasAsync(HttpClient client)
    {
        var (project, cube) = (Cloud.NewId(), Cloud.NewId());
        // Three rows, A 10.5, B 3 and A 7, which later tests rely on: filtering on A leaves 10.5
        // and 7, and the first distinct produto value is A.
        var sent = await SendAsync(client, CubeToSend(project, cube, CsvProfile(Csv("Produto,Valor\nA,10.5\nB,3\nA,7\n")), "produto", "valor"));
        Assert.True((bool)sent["success"]!, sent.ToJsonString());
        return (project, cube);
    }

    [Fact]
    public async Task Send_uploads_each_cube_as_gzip_ndjson_and_schedules_the_project_once()
    {
        // One project with two cubes, so one upload per cube but a single schedule call for the
        // project can be checked.
        var (project, vendas, metas) = (Cloud.NewId(), Cloud.NewId(), Cloud.NewId());

        var result = await Cloud.PostAsync(Client, "/api/cubeprocessor/send", new
        {
            authToken = Cloud.Token,
            baseUrl = Cloud.Url + "/", // a trailing slash must still give /api/services/...
            cubes = new[]
            {
                CubeToSend(project, vendas, CsvProfile(Csv("Produto,Valor\nA,10.5\nB,3\nA,7\n")), "produto", "valor"),
                CubeToSend(project, metas, CsvProfile(Csv("Regiao,Meta\nSul,100\nNorte,200\n")), "regiao", "meta")
            }
        });

        Assert.True((bool)result["success"]!, result.ToJsonString());
        // rowCount follows the CSV data rows: three for the sales file and two for the goals file,
        // in the order the cubes were sent.
        Assert.Equal([3, 2], result["results"]!.AsArray().Select(r => (int)r!["rowCount"]!));
        var rows = Ndjson(await Cloud.UploadedAsync(Company, project, vendas));
        Assert.Equal(["A", "B", "A"], rows.Select(r => (string)r["produto"]!));
        Assert.Equal([10.5, 3, 7], rows.Select(r => (double)r["valor"]!));
        Assert.Equal(["Sul", "Norte"], Ndjson(await Cloud.UploadedAsync(Company, project, metas)).Select(r => (string)r["regiao"]!));

        var calls = (await Cloud.CallsAsync()).Where(c => (int?)c.Body?["projectId"] == project).ToList();
        Assert.All(calls, c => Assert.StartsWith("/api/services/", c.Path));
        Assert.All(calls, c => Assert.Equal("Bearer " + Cloud.Token, c.Authorization));
        // One blob key request per cube, in send order.
        Assert.Equal([vendas, metas], calls.Where(c => c.Operation == "GenerateAzureForCubeBlobKey").Select(c => (int)c.Body!["cubeId"]!));
        Assert.Single(calls, c => c.Operation == "ScheduleConnectorJobProcess");
    }

    [Fact]
    public async Task Send_with_no_rows_still_replaces_the_published_blob()
    {
        var client = Client;
        var (project, cube) = await PublishVendasAsync(client);

        // Header only, so zero rows; the blob published just before must still be overwritten with
        // an empty one.
        var result = await SendAsync(client, CubeToSend(project, cube, CsvProfile(Csv("Produto,Valor\n")), "produto", "valor"));

        Assert.True((bool)result["success"]!, result.ToJsonString());
        Assert.Equal(0, (int)result["results"]![0]!["rowCount"]!);
        Assert.Empty(Ndjson(await Cloud.UploadedAsync(Company, project, cube)));
    }

    [Theory]
    [InlineData("json")]
    [InlineData("ndjson")]
    [InlineData("gzip")]
    public async Task Send_reads_the_newest_webhook_blob(string format)
    {
        var (token, cube, project) = ($"wh{Cloud.NewId()}", Cloud.NewId(), Cloud.NewId());
        var prefix = $"{token}/{cube}/";
        await Cloud.SeedAsync("bi-studio-webhooks", prefix + "a-old.json", Cloud.Utf8("[{\"produto\":\"OLD\",\"valor\":0}]"));
        // The wait makes the second blob's last-modified time strictly later than the first, so
        // newest by time is unambiguous.
        await Task.Delay(1100); // blob times have one-second resolution
        var json = Cloud.Utf8("[{\"produto\":\"X\",\"valor\":1},{\"produto\":\"Y\",\"valor\":2}]");
        var ndjson = Cloud.Utf8("{\"produto\":\"X\",\"valor\":1}\n{\"produto\":\"Y\",\"valor\":2}\n");
        // The "gzip" case stores gzipped JSON under the extension ".gzip", so the reader has to
        // detect the compression rather than rely on ".json".
        await Cloud.SeedAsync("bi-studio-webhooks", prefix + "b-new." + format,
            format switch { "json" => json, "ndjson" => ndjson, _ => Cloud.Gzip(json) });

        var result = await SendAsync(Client,
            CubeToSend(project, cube, new { id = "p2", connectionType = 4, webhookToken = token }, "produto", "valor"));

        Assert.True((bool)result["success"]!, result.ToJsonString());
        Assert.Equal(["X", "Y"], Ndjson(await Cloud.UploadedAsync(Company, project, cube)).Select(r => (string)r["produto"]!));
        // The webhook container is reached through a SAS URI requested from the cloud with the
        // profile's token.
        Assert.Contains(await Cloud.CallsAsync(), c => c.Operation == "GetWebhookContainerSasUri" && (string?)c.Body?["token"] == token);
    }

    [Fact]
    public async Task Send_reads_a_local_file_by_blob_name()
    {
        var (project, cube) = (Cloud.NewId(), Cloud.NewId());
        var blobName = $"up/{Cloud.NewId()}/vendas.csv";
        await Cloud.SeedAsync("bi-studio-local-files", blobName, Cloud.Utf8("Produto,Valor\nA,10.5\nB,3\nA,7\n"));

        var result = await SendAsync(Client, CubeToSend(project, cube,
            new { id = "p3", connectionType = 3, localFileConnectionSettings = new { fileType = "Csv", blobName } }, "produto", "valor"));

        Assert.True((bool)result["success"]!, result.ToJsonString());
        // The seeded CSV has three data rows.
        Assert.Equal(3, Ndjson(await Cloud.UploadedAsync(Company, project, cube)).Count);
        Assert.Contains(await Cloud.CallsAsync(), c => c.Operation == "GetBiStudioLocalFileReadSas" && (string?)c.Body?["blobName"] == blobName);
    }

    [Theory]
    [InlineData("webhook")]
    [InlineData("localfile")]
    [InlineData("api")]
    public async Task Send_joins_a_related_cube_fetched_with_the_request_auth_and_its_pre_request(string source)
    {
        var (project, cube, related) = (Cloud.NewId(), Cloud.NewId(), Cloud.NewId());
        using var api = new LocalApi();
        // Both the webhook and the local-file blob are seeded in every case; the profile chosen
        // below decides which of them, or the local API, the related cube reads.
        await Cloud.SeedAsync("bi-studio-webhooks", $"wh{related}/{related}/a.json", Cloud.Utf8("[{\"id\":1,\"name\":\"a\"},{\"id\":2,\"name\":\"b\"}]"));
        await Cloud.SeedAsync("bi-studio-local-files", $"up/{related}.csv", Cloud.Utf8("id,name\n1,a\n2,b\n"));
        object profile = source switch
        {
            "webhook" => new { id = "p2", connectionType = 4, webhookToken = $"wh{related}" },
            "localfile" => new { id = "p3", connectionType = 3, localFileConnectionSettings = new { fileType = "Csv", blobName = $"up/{related}.csv" } },
            _ => new { id = $"p{related}", connectionType = 1, apiConnectionSettings = new { globalApiSettings = new { baseUrl = api.BaseUrl,
                authentication = new { type = "PreRequest", preRequestUrl = api.BaseUrl + "/login", tokenExtraction = new { path = "data.token" },
                    tokenPlacement = new { target = "Header", prefix = "Bearer" } } } } }
        };
        // The related cube's field with id 1 is "id", which the main cube's relationship targets
        // through targetFieldId 1.
        var relatedCube = new { id = related, name = "Nomes", generalBusinessIntegratorEndpoint = new { urlPath = "items", dataExtractionPath = "items" },
            generalBusinessIntegratorCubeFields = new[] { new { id = 1, name = "id", isSelected = true }, new { id = 2, name = "name", isSelected = true } } };

        var result = await SendAsync(Client, new
        {
            projectId = project,
            integrationOptions = new { companyId = Company },
            cube = new { id = cube, name = "Vendas", generalBusinessIntegratorCubeFields = new object[] {
                new { name = "id", isSelected = true, outgoingRelationships = new[] { new { targetCubeId = related, targetFieldId = 1 } } },
                new { name = "valor", isSelected = true }, new { name = "name", isSelected = true } } },
            profile = CsvProfile(Csv("id,valor\n1,10.5\n2,3\n")),
            cubesWithRelationship = new Dictionary<string, object> { ["Nomes"] = new { cube = relatedCube, profile } }
        });

        Assert.True((bool)result["success"]!, result.ToJsonString());
        // The main CSV rows have id 1 and 2, which match the related rows a and b, so the joined
        // name column reads a, b.
        Assert.Equal(["a", "b"], Ndjson(await Cloud.UploadedAsync(Company, project, cube)).Select(r => (string?)r["name"]));
        // Only the api source should call /items, and the test expects that call to carry the
        // token from the pre-request, placed as "Bearer tok-123"; blob sources must leave /items
        // untouched.
        Assert.Equal(source == "api" ? ["Bearer tok-123"] : [], api.CallsTo("/items").Select(c => c.Headers.GetValueOrDefault("Authorization")));
    }

    [Fact]
    public async Task Process_joins_related_webhook_and_uploaded_file_cubes_with_the_request_auth_and_configured_base_url()
    {
        var (webhook, upload) = (Cloud.NewId(), Cloud.NewId());
        await Cloud.SeedAsync("bi-studio-webhooks", $"wh{webhook}/{webhook}/a.json", Cloud.Utf8("[{\"loja\":\"Centro\",\"gerente\":\"Ana\"},{\"loja\":\"Bairro\",\"gerente\":\"Rui\"}]"));
        await Cloud.SeedAsync("bi-studio-local-files", $"up/{upload}.csv", Cloud.Utf8("produto,nome\n1,Pão\n2,Leite\n"));
        // Builds a related cube whose field id 1 is the join key and whose second field is the
        // value pulled in.
        static object Related(int id, string key, string value) => new { id, name = $"Cubo {id}", generalBusinessIntegratorCubeFields = new[] {
            new { id = 1, name = key, isSelected = true }, new { id = 2, name = value, isSelected = true } } };
        // A selected field that joins to field 1 of the target cube.
        static object Joined(string name, int target) => new { name, isSelected = true, outgoingRelationships = new[] { new { targetCubeId = target, targetFieldId = 1 } } };

        var result = await Cloud.PostAsync(Client, "/api/cubeprocessor/process", new
        {
            authToken = Cloud.Token, // no baseUrl: it comes from HubCountApi:BaseUrl
            cube = new { id = Cloud.NewId(), name = "Pedidos", generalBusinessIntegratorCubeFields = new object[] {
                Joined("loja", webhook), Joined("produto", upload), new { name = "gerente", isSelected = true }, new { name = "nome", isSelected = true } } },
            profile = CsvProfile(Csv("loja,produto\nCentro,1\nBairro,2\nCentro,2\n")),
            cubesWithRelationship = new Dictionary<string, object>
            {
                ["Lojas"] = new { cube = Related(webhook, "loja", "gerente"), profile = new { id = "p2", connectionType = 4, webhookToken = $"wh{webhook}" } },
                ["Produtos"] = new { cube = Related(upload, "produto", "nome"),
                    profile = new { id = "p3", connectionType = 3, localFileConnectionSettings = new { fileType = "Csv", blobName = $"up/{upload}.csv" } } }
            }
        });

        Assert.True((bool)result["success"]!, result.ToJsonString());
        var rows = result["cubeRawData"]!.AsArray();
        // Main rows Centro, Bairro, Centro map through the webhook stores to Ana, Rui, Ana.
        Assert.Equal(["Ana", "Rui", "Ana"], rows.Select(r => (string?)r!["gerente"]));
        // Products 1, 2, 2 map through the uploaded CSV to Pão, Leite, Leite; /process returns
        // rows in the response instead of uploading them.
        Assert.Equal(["Pão", "Leite", "Leite"], rows.Select(r => (string?)r!["nome"]));
    }

    [Fact]
    public async Task Process_reads_each_uploaded_file_blob_with_the_request_auth()
    {
        // Two blobs for the same cube id, so a second read must not hand back the first blob's
        // rows.
        var (cube, first, second) = (Cloud.NewId(), $"up/{Cloud.NewId()}.csv", $"up/{Cloud.NewId()}.csv");
        await Cloud.SeedAsync("bi-studio-local-files", first, Cloud.Utf8("produto\nA\n"));
        await Cloud.SeedAsync("bi-studio-local-files", second, Cloud.Utf8("produto\nB\n"));
        var client = Client;
        async Task<string> ProcessAsync(string blobName, string authToken, int? limitDataCount)
        {
            var result = await Cloud.PostAsync(client, "/api/cubeprocessor/process", new
            {
                authToken, cube = new { id = cube, name = "Produtos", generalBusinessIntegratorCubeFields = Fields("produto") },
                profile = new { id = "p3", connectionType = 3, localFileConnectionSettings = new { fileType = "Csv", blobName } },
                options = new { limitDataCount }
            });
            // Returns the first row's produto on success and the error text otherwise, so one
            // string compare checks either outcome.
            return (bool)result["success"]! ? (string)result["cubeRawData"]![0]!["produto"]! : (string)result["error"]!;
        }

        // Without a limit only the downloaded file is kept; with one, the fetched rows are kept too.
        foreach (var limit in new int?[] { null, 10 })
        {
            Assert.Equal("A", await ProcessAsync(first, Cloud.Token, limit));
            Assert.Equal("B", await ProcessAsync(second, Cloud.Token, limit));
            // A wrong token must fail even right after the same blob was read with a valid one.
            Assert.Contains("HTTP 401", await ProcessAsync(second, "wrong", limit));
        }
    }

    [Fact]
    public async Task Load_last_published_runs_the_snapshot_with_and_without_a_filter()
    {
        var client = Client;
        var (project, cube) = await PublishVendasAsync(client);
        // The request differs only in filteringData, so the two calls can be compared directly.
        object Body(object[] filteringData) => new
        {
            cube = new { id = cube, name = "Vendas" }, projectId = project, companyId = Company,
            authToken = Cloud.Token, baseUrl = Cloud.Url, filteringData
        };

        var all = await Cloud.PostAsync(client, "/api/cubeprocessor/load-last-published", Body([]));
        var filtered = await Cloud.PostAsync(client, "/api/cubeprocessor/load-last-published", Body(
            [new { cubeId = cube, filterFieldName = "produto", filterValues = new[] { new { value = "A" } } }]));

        Assert.True((bool)all["success"]!, all.ToJsonString());
        // All three published rows come back when no filter is given.
        Assert.Equal(3, all["cubeRawData"]!.AsArray().Count);
        Assert.True((bool)all["cubeRawDataFromPublishedSnapshot"]!);
        Assert.False((bool)all["cubeRawDataFiltered"]!);
        // Only rows with produto A remain, whose valor are 10.5 and 7.
        Assert.Equal([10.5, 7], filtered["cubeRawData"]!.AsArray().Select(r => (double)r!["valor"]!));
        Assert.True((bool)filtered["cubeRawDataFiltered"]!);
        var maxRows = (await Cloud.CallsAsync())
            .Where(c => c.Operation == "GetLastPublishedCubeData" && (int?)c.Body?["projectId"] == project)
            .Select(c => (int?)c.Body!["maxRows"]);
        // Calls are in request order: the unfiltered load asks for maxRows 5000, the filtered load
        // sends no maxRows.
        Assert.Equal([5000, null], maxRows);
    }

    [Fact]
    public async Task Last_published_distinct_values_come_from_the_snapshot_up_to_the_limit()
    {
        var client = Client;
        var (project, cube) = await PublishVendasAsync(client);

        var result = await Cloud.PostAsync(client, "/api/cubeprocessor/get-last-published-distinct-values", new
        {
            cubeId = cube, projectId = project, companyId = Company, valueField = "produto", labelField = "",
            limit = 1, authToken = Cloud.Token, baseUrl = Cloud.Url + "/"
        });

        Assert.True((bool)result["success"]!, result.ToJsonString());
        // limit 1 leaves one value, A, the first product in the published data.
        Assert.Equal("A", (string)result["data"]!.AsArray().Single()!["value"]!);
        var sent = (await Cloud.CallsAsync()).Last(c => c.Operation == "GetLastPublishedCubeDistinctValues" && (int?)c.Body?["cubeId"] == cube);
        Assert.Equal("produto", (string)sent.Body!["labelField"]!); // a blank label field asks for the value field
    }

    [Fact]
    public async Task Last_published_distinct_values_drop_null_values_and_fill_blank_labels()
    {
        await using var cloud = await CannedCloud.StartAsync("""
            {"values":[{"value":"A","label":"Produto A"},{"value":"B","label":null,"group":"g"},
                       {"value":null,"label":"x"},{"value":3,"label":" ","group":" "}],"rowCount":4,"truncated":false}
            """);

        var result = await Cloud.PostAsync(Client, "/api/cubeprocessor/get-last-published-distinct-values", new
        {
            cubeId = 5, projectId = 7, companyId = Company, valueField = "produto", authToken = "x", baseUrl = cloud.Url
        });

        // The null value is dropped; a null label and a blank label take the value as text, so 3
        // gets label "3"; a blank group is left out; rowCount and truncated do not appear in data.
        Assert.Equal("""[{"value":"A","label":"Produto A"},{"value":"B","label":"B","group":"g"},{"value":3,"label":"3"}]""",
            result["data"]!.ToJsonString());
    }

    [Theory]
    [InlineData("2024-01-02T10:30:00+03:00", "2024-01-02T10:30:00")]
    [InlineData("2024-01-02T10:30:00.5Z", "2024-01-02T10:30:00.5")]
    [InlineData("2024-01-02", "2024-01-02")]
    [InlineData("02/01/2024 10:30:00", "02/01/2024 10:30:00")]
    public async Task Load_last_published_reads_iso_date_times_as_clock_time(string published, string expected)
    {
        // The doubled dollar sign makes {{published}} the interpolation, so the single braces stay
        // literal JSON.
        await using var cloud = await CannedCloud.StartAsync($$"""{"rows":[{"data":"{{published}}"}],"rowCount":1}""");

        var result = await Cloud.PostAsync(Client, "/api/cubeprocessor/load-last-published", new
        {
            cube = new { id = 5, name = "Datas" }, projectId = 7, companyId = Company, authToken = "x", baseUrl = cloud.Url
        });

        // An ISO date-time loses its offset and keeps the wall-clock time, e.g. 10:30+03:00 stays
        // 10:30; date-only and non-ISO strings pass through as published.
        Assert.Equal(expected, (string)result["cubeRawData"]![0]!["data"]!);
    }

    [Theory]
    [InlineData("monday", false, true)]
    [InlineData("sunday", false, false)]
    [InlineData("monday", true, false)]
    public async Task Load_last_published_reuses_published_measures_only_for_the_same_week_start_and_no_filter(
        string weekStartDay, bool filtered, bool reused)
    {
        // The snapshot holds a weekStartDay of 1 and one precomputed measure named Total.
        await using var cloud = await CannedCloud.StartAsync("""
            {"rows":[{"produto":"A","valor":10.5},{"produto":"B","valor":3}],"rowCount":2,"weekStartDay":1,
             "measures":[{"variableId":1,"variableName":"Total","value":13.5,"period":0,"categories":{"-":{"2024-01-01":13.5}}}]}
            """);

        var result = await Cloud.PostAsync(Client, "/api/cubeprocessor/load-last-published", new
        {
            cube = new { id = 5, name = "Vendas" }, projectId = 7, companyId = Company, authToken = "x", baseUrl = cloud.Url,
            weekStartDay,
            filteringData = filtered ? new[] { new { cubeId = 5, filterFieldName = "produto", filterValues = new[] { new { value = "A" } } } } : []
        });

        Assert.True((bool)result["success"]!, result.ToJsonString());
        // Only the monday request without a filter gets Total back; a sunday start or any filter
        // returns no measures.
        Assert.Equal(reused ? ["Total"] : [], result["cubeMeasureData"]!.AsArray().Select(m => (string)m!["variableName"]!));
    }

    [Theory]
    [InlineData("Produto", "produto")]
    [InlineData("Nome Produto", "Nome Produto")] // a column name with a space
    public async Task Distinct_filter_values_of_a_csv_cube_apply_the_data_filter(string header, string field)
    {
        var result = await Cloud.PostAsync(Client, "/api/cubeprocessor/get-distinct-filter-values", new
        {
            cube = new { id = Cloud.NewId(), name = "Vendas" },
            profile = CsvProfile(Csv($"{header},Valor\nA,10.5\nB,3\nA,7\n")),
            valueField = field, labelField = field,
            dataFilters = new[] { new { filterName = "f", filterItems = new[] { new { valueFieldName = "valor", comparisonType = 2, valueFixedString = "5" } } } }
        });

        // The data filter on valor with "5" keeps the A rows, valor 10.5 and 7, and drops B with
        // 3, so A is the only distinct value; the lower-case "produto" still finds the "Produto"
        // column.
        Assert.Equal("""[{"value":"A","label":"A"}]""", result["data"]!.ToJsonString());
    }

    [Theory]
    [InlineData("webhook")]
    [InlineData("localfile")]
    public async Task Direct_mode_reads_blob_sources_with_the_connection_string(string source)
    {
        var id = Cloud.NewId();
        var csv = Cloud.Utf8("Produto,Valor\nA,10.5\nB,3\n");
        object profile;
        if (source == "webhook")
        {
            await Cloud.SeedAsync("bi-studio-webhooks", $"wh{id}/{id}/a.json.gz", Cloud.Gzip(Cloud.Utf8("[{\"produto\":\"A\"},{\"produto\":\"B\"}]")));
            profile = new { id = "p2", connectionType = 4, webhookToken = $"wh{id}" };
        }
        else
        {
            await Cloud.SeedAsync("bi-studio-local-files", $"up/{id}.csv", csv);
            profile = new { id = "p3", connectionType = 3, localFileConnectionSettings = new { fileType = "Csv", blobName = $"up/{id}.csv" } };
        }
        // A separate host with the blob connection string and a blank HubCountApi:BaseUrl, plus
        // its own pipe name so it can run beside the shared host.
        using var direct = _factory.WithWebHostBuilder(b => b
            .UseSetting("AppConfiguration:AzureBlobStorageCN", Cloud.AzuriteCn)
            .UseSetting("HubCountApi:BaseUrl", "")
            .UseSetting("NamedPipe:PipeName", "measure-test-" + Guid.NewGuid().ToString("N")[..8]));

        // No authToken is sent, so the blob has to be read through the connection string alone.
        var result = await Cloud.PostAsync(direct.CreateClient(), "/api/cubeprocessor/get-distinct-filter-values", new
        {
            cube = new { id, name = "Blob" }, profile, valueField = "produto", labelField = "produto"
        });

        Assert.Equal("""[{"value":"A","label":"A"},{"value":"B","label":"B"}]""", result["data"]!.ToJsonString());
    }

    [Theory]
    [InlineData("send", """{"authToken":"{token}","baseUrl":"{url}","cubes":[]}""", "Nenhum cubo para enviar")]
    [InlineData("send-data", """{"authToken":"{token}","baseUrl":"{url}","cubes":[]}""", "Nenhum cubo para enviar")]
    [InlineData("send", """{"authToken":"wrong","baseUrl":"{url}","cubes":[{"projectId":1,"cube":{"id":1,"name":"C"},"profile":{"connectionType":3,"localFileConnectionSettings":{"filePath":"{csv}"}}}]}""", "Erro ao obter URL de upload: HTTP Unauthorized")]
    [InlineData("load-last-published", """{"cube":{"id":1},"authToken":"wrong","baseUrl":"{url}"}""", "HTTP 401")]
    [InlineData("last-published-data", """{"authToken":"{token}","baseUrl":"{url}"}""", "Cubo não informado")]
    [InlineData("get-last-published-distinct-values", """{"cubeId":0,"valueField":"produto","authToken":"{token}","baseUrl":"{url}"}""", "Cubo não informado")]
    [InlineData("distinct-values", """{"cubeId":1,"valueField":"","authToken":"{token}","baseUrl":"{url}"}""", "Campo de valor não informado")]
    [InlineData("get-last-published-distinct-values", """{"cubeId":1,"valueField":"produto","authToken":"wrong","baseUrl":"{url}"}""", "HTTP 401")]
    [InlineData("available-filter-values", """{"cube":{"id":1},"profile":{"connectionType":3},"valueField":"","labelField":"x"}""", "ValueField e LabelField são obrigatórios")]
    public async Task Requests_the_code_refuses_give_its_error(string route, string body, string error)
    {
        // Each case gets its own temp CSV for {csv}, even when its body does not use it.
        body = body.Replace("{token}", Cloud.Token).Replace("{url}", Cloud.Url).Replace("{csv}", Csv("A\n1\n"));

        // Posts the raw JSON body, so malformed or partial requests reach the endpoint exactly as
        // written.
        var response = await Client.PostAsync("/api/cubeprocessor/" + route, new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        var result = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

        Assert.False((bool)result["success"]!);
        Assert.Contains(error, result.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
}
