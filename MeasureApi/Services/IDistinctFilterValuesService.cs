/*
 * Declares one asynchronous call that turns a distinct-filter-values request into its response.
 */
using MeasureApi.Models;

namespace MeasureApi.Services;

public interface IDistinctFilterValuesService
{
    Task<GetDistinctFilterValuesResponse> GetDistinctFilterValuesAsync(GetDistinctFilterValuesRequest request);
}
