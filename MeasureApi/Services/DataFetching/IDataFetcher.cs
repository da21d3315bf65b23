using MeasureApi.Models;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Interface para buscar dados de diferentes tipos de conexão (API, GoogleSheets, Database, Excel)
/// </summary>
public interface IDataFetcher
{
    /// <summary>
    /// Executa a busca de dados e retorna o resultado
    /// </summary>
    Task<DataFetchResult> FetchAsync(CubeProcessRequest request, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Tipo de conexão que este fetcher suporta
    /// </summary>
    ConnectionType ConnectionType { get; }
}
