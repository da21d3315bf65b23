/*
 * Declares reads from one specific publication of a cube. They load its data as a
 * CubeProcessResponse, the same type that cube processing returns, and fetch a column's distinct
 * values as a GetDistinctFilterValuesResponse.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.LastPublishedData;

public interface ILastPublishedCubeDataService
{
    /// <summary>
    /// Carrega os dados de um cubo a partir de uma publicação específica.
    /// </summary>
    Task<CubeProcessResponse> LoadAsync(LastPublishedCubeDataRequest request);

    /// <summary>
    /// Obtém os valores distintos de uma coluna de uma publicação específica.
    /// </summary>
    Task<GetDistinctFilterValuesResponse> GetDistinctValuesAsync(LastPublishedCubeDistinctValuesRequest request);
}
