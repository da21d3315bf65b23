/*
 * Tests reading local CSV and XLSX files and Google Sheets tabs, and listing the configuration
 * files. Most tests go over HTTP through Post, which uses a client from the shared
 * MeasureApiFactory, checks the status and parses the JSON. The rest call a LocalFileService that
 * Files() builds without a host. File and Xlsx write inputs into _dir. xUnit makes a new instance
 * for each test, so each test gets its own directory, and Dispose deletes it. Sheets requests go
 * to SheetsUri with SheetsToken. The "bad" token cases rely on that value being rejected.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using MeasureApi.Services.LocalFile;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using MiniExcelLibs;

namespace MeasureApi.Tests;

/// <summary>
/// Local files (CSV/XLSX), Google Sheets through the replacement library and the Sheets stand-in
/// that tests/services/sheets.sh starts (spreadsheet SPREAD1, tabs Vendas, O'Brien and Lacuna), and the
/// configuration list.
/// </summary>
public class LocalFileAndSheetsTests : IClassFixture<MeasureApiFactory>, IDisposable
{
    /// <summary>
    /// Either value can be overridden through an environment variable. The defaults point at a
    /// local port and a fixed token.
    /// </summary>
    private static readonly string SheetsUri = Environment.GetEnvironmentVariable("MEASURE_TEST_SHEETS_URI") ?? "http://127.0.0.1:5302/";
    private static readonly string SheetsToken = Environment.GetEnvironmentVariable("MEASURE_TEST_SHEETS_TOKEN") ?? "test-token";

    private readonly MeasureApiFactory _factory;
    /// <summary>
    /// Created when the instance is constructed, so each test starts with an empty directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("measure-files-").FullName;

    /// <summary>
    /// Sets a process-wide variable before any request is made. It therefore also applies to other
    /// test classes that share the process.
    /// </summary>
    public LocalFileAndSheetsTests(MeasureApiFactory factory)
    {
        // Read by the replacement Sheets library (stubs/Google.Apis.Sheets.v4) on every request.
        Environment.SetEnvironmentVariable("GOOGLE_SHEETS_BASE_URI", SheetsUri);
        _factory = factory;
    }

    /// <summary>
    /// The recursive delete removes every file the test wrote, including workbooks.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    // ---- the jobs, through the program ----

    [Theory]
    [InlineData("/api/localfile/list-sheets", "/api/localfile/get-sheet-page")]
    [InlineData("/api/sources/local-file/list-sheets", "/api/sources/local-file/sheet-page")]
    public async Task Local_file_routes_list_sheets_and_read_pages(string listRoute, string pageRoute)
    {
        // With two sheets, list-sheets must report both, with their indexes as the string sheetIds
        // "0" and "1".
        var xlsx = Xlsx("vendas.xlsx", ("Vendas", VendasRows()), ("Outra", new[] { new Dictionary<string, object> { ["Nome"] = "x" } }));
        var csv = File("semi.csv", "id;produto;valor\n1;A;10.5\n2;B;3\n3;C;7\n");

        var sheets = await Post(listRoute, new { filePath = xlsx, fileType = "xlsx" });
        Assert.Equal("""[{"sheetId":"0","name":"Vendas"},{"sheetId":"1","name":"Outra"}]""", sheets["sheets"]!.ToJsonString());

        // Page 1 with size 2 over three data rows leaves only the third row, so pages count from
        // zero. totalRows counts all data rows, not only those in the page.
        var page = await Post(pageRoute, new { filePath = xlsx, fileType = "xlsx", sheetIndex = 0, pageNumber = 1, pageSize = 2 });
        Assert.Equal("""["data","produto","valor"]""", page["headers"]!.ToJsonString());
        // Dates come back as ISO text without an offset, and whole numbers come back as 5, not
        // 5.0.
        Assert.Equal("""[["2024-03-06T00:00:00","C",5]]""", page["rows"]!.ToJsonString());
        Assert.Equal(3, (int)page["totalRows"]!);

        // Semicolon-separated with decimal points and no sheetIndex. 10.5 must still come back as
        // a number.
        page = await Post(pageRoute, new { filePath = csv, fileType = "csv", pageNumber = 0, pageSize = 2 });
        Assert.Equal("""[[1,"A",10.5],[2,"B",3]]""", page["rows"]!.ToJsonString());

        // The failure is reported in the error field of a 200 response, which is the default
        // status Post expects.
        var missing = await Post(pageRoute, new { filePath = Path.Combine(_dir, "nada.csv"), fileType = "csv" });
        Assert.StartsWith("Arquivo não encontrado", (string)missing["error"]!);
        // A .pdf path sent as csv gets the same message as an absent path.
        var wrongExtension = await Post(listRoute, new { filePath = File("x.pdf", "x"), fileType = "csv" });
        Assert.Equal("Caminho do arquivo não fornecido", (string)wrongExtension["error"]!);
    }

    /// <summary>
    /// The two route families differ only when the token is missing: the older route answers 400,
    /// the newer one 200 with an error field.
    /// </summary>
    [Theory]
    [InlineData("/api/googlesheets/get-sheet-page", HttpStatusCode.BadRequest, "accessToken é obrigatório")]
    [InlineData("/api/sources/google-sheets/sheet-page", HttpStatusCode.OK, "Tokens do Google Sheets não fornecidos")]
    public async Task Sheets_routes_read_pages_with_dates_from_the_stand_in(string route, HttpStatusCode noTokenStatus, string noTokenError)
    {
        // Rows 1–2 of three, so hasNextPage is true because a third row remains.
        var page = await Post(route, new { spreadsheetId = "SPREAD1", sheetName = "Vendas", startCell = "A1", pageNumber = 0, pageSize = 2, accessToken = SheetsToken });
        Assert.Equal("""["data","produto","valor"]""", page["headers"]!.ToJsonString());
        Assert.Equal("""[["2024-01-05T00:00:00","A",10.5],["2024-02-06T00:00:00","B",20]]""", page["rows"]!.ToJsonString());
        Assert.True((bool)page["hasNextPage"]!);

        // No startCell here. Page 1 holds the last row, and hasNextPage is false because 2 × 1 + 1
        // = 3 equals totalRows.
        page = await Post(route, new { spreadsheetId = "SPREAD1", sheetName = "Vendas", pageNumber = 1, pageSize = 2, accessToken = SheetsToken });
        Assert.Equal("""[["2024-03-06T00:00:00","C",5]]""", page["rows"]!.ToJsonString());
        Assert.Equal(3, (int)page["totalRows"]!);
        Assert.False((bool)page["hasNextPage"]!);

        // A rejected token shows up as success false carrying the Unauthorized text, not as an
        // HTTP error status.
        var badToken = await Post(route, new { spreadsheetId = "SPREAD1", sheetName = "Vendas", pageSize = 2, accessToken = "bad" });
        Assert.False((bool)badToken["success"]!);
        Assert.Contains("Unauthorized", (string)badToken["error"]!);

        // noTokenStatus is passed on so that Post's status check matches each route's behaviour.
        var noToken = await Post(route, new { spreadsheetId = "SPREAD1", sheetName = "Vendas", pageSize = 2 }, noTokenStatus);
        Assert.Equal(noTokenError, (string)noToken["error"]!);
    }

    /// <summary>
    /// Every source must give the same first raw row and the same monthly sums. Profiles with
    /// connectionType 3 read files, and connectionType 2 reads Sheets.
    /// </summary>
    [Theory]
    [InlineData("csv")]
    [InlineData("csv;")]
    [InlineData("xlsx")]
    [InlineData("xlsx;")]
    [InlineData("sheets")]
    [InlineData("O'Brien")]
    [InlineData("Lacuna")] // a blank row under the header
    public async Task Cube_from_a_file_or_a_sheet_gives_rows_and_a_measure(string source)
    {
        // For the two CSV cases, sheet and options stay null, so the processor must find the table
        // without a sheet selection or tokens.
        object? sheet = null, profile, options = null;
        switch (source)
        {
            case "csv":
                profile = new { id = "p", connectionType = 3, localFileConnectionSettings = new { filePath = File("vendas.csv", "data,produto,valor\n2024-01-05,A,10.5\n2024-02-06,B,20\n2024-03-06,C,5\n") } };
                break;
            case "csv;": // decimal commas
                // Semicolons with decimal commas: "10,5" must still become 10.5.
                profile = new { id = "p", connectionType = 3, localFileConnectionSettings = new { filePath = File("vendas.csv", "data;produto;valor\n2024-01-05;A;10,5\n2024-02-06;B;20\n2024-03-06;C;5\n") } };
                break;
            case "xlsx":
            case "xlsx;": // values as text with decimal commas
                // The table starts at C3 under a title, on the second sheet.
                var rows = new List<Dictionary<string, object?>> { Row(null, "Relatório"), Row(), Row(null, null, "Data", "Produto", "Valor") };
                // For "xlsx;", the value is stored as pt-BR text, so 10.5 becomes the string
                // "10,5" and the reader must parse it from a text cell.
                rows.AddRange(VendasRows().Select(r => Row(null, null, r["Data"], r["Produto"],
                    source == "xlsx;" ? Convert.ToString(r["Valor"], new System.Globalization.CultureInfo("pt-BR")) : r["Valor"])));
                // "Capa" comes first, so the table is only found by choosing "Vendas" by name and
                // starting at C3.
                var path = Xlsx("cubo.xlsx", ("Capa", new[] { Row("x") }), ("Vendas", rows));
                sheet = new { sheetId = "Vendas", startCell = "C3" };
                profile = new { id = "p", connectionType = 3, localFileConnectionSettings = new { filePath = path, fileType = "xlsx" } };
                break;
            default:
                // Uses tab "Vendas" for "sheets" and otherwise the source itself, so "O'Brien"
                // exercises a tab name with an apostrophe.
                sheet = new { sheetId = "SPREAD1", tabName = source == "sheets" ? "Vendas" : source };
                profile = new { id = "p", connectionType = 2 };
                options = new { googleSheetsTokens = new { access_token = SheetsToken, token_type = "Bearer" } };
                break;
        }
        // Cube type 2 goes with the Sheets sources and 3 with the files, matching each profile's
        // connectionType.
        var request = new
        {
            cube = new
            {
                id = 7,
                type = source is "sheets" or "O'Brien" or "Lacuna" ? 2 : 3,
                generalBusinessIntegratorCubeSheet = sheet,
                generalBusinessIntegratorCubeFields = new[]
                {
                    new { name = "data", isSelected = true, fieldValueType = 4 },
                    new { name = "produto", isSelected = true, fieldValueType = 3 },
                    new { name = "valor", isSelected = true, fieldValueType = 5 }
                },
                generalBusinessConnectorConfigCustomVariables = new[] { new { id = 1, name = "Soma", dataFieldName = "data", valueFieldName = "valor", aggregationType = 1 } }
            },
            profile,
            options
        };

        var result = await Post("/api/cubeprocessor/process", request);

        // The full JSON is the failure message, so a failed run shows the service's error.
        Assert.True((bool)result["success"]!, result.ToJsonString());
        // "Lacuna" has a blank row under its header, so the first data row is expected at index 1,
        // after the entry for the blank row.
        Assert.Equal("""{"data":"2024-01-05T00:00:00","produto":"A","valor":10.5}""", result["cubeRawData"]![source == "Lacuna" ? 1 : 0]!.ToJsonString());
        // The entry with period 0 holds one bucket per month under "-". For example, 2024-01-05
        // with 10.5 falls in 2024-01-01.
        var month = result["cubeMeasureData"]!.AsArray().Single(m => (int)m!["period"]! == 0)!;
        Assert.Equal("""{"-":{"2024-01-01":10.5,"2024-02-01":20,"2024-03-01":5}}""", month["categories"]!.ToJsonString());
    }

    [Fact]
    public async Task Available_files_lists_the_appsettings_files_of_the_base_path()
    {
        File("appsettings.json", "{}");
        File("appsettings.Production.json", "{}");
        File("notes.json", "{}");
        // A separate host with its own base path and a random pipe name, so it does not clash with
        // the shared factory's pipe.
        using var factory = _factory.WithWebHostBuilder(b => b
            .UseSetting("NamedPipe:PipeName", "measure-test-" + Guid.NewGuid().ToString("N")[..8])
            .UseSetting("BaseConfigPath", _dir));

        var list = JsonNode.Parse(await factory.CreateClient().GetStringAsync("/api/config/available-files"))!;

        Assert.Equal(_dir, (string)list["baseConfigPath"]!);
        Assert.False(string.IsNullOrEmpty((string?)list["environmentCode"]));
        // Only the appsettings files are listed, and notes.json is left out. Ordinal ordering
        // makes the check independent of listing order: 'P' (0x50) sorts before 'j' (0x6A).
        Assert.Equal(new[] { "appsettings.Production.json", "appsettings.json" },
            list["configurations"]!.AsArray().Select(c => (string)c!["name"]!).Order(StringComparer.Ordinal));
    }

    // ---- reading rules ----

    [Theory]
    [InlineData("a,b,c\n1,2,3", "a|b|c")]
    [InlineData("a;b;c\n1;2;3", "a|b|c")]
    [InlineData("a\tb\tc\n1\t2\t3", "a|b|c")]
    [InlineData("a|b|c\n1|2|3", "a|b|c")]
    [InlineData("a;b,c\n1;2,3", "ab|c")] // one of each: the comma wins
    public async Task Csv_delimiter_is_taken_from_the_header_line(string text, string headers)
    {
        // Arguments are the sheet index 0, the zero-based page 0 and a page size of 10.
        var page = await Files().GetSheetPageAsync(File("d.csv", text), "csv", 0, 0, 10);

        Assert.Equal(headers, string.Join("|", page.Headers));
        // Every column must receive a non-null value in the single row, which ties the row split
        // to the header split.
        Assert.Equal(page.Headers.Count, page.Rows.Single().Count(v => v != null));
    }

    [Fact]
    public async Task Csv_headers_are_normalized_and_values_typed()
    {
        // A BOM, surrounding spaces and accents: " Preço Unitário " must become "preco_unitario".
        // "06/02/2024" must be read day first as 6 February, and the empty last cell must become
        // null.
        var path = File("t.csv", "\uFEFF Preço Unitário ,Ativo,Data,Dia,Nome,Vazio\n1.5,TRUE,06/02/2024,2024-03-07,abc,\n");

        var page = await Files().GetSheetPageAsync(path, "csv", 0, 0, 10);

        Assert.Equal(new[] { "preco_unitario", "ativo", "data", "dia", "nome", "vazio" }, page.Headers);
        Assert.Equal(new object?[] { 1.5, true, new DateTime(2024, 2, 6), new DateTime(2024, 3, 7), "abc", null }, page.Rows.Single());
    }

    /// <summary>
    /// Five rows with pages of 2: page 2 holds only id 5, and page 3 is empty.
    /// </summary>
    [Theory]
    [InlineData("csv", 0, "1,2")]
    [InlineData("csv", 2, "5")]
    [InlineData("csv", 3, "")]
    [InlineData("xlsx", 0, "1,2")]
    [InlineData("xlsx", 1, "3,4")]
    [InlineData("xlsx", 2, "5")]
    public async Task Pages_are_zero_based(string fileType, int pageNumber, string ids)
    {
        // Here the Xlsx rows are keyed by name, so the workbook is written with an id,nome header.
        var path = fileType == "csv"
            ? File("p.csv", "id,nome\n1,a\n2,b\n3,c\n4,d\n5,e\n")
            : Xlsx("p.xlsx", ("S", Enumerable.Range(1, 5).Select(i => new Dictionary<string, object> { ["id"] = i, ["nome"] = "n" })));

        var page = await Files().GetSheetPageAsync(path, fileType, 0, pageNumber, 2);

        Assert.Equal(ids, string.Join(",", page.Rows.Select(r => r[0])));
    }

    [Fact]
    public async Task Xlsx_pages_skip_blank_rows_as_they_fill()
    {
        // Data rows are A, B, a blank, then C–F. Page 2 with size 2 must be E,F. Counting the
        // blank row would give D,E.
        var path = Xlsx("b.xlsx", ("S", new[] { Row("id"), Row("A"), Row("B"), Row(), Row("C"), Row("D"), Row("E"), Row("F") }));

        var page = await Post("/api/localfile/get-sheet-page", new { filePath = path, fileType = "xlsx", sheetIndex = 0, pageNumber = 2, pageSize = 2 });

        Assert.Equal("""[["E"],["F"]]""", page["rows"]!.ToJsonString());
    }

    [Fact]
    public async Task Xlsx_header_is_the_first_filled_row_and_names_type_the_values()
    {
        // The all-empty first row is passed over, so the second row is the header. The empty
        // header cell becomes column2, the repeated "Valor" gets "_2", and "Valor 2" then collides
        // and becomes valor_2_2.
        var path = Xlsx("h.xlsx", ("S", new[]
        {
            Row(null, null, null, null, null, null),
            Row("Data", null, "Valor", "Valor", "Hora", "Valor 2"),
            Row(45296, "x", 1, 2, 0.5, 3)
        }));

        var page = await Files().GetSheetPageAsync(path, "xlsx", 0, 0, 10);

        Assert.Equal(new[] { "data", "column2", "valor", "valor_2", "hora", "valor_2_2" }, page.Headers);
        // Typing follows header names: 45296 under "Data" is expected as 2024-01-05, and 0.5 under
        // "Hora" as 12 hours. The other numbers become doubles.
        Assert.Equal(new object?[] { new DateTime(2024, 1, 5), "x", 1.0, 2.0, TimeSpan.FromHours(12), 3.0 }, page.Rows.Single());
    }

    [Theory]
    [InlineData(null, null, null, "x")]
    [InlineData("1", "C3", null, "produto|valor")]
    [InlineData("Vendas", "C3", null, "produto|valor")]
    [InlineData("Vertical", null, "vertical", "produto|valor")]
    [InlineData("Nada", null, null, "Worksheet não encontrada.")]
    public async Task Xlsx_sheet_is_chosen_by_index_or_name_from_the_start_cell(string? sheetId, string? startCell, string? orientation, string expected)
    {
        // Index 0 is "Capa". "Vendas" has its table at C3 under a title, and "Vertical" holds
        // field names down column B with values to their right.
        var path = Xlsx("s.xlsx",
            ("Capa", new[] { Row("x"), Row(1) }),
            ("Vendas", new[] { Row("Relatório"), Row(), Row(null, null, "Produto", "Valor"), Row(null, null, "A", 10.5) }),
            ("Vertical", new[] { Row(null, "Produto", "A"), Row(null, "Valor", 10.5) }));

        var result = await Files().ReadFileAsync(path, "xlsx", sheetId, null, null, startCell, orientation);

        // Joins the fields on success, or shows the error text, so one expected string covers both
        // outcomes.
        Assert.Equal(expected, result.Success ? string.Join("|", result.Fields) : result.Error);
    }

    /// <summary>
    /// Start cell B1 skips column A ("data"). A negative page or a size above 1000 returns success
    /// false with the validation message.
    /// </summary>
    [Theory]
    [InlineData("B1", 0, 5, "[\"produto\",\"valor\"]")]
    [InlineData("A1", -1, 5, "pageNumber deve ser maior ou igual a zero")]
    [InlineData("A1", 0, 1001, "pageSize deve estar entre 1 e 1000")]
    public async Task Sheets_page_honours_the_start_cell_and_limits(string startCell, int pageNumber, int pageSize, string expected)
    {
        var page = await Post("/api/googlesheets/get-sheet-page", new { spreadsheetId = "SPREAD1", sheetName = "Vendas", startCell, pageNumber, pageSize, accessToken = SheetsToken });

        Assert.Equal(expected, (bool)page["success"]! ? page["headers"]!.ToJsonString() : (string)page["error"]!);
    }

    // ---- helpers ----

    private static LocalFileService Files() => new(
        new CsvFileService(NullLogger<CsvFileService>.Instance),
        new ExcelFileServiceOptimized(NullLogger<ExcelFileServiceOptimized>.Instance),
        NullLogger<LocalFileService>.Instance);

    /// <summary>
    /// A new client per call. The status check carries the body in its message, and the body must
    /// be JSON even on errors.
    /// </summary>
    private async Task<JsonNode> Post(string route, object body, HttpStatusCode status = HttpStatusCode.OK)
    {
        var response = await _factory.CreateClient().PostAsJsonAsync(route, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"{response.StatusCode}: {text}");
        return JsonNode.Parse(text)!;
    }

    private string File(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Only each sheet's first row is checked. If any sheet's first row has an "A" key, the whole
    /// workbook is written without header lines. Nullable annotations do not exist at runtime, so
    /// Dictionary&lt;string, object&gt; rows also match the pattern.
    /// </summary>
    private string Xlsx(string name, params (string Sheet, object Rows)[] sheets)
    {
        var path = Path.Combine(_dir, name);
        // Rows made by Row() are written without a header line; the others take their keys as header.
        var plain = sheets.Any(s => s.Rows is IEnumerable<Dictionary<string, object?>> r && r.FirstOrDefault()?.ContainsKey("A") == true);
        MiniExcel.SaveAs(path, sheets.ToDictionary(s => s.Sheet, s => s.Rows), printHeader: !plain);
        return path;
    }

    /// <summary>A row of cells from column A, without a header line (see Xlsx).</summary>
    private static Dictionary<string, object?> Row(params object?[] cells)
    {
        var row = new Dictionary<string, object?>();
        // Pads to at least five columns (A–E), so Row() writes a blank row of five empty cells and
        // short rows line up.
        for (var i = 0; i < Math.Max(cells.Length, 5); i++)
            row[((char)('A' + i)).ToString()] = i < cells.Length ? cells[i] : null;
        return row;
    }

    /// <summary>
    /// Three sales rows shared by the XLSX inputs. Their values 10.5, 20 and 5 are the monthly sums
    /// the cube test expects.
    /// </summary>
    private static Dictionary<string, object>[] VendasRows() =>
    [
        new() { ["Data"] = new DateTime(2024, 1, 5), ["Produto"] = "A", ["Valor"] = 10.5 },
        new() { ["Data"] = new DateTime(2024, 2, 6), ["Produto"] = "B", ["Valor"] = 20 },
        new() { ["Data"] = new DateTime(2024, 3, 6), ["Produto"] = "C", ["Valor"] = 5 }
    ];
}
