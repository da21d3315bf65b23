/*
 * Plays an external HTTP API on a loopback HttpListener. The constructor binds the first free port
 * and starts a background loop that takes each request, records it in Calls and answers it by
 * path. /login and /oauth/token hand out fixed tokens, and /items pages the three fixed rows by
 * page, offset, date window or cursor. /same returns the same two rows on every call, /big returns
 * one row with a 19-digit id, and /text returns a plain-text body. Dispose stops the listener,
 * which ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace MeasureApi.Tests.ApiConnection;

/// <summary>
/// The external API a profile calls, played by an HttpListener on 127.0.0.1 (first free port of
/// 18080-18089). Answers JSON and records every call it receives.
/// </summary>
public sealed class LocalApi : IDisposable
{
    public record Call(string Method, string Path, Dictionary<string, string> Query, Dictionary<string, string> Headers, string Body);

    // Three rows; "created" puts one row in each month of 2024-01..03 for date-window paging.
    private static readonly object[] Items =
    [
        new { id = 1, name = "a", amount = "10.5", created = "2024-01-02", tags = new[] { new { k = "x" } } },
        new { id = 2, name = "b", amount = "20.5", created = "2024-02-10", tags = new[] { new { k = "y" } } },
        new { id = 3, name = "c", amount = "30.5", created = "2024-03-05", tags = new[] { new { k = "z" } } },
    ];

    private readonly HttpListener _listener;

    public string BaseUrl { get; }
    public ConcurrentQueue<Call> Calls { get; } = new();

    public LocalApi()
    {
        // Each port gets a new listener. A failed Start below 18089 closes it and moves on to the
        // next port, while a failure on 18089 itself is not caught and escapes the constructor.
        for (var port = 18080; ; port++)
        {
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            try
            {
                _listener.Start();
                break;
            }
            catch (HttpListenerException) when (port < 18089)
            {
                _listener.Close();
            }
        }
        _ = Task.Run(LoopAsync);
    }

    public Call[] CallsTo(string path) => Calls.Where(c => c.Path == path).ToArray();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose stops the listener, GetContextAsync throws and the loop returns.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // Requests are handled one at a time, and an exception from Answer is answered with
            // status 500.
            try { Answer(context); }
            catch { context.Response.StatusCode = 500; context.Response.Close(); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        // Entries without a key are dropped, and a repeated key keeps its values comma-joined.
        // Query keys stay case-sensitive. Header lookups are case-insensitive, so ItemsPage finds
        // startDate whatever casing the client sent.
        var query = request.QueryString.AllKeys.Where(k => k != null).ToDictionary(k => k!, k => request.QueryString[k]!);
        var headers = request.Headers.AllKeys.ToDictionary(k => k!, k => request.Headers[k]!, StringComparer.OrdinalIgnoreCase);
        var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        var path = request.Url!.AbsolutePath;
        // The call is recorded before it is answered, so unknown paths and calls that fail later
        // still appear in Calls.
        Calls.Enqueue(new Call(request.HttpMethod, path, query, headers, body));

        var response = context.Response;
        object answer;
        switch (path)
        {
            case "/login":
                response.AddHeader("X-Auth-Token", "hdr-456");
                answer = new { data = new { token = "tok-123" }, expiresIn = 3600 };
                break;
            case "/oauth/token":
                answer = new { access_token = "at-1", token_type = "Bearer", expires_in = 3600, refresh_token = "rt-1" };
                break;
            case "/text":
                Write(response, "plain text", "text/plain");
                return;
            case "/items":
                answer = ItemsPage(query, headers, response);
                break;
            case "/big":
                // The rows at the root with ?root, else under "items".
                object[] big = [new { id = 1234567890123456789L }];
                answer = query.ContainsKey("root") ? big : new { items = big };
                break;
            case "/same":
                // Ignores every paging parameter: the same page on each call.
                answer = new { items = Items.Take(2) };
                break;
            default:
                response.StatusCode = 404;
                answer = new { error = "not found" };
                break;
        }
        Write(response, JsonSerializer.Serialize(answer), "application/json");
    }

    /// <summary>
    /// page/size, offset/limit, cursor ("paged" without cursor: rows 1-2 and next cursor "c2"; "c2": row 3),
    /// startDate/endDate in the query or headers (rows created in the window); the next link (with
    /// the "fields" parameter, if given) goes in the body ("next") and in the Link header. No paging
    /// parameter: all rows.
    /// </summary>
    private object ItemsPage(Dictionary<string, string> query, Dictionary<string, string> headers, HttpListenerResponse response)
    {
        IEnumerable<object> rows = Items;
        string? nextCursor = null;
        // The first paging style present wins, in the order page, offset, startDate, cursor. For
        // example, page=2&size=2 skips 2 rows and gives row 3. A page without size, or an offset
        // without limit, throws and ends as a 500.
        if (query.TryGetValue("page", out var page))
            rows = Items.Skip((int.Parse(page) - 1) * int.Parse(query["size"])).Take(int.Parse(query["size"]));
        else if (query.TryGetValue("offset", out var offset))
            rows = Items.Skip(int.Parse(offset)).Take(int.Parse(query["limit"]));
        else if (query.TryGetValue("startDate", out var start) || headers.TryGetValue("startDate", out start))
            rows = Items.Where(i => string.CompareOrdinal(Created(i), start) >= 0
                && string.CompareOrdinal(Created(i), query.GetValueOrDefault("endDate") ?? headers["endDate"]) <= 0);
        else if (query.ContainsKey("cursor") || query.ContainsKey("paged"))
        {
            // Any cursor value, not only c2, gives row 3 and no next cursor, which ends the chain.
            var first = !query.ContainsKey("cursor");
            rows = first ? Items.Take(2) : Items.Skip(2);
            nextCursor = first ? "c2" : null;
        }

        var fields = query.TryGetValue("fields", out var f) ? $"fields={f}&" : "";
        // With fields=id the link is {BaseUrl}/items?fields=id&cursor=c2; the fields value is
        // inserted without URL encoding.
        var next = nextCursor == null ? null : $"{BaseUrl}/items?{fields}cursor={nextCursor}";
        if (next != null)
            response.AddHeader("Link", $"<{next}>; rel=\"next\"");
        return new { items = rows, nextCursor, next, echoAuth = headers.GetValueOrDefault("Authorization") };
    }

    private static string Created(object item) => (string)item.GetType().GetProperty("created")!.GetValue(item)!;

    private static void Write(HttpListenerResponse response, string text, string contentType)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        // Close ends the response, which is why the /text case returns at once instead of reaching
        // the final Write in Answer.
        response.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
