/*
 * Hosts the Measure API as a loopback-only Kestrel web app and a named-pipe server in one process.
 * Main reads the port from a --port= argument and registers JSON settings, services and a named
 * HTTP client. It then builds the middleware chain in this order: token check, request buffering,
 * CORS, timeouts and the JSON error handler. After that it maps the endpoint groups. The buffering
 * step is what lets GetBodyForLoggingAsync rewind and echo the body when a 400 is returned, and
 * the pipe server starts on a background task just before app.Run blocks.
 */
using MeasureApi.DependencyInjection;
using MeasureApi.Endpoints;
using MeasureApi.Models;
using MeasureApi.Services;
using MeasureApi.Services.BlobUpload;
using MeasureApi.Services.LastPublishedData;
using MeasureApi.Services.SendData;
using MeasureApi.Services.LocalFile;
using MeasureApi.Services.WebLocalUpload;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Json;
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

public partial class Program
{
    private static void Main(string[] args)
    {
        // Makes Microsoft.Data.SqlClient use its managed networking layer on Windows; it is set
        // before the builder exists so it applies to every connection.
        AppContext.SetSwitch("Switch.Microsoft.Data.SqlClient.UseManagedNetworkingOnWindows", true);
        
        var builder = WebApplication.CreateBuilder(args);
        var port = 5299;
        
        // Only the "--port=N" form is recognised, so "--port=8080" gives 8080, while "--port 8080"
        // or "--port=abc" leave the default 5299.
        var portArg = args.FirstOrDefault(a => a.StartsWith("--port="));
        if (portArg != null && int.TryParse(portArg.Replace("--port=", ""), out var parsedPort))
            port = parsedPort;

        // ListenLocalhost binds only the loopback interfaces, so the API cannot be reached from
        // other machines.
        builder.WebHost.ConfigureKestrel(options => { options.ListenLocalhost(port); });

        // Service collections
        builder.Services.AddRequestTimeouts();

        // These options govern minimal-API JSON binding and responses, including the anonymous
        // error objects written further down.
        builder.Services.Configure<JsonOptions>(options =>
        {
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            options.SerializerOptions.DefaultIgnoreCondition =
                JsonIgnoreCondition.WhenWritingNull;
            // Enums are written as camelCase strings, but numeric enum values are still accepted
            // on input.
            options.SerializerOptions.Converters.Add(
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));
            options.SerializerOptions.RespectNullableAnnotations = false;
            // A reference met again while serializing is written as null instead of throwing on a
            // cycle.
            options.SerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles;
        });

        builder.Services.AddSingleton<IWebLocalUploadResolver, NullWebLocalUploadResolver>();
        builder.Services.AddSingleton<ICubeBatchProgressNotifier, NullCubeBatchProgressNotifier>();

        builder.Services.AddTransient<ICubeProcessorService, CubeProcessorService>();
        builder.Services.AddTransient<INamedPipeService, NamedPipeService>();
        builder.Services.AddTransient<IDistinctFilterValuesService, DistinctFilterValuesService>();
        builder.Services.AddTransient<ILocalFileService, LocalFileService>();
        builder.Services.AddTransient<CsvFileService>();
        builder.Services.AddTransient<ExcelFileServiceOptimized>();
        builder.Services.AddMeasureApiCloudDataProcessing();

        // Clients created by the name "ApiClient" wait up to 15 minutes and transparently
        // decompress gzip, deflate and brotli responses.
        builder.Services
            .AddHttpClient("ApiClient", client => { client.Timeout = TimeSpan.FromMinutes(15); })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.All
            });

        builder.Services.AddSingleton<IBlobUploadService, BlobUploadService>();
        builder.Services.AddSingleton<ISendDataService, SendDataService>();
        builder.Services.AddSingleton<ILastPublishedCubeDataService, LastPublishedCubeDataService>();

        builder.Services.AddCors(options =>
        {
            options.AddPolicy("ElectronPolicy",
                policy =>
                {
                    // The predicate rejects every origin, so no cross-origin request passes this
                    // policy.
                    policy.SetIsOriginAllowed(_ => false);
                });
        });

        // App construction
        var measureApiToken = Environment.GetEnvironmentVariable("MEASURE_API_TOKEN");
        var app = builder.Build();
        // With no token, the check below is skipped entirely and every request is let through.
        if (string.IsNullOrEmpty(measureApiToken))
        {
            app.Logger.LogWarning(
                "MEASURE_API_TOKEN não definido: a Measure API aceita chamadas sem token (uso só em desenvolvimento).");
        }

        app.Use(async (context, next) =>
        {
            if (!string.IsNullOrEmpty(measureApiToken))
            {
                // A missing header yields an empty string, and FixedTimeEquals returns false for
                // byte arrays of different lengths, so it gets a 401.
                var provided = context.Request.Headers["X-Measure-Api-Token"].ToString();
                if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.UTF8.GetBytes(provided),
                        System.Text.Encoding.UTF8.GetBytes(measureApiToken)))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    // Returning without calling next ends the request here with an empty 401 body.
                    return;
                }
            }

            await next();
        });

        app.Use(async (context, next) =>
        {
            // Buffering makes the body seekable so it can be reread after model binding has
            // consumed it, which the 400 handler relies on.
            context.Request.EnableBuffering();
            await next();
        });
        app.UseCors("ElectronPolicy");
        app.UseRequestTimeouts();

        app.UseExceptionHandler(errorApp =>
        {
            errorApp.Run(async context =>
            {
                var exceptionHandlerFeature = context.Features.Get<IExceptionHandlerFeature>();
                var exception = exceptionHandlerFeature?.Error;

                context.Response.ContentType = "application/json";

                // Minimal APIs raise BadHttpRequestException when the JSON body cannot be bound;
                // the JsonException carrying the path may sit one or two levels down.
                if (exception is BadHttpRequestException badRequest)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    var body = await GetBodyForLoggingAsync(context);
                    var errorDetails = new
                    {
                        StatusCode = StatusCodes.Status400BadRequest,
                        Error = "Erro ao ler o corpo da requisição",
                        Details = "O JSON enviado é inválido ou contém tipos incorretos.",
                        Code = "INVALID_JSON",
                        JsonPath = (badRequest.InnerException as JsonException
                                    ?? badRequest.InnerException?.InnerException as JsonException)?.Path,
                        JsonError = (badRequest.InnerException as JsonException
                                     ?? badRequest.InnerException?.InnerException as JsonException)?.Message ??
                                    badRequest.Message,
                        InnerException = badRequest.InnerException?.ToString(),
                        TraceId = context.TraceIdentifier,
                        ReceivedBody = body
                    };

                    await context.Response.WriteAsJsonAsync(errorDetails);
                    return;
                }

                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                // Full exception text is exposed only in Development or when the X-BiStudio-Client
                // header equals "electron", ignoring case; otherwise a fixed message is sent.
                var isVisualCubeClient = context.Request.Headers.TryGetValue("X-BiStudio-Client", out var appClient) &&
                                         appClient.ToString()
                                             .Equals("electron", StringComparison.OrdinalIgnoreCase);
                var errorResponse = new
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Error = "Erro interno no servidor",
                    Details = app.Environment.IsDevelopment() || isVisualCubeClient
                        ? exception?.ToString() ?? "Ocorreu um erro inesperado. Tente novamente mais tarde."
                        : "Ocorreu um erro inesperado. Tente novamente mais tarde.",
                    TraceId = context.TraceIdentifier
                };

                await context.Response.WriteAsJsonAsync(errorResponse);
            });
        });

        app.MapCubeProcessorEndpoints();
        app.MapDatabaseEndpoints();
        app.MapLocalFileEndpoints();
        app.MapGoogleSheetsEndpoints();
        app.MapApiConnectionEndpoints();
        ((IEndpointRouteBuilder)app).MapApiConnectionEndpoints();
        app.MapConfigEndpoints();
        app.MapGroup("/api/cubeprocessor").MapCubeProcessEndpoints().MapSendDataEndpoints();

        // Resolved from the root provider, so this transient instance lives for the whole process.
        var namedPipeService = app.Services.GetRequiredService<INamedPipeService>();
        // The discard lets the pipe server run concurrently without blocking startup; app.Run
        // below keeps the process alive.
        _ = Task.Run(() => namedPipeService.StartServer());

        // The bracketed marker line carries the chosen port on standard output, e.g.
        // "[MEASURE-API-STARTED] port=5299".
        Console.WriteLine($"[MEASURE-API-STARTED] port={port}");
        Console.WriteLine($"Measure API iniciada na porta {port}");
        Console.WriteLine("Named Pipe Server iniciado: branonor-measure-pipe");

        app.Run();
    }

    /// <summary>
    /// Returns the raw request body for the 400 response, or a fixed placeholder text when it
    /// cannot be read.
    /// </summary>
    internal static async Task<string> GetBodyForLoggingAsync(HttpContext httpContext)
    {
        try
        {
            if (httpContext.Request.Body.CanSeek)
            {
                // The body was already read during binding, so it must be rewound to the start
                // before reading again.
                httpContext.Request.Body.Position = 0;
                // leaveOpen keeps the request stream usable after the reader is disposed.
                using var reader = new StreamReader(httpContext.Request.Body, System.Text.Encoding.UTF8, true, leaveOpen: true);
                return await reader.ReadToEndAsync();
            }

            return "Body não disponível (stream não seekable)";
        }
        catch
        {
            // Any read failure becomes a fixed message so the error response itself never throws.
            return "Erro ao ler o body";
        }
    }
}
