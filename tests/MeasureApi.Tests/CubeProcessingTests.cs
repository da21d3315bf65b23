using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using MeasureApi.Models;
using MeasureApi.Services.Processing;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeasureApi.Tests;

/// <summary>
/// Cube processing (/process, /process-batch, /process-all, the named pipe) on a local CSV cube,
/// then the rules those jobs rest on: formulas, period keys, aggregations, filters, joins, row cap.
/// </summary>
public class CubeProcessingTests : IClassFixture<MeasureApiFactory>
{
    private static readonly string Dir = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "cube-tests-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    private static readonly string Vendas = WriteCsv("vendas.csv", """
        data,categoria,preco,quantidade
        2024-01-15,Norte,10.5,2
        2024-01-20,Sul,4,5
        2024-02-03,Norte,3,10
        """);

    private const string Fields = """
        [{"name":"data","isSelected":true,"fieldValueType":4},
         {"name":"categoria","isSelected":true,"fieldValueType":3},
         {"name":"preco","isSelected":true,"fieldValueType":5},
         {"name":"quantidade","isSelected":true,"fieldValueType":5},
         {"name":"total","isSelected":true,"fieldValueType":5,"formula":"[preco] * [quantidade]"}]
        """;

    private const string Receita =
        """{"id":101,"name":"Receita","dataFieldName":"data","valueFieldName":"total","groupFieldName":"categoria","aggregationType":1}""";

    private const string Measures = "[" + Receita +
        """,{"id":102,"name":"Pedidos","dataFieldName":"data","aggregationType":3}]""";

    private readonly MeasureApiFactory _factory;

    public CubeProcessingTests(MeasureApiFactory factory) => _factory = factory;

    private static string WriteCsv(string name, string content)
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllText(path, content.Replace("\r", "") + "\n");
        return path;
    }

    /// <summary>A request as the client sends it: camelCase JSON, enums as numbers.</summary>
    private static string Req(int id = 1, string fields = Fields, string measures = Measures,
        string extra = "", string? profile = null) => $$"""
        {"cube":{"id":{{id}},"name":"Vendas {{id}}","type":3,
                 "generalBusinessIntegratorCubeFields":{{fields}},
                 "generalBusinessConnectorConfigCustomVariables":{{measures}}},
         "profile":{{profile ?? CsvProfile(Vendas)}}
         {{extra}}}
        """;

    private static string CsvProfile(string path) =>
        $$$"""{"id":"p1","connectionType":3,"localFileConnectionSettings":{"filePath":"{{{path}}}"}}""";

    private static async Task<JsonNode> Post(HttpClient client, string route, string json, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await client.PostAsync("/api/cubeprocessor/" + route,
            new StringContent(json, Encoding.UTF8, "application/json"));
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{response.StatusCode}: {body}");
        return JsonNode.Parse(body)!;
    }

    private Task<JsonNode> Process(string json) => Post(_factory.CreateClient(), "process", json);

    /// <summary>Categories of one measure and period, as compact JSON.</summary>
    private static string Categories(JsonNode response, int variableId, int period) =>
        response["cubeMeasureData"]!.AsArray()
            .Single(m => (int)m!["variableId"]! == variableId && (int)m["period"]! == period)!["categories"]!
            .ToJsonString();

    // ---------------------------------------------------------------- jobs

    [Fact]
    public async Task Process_returns_fields_formula_and_measures_for_every_period()
    {
        var r = await Process(Req());

        Assert.True((bool)r["success"]!);
        Assert.Equal(1, (int)r["cubeId"]!);
        Assert.Equal(3, (int)r["cubeRawDataRowCount"]!);
        Assert.False((bool)r["cubeRawDataTruncated"]!);
        Assert.Null(r["formulaErrors"]);
        Assert.Equal(
            """{"data":"2024-01-15T00:00:00","categoria":"Norte","preco":10.5,"quantidade":2,"total":21}""",
            r["cubeRawData"]![0]!.ToJsonString());
        Assert.Equal([21.0, 20.0, 30.0], r["cubeRawData"]!.AsArray().Select(x => (double)x!["total"]!));
        // Sorted by period (stable): 101 p0, 102 p0, 101 p1, ...
        Assert.Equal([0, 0, 1, 1, 2, 2, 3, 3, 5, 5, 6, 6, 7, 7],
            r["cubeMeasureData"]!.AsArray().Select(m => (int)m!["period"]!));
        Assert.Equal([101, 102], r["cubeMeasureData"]!.AsArray().Take(2).Select(m => (int)m!["variableId"]!));

        Assert.Equal("""{"Norte":{"2024-01-01":21,"2024-02-01":30},"Sul":{"2024-01-01":20}}""", Categories(r, 101, 0));
        foreach (var p in new[] { 1, 2, 3, 5 })
        {
            Assert.Equal("""{"Norte":{"2024-01-01":51},"Sul":{"2024-01-01":20}}""", Categories(r, 101, p));
            Assert.Equal("""{"-":{"2024-01-01":3}}""", Categories(r, 102, p));
        }
        Assert.Equal("""{"Norte":{"2024-01-14":21,"2024-01-28":30},"Sul":{"2024-01-14":20}}""", Categories(r, 101, 6));
        Assert.Equal("""{"Norte":{"2024-01-15":21,"2024-02-03":30},"Sul":{"2024-01-20":20}}""", Categories(r, 101, 7));
        Assert.Equal("""{"-":{"2024-01-01":2,"2024-02-01":1}}""", Categories(r, 102, 0));
        Assert.Equal("""{"-":{"2024-01-14":2,"2024-01-28":1}}""", Categories(r, 102, 6));
        Assert.Equal("""{"-":{"2024-01-15":1,"2024-01-20":1,"2024-02-03":1}}""", Categories(r, 102, 7));
    }

    [Fact]
    public async Task Process_batch_returns_one_response_per_cube_in_input_order()
    {
        var r = await Post(_factory.CreateClient(), "process-batch", $"[{Req(7)},{Req(8)}]");

        Assert.Equal([7, 8], r.AsArray().Select(x => (int)x!["cubeId"]!));
        Assert.All(r.AsArray(), x => Assert.Equal(14, x!["cubeMeasureData"]!.AsArray().Count));
    }

    [Fact]
    public async Task Process_batch_with_no_allowed_concurrency_is_a_500()
    {
        using var factory = new MeasureApiFactory();
        factory.Settings["CubeProcessor:MaxConcurrentProcessing"] = "0";

        var r = await Post(factory.CreateClient(), "process-batch", $"[{Req()}]", HttpStatusCode.InternalServerError);

        Assert.StartsWith("Erro interno:", (string)r["error"]!);
    }

    [Fact]
    public async Task Process_all_processes_each_request_in_order()
    {
        var client = _factory.CreateClient();

        var r = await Post(client, "process-all", $"[{Req(3)},{Req(4, profile: "{}")}]");

        Assert.Equal([3, 4], r.AsArray().Select(x => (int)x!["cubeId"]!));
        Assert.Equal([true, false], r.AsArray().Select(x => (bool)x!["success"]!));
        Assert.Equal("[]", (await Post(client, "process-all", "[]")).ToJsonString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // a duplex client keeps its write side open while it reads the reply
    public async Task Pipe_answers_one_bom_prefixed_line_with_the_pascal_case_response(bool halfClose)
    {
        _ = _factory.Server; // starts the host, and with it the pipe server
        var path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _factory.PipeName);
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        for (var i = 0; ; i++)
        {
            try { await socket.ConnectAsync(new UnixDomainSocketEndPoint(path)); break; }
            catch (SocketException) when (i < 50) { await Task.Delay(100); }
        }

        using var stream = new NetworkStream(socket);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(Req()));
        if (halfClose) socket.Shutdown(SocketShutdown.Send);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer).WaitAsync(TimeSpan.FromSeconds(30)); // the server closes after its reply
        var bytes = buffer.ToArray();

        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        Assert.Equal((byte)'\n', bytes[^1]);
        var r = JsonNode.Parse(bytes.AsSpan(3))!;
        Assert.True((bool)r["Success"]!);
        Assert.Equal(30.0, (double)r["CubeRawData"]![2]!["total"]!);
        var first = r["CubeMeasureData"]![0]!;
        Assert.Equal(101, (int)first["variableId"]!);
        Assert.Equal("""{"Norte":{"2024-01-01":21.0,"2024-02-01":30.0},"Sul":{"2024-01-01":20.0}}""",
            first["Categories"]!.ToJsonString());
    }

    // ---------------------------------------------------------------- source and formula errors

    [Theory]
    [InlineData("""{"localFileConnectionSettings":{"filePath":"VENDAS"}}""", "Tipo de conexão não informado")]
    [InlineData("""{"connectionType":3,"localFileConnectionSettings":{"filePath":"DIR/nao-existe.csv"}}""", "Arquivo não encontrado: DIR/nao-existe.csv")]
    [InlineData("""{"connectionType":3,"localFileConnectionSettings":{"filePath":"DIR/dados.json"}}""", "Caminho do arquivo ou upload no servidor não informado")]
    public async Task Process_reports_what_is_wrong_with_the_source(string profile, string error)
    {
        string Fill(string s) => s.Replace("VENDAS", Vendas).Replace("DIR", Dir);

        var r = await Process(Req(profile: Fill(profile)));

        Assert.False((bool)r["success"]!);
        Assert.Equal(Fill(error), (string)r["error"]!);
    }

    [Fact]
    public async Task Failed_formulas_leave_the_field_null_and_say_why()
    {
        var fields = Fields.Replace("[preco] * [quantidade]", "[preco] *").TrimEnd().TrimEnd(']') + """
            ,{"name":"a","isSelected":true,"formula":"[b] + 1"},{"name":"b","isSelected":true,"formula":"[a] + 1"},
             {"name":"c","isSelected":true,"formula":"[s] + [d]"},{"name":"s","isSelected":true,"formula":"[s] + 1"},
             {"name":"d","isSelected":true,"formula":"[c] + 1"}]
            """;

        var r = await Process(Req(fields: fields));

        Assert.All(r["cubeRawData"]!.AsArray(), row =>
        {
            Assert.Null(row!["total"]);
            Assert.Null(row["a"]);
            Assert.Null(row["d"]); // c -> s -> s, then c -> d -> c
        });
        var errors = r["formulaErrors"]!.AsArray();
        var parse = errors.Where(e => (string)e!["fieldName"]! == "total").ToList();
        Assert.Equal([0, 1, 2], parse.Select(e => (int)e!["rowIndex"]!).Order());
        Assert.Equal("Fórmula inválida: Error parsing the expression.", (string)parse[0]!["error"]!);
        Assert.Equal("[preco] *", (string)parse[0]!["formula"]!);
        Assert.Equal(3, errors.Count(e => (string)e!["error"]! == "Dependência circular"));
        Assert.Equal("{}", Categories(r, 101, 0)); // the measure over the broken field is empty
    }

    [Theory]
    [InlineData("IF([preco] > 5, 'alto', 'baixo')", "alto")]
    [InlineData("IFS([preco] > 100, 'a', [preco] > 5, 'b')", "b")]
    [InlineData("SWITCH([categoria], 'Norte', 1, 'Sul', 2, 0)", "1")]
    [InlineData("SWITCH([categoria], 'Leste', 1, 0)", "0")]
    [InlineData("CONCAT([categoria], '-', LEFT('abcdef', 3))", "Norte-abc")]
    [InlineData("MAX(1, [preco], 3) + MIN(4, [preco])", "14.5")]
    [InlineData("AVG(2, 4, 9)", "5")]
    [InlineData("AND([preco] > 1, [quantidade] < 3)", "True")]
    [InlineData("OR([preco] < 1, NOT(true))", "False")]
    [InlineData("DATE(2024, 2, 29)", "02/29/2024 00:00:00")]
    [InlineData("DAYS_BETWEEN(DATE(2024, 1, 1), [data]) + MONTH([data]) + WEEKDAY([data])", "16")]
    [InlineData("ROUND({preco} / 3, 2) + ${quantidade}", "5.5")]
    [InlineData("[desconhecido] + [vazio] + 1", "1")]
    [InlineData("IFERROR(1 / 0, -1)", "-1")]
    [InlineData("IFERROR(VALUE('x'), 1) + IFERROR(CONCAT(VALUE('x'), 'a'), 2)", "3")]
    [InlineData("[texto] * 2", "3")]                                   // "1,5" is 1.5
    [InlineData("DATE_ONLY(PARSE_DATE('05/03/2024'), 'yyyy-MM-dd')", "2024-03-05")] // day first
    public void Formula_functions(string formula, string expected)
    {
        var ok = Evaluate(formula, out var result, out var error);

        Assert.True(ok, error);
        Assert.Equal(expected, Convert.ToString(result, CultureInfo.InvariantCulture));
    }

    [Theory]
    [InlineData("SWITCH([quantidade], 2, 'two', 5, 'five', 'other')", "two,five,other")] // numbers compare as numbers
    [InlineData("[preco] * {quantidade}", "21,20,30")]                                   // {x} is a reference too
    [InlineData("VALUE('1.234,56') + VALUE('1,5')", "1236.06,1236.06,1236.06")]          // the last mark is the decimal one
    public async Task Formula_fields_on_a_cube(string formula, string expected)
    {
        var r = await Process(Req(fields: Fields.Replace("\"fieldValueType\":5,\"formula\":\"[preco] * [quantidade]\"", $"\"formula\":\"{formula}\"")));

        Assert.Null(r["formulaErrors"]);
        Assert.Equal(expected, string.Join(",", r["cubeRawData"]!.AsArray().Select(x => x!["total"]!.ToString())));
    }

    [Theory]
    [InlineData("(1 + ", "Fórmula inválida: Error parsing the expression.")]
    [InlineData("SWITCH([categoria], 'Leste', 1)", "No match found in SWITCH and no default value was provided.")]
    [InlineData("DATE(2023, 2, 29)", "Invalid date: 2023/2/29")]
    [InlineData("VALUE('x')", "Não foi possível converter \"x\" para um número.")]
    public void Formula_errors(string formula, string expected)
    {
        Assert.False(Evaluate(formula, out var result, out var error));
        Assert.Null(result);
        Assert.Equal(expected, error);
    }

    private static bool Evaluate(string formula, out object? result, out string? error) =>
        new FormulaEvaluator().TryEvaluateFormula(formula, new Dictionary<string, object?>
        {
            ["preco"] = 10.5, ["quantidade"] = 2.0, ["categoria"] = "Norte",
            ["data"] = new DateTime(2024, 1, 15), ["vazio"] = null, ["texto"] = "1,5",
        }, out result, out error);

    // ---------------------------------------------------------------- periods and aggregations

    [Theory]
    [InlineData("2024-08-20", 0, 0, "2024-08-01")]
    [InlineData("2024-08-20", 1, 0, "2024-07-01")]
    [InlineData("2024-08-20", 2, 0, "2024-07-01")]
    [InlineData("2024-05-20", 3, 0, "2024-01-01")]
    [InlineData("2024-08-20", 5, 0, "2024-01-01")]
    [InlineData("2024-08-20", 7, 0, "2024-08-20")]
    [InlineData("2024-01-15", 6, 0, "2024-01-14")] // Monday, weeks from Sunday
    [InlineData("2024-01-15", 6, 1, "2024-01-15")] // weeks from Monday
    [InlineData("2024-01-15", 6, 6, "2024-01-13")] // weeks from Saturday
    [InlineData("2024-01-14", 6, 1, "2024-01-08")] // Sunday, weeks from Monday
    [InlineData("2021-01-01", 6, 0, "2020-12-27")] // ISO week 53 of the year before
    [InlineData("2024-12-30", 6, 0, "2024-12-29")] // ISO week 1 of the year after
    [InlineData("2019-12-30", 6, 3, "2019-12-25")]
    public async Task Period_key_is_the_start_of_the_period(string date, int period, int weekStart, string key)
    {
        var rows = new List<Dictionary<string, object>> { new() { ["data"] = DateTime.Parse(date, CultureInfo.InvariantCulture), ["v"] = 1.0 } };
        var measure = new CustomVariableDto { Id = 1, DataFieldName = "data", ValueFieldName = "v", AggregationType = 1 };

        var result = await new MeasureProcessor(NullLogger<MeasureProcessor>.Instance)
            .ProcessMeasuresAsync([measure], rows, (EWeekStartDay)weekStart);

        var categories = result.Data.Single(m => m.Period == (EReportPeriod)period).Categories!;
        Assert.Equal(key, Assert.Single(categories["-"]).Key);
        // The key falls in the date's own period, also for a week across the new year.
        Assert.Equal(
            PeriodCalculator.GetPeriod(DateTime.Parse(date, CultureInfo.InvariantCulture), (EReportPeriod)period, (EWeekStartDay)weekStart),
            PeriodCalculator.GetPeriod(DateTime.Parse(key, CultureInfo.InvariantCulture), (EReportPeriod)period, (EWeekStartDay)weekStart));
    }

    [Theory]
    [InlineData(1, true, 16, false)]      // Sum; the category summing to zero is left out
    [InlineData(2, true, 4, true)]        // Average
    [InlineData(3, true, 3, true)]        // Count with a value field counts distinct values
    [InlineData(3, false, 4, true)]       // Count without one counts rows
    [InlineData(4, true, 6, true)]        // Max
    [InlineData(5, true, 3, true)]        // Min
    [InlineData(7, true, 2, true)]        // CountLast: values on the latest day
    [InlineData(8, true, 9, true)]        // SumLast: the latest value of each day, summed
    [InlineData(9, true, 4, true)]        // CountFirstOne: value at the earliest time
    [InlineData(10, true, 3, true)]       // GetLastRegisterValue
    [InlineData(101, true, 3, true)]      // CountDistinct
    [InlineData(102, true, 3.5, true)]    // Median
    [InlineData(103, true, 4, true)]      // First
    [InlineData(104, true, 3, true)]      // Last
    [InlineData(null, true, 16, false)]   // no type: Sum
    public async Task Aggregations_per_category_and_month(int? aggregation, bool withValueField, double expectedA, bool zeroCategoryKept)
    {
        Dictionary<string, object> Row(string at, string category, double v) =>
            new() { ["data"] = DateTime.Parse(at, CultureInfo.InvariantCulture), ["cat"] = category, ["v"] = v };
        var rows = new List<Dictionary<string, object>>
        {
            Row("2024-01-10T08:00", "A", 4), Row("2024-01-10T18:00", "A", 6), Row("2024-01-20", "A", 3), Row("2024-01-20", "A", 3),
            Row("2024-01-15", "Z", 1), Row("2024-01-15", "Z", -1),
        };
        var measure = new CustomVariableDto
        {
            Id = 1, DataFieldName = "data", GroupFieldName = "cat", AggregationType = aggregation,
            ValueFieldName = withValueField ? "v" : null,
        };

        var result = await new MeasureProcessor(NullLogger<MeasureProcessor>.Instance).ProcessMeasuresAsync([measure], rows);

        var month = result.Data.Single(m => m.Period == EReportPeriod.Mensal).Categories!;
        Assert.Equal(expectedA, month["A"]["2024-01-01"]);
        Assert.Equal(zeroCategoryKept, month.ContainsKey("Z"));
    }

    [Fact]
    public async Task CountDistinct_of_a_date_field_counts_the_dates()
    {
        var r = await Process(Req(measures: """[{"id":101,"name":"Dias","dataFieldName":"data","valueFieldName":"data","aggregationType":101}]"""));

        Assert.Equal("""{"-":{"2024-01-01":2,"2024-02-01":1}}""", Categories(r, 101, 0));
        Assert.Equal("""{"-":{"2024-01-01":3}}""", Categories(r, 101, 5));
    }

    [Theory]
    [InlineData("itens[1].v", "10")] // an index part picks one element of a JSON array
    [InlineData("item", "")]         // a missing key named like a member of the JSON element
    [InlineData("valueKind", "")]
    public void Nested_path_on_json_data(string path, string expected)
    {
        var json = System.Text.Json.JsonDocument.Parse("""{"itens":[{"v":1},{"v":10}],"id":5}""").RootElement;

        Assert.Equal(expected, string.Join(",", NestedPathNavigator.GetValues(json, path)));
    }

    // ---------------------------------------------------------------- filters, joins, row cap

    [Theory]
    [InlineData(1, "Norte", 2, true)]
    [InlineData(1, " norte ", 2, true)]   // trimmed, case ignored
    [InlineData(1, " ", 0, true)]         // only blank values: no row passes
    [InlineData(9, "Norte", 3, false)]    // a filter for another cube is ignored
    public async Task Cube_filter_keeps_matching_rows_before_the_measures(int filterCubeId, string value, int rows, bool filtered)
    {
        var filter = $$""","filteringData":[{"cubeId":{{filterCubeId}},"filterFieldName":"categoria","filterValues":[{"value":"{{value}}"}]}]""";

        var r = await Process(Req(extra: filter));

        Assert.Equal(rows, (int)r["cubeRawDataRowCount"]!);
        Assert.Equal(rows, r["cubeRawData"]!.AsArray().Count);
        Assert.Equal(filtered, (bool)r["cubeRawDataFiltered"]!);
        Assert.Equal(rows == 0 ? "{}" : $$$"""{"-":{"2024-01-01":{{{rows}}}}}""", Categories(r, 102, 5));
    }

    [Theory]
    [InlineData("""[{"filterType":0,"filterItems":[{"valueFieldName":"categoria","comparisonType":1,"value":"Sul"}]}]""",
        """{"Sul":{"2024-01-20":20}}""")]
    [InlineData("""[{"filterItems":[]}]""", // no item at all: the measure is unfiltered
        """{"Norte":{"2024-01-15":21,"2024-02-03":30},"Sul":{"2024-01-20":20}}""")]
    [InlineData("""[{"filterItems":[{"valueFieldName":"categoria","comparisonType":1,"value":"Sul"}]},{"filterItems":[{"valueFieldName":"total","comparisonType":2,"value":25},{"valueFieldName":"categoria","comparisonType":7,"value":"ort"}]}]""",
        """{"Sul":{"2024-01-20":20},"Norte":{"2024-02-03":30}}""")] // groups OR, items AND
    [InlineData("""[{"filterItems":[{"valueFieldName":"data","comparisonType":1,"dateFilterValue":{"kind":"exact","exactDate":"2024-01-15T00:00:00"}}]}]""",
        """{"Norte":{"2024-01-15":21}}""")]
    [InlineData("""[{"filterItems":[{"valueFieldName":"data","comparisonType":3,"dateFilterValue":{"kind":"relative","relativeOffset":OFFSET,"relativeUnit":"day"}}]}]""",
        """{"Sul":{"2024-01-20":20},"Norte":{"2024-02-03":30}}""")] // on or after today - OFFSET days = 2024-01-20
    [InlineData("""[{"filterItems":[{"valueFieldName":"data","comparisonType":4,"value":"TODAYOFFSETD"}]}]""",
        """{"Norte":{"2024-01-15":21}}""")] // legacy text: before 2024-01-20
    public async Task Measure_filters_apply_to_their_measure_only(string filters, string dailyReceita)
    {
        var offset = (DateTime.Today - new DateTime(2024, 1, 20)).Days;
        var measure = Receita.TrimEnd('}') + ",\"filters\":" + filters.Replace("OFFSET", (-offset).ToString(CultureInfo.InvariantCulture)) + "}";

        var r = await Process(Req(measures: $$"""[{{measure}},{"id":102,"name":"Pedidos","dataFieldName":"data","aggregationType":3}]"""));

        Assert.Null(r["cubeMeasureWarnings"]);
        Assert.Equal(dailyReceita, Categories(r, 101, 7));
        Assert.Equal("""{"-":{"2024-01-01":3}}""", Categories(r, 102, 5));
    }

    [Fact]
    public async Task Date_filter_naming_no_period_preset_is_reported_as_invalid()
    {
        // A number such as a year names no preset, as legacy text or as periodPreset.
        Assert.False(new DateFilterResolver().TryResolveLegacy("2024", out _, out var error));
        Assert.Equal("Date filter value '2024' is invalid.", error);
        var measure = Receita.TrimEnd('}') + ""","filters":[{"filterItems":[{"valueFieldName":"data","comparisonType":1,"dateFilterValue":{"kind":"period","periodPreset":2024}}]}]}""";

        var r = await Process(Req(measures: $"[{measure}]"));

        var warning = Assert.Single(r["cubeMeasureWarnings"]!.AsArray())!;
        Assert.Equal("invalidFilterDate", (string)warning["warningType"]!);
        Assert.Equal("Unsupported date filter periodPreset '2024'.", (string)warning["details"]!);
        Assert.Equal("{}", Categories(r, 101, 7));
    }

    [Fact]
    public async Task Related_cube_is_left_joined_through_a_field_relationship()
    {
        var regioes = WriteCsv("regioes.csv", """
            regiao,gerente,meta
            NORTE,Ana,100
            Oeste,Caio,10
            """);
        var fields = Fields.Replace("\"fieldValueType\":3}", "\"fieldValueType\":3,\"outgoingRelationships\":[{\"targetCubeId\":2,\"targetFieldId\":11}]}")
            .TrimEnd().TrimEnd(']') + """
            ,{"name":"gerente","isSelected":true,"fieldValueType":3},{"name":"meta","isSelected":true,"fieldValueType":5},
             {"name":"bonus","isSelected":true,"fieldValueType":5,"formula":"[total] / [meta]"}]
            """;
        var related = $$"""
            ,"cubesWithRelationship":{"Regioes":{
              "cube":{"id":2,"name":"Regioes","type":3,"generalBusinessIntegratorCubeFields":[
                {"id":11,"name":"regiao","isSelected":true,"fieldValueType":3},
                {"id":12,"name":"gerente","isSelected":true,"fieldValueType":3},
                {"id":13,"name":"meta","isSelected":true,"fieldValueType":5}]},
              "profile":{{CsvProfile(regioes)}} } }
            """;

        var r = await Process(Req(fields: fields, extra: related));

        var rows = r["cubeRawData"]!.AsArray();
        Assert.Equal(
            """{"data":"2024-01-15T00:00:00","categoria":"Norte","preco":10.5,"quantidade":2,"gerente":"Ana","meta":100,"total":21,"bonus":0.21}""",
            rows[0]!.ToJsonString());
        Assert.Null(rows[1]!["gerente"]); // no match for Sul: the row stays, with no related values
        Assert.Null(rows[1]!["bonus"]);   // 20 / 0 is Infinity, written as null
        Assert.Equal(0.3, (double)rows[2]!["bonus"]!);
    }

    [Fact]
    public async Task Raw_rows_are_capped_but_measures_use_every_row()
    {
        using var factory = new MeasureApiFactory();
        factory.Settings["CubeProcessor:MaxRawDataRows"] = "2";

        var r = await Post(factory.CreateClient(), "process", Req());

        Assert.Equal(2, r["cubeRawData"]!.AsArray().Count);
        Assert.Equal(3, (int)r["cubeRawDataRowCount"]!);
        Assert.True((bool)r["cubeRawDataTruncated"]!);
        Assert.Equal("""{"-":{"2024-01-01":3}}""", Categories(r, 102, 5));
    }
}
