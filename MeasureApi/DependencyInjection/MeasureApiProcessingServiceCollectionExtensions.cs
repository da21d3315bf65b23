using MeasureApi.Services.Api;
using MeasureApi.Services;
using MeasureApi.Services.DataFetching;
using MeasureApi.Services.Database;
using MeasureApi.Services.GoogleSheets;
using MeasureApi.Services.LocalFile;
using MeasureApi.Services.WebLocalUpload;
using MeasureApi.Services.BiStudioLocalFiles;
using MeasureApi.Services.RateLimiting;
using MeasureApi.Services.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MeasureApi.DependencyInjection;

/// <summary>
/// Registro de DI do conjunto completo de serviços de processamento (DataFetching,
/// Processing, Api, LocalFile, GoogleSheets, Database) — equivalente ao que a web
/// API MeasureApi registra em Program.cs.
/// </summary>
public static class MeasureApiProcessingServiceCollectionExtensions
{
    /// <summary>
    /// Registra a infraestrutura necessária para *processar* dados (OutboundNetworkPolicy e os
    /// serviços de Processing: FieldProcessor, RelationshipJoiner, CubeProcessingPipeline e
    /// CubeProcessingOrchestrator) sem tocar em nenhum leitor de dados, cache, rate limiter,
    /// blob storage ou banco de dados.
    /// </summary>
    public static IServiceCollection AddMeasureApiProcessingCore(this IServiceCollection services)
    {
        // TryAdd keeps any OutboundNetworkPolicy the host registered before this call. Only when
        // none exists does the permissive policy apply.
        services.TryAddSingleton(OutboundNetworkPolicy.Permissive);
        // These use plain AddTransient, so calling this method twice registers each processing
        // service twice. The last registration is the one a single resolve returns.
        services.AddTransient<MeasureApi.Services.Processing.IFieldProcessor, MeasureApi.Services.Processing.FieldProcessor>();
        services.AddTransient<MeasureApi.Services.Processing.IRelationshipJoiner, MeasureApi.Services.Processing.RelationshipJoiner>();
        services.AddTransient<MeasureApi.Services.Processing.ICubeProcessingPipeline, MeasureApi.Services.Processing.CubeProcessingPipeline>();
        services.AddTransient<MeasureApi.Services.Processing.ICubeProcessingOrchestrator, MeasureApi.Services.Processing.CubeProcessingOrchestrator>();

        return services;
    }

    /// <summary>
    /// Registra toda a infraestrutura necessária para (a) criar os leitores de dados de cada
    /// fonte (DataFetching: DatabaseDataFetcher, ApiDataFetcher, GoogleSheetsDataFetcher,
    /// LocalFileDataFetcher, WebhookDataFetcher) e (b) processar esses dados (Processing:
    /// FieldProcessor, RelationshipJoiner, CubeProcessingOrchestrator).
    ///
    /// Para criar um processor e injetar parâmetros (sem criar conexão real), uma chamada basta:
    /// <code>
    /// var services = new ServiceCollection();
    /// services.AddMeasureApiCloudDataProcessing();
    /// var sp = services.BuildServiceProvider();
    /// var fetcher = sp.GetRequiredService&lt;IDataFetcherFactory&gt;().GetFetcher(ConnectionType.Database);
    /// </code>
    /// </summary>
    public static IServiceCollection AddMeasureApiCloudDataProcessing(this IServiceCollection services)
    {
        // Calls the core registration first so the processing services are present alongside the
        // data readers.
        services.AddMeasureApiProcessingCore();

        // AddMemoryCache must come before CacheService so that an IMemoryCache is available to it.
        services.AddMemoryCache();
        // Singletons are shared by all requests, so cache entries and rate-limit state persist for
        // the lifetime of the container.
        services.AddSingleton<ICacheService, CacheService>();
        services.AddSingleton<IRateLimiter, RateLimiterService>();

        services.AddTransient<IDatabaseService, DatabaseService>();
        // The engines are registered by concrete type only. They are resolved by class, not
        // through a shared interface.
        services.AddTransient<MeasureApi.Services.Database.Engines.SqlServerDatabaseEngine>();
        services.AddTransient<MeasureApi.Services.Database.Engines.PostgresDatabaseEngine>();
        services.AddTransient<MeasureApi.Services.Database.Engines.MySqlDatabaseEngine>();
        services.AddTransient<MeasureApi.Services.Database.Engines.OracleDatabaseEngine>();
        services.AddTransient<MeasureApi.Services.Database.Engines.OdbcDatabaseEngine>();
        services.AddTransient<MeasureApi.Services.Database.Engines.FirebirdDatabaseEngine>();
        services.AddTransient<MeasureApi.Services.Database.Engines.SapHanaDatabaseEngine>();

        services.AddTransient<IGoogleSheetsService, GoogleSheetsService>();

        services.AddTransient<CsvFileService>();
        services.AddTransient<ExcelFileServiceOptimized>();
        services.AddTransient<ILocalFileService, LocalFileService>();
        services.AddTransient<LocalFilePathResolver>();

        // Enricher de arquivos locais movidos para o Blob Storage. O fallback (usado apenas quando
        // a aplicação host não registra antes uma implementação própria) é o null-object.
        services.TryAddSingleton<IWebLocalUploadResolver, NullWebLocalUploadResolver>();

        // Transferência de bytes local↔Blob via SAS.
        services.TryAddSingleton<IBiStudioBlobTransferClient, BiStudioBlobTransferClient>();
        // Like the other TryAdd calls, this only takes effect when the host has not already
        // registered the interface. Host registrations have to be made before calling this method.
        services.TryAddSingleton<IBiStudioLocalFileDirectBlobClient, BiStudioLocalFileDirectBlobClient>();

        // Gateway de download enxuto (caminho puro SAS). TryAddTransient: implementação de baixo
        // escopo, sem cache compartilhado.
        services.TryAddTransient<IBiStudioLocalFileBlobService, BiStudioLocalFileBlobService>();

        // Resolver por Blob Storage (SAS) para uploads locais web convertidos em BlobKey.
        services.TryAddSingleton<IWebLocalBlobUploadResolver, BlobWebLocalUploadResolver>();

        // Adaptador de armazenamento de webhook. O fallback padrão é o adaptador sobre blobs;
        // uma aplicação host pode sobrepor este registro com seu próprio registro anterior.
        services.TryAddSingleton<MeasureApi.Services.BiStudioWebhook.IBiStudioWebhookStorageService, MeasureApi.Services.BiStudioWebhook.BiStudioWebhookStorageServiceAdapter>();

        // DataFetching: as 5 implementações e sua factory.
        services.AddTransient<MeasureApi.Services.DataFetching.IDataFetcher, MeasureApi.Services.DataFetching.DatabaseDataFetcher>();
        // All five fetchers share the IDataFetcher interface. Resolving a single IDataFetcher
        // returns the last one registered, the webhook fetcher, so each kind has to be chosen
        // through the factory.
        services.AddTransient<MeasureApi.Services.DataFetching.IDataFetcher, MeasureApi.Services.DataFetching.ApiDataFetcher>();
        services.AddTransient<MeasureApi.Services.DataFetching.IDataFetcher, MeasureApi.Services.DataFetching.GoogleSheetsDataFetcher>();
        services.AddTransient<MeasureApi.Services.DataFetching.IDataFetcher, MeasureApi.Services.DataFetching.LocalFileDataFetcher>();
        services.AddTransient<MeasureApi.Services.DataFetching.IDataFetcher, MeasureApi.Services.DataFetching.WebhookDataFetcher>();
        // A second call to this method would register every fetcher again.
        services.AddTransient<MeasureApi.Services.DataFetching.IDataFetcherFactory, MeasureApi.Services.DataFetching.DataFetcherFactory>();

        // Api: interpolador de variáveis de runtime, resolver de perfil temporário,
        // serviço HTTP/retry e o helper de extração de campos da resposta.
        services.AddSingleton<MeasureApi.Services.Api.IRequestRuntimeVariableInterpolator, MeasureApi.Services.Api.RequestRuntimeVariableInterpolator>();
        // Registered as a singleton, so it outlives each request and is shared across all of them.
        services.AddSingleton<MeasureApi.Services.Api.ITemporaryExecutionProfileResolver, MeasureApi.Services.Api.TemporaryExecutionProfileResolver>();
        services.AddTransient<MeasureApi.Services.Api.IApiService, MeasureApi.Services.Api.ApiService>();
        services.AddTransient<MeasureApi.Services.Api.IApiResponseFieldExtractor, MeasureApi.Services.Api.ApiResponseFieldExtractor>();
        services.AddTransient<MeasureApi.Services.Api.IApiAuthenticationTestService, MeasureApi.Services.Api.ApiAuthenticationTestService>();
        // A singleton as well. Any state it holds, such as authentication results, is shared
        // between requests.
        services.AddSingleton<MeasureApi.Services.Api.IPreRequestAuthService, MeasureApi.Services.Api.PreRequestAuthService>();

        return services;
    }
}
