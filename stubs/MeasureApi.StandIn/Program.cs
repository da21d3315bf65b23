// Stand-in server for checking MeasureApi on this machine. It is NOT part of the product.
// It plays two remote hosts that cannot be reached here:
//  (a) the cloud API that MeasureApi calls under /api/services/app/generalBusinessIntegrator/
//      (blob SAS for /send, schedule call, last published snapshot and its distinct values,
//      webhook container SAS, local-file read SAS). SAS URLs are really signed for Azurite with
//      the well-known development account key; snapshots are read back from what /send uploaded.
//  (b) the Google Sheets v4 API (values.get and spreadsheets.get) for spreadsheets kept as local
//      CSV files: {SheetsRoot}/{spreadsheetId}/{tab name}.csv.
// Every request is recorded and can be read back with GET /stand-in/calls.

using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Microsoft.VisualBasic.FileIO;

const string DevAccount = "devstoreaccount1";
const string DevKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5300");
}

var config = builder.Configuration;
var hubToken = config["StandIn:Token"] ?? "t0k";
var sheetsToken = config["StandIn:SheetsToken"] ?? "test-token";
var sheetsRoot = config["StandIn:SheetsRoot"] ?? "sheets";
var blobEndpoint = config["StandIn:BlobEndpoint"] ?? "http://127.0.0.1:10000/devstoreaccount1";

var blobOptions = new BlobClientOptions();
blobOptions.Retry.MaxRetries = 1;
var blobService = new BlobServiceClient(new Uri(blobEndpoint), new StorageSharedKeyCredential(DevAccount, DevKey), blobOptions);
var cubeData = blobService.GetBlobContainerClient("cube-data");
var webhooks = blobService.GetBlobContainerClient("bi-studio-webhooks");
var localFiles = blobService.GetBlobContainerClient("bi-studio-local-files");

var app = builder.Build();
try
{
    foreach (var container in new[] { cubeData, webhooks, localFiles })
    {
        await container.CreateIfNotExistsAsync();
    }
}
catch (Exception ex)
{
    // The Sheets routes do not need Azurite; the cloud API routes do.
    app.Logger.LogWarning("Azurite não respondeu em {Endpoint}; contêineres não criados: {Error}", blobEndpoint, ex.Message);
}

var calls = new ConcurrentQueue<object>();

app.Use(async (context, next) =>
{
    var request = context.Request;
    if (!request.Path.StartsWithSegments("/stand-in"))
    {
        request.EnableBuffering();
        var text = await new StreamReader(request.Body, leaveOpen: true).ReadToEndAsync();
        request.Body.Position = 0;
        calls.Enqueue(new
        {
            method = request.Method,
            path = request.Path.Value + request.QueryString.Value,
            authorization = request.Headers.Authorization.ToString(),
            body = text.Length > 0 ? JsonNode.Parse(text) : null
        });
        app.Logger.LogInformation("{Method} {Path}{Query} Authorization: {Auth}",
            request.Method, request.Path.Value, request.QueryString.Value, request.Headers.Authorization.ToString());
    }
    await next();
});

app.MapGet("/stand-in/calls", () => calls);

// ---- (a) cloud API ----

var hub = app.MapGroup("/api/services/app/generalBusinessIntegrator").AddEndpointFilter(async (context, next) =>
    context.HttpContext.Request.Headers.Authorization == $"Bearer {hubToken}"
        ? await next(context)
        : Results.Json(new { result = (object?)null, success = false, error = new { message = "Token inválido" } }, statusCode: 401));

static object Ok(object? result) => new { result, success = true };
static string CubeBlobName(int companyId, int projectId, int? cubeId) => $"{companyId}/{projectId}/{cubeId}.json.gz";
var expires = () => DateTimeOffset.UtcNow.AddHours(1);

hub.MapPost("/GenerateAzureForCubeBlobKey", (CubeKeyRequest r) =>
{
    var name = CubeBlobName(r.CompanyId, r.ProjectId, r.CubeId);
    var url = cubeData.GetBlobClient(name).GenerateSasUri(BlobSasPermissions.Create | BlobSasPermissions.Write, expires());
    return Ok(new { blobUrl = url.ToString(), blobKey = name });
});

hub.MapPost("/ScheduleConnectorJobProcess", (ScheduleRequest r) => Ok(null));

hub.MapPost("/GetLastPublishedCubeData", async (SnapshotRequest r) =>
{
    var rows = await ReadCubeRowsAsync(r.CompanyId, r.ProjectId, r.CubeId);
    var taken = r.MaxRows is int max ? rows.Take(max).ToList() : rows;
    return Ok(new { rows = taken, rowCount = rows.Count, measures = (object?)null, weekStartDay = (int?)null });
});

hub.MapPost("/GetLastPublishedCubeDistinctValues", async (DistinctRequest r) =>
{
    var rows = await ReadCubeRowsAsync(r.CompanyId, r.ProjectId, r.CubeId);
    var distinct = new List<object>();
    var seen = new HashSet<string>();
    foreach (var row in rows)
    {
        var value = Field(row, r.ValueField);
        var label = Field(row, r.LabelField);
        var group = r.GroupField is null ? null : Field(row, r.GroupField);
        if (seen.Add($"{value?.ToJsonString()}\u0001{label?.ToJsonString()}\u0001{group?.ToJsonString()}"))
        {
            distinct.Add(new { value = value?.DeepClone(), label = AsText(label), group = AsText(group) });
        }
    }
    var truncated = r.Limit is int limit && distinct.Count > limit;
    return Ok(new { values = truncated ? distinct.Take(r.Limit!.Value) : distinct, rowCount = rows.Count, truncated });
});

hub.MapPost("/GetWebhookContainerSasUri", (WebhookSasRequest r) =>
{
    var expiresOn = expires();
    var url = webhooks.GenerateSasUri(BlobContainerSasPermissions.Read | BlobContainerSasPermissions.List, expiresOn);
    return Ok(new { sasUri = url.ToString(), prefix = $"{r.Token}/{r.CubeId}/", expiresOn });
});

hub.MapPost("/GetBiStudioLocalFileReadSas", (LocalFileSasRequest r) =>
{
    var expiresOn = expires();
    var url = localFiles.GetBlobClient(r.BlobName).GenerateSasUri(BlobSasPermissions.Read, expiresOn);
    return Ok(new { blobName = r.BlobName, blobUrl = url.ToString(), expiresOn });
});

// Rows of the gzip NDJSON blob that /send uploaded for the cube; none when there is no blob.
async Task<List<JsonObject>> ReadCubeRowsAsync(int companyId, int projectId, int? cubeId)
{
    var blob = cubeData.GetBlobClient(CubeBlobName(companyId, projectId, cubeId));
    var rows = new List<JsonObject>();
    if (cubeId is null || !await blob.ExistsAsync())
    {
        return rows;
    }
    var content = await blob.DownloadContentAsync();
    using var reader = new StreamReader(new GZipStream(content.Value.Content.ToStream(), CompressionMode.Decompress));
    while (await reader.ReadLineAsync() is { } line)
    {
        if (line.Length > 0)
        {
            rows.Add(JsonNode.Parse(line)!.AsObject());
        }
    }
    return rows;
}

static JsonNode? Field(JsonObject row, string name) =>
    row.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

static string? AsText(JsonNode? node) =>
    node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

// ---- (b) Google Sheets v4 ----

IResult? SheetsAuth(HttpRequest request) =>
    request.Headers.Authorization == $"Bearer {sheetsToken}"
        ? null
        : SheetsError(401, "Request had invalid authentication credentials.", "UNAUTHENTICATED");

static IResult SheetsError(int code, string message, string status) =>
    Results.Json(new { error = new { code, message, status } }, statusCode: code);

app.MapGet("/v4/spreadsheets/{id}/values/{range}", (string id, string range, HttpRequest request) =>
{
    if (SheetsAuth(request) is { } denied) return denied;
    // An unknown spreadsheet id also lands here, because its CSV file is missing, and gets 400.
    // Google Sheets answers an unknown spreadsheet with 404 NOT_FOUND.
    if (Resolve(id, Uri.UnescapeDataString(range)) is not { } sheet) return SheetsError(400, $"Unable to parse range: {range}", "INVALID_ARGUMENT");
    var (title, lines, a) = sheet;
    var unformatted = request.Query["valueRenderOption"] is ["UNFORMATTED_VALUE"] or ["FORMULA"];
    // Any value other than FORMATTED_STRING gives serial dates, including an unknown one, whereas
    // Google Sheets rejects an unknown enum value with 400.
    var serialDates = request.Query["dateTimeRenderOption"] != "FORMATTED_STRING";

    var values = new List<List<object>>();
    for (var r = a.R1; r <= Math.Min(a.R2, lines.Count); r++)
    {
        var cells = new List<object>();
        for (var c = a.C1; c <= Math.Min(a.C2, lines[r - 1].Length); c++)
        {
            var text = lines[r - 1][c - 1];
            var (value, type) = Cell(text);
            cells.Add(!unformatted || (type is "DATE" or "DATE_TIME" && !serialDates) ? text : value);
        }
        while (cells.Count > 0 && cells[^1] is "") cells.RemoveAt(cells.Count - 1);
        values.Add(cells);
    }
    while (values.Count > 0 && values[^1].Count == 0) values.RemoveAt(values.Count - 1);

    // Open ends (e.g. '1:1', 'A2:C') stop at the last row/column holding data, as the grid would.
    var lastRow = a.R2 < int.MaxValue ? a.R2 : Math.Max(a.R1, lines.Count);
    var lastCol = a.C2 < int.MaxValue ? a.C2 : Math.Max(a.C1, lines.Count == 0 ? 1 : lines.Max(l => l.Length));
    var quoted = Regex.IsMatch(title, "^[A-Za-z0-9_]+$") ? title : $"'{title.Replace("'", "''")}'";
    var rangeText = $"{quoted}!{ColumnName(a.C1)}{a.R1}:{ColumnName(lastCol)}{lastRow}";
    return values.Count == 0
        ? Results.Json(new { range = rangeText, majorDimension = "ROWS" })
        : Results.Json(new { range = rangeText, majorDimension = "ROWS", values });
});

app.MapGet("/v4/spreadsheets/{id}", (string id, HttpRequest request) =>
{
    if (SheetsAuth(request) is { } denied) return denied;
    var folder = Path.Combine(sheetsRoot, id);
    if (!Directory.Exists(folder)) return SheetsError(404, "Requested entity was not found.", "NOT_FOUND");

    var ranges = request.Query["ranges"];
    if (ranges.Count == 0)
    {
        // Each sheet comes back with only its title, ordered by name, whereas Google Sheets lists
        // sheets in tab order and gives more properties, such as sheetType and gridProperties.
        var titles = Directory.GetFiles(folder, "*.csv").Select(Path.GetFileNameWithoutExtension).Order();
        return Results.Json(new { spreadsheetId = id, sheets = titles.Select(title => new { properties = new { title } }) });
    }

    var sheets = new List<(string Title, List<object> Data)>();
    foreach (var rangeText in ranges)
    {
        if (Resolve(id, rangeText!) is not { } sheet) return SheetsError(400, $"Unable to parse range: {rangeText}", "INVALID_ARGUMENT");
        var (title, lines, a) = sheet;
        var rowData = new List<object>();
        // The fields mask and includeGridData are never read: grid data of this one shape is
        // always returned, whereas Google Sheets returns grid data only when one of them asks for
        // it, and then with the fields requested.
        for (var r = a.R1; r <= Math.Min(a.R2, lines.Count); r++)
        {
            var cells = lines[r - 1].Skip(a.C1 - 1).Take(Math.Max(0, Math.Min(a.C2, lines[r - 1].Length) - a.C1 + 1)).ToList();
            while (cells.Count > 0 && cells[^1] == "") cells.RemoveAt(cells.Count - 1);
            rowData.Add(new
            {
                values = cells.Select(text => Cell(text).Type is { } type
                    ? (object)new { effectiveFormat = new { numberFormat = new { type } } }
                    : new { })
            });
        }
        var entry = sheets.FirstOrDefault(s => s.Title == title);
        if (entry.Data is null) sheets.Add(entry = (title, new List<object>()));
        entry.Data.Add(rowData.Count == 0 ? new { } : new { rowData });
    }
    return Results.Json(new
    {
        spreadsheetId = id,
        sheets = sheets.Select(s => new { properties = new { title = s.Title }, data = s.Data })
    });
});

// The sheet named by an A1 range, its CSV lines and the 1-based bounds the range asks for.
(string Title, List<string[]> Lines, (int R1, int C1, int R2, int C2) Area)? Resolve(string id, string a1)
{
    var m = Regex.Match(a1, @"^(?:'((?:[^']|'')*)'|([^!]*))(?:!(.*))?$");
    if (!m.Success) return null;
    // With no '!', the whole text is taken as the title. A bare 'A1:B2' or a named range therefore
    // fails with 400, whereas Google Sheets reads the first against the first sheet and resolves
    // the second by name.
    var title = m.Groups[1].Success ? m.Groups[1].Value.Replace("''", "'") : m.Groups[2].Value;
    var file = Path.Combine(sheetsRoot, id, title + ".csv");
    if (!File.Exists(file)) return null;

    var parts = m.Groups[3].Value.Split(':');
    var start = Regex.Match(parts[0], @"^([A-Za-z]*)(\d*)$");
    var end = Regex.Match(parts.Length > 1 ? parts[1] : parts[0], @"^([A-Za-z]*)(\d*)$");
    if (parts.Length > 2 || !start.Success || !end.Success) return null;
    var area = (
        R1: start.Groups[2].Length > 0 ? int.Parse(start.Groups[2].Value) : 1,
        C1: start.Groups[1].Length > 0 ? ColumnNumber(start.Groups[1].Value) : 1,
        R2: end.Groups[2].Length > 0 ? int.Parse(end.Groups[2].Value) : int.MaxValue,
        C2: end.Groups[1].Length > 0 ? ColumnNumber(end.Groups[1].Value) : int.MaxValue);

    var lines = new List<string[]>();
    using var parser = new TextFieldParser(file) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
    parser.SetDelimiters(",");
    while (!parser.EndOfData) lines.Add(parser.ReadFields() ?? []);
    return (title, lines, area);
}

// ISO dates are date cells (serial day numbers, 1899-12-30 = 0); numbers are numbers; the rest is text.
static (object Value, string? Type) Cell(string text)
{
    if (DateTime.TryParseExact(text, ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
    {
        return ((date - new DateTime(1899, 12, 30)).TotalDays, text.Length == 10 ? "DATE" : "DATE_TIME");
    }
    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
    {
        return (number, "NUMBER");
    }
    return (text, null);
}

static int ColumnNumber(string letters) => letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

static string ColumnName(int number)
{
    var name = "";
    for (; number > 0; number = (number - 1) / 26) name = (char)('A' + (number - 1) % 26) + name;
    return name;
}

app.Run();

record CubeKeyRequest(int CompanyId, int CubeId, int ProjectId);
record ScheduleRequest(int ProjectId);
record SnapshotRequest(int CompanyId, int ProjectId, int? CubeId, int? MaxRows);
record DistinctRequest(int CompanyId, int ProjectId, int CubeId, string ValueField, string LabelField, string? GroupField, int? Limit);
record WebhookSasRequest(string? Token, int CubeId);
record LocalFileSasRequest(string BlobName);
