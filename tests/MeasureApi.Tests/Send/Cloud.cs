using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace MeasureApi.Tests.Send;

/// <summary>
/// The cloud stand-in and Azurite that tests/services/cloud.sh starts, and what the tests read
/// back from them.
/// </summary>
public static class Cloud
{
    /// <summary>
    /// Each setting reads its environment variable first and falls back to a default for a local
    /// run.
    /// </summary>
    public static string Url => Environment.GetEnvironmentVariable("MEASURE_TEST_CLOUD_URL") ?? "http://127.0.0.1:5300";
    public static string Token => Environment.GetEnvironmentVariable("MEASURE_TEST_CLOUD_TOKEN") ?? "t0k";
    public static string AzuriteCn => Environment.GetEnvironmentVariable("MEASURE_TEST_AZURITE_CN")
        ?? "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;";

    /// <summary>A number no other test run uses, for project ids, cube ids and blob names.</summary>
    public static int NewId() => Random.Shared.Next(100_000, 1_000_000_000);

    public static BlobContainerClient Container(string name) => new(AzuriteCn, name);

    /// <summary>
    /// overwrite: true lets a test seed a name that already exists without a conflict error.
    /// </summary>
    public static Task SeedAsync(string container, string blobName, byte[] content) =>
        Container(container).GetBlobClient(blobName).UploadAsync(new BinaryData(content), overwrite: true);

    public static byte[] Gzip(byte[] content)
    {
        using var output = new MemoryStream();
        // The inner using disposes the GZipStream before ToArray, which flushes the compressed
        // tail; reading output while the gzip stream is still open would give an incomplete
        // archive.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal)) gzip.Write(content);
        return output.ToArray();
    }

    /// <summary>The raw bytes /send uploaded for a cube (cube-data/{company}/{project}/{cube}.json.gz).</summary>
    public static async Task<byte[]> UploadedAsync(int companyId, int projectId, int cubeId)
    {
        // DownloadContentAsync throws when the blob does not exist, so a cube that was never
        // uploaded fails the test at this call.
        var content = await Container("cube-data").GetBlobClient($"{companyId}/{projectId}/{cubeId}.json.gz").DownloadContentAsync();
        return content.Value.Content.ToArray();
    }

    /// <summary>Calls the stand-in received under /api/services/app/generalBusinessIntegrator/.</summary>
    public static async Task<List<(string Operation, string Path, string Authorization, JsonNode? Body)>> CallsAsync()
    {
        using var http = new HttpClient();
        var calls = JsonNode.Parse(await http.GetStringAsync(Url + "/stand-in/calls"))!.AsArray();
        // Operation is the last path segment, so
        // ".../generalBusinessIntegrator/ScheduleConnectorJobProcess" gives
        // "ScheduleConnectorJobProcess"; callers filter by their own ids or token, since calls
        // from other tests may be listed too.
        return calls.Select(c => (
                Operation: c!["path"]!.GetValue<string>().Split('/').Last(),
                Path: c["path"]!.GetValue<string>(),
                Authorization: c["authorization"]!.GetValue<string>(),
                Body: c["body"]))
            .ToList();
    }

    public static async Task<JsonNode> PostAsync(HttpClient client, string path, object body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        // The status code is not checked: an error response with a JSON body is returned like a
        // success, so tests read success and error from it; only a body of JSON null raises,
        // carrying the status and text.
        return JsonNode.Parse(text) ?? throw new InvalidOperationException($"{(int)response.StatusCode}: {text}");
    }

    public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
}

/// <summary>
/// A cloud API on 127.0.0.1 (free port) inside the test that answers every call with the JSON the
/// test gives, for snapshots the stand-in cannot hold (measures, chosen values, dates).
/// </summary>
public sealed class CannedCloud : IAsyncDisposable
{
    private readonly WebApplication _app;
    public List<JsonNode?> Requests { get; } = new();
    public string Url { get; }

    private CannedCloud(WebApplication app, string url) { _app = app; Url = url; }

    public static async Task<CannedCloud> StartAsync(string resultJson)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the server bind any free port; the real address is read once the app has
        // started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        // The handler captures self, which is set only on return; the URL is known only after the
        // server starts, so no request can reach the handler before self is set.
        CannedCloud? self = null;
        app.MapPost("/api/services/app/generalBusinessIntegrator/{operation}", async (HttpRequest request) =>
        {
            self!.Requests.Add(JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()));
            // resultJson is pasted in unescaped as the value of result, so it must itself be valid
            // JSON.
            return Results.Text($"{{\"result\":{resultJson},\"success\":true}}", "application/json");
        });
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return self = new CannedCloud(app, url);
    }

    /// <summary>
    /// Disposing the app stops the server and frees its port.
    /// </summary>
    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
