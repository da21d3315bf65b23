/*
 * Integration and unit tests for the database jobs. The HTTP tests post JSON bodies through one
 * client per test to the database and cube-processor endpoints, then check rows, counts, types,
 * keys and errors against the fixed data of the test databases, so they need those servers running
 * with that data unchanged. Connection settings come from environment variables with local
 * defaults, and identifiers are upper-cased for Firebird, whose catalogue reports them that way.
 * The remaining tests call the query helpers, engine limit rewriting, the read-only SQL check and
 * the network policy directly, with no server.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeasureApi.Services.Database;
using MeasureApi.Services.Database.Engines;
using MeasureApi.Services.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeasureApi.Tests;

/// <summary>
/// Database jobs against the servers tests/services/databases.sh starts: PostgreSQL, MariaDB,
/// Firebird 3 and ODBC (unixODBC with the PostgreSQL and MariaDB drivers). Each database "loja"
/// holds categorias (3 rows), vendas (12 rows: id, produto, valor = id*1.5, criado = 2024-01-01 +
/// id days, ativo = id even, categoria_id = 1 + id % 3, a foreign key) and the view vendas_caras.
/// </summary>
public class DatabaseTests : IClassFixture<MeasureApiFactory>
{
    /// <summary>
    /// Each test instance makes its own client, but all of them come from the one factory that
    /// IClassFixture shares across this class, so they all reach the same host.
    /// </summary>
    private readonly HttpClient _client;

    public DatabaseTests(MeasureApiFactory factory) => _client = factory.CreateClient();

    /// <summary>
    /// Only a set, non-empty variable wins. An empty value falls back to the default just as an
    /// unset one does, so a blank variable can't blank a port or a password.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    /// <summary>
    /// The fallback argument is evaluated before Env is called, so the SYSDBA.password file is read
    /// even when the variable is set. Split('=', 2) keeps any '=' inside the password, Trim('"')
    /// drops surrounding quotes, and a file with no ISC_PASSWORD= line makes First throw.
    /// </summary>
    private static string FirebirdPassword() => Env("MEASURE_TEST_FB_PASSWORD",
        File.Exists("/etc/firebird/3.0/SYSDBA.password")
            ? File.ReadLines("/etc/firebird/3.0/SYSDBA.password").First(l => l.StartsWith("ISC_PASSWORD=")).Split('=', 2)[1].Trim('"')
            : "masterkey");

    /// <summary>The request's settings per engine; Firebird names are upper case.</summary>
    private static JsonObject Settings(string engine, string? password = null) => engine switch
    {
        "pg" => new() { ["databaseType"] = "postgresql", ["host"] = "127.0.0.1", ["port"] = int.Parse(Env("MEASURE_TEST_PG_PORT", "55432")), ["databaseName"] = "loja", ["username"] = "postgres", ["password"] = password ?? Env("MEASURE_TEST_PG_PASSWORD", "pw") },
        "my" => new() { ["databaseType"] = "mysql", ["host"] = "127.0.0.1", ["port"] = int.Parse(Env("MEASURE_TEST_MY_PORT", "53306")), ["databaseName"] = "loja", ["username"] = "app", ["password"] = password ?? Env("MEASURE_TEST_MY_PASSWORD", "pw") },
        "fb" => new() { ["databaseType"] = "firebird", ["host"] = "127.0.0.1", ["port"] = int.Parse(Env("MEASURE_TEST_FB_PORT", "3050")), ["databaseName"] = Env("MEASURE_TEST_FB_DATABASE", "/tmp/loja.fdb"), ["username"] = "SYSDBA", ["password"] = password ?? FirebirdPassword() },
        "odbc-pg" => new() { ["databaseType"] = "odbc", ["connectionString"] = $"Driver={{{Env("MEASURE_TEST_ODBC_PG_DRIVER", "PostgreSQL Unicode")}}};Server=127.0.0.1;Port={Env("MEASURE_TEST_PG_PORT", "55432")};Database=loja", ["username"] = "postgres", ["password"] = password ?? Env("MEASURE_TEST_PG_PASSWORD", "pw") },
        "odbc-my" => new() { ["databaseType"] = "odbc", ["connectionString"] = $"Driver={{{Env("MEASURE_TEST_ODBC_MY_DRIVER", "MariaDB Unicode")}}};Server=127.0.0.1;Port={Env("MEASURE_TEST_MY_PORT", "53306")};Database=loja", ["username"] = "app", ["password"] = password ?? Env("MEASURE_TEST_MY_PASSWORD", "pw") },
        _ => throw new ArgumentException(engine)
    };

    /// <summary>
    /// Expected names such as vendas, categorias and id go through this before they are compared
    /// with what the engine returns, so Firebird results are matched in upper case and every other
    /// engine's results as written.
    /// </summary>
    private static string Name(string engine, string name) => engine == "fb" ? name.ToUpperInvariant() : name;

    /// <summary>
    /// The HTTP status is never checked; the body is parsed whatever it is, so failed jobs are
    /// asserted through their success and error properties. A body that is not JSON makes
    /// ReadFromJsonAsync throw and fails the test there.
    /// </summary>
    private async Task<JsonElement> Post(string path, JsonObject body)
    {
        var response = await _client.PostAsJsonAsync(path, body);
        return (await response.Content.ReadFromJsonAsync<JsonElement>())!;
    }

    /// <summary>
    /// Rows come back as arrays of cells. ToString gives the raw JSON text of a number, such as
    /// "5", so ids from different engines and drivers compare as the same strings.
    /// </summary>
    private static List<string?> Column(JsonElement rows, int index) =>
        rows.EnumerateArray().Select(r => r[index].ToString()).ToList();

    /// <summary>
    /// Reads the value of every item in the data array of a distinct filter values response, as
    /// text.
    /// </summary>
    private static IEnumerable<string> Values(JsonElement result) =>
        result.GetProperty("data").EnumerateArray().Select(d => d.GetProperty("value").ToString());

    /// <summary>
    /// Every MemberData theory on this list runs once for each of the five names; Settings throws
    /// ArgumentException for any other name.
    /// </summary>
    public static TheoryData<string> Engines => new() { "pg", "my", "fb", "odbc-pg", "odbc-my" };

    [Theory, MemberData(nameof(Engines))]
    public async Task Test_connection_succeeds_and_reports_a_wrong_password(string engine)
    {
        var ok = await Post("/api/database/test-connection", new() { ["settings"] = Settings(engine) });
        // The settings match the successful call except for the password, so a failure here can
        // only come from the wrong password.
        var bad = await Post("/api/database/test-connection", new() { ["settings"] = Settings(engine, "wrong") });

        Assert.True(ok.GetProperty("success").GetBoolean(), ok.ToString());
        Assert.Equal("Conexão estabelecida com sucesso", ok.GetProperty("message").GetString());
        Assert.False(bad.GetProperty("success").GetBoolean());
        Assert.False(string.IsNullOrEmpty(bad.GetProperty("error").GetString()));
    }

    /// <summary>
    /// The placeholder {{maxId}} becomes 10, leaving ids 1 to 10. Page 2 with size 4 skips (2 - 1)
    /// * 4 = 4 rows and returns 5, 6, 7, 8, while totalRowCount stays 10 because it counts the
    /// whole filtered result, not the page. A null boolType skips the check on the ativo column's
    /// type name for the ODBC sources.
    /// </summary>
    [Theory]
    [InlineData("pg", "boolean")]
    [InlineData("my", "boolean")]
    [InlineData("fb", "boolean")]
    [InlineData("odbc-pg", null)]
    [InlineData("odbc-my", null)]
    public async Task Paginated_query_fills_replacements_and_pages_from_one(string engine, string? boolType)
    {
        var result = await Post("/api/database/execute-paginated-query", new()
        {
            ["settings"] = Settings(engine),
            ["query"] = "SELECT id, valor, ativo FROM vendas WHERE id <= {{maxId}}",
            ["queryReplacements"] = new JsonObject { ["maxId"] = "10" },
            ["pageNumber"] = 2,
            ["pageSize"] = 4
        });

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal(["5", "6", "7", "8"], Column(result.GetProperty("rows"), 0));
        Assert.Equal(10, result.GetProperty("totalRowCount").GetInt32());
        Assert.Equal(2, result.GetProperty("currentPage").GetInt32());
        var types = result.GetProperty("columnDefinitions").EnumerateArray().Select(c => c.GetProperty("dataTypeName").GetString()).ToList();
        Assert.Equal("number", types[0]);
        Assert.Equal("number", types[1]);
        if (boolType != null) Assert.Equal(boolType, types[2]);
    }

    /// <summary>
    /// Worked totals: the inner LIMIT 8 is kept, giving 8 rows, and page 3 of size 3 has only the
    /// last two, 7 and 8. Firebird's UNION of ids 9 to 12 with categorias 1 to 3 gives 7. Ids 7 to
    /// 12 plus 1 to 3 give 9. In the MariaDB case the outer LIMIT 100 cuts nothing, so the total
    /// stays 8; page 2 under ORDER BY id DESC skips 8, 7, 6 and returns 5, 4, 3.
    /// </summary>
    [Theory]
    [InlineData("odbc-pg", "SELECT id FROM (SELECT id FROM vendas ORDER BY id LIMIT 8) s", 3, new[] { "7", "8" }, 8)]
    [InlineData("odbc-my", "SELECT id FROM (SELECT id FROM vendas ORDER BY id LIMIT 8) s", 3, new[] { "7", "8" }, 8)]
    [InlineData("fb", "SELECT ID FROM VENDAS WHERE ID > 8 UNION SELECT ID FROM CATEGORIAS", 2, new[] { "9", "10", "11" }, 7)]
    [InlineData("fb", "WITH C AS (SELECT ID FROM VENDAS WHERE ID > 6) SELECT ID FROM C UNION ALL SELECT ID FROM CATEGORIAS", 1, new[] { "1", "2", "3" }, 9)]
    [InlineData("fb", "SELECT ID, VALOR FROM VENDAS WHERE ID > 6 UNION SELECT ID, 0 FROM CATEGORIAS ORDER BY 2 DESC", 1, new[] { "12", "11", "10" }, 9)]
    [InlineData("my", "WITH c AS (SELECT id FROM vendas ORDER BY id LIMIT 8) SELECT id FROM c ORDER BY id DESC LIMIT 100", 2, new[] { "5", "4", "3" }, 8)]
    public async Task Paging_wraps_only_the_top_level_of_the_query(string engine, string query, int page, string[] ids, int total)
    {
        // Page size 3 for every case, so page n starts after 3 * (n - 1) rows.
        var result = await Post("/api/database/execute-paginated-query", new()
        {
            ["settings"] = Settings(engine), ["query"] = query, ["pageNumber"] = page, ["pageSize"] = 3
        });

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal(ids, Column(result.GetProperty("rows"), 0));
        Assert.Equal(total, result.GetProperty("totalRowCount").GetInt32());
    }

    [Fact]
    public async Task Row_count_is_cached_per_connection_string()
    {
        // The same SQL on two ODBC sources: each must report its own count, not the cached one.
        foreach (var engine in new[] { "odbc-pg", "odbc-my" })
        {
            // A page size of 1000 puts every row of information_schema.tables on one page, so the
            // page length and totalRowCount must be equal on each server, even though the two
            // servers list different numbers of tables.
            var result = await Post("/api/database/execute-paginated-query", new()
            {
                ["settings"] = Settings(engine), ["query"] = "SELECT table_name FROM information_schema.tables", ["pageSize"] = 1000
            });
            Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
            Assert.Equal(result.GetProperty("rows").GetArrayLength(), result.GetProperty("totalRowCount").GetInt32());
        }
    }

    [Fact]
    public async Task Write_statements_are_refused()
    {
        // Run for real, this would empty vendas and change the row counts that every other test
        // here depends on.
        var result = await Post("/api/database/execute-paginated-query", new() { ["settings"] = Settings("pg"), ["query"] = "DELETE FROM vendas" });

        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Contains("read-only", result.GetProperty("error").GetString());
    }

    /// <summary>
    /// WHERE id &lt; 0 matches no row, since ids start at 1, so vendas stays the same whichever
    /// layer refuses the statement. The expected fragments differ in case from one engine to the
    /// other, which is why the check ignores case.
    /// </summary>
    [Theory]
    [InlineData("pg", "DELETE FROM vendas WHERE id < 0 RETURNING id", "read-only")]
    [InlineData("my", "DELETE FROM vendas WHERE id < 0", "READ ONLY")]
    public async Task Cube_queries_run_in_a_read_only_session(string engine, string query, string error)
    {
        // Type 0 with a query, and a profile with connectionType 0 and dbConnectionSettings, are
        // the database form of a cube, as opposed to the local file form (3) in the CSV cube
        // tests.
        var result = await Post("/api/cubeprocessor/process", new()
        {
            ["cube"] = new JsonObject { ["id"] = 8, ["type"] = 0, ["query"] = query },
            ["profile"] = new JsonObject { ["id"] = "ro-" + engine, ["connectionType"] = 0, ["dbConnectionSettings"] = Settings(engine) }
        });

        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Contains(error, result.GetProperty("error").GetString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The schema each engine reports the tables under: public for PostgreSQL, the database name
    /// for MariaDB, and default for Firebird and the ODBC MariaDB source.
    /// </summary>
    [Theory]
    [InlineData("pg", "public", true)]
    [InlineData("my", "loja", true)]
    [InlineData("fb", "default", true)]
    [InlineData("odbc-pg", "public", false)]  // System.Data.Odbc's Tables collection lists no views
    [InlineData("odbc-my", "default", false)]
    public async Task Structure_lists_tables_and_views_by_schema(string engine, string schema, bool views)
    {
        var result = await Post("/api/database/get-structure", new() { ["settings"] = Settings(engine) });

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // Single fails the test if the expected schema name is missing or appears twice; the
        // tables become a name-to-type map so each table and the view is looked up directly.
        var tables = result.GetProperty("schemas").EnumerateArray().Single(s => s.GetProperty("schemaName").GetString() == schema)
            .GetProperty("tables").EnumerateArray().ToDictionary(t => t.GetProperty("name").GetString()!, t => t.GetProperty("objectType").GetString());
        Assert.Equal("TABLE", tables[Name(engine, "vendas")]);
        Assert.Equal("TABLE", tables[Name(engine, "categorias")]);
        if (views) Assert.Equal("VIEW", tables[Name(engine, "vendas_caras")]);
    }

    [Theory]
    [InlineData("pg", "public", "integer", true)]
    [InlineData("my", "loja", "int", true)]
    [InlineData("fb", "default", "INTEGER", true)]
    [InlineData("odbc-pg", "public", "int4", false)]  // System.Data.Odbc has no PrimaryKeys/ForeignKeys collections
    [InlineData("odbc-my", "default", "INT", false)]
    public async Task Table_columns_come_with_types_and_keys(string engine, string schema, string idType, bool keys)
    {
        var result = await Post("/api/database/get-table-columns", new()
        {
            ["settings"] = Settings(engine), ["schemaName"] = schema, ["tableName"] = Name(engine, "vendas")
        });

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        var columns = result.GetProperty("columns").EnumerateArray().ToList();
        // Names are lower-cased because Firebird reports them in upper case. The expected order is
        // the table's column order.
        Assert.Equal(["id", "produto", "valor", "criado", "ativo", "categoria_id"], columns.Select(c => c.GetProperty("name").GetString()!.ToLowerInvariant()));
        Assert.Equal(idType, columns[0].GetProperty("dataType").GetString());
        Assert.False(columns[0].GetProperty("nullable").GetBoolean());
        // isPrimaryKey on id is true only where the engine can report keys; over ODBC it must come
        // back false.
        Assert.Equal(keys, columns[0].GetProperty("isPrimaryKey").GetBoolean());
        var fks = result.GetProperty("foreignKeys").EnumerateArray().ToList();
        // Where keys are not reported, the foreign key list must still be present and empty; the
        // early return skips the checks that would need one.
        if (!keys) { Assert.Empty(fks); return; }
        // vendas has exactly one foreign key, categoria_id pointing to categorias.id, so Single
        // also fails if any extra key is reported.
        var fk = Assert.Single(fks);
        Assert.Equal(Name(engine, "categoria_id"), fk.GetProperty("fkColumn").GetString());
        Assert.Equal(Name(engine, "categorias"), fk.GetProperty("pkTable").GetString());
        Assert.Equal(Name(engine, "id"), fk.GetProperty("pkColumn").GetString());
    }

    [Fact]
    public void Odbc_nullable_unknown_counts_as_nullable() // no driver here reports SQL_NULLABLE_UNKNOWN (2)
    {
        // ParseOdbcNullable is private and static, so it is found through reflection and invoked
        // with a null target.
        var parse = typeof(DatabaseService).GetMethod("ParseOdbcNullable", BindingFlags.NonPublic | BindingFlags.Static)!;

        // The argument is boxed as a short to match the parameter. An int would be a narrowing
        // conversion, which reflection does not make, and Invoke would throw ArgumentException.
        Assert.True((bool)parse.Invoke(null, [(short)2])!);
    }

    [Fact]
    public async Task Config_endpoints_run_the_same_database_jobs()
    {
        // These config routes mirror the paginated, structure and table-columns routes. With {{p}}
        // set to P1, the expected values mean LIKE 'P1%' matches ids 1, 10, 11 and 12, a total of
        // 4; page 2 of size 2 skips 1 and 10 and returns 11 and 12.
        var page = await Post("/api/database/execute-paginated", new()
        {
            ["settings"] = Settings("my"), ["query"] = "SELECT id FROM vendas WHERE produto LIKE '{{p}}%'",
            ["queryReplacements"] = new JsonObject { ["p"] = "P1" }, ["pageNumber"] = 2, ["pageSize"] = 2
        });
        var structure = await Post("/api/database/structure", new() { ["settings"] = Settings("pg") });
        var columns = await Post("/api/database/table-columns", new() { ["settings"] = Settings("pg"), ["schemaName"] = "public", ["tableName"] = "categorias" });

        Assert.Equal(["11", "12"], Column(page.GetProperty("rows"), 0));
        Assert.Equal(4, page.GetProperty("totalRowCount").GetInt32());
        Assert.Contains(structure.GetProperty("schemas")[0].GetProperty("tables").EnumerateArray(), t => t.GetProperty("name").GetString() == "vendas_caras");
        Assert.True(columns.GetProperty("columns")[0].GetProperty("isPrimaryKey").GetBoolean());
    }

    /// <summary>
    /// SQL Server and Oracle point at port 1 with a three-second timeout, so the connection fails
    /// fast and the engine-specific error prefix is what gets checked. The SAP HANA case expects
    /// the error about the client library not being found, so no connection string is needed.
    /// </summary>
    [Theory]
    [InlineData("sqlserver", "Server=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=3;TrustServerCertificate=true", "Erro SQL Server")]
    [InlineData("oracledb", "Data Source=127.0.0.1:1/XE;Connection Timeout=3", "Erro Oracle")]
    [InlineData("saphana", null, "SAP HANA Client não encontrado")]
    public async Task Engines_without_a_server_answer_with_their_own_error(string type, string? connectionString, string error)
    {
        var result = await Post("/api/database/test-connection", new()
        {
            ["settings"] = new JsonObject { ["databaseType"] = type, ["host"] = "127.0.0.1", ["port"] = 1, ["username"] = "u", ["password"] = "p", ["connectionString"] = connectionString }
        });

        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.StartsWith(error, result.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Network_policy_reads_the_host_behind_an_upper_case_protocol_prefix()
    {
        var policy = new OutboundNetworkPolicy { BlockPrivateNetworks = true };

        Assert.Equal(OutboundNetworkPolicy.BlockedDestinationMessage, await policy.CheckHostAsync("TCP:10.0.0.5,1433"));
    }

    /// <summary>
    /// The database form of a profile, with an id that is different for each engine.
    /// </summary>
    private static JsonObject Profile(string engine) => new() { ["id"] = "db-" + engine, ["connectionType"] = 0, ["dbConnectionSettings"] = Settings(engine) };

    [Theory, MemberData(nameof(Engines))]
    public async Task Database_cube_gives_rows_and_a_measure(string engine)
    {
        JsonObject Field(string name, int type) => new() { ["name"] = name, ["isSelected"] = true, ["fieldValueType"] = type, ["fieldCommonType"] = 1 };
        // limitDataCount 3 keeps the first three rows by id. Their criado dates fall on the second
        // to fourth of January 2024 and their valor is 1.5 + 3 + 4.5 = 9, so the Sum measure's
        // monthly bucket (period 0), keyed 2024-01-01, holds 9.
        var result = await Post("/api/cubeprocessor/process", new()
        {
            ["cube"] = new JsonObject
            {
                ["id"] = 7, ["type"] = 0, ["query"] = "SELECT criado, produto, valor FROM vendas ORDER BY id",
                ["generalBusinessIntegratorCubeFields"] = new JsonArray(Field("criado", 4), Field("produto", 3), Field("valor", 5)),
                ["generalBusinessConnectorConfigCustomVariables"] = new JsonArray(new JsonObject
                {
                    ["id"] = 1, ["name"] = "Receita", ["dataFieldName"] = "criado", ["valueFieldName"] = "valor", ["aggregationType"] = 1
                })
            },
            ["profile"] = Profile(engine),
            ["options"] = new JsonObject { ["limitDataCount"] = 3 }
        });

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal(3, result.GetProperty("cubeRawDataRowCount").GetInt32());
        Assert.Equal("P1", result.GetProperty("cubeRawData")[0].GetProperty("produto").GetString());
        var month = result.GetProperty("cubeMeasureData").EnumerateArray().First(m => m.GetProperty("period").GetInt32() == 0);
        Assert.Equal(9, month.GetProperty("categories").GetProperty("-").GetProperty("2024-01-01").GetDouble());
    }

    [Fact]
    public async Task Database_cube_suffixes_every_copy_of_a_duplicate_column()
    {
        // The result has columns a_1, a, a. Every copy of the duplicated name is renamed and none
        // keeps plain a, which is why a is null. The first copy's a_1 is taken by the real column,
        // so it becomes a_1_1, and the second copy becomes a_2.
        var result = await Post("/api/cubeprocessor/process", new()
        {
            ["cube"] = new JsonObject
            {
                ["id"] = 11, ["type"] = 0, ["query"] = "SELECT 1 AS a_1, 2 AS a, 3 AS a",
                ["generalBusinessIntegratorCubeFields"] = new JsonArray(new[] { "a", "a_1", "a_1_1", "a_2" }.Select(n => (JsonNode)new JsonObject { ["name"] = n, ["isSelected"] = true }).ToArray())
            },
            ["profile"] = Profile("pg")
        });

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal("""{"a":null,"a_1":1,"a_1_1":2,"a_2":3}""", result.GetProperty("cubeRawData")[0].ToString());
    }

    [Theory]
    [InlineData("pg", "item")]
    [InlineData("my", "item")]
    [InlineData("fb", "ITEM")]
    [InlineData("odbc-pg", "item")]
    [InlineData("odbc-my", "item")]
    [InlineData("odbc-my", "item", "grupo")] // GROUP is reserved: its alias must be quoted
    public async Task Distinct_filter_values_come_from_a_distinct_query(string engine, string filterField, string? groupField = null)
    {
        // 1728 rows: a distinct over the first 200 (the in-memory fallback) would miss groups 10-12.
        var result = await Post("/api/cubeprocessor/get-distinct-filter-values", new()
        {
            ["cube"] = new JsonObject { ["id"] = 9, ["query"] = "SELECT a.id AS grupo, b.id AS item FROM vendas a, vendas b, vendas c" },
            ["profile"] = Profile(engine),
            ["valueField"] = "grupo",
            ["labelField"] = "grupo",
            ["groupField"] = groupField,
            ["dataFilters"] = new JsonArray(new JsonObject
            {
                ["filterName"] = "f",
                ["filterItems"] = new JsonArray(new JsonObject { ["valueFieldName"] = filterField, ["comparisonType"] = 2, ["valueFixedString"] = "10" })
            })
        });

        // Values are sorted as numbers before the comparison, so the order the server returns them
        // in does not matter.
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal(Enumerable.Range(1, 12), Values(result).Select(int.Parse).Order());
    }

    [Theory]
    [InlineData("pg", "SELECT categoria_id AS \"Cat\" FROM vendas", new[] { "1", "2", "3" })]
    // The safety limit of 200 rows applies to the main query only, not to the 1728 rows of its subquery.
    [InlineData("fb", "SELECT COUNT(*) AS \"Cat\" FROM (SELECT A.ID FROM VENDAS A, VENDAS B, VENDAS C) D", new[] { "1728" })]
    public async Task Distinct_filter_values_fall_back_to_memory_when_the_distinct_query_fails(string engine, string query, string[] values)
    {
        // "cat" does not exist for PostgreSQL or Firebird ("Cat" is quoted); the in-memory path matches it case-insensitively.
        var result = await Post("/api/cubeprocessor/get-distinct-filter-values", new()
        {
            ["cube"] = new JsonObject { ["id"] = 10, ["query"] = query },
            ["profile"] = Profile(engine),
            ["valueField"] = "cat",
            ["labelField"] = "cat"
        });

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal(values, Values(result).Order());
    }

    // ---- DatabaseQueryHelpers: clause handling at depth zero ----

    [Theory]
    [InlineData("SELECT a FROM t ORDER BY a", "ORDER BY", true)]
    [InlineData("SELECT a FROM (SELECT a FROM t ORDER BY a LIMIT 5) s", "ORDER BY", false)]
    [InlineData("SELECT 'ORDER BY' AS x, \"order by\" FROM t -- ORDER BY a", "ORDER BY", false)]
    [InlineData("SELECT a FROM t LIMIT 10", "LIMIT", true)]
    [InlineData("SELECT a FROM t WHERE x IN (SELECT x FROM u LIMIT 3)", "LIMIT", false)]
    [InlineData("SELECT a FROM t LIMIT {{n}}", "LIMIT", true)]
    [InlineData("SELECT a FROM t ORDER BY 1 OFFSET 5 ROWS", "OFFSET", true)]
    [InlineData("SELECT offset FROM t", "OFFSET", false)]
    [InlineData("SELECT TOP 5 a FROM t", "TOP", true)]
    [InlineData("SELECT DISTINCT TOP (5) a FROM t", "TOP", true)]
    [InlineData("SELECT a FROM (SELECT TOP 5 a FROM t) s", "TOP", false)]
    [InlineData("SELECT FIRST 5 a FROM t", "FIRST/SKIP", true)]
    [InlineData("SELECT first FROM t", "FIRST/SKIP", false)]
    [InlineData("SELECT FIRST 5 SKIP 10 a FROM t", "FIRST+SKIP", true)]
    [InlineData("SELECT SKIP 10 a FROM t", "FIRST+SKIP", false)]
    [InlineData("SELECT a FROM t UNION ALL SELECT a FROM u", "UNION", true)]
    [InlineData("SELECT a FROM (SELECT a FROM t UNION ALL SELECT a FROM u) s", "UNION", false)]
    [InlineData("SELECT a FROM t UNION SELECT a FROM u", "UNION", true)]
    [InlineData("SELECT 'x UNION SELECT' FROM t", "UNION", false)]
    [InlineData("SELECT a FROM t FETCH FIRST 5 ROWS ONLY", "FETCH", true)]
    public void Clause_checks_look_only_at_the_top_level(string sql, string clause, bool expected)
    {
        // Maps each label to its helper; any label not listed, here only "FETCH", falls to
        // HasFetchFirstAtDepthZero. Single-quoted text, double-quoted identifiers, line comments,
        // parentheses and bare column names such as offset or first must all leave a clause
        // undetected.
        var actual = clause switch
        {
            "ORDER BY" => DatabaseQueryHelpers.HasOrderByAtDepthZero(sql),
            "LIMIT" => DatabaseQueryHelpers.HasLimitAtDepthZero(sql),
            "OFFSET" => DatabaseQueryHelpers.HasOffsetAtDepthZero(sql),
            "TOP" => DatabaseQueryHelpers.HasTopAtDepthZero(sql),
            "FIRST/SKIP" => DatabaseQueryHelpers.HasFirstSkipAtDepthZero(sql),
            "FIRST+SKIP" => DatabaseQueryHelpers.HasFirstSkipPairClause(sql),
            "UNION" => DatabaseQueryHelpers.HasUnionAtDepthZero(sql),
            _ => DatabaseQueryHelpers.HasFetchFirstAtDepthZero(sql)
        };
        Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData("limit", "SELECT a FROM (SELECT a FROM t LIMIT 3) s LIMIT 10", "SELECT a FROM (SELECT a FROM t LIMIT 3) s")]
    [InlineData("limit", "SELECT a FROM t LIMIT 10 OFFSET 20", "SELECT a FROM t OFFSET 20")]
    [InlineData("offset", "SELECT a FROM t ORDER BY a OFFSET 5 ROWS FETCH NEXT 10 ROWS ONLY", "SELECT a FROM t ORDER BY a")]
    [InlineData("order", "SELECT ROW_NUMBER() OVER (ORDER BY a) FROM t ORDER BY a LIMIT 5 -- note", "SELECT ROW_NUMBER() OVER (ORDER BY a) FROM t")]
    [InlineData("order", "SELECT a FROM t WHERE b = 'ORDER BY x'", "SELECT a FROM t WHERE b = 'ORDER BY x'")]
    [InlineData("top", "SELECT DISTINCT TOP 10 PERCENT WITH TIES a FROM t", "SELECT DISTINCT a FROM t")]
    [InlineData("firstskip", "SELECT FIRST 5 SKIP 10 a FROM (SELECT FIRST 2 a FROM t) s", "SELECT a FROM (SELECT FIRST 2 a FROM t) s")]
    [InlineData("fetch", "SELECT a FROM t ORDER BY a FETCH FIRST 5 ROWS ONLY", "SELECT a FROM t ORDER BY a")]
    [InlineData("addtop", "WITH c AS (SELECT a FROM t) SELECT DISTINCT a FROM c", "WITH c AS (SELECT a FROM t) SELECT DISTINCT TOP 7 a FROM c")]
    [InlineData("addfirstskip", "WITH c AS (SELECT a FROM t) SELECT DISTINCT a FROM c", "WITH c AS (SELECT a FROM t) SELECT FIRST 7 SKIP 14 DISTINCT a FROM c")]
    public void Clause_rewrites_touch_only_the_top_level(string rewrite, string sql, string expected)
    {
        // The expected rewrites show the rules. StripOrderBy removes everything after the
        // top-level ORDER BY, including a LIMIT and a comment, but keeps an ORDER BY inside
        // OVER(). Stripping LIMIT keeps the OFFSET. TOP is added after DISTINCT, while FIRST and
        // SKIP go before it, and both are placed in the main SELECT after a leading WITH.
        var actual = rewrite switch
        {
            "limit" => DatabaseQueryHelpers.StripLimitAtDepthZero(sql),
            "offset" => DatabaseQueryHelpers.StripOffsetAtDepthZero(sql),
            "order" => DatabaseQueryHelpers.StripOrderBy(sql),
            "top" => DatabaseQueryHelpers.StripTopAtDepthZero(sql),
            "firstskip" => DatabaseQueryHelpers.StripFirstSkipAtDepthZero(sql),
            "fetch" => DatabaseQueryHelpers.StripFetchFirstAtDepthZero(sql),
            "addtop" => DatabaseQueryHelpers.AddTopAfterFirstSelect(sql, 7),
            _ => DatabaseQueryHelpers.AddFirstSkipAfterFirstSelect(sql, 7, 14)
        };
        Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData("pg", "SELECT a FROM t;\n", "SELECT a FROM t LIMIT 5")]
    [InlineData("my", "SELECT a FROM t;\n", "SELECT a FROM t LIMIT 5")]
    [InlineData("oracle", "SELECT a FROM t ORDER BY a;\n", "SELECT a FROM t ORDER BY a FETCH FIRST 5 ROWS ONLY")]
    [InlineData("odbc", "SELECT a FROM t; ", "SELECT a FROM t LIMIT 5")]
    [InlineData("hana", "SELECT a FROM t;\n", "SELECT a FROM t LIMIT 5")]
    public void Limit_goes_before_a_trailing_semicolon_and_line_break(string engine, string sql, string expected)
    {
        // Firebird has no case here. Oracle is the default arm, so the "oracle" label picks it
        // along with any label not listed.
        IDatabaseEngine target = engine switch
        {
            "pg" => new PostgresDatabaseEngine(NullLogger<PostgresDatabaseEngine>.Instance),
            "my" => new MySqlDatabaseEngine(NullLogger<MySqlDatabaseEngine>.Instance),
            "odbc" => new OdbcDatabaseEngine(NullLogger<OdbcDatabaseEngine>.Instance),
            "hana" => new SapHanaDatabaseEngine(NullLogger<SapHanaDatabaseEngine>.Instance),
            _ => new OracleDatabaseEngine(NullLogger<OracleDatabaseEngine>.Instance)
        };
        // The trailing semicolon and whitespace are dropped before the limit is appended; "SELECT
        // a FROM t; LIMIT 5" would be two statements. Oracle appends FETCH FIRST after its ORDER
        // BY, and the other engines append LIMIT.
        Assert.Equal(expected, target.ApplyLimit(sql, 5));
    }

    [Theory]
    [InlineData("WITH a AS (SELECT 1 x), b AS (SELECT x FROM a) SELECT x FROM b", "WITH a AS (SELECT 1 x), b AS (SELECT x FROM a)", "SELECT x FROM b")]
    [InlineData("SELECT x FROM (WITH a AS (SELECT 1 x) SELECT x FROM a) s", "", "SELECT x FROM (WITH a AS (SELECT 1 x) SELECT x FROM a) s")]
    public void Split_separates_a_leading_with_from_the_main_select(string sql, string cte, string main)
    {
        // The result is a tuple with the CTE part and the main query, both without the whitespace
        // between them. A WITH inside a subquery is not leading, so the CTE part is empty and the
        // main query is the whole text.
        Assert.Equal((cte, main), DatabaseQueryHelpers.SplitCTEAndMainQuery(sql));
    }

    [Theory]
    [InlineData("pg", "public")]
    [InlineData("my", "loja")]
    [InlineData("fb", "default")]
    public async Task Table_columns_take_the_names_as_literals(string engine, string schema)
    {
        // The names go into the catalogue SQL: a quote (or MySQL's backslash) must not end the literal.
        var result = await Post("/api/database/get-table-columns", new()
        {
            ["settings"] = Settings(engine), ["schemaName"] = schema, ["tableName"] = Name(engine, "vendas\\' OR 1=1 OR 'a'='")
        });

        // Success with an empty list means the whole text was looked up as the name of a table
        // that doesn't exist. Had the quote closed the literal, OR 1=1 would have matched columns
        // of every table.
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Empty(result.GetProperty("columns").EnumerateArray());
    }

    // ---- SqlQuerySecurity: only one read-only SELECT ----

    [Theory]
    [InlineData("SELECT * FROM t;", true, null)]
    [InlineData("WITH c AS (SELECT 1 AS x) SELECT x FROM c", true, null)]
    [InlineData("SELECT a FROM t UNION ALL SELECT a FROM u", true, null)]
    [InlineData("SELECT 'DELETE FROM t; DROP TABLE t' AS \"update\", replace(a, 'x', 'y') FROM t", true, null)]
    [InlineData("DELETE FROM t", false, "read-only")]
    [InlineData("WITH d AS (DELETE FROM t RETURNING *) SELECT * FROM d", false, "'DELETE'")]
    [InlineData("SELECT 1; DROP TABLE t", false, "Apenas uma instrução")]
    [InlineData("SELECT 1 SELECT 2", false, "Apenas uma instrução")]
    [InlineData("SELECT * INTO x FROM t", false, "SELECT INTO")]
    [InlineData("SELECT a AS comment FROM t", false, "'COMMENT'")]
    [InlineData("SELECT /*! DELETE */ 1", false, "executáveis")]
    [InlineData("SELECT a FROM t WHERE id <= 3# it's the last id\nORDER BY a", true, null)]
    [InlineData("SELECT (1", false, "Parênteses")]
    [InlineData("SELECT 'x", false, "Literal")]
    [InlineData("   ", false, "não fornecida")]
    public void Read_only_check_accepts_one_select_and_refuses_writes(string sql, bool valid, string? error)
    {
        var result = SqlQuerySecurity.ValidateReadOnlyQuery(sql);

        Assert.Equal(valid, result.IsValid);
        // Only a fragment of each message is checked, since the full messages carry more text
        // around it.
        if (error != null) Assert.Contains(error, result.Error);
    }

    [Fact]
    public void Read_only_check_fills_replacements_before_checking_and_strips_the_semicolon()
    {
        // The placeholder is filled before the check. The normalized text loses the line comment,
        // the line break and the final semicolon, leaving the query ending in 5.
        var ok = SqlQuerySecurity.ValidateReadOnlyQuery("SELECT * FROM t WHERE id <= {{max}} -- fim\n;", new Dictionary<string, string> { ["max"] = "5" });
        // After substitution the query becomes two statements, "… id = 1; DROP TABLE t", so it is
        // refused; checking the query before filling the placeholder would have let it through.
        var injected = SqlQuerySecurity.ValidateReadOnlyQuery("SELECT * FROM t WHERE id = {{id}}", new Dictionary<string, string> { ["id"] = "1; DROP TABLE t" });

        Assert.Equal("SELECT * FROM t WHERE id <= 5", ok.NormalizedQuery);
        Assert.False(injected.IsValid);
    }

    /// <summary>
    /// A page number below 1 becomes 1, as 0 and -3 show. A page size of 0 becomes 10 and 5000 is
    /// capped at 1000, while 4 and 25 come back unchanged.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1, 10)]
    [InlineData(-3, 5000, 1, 1000)]
    [InlineData(4, 25, 4, 25)]
    public void Page_number_and_size_are_normalized(int page, int size, int expectedPage, int expectedSize)
    {
        Assert.Equal(expectedPage, SqlQuerySecurity.NormalizePageNumber(page));
        Assert.Equal(expectedSize, SqlQuerySecurity.NormalizePageSize(size));
    }
}
