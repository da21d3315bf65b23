/*
 * Maps the routes for sending cube data, loading last published cube data, and reading distinct
 * values and available filter values. Each handler passes its bound body to a single service call
 * and returns that result with 200 OK, without changing it.
 */
using MeasureApi.Models;
using MeasureApi.Services;
using MeasureApi.Services.Database;
using MeasureApi.Services.GoogleSheets;
using MeasureApi.Services.LastPublishedData;
using MeasureApi.Services.LocalFile;
using MeasureApi.Services.SendData;

namespace MeasureApi.Endpoints;

public static class SendDataEndpoints
{
    public static RouteGroupBuilder MapSendDataEndpoints(this RouteGroupBuilder group)
    {
        // Send Data endpoints
        group.MapPost("/send-data", async (
            SendCubeDataRequest request,
            ISendDataService sendDataService,
            ILogger<Program> logger) =>
        {
            // The whole request, which can cover several cubes, goes to the service in one call.
            var result = await sendDataService.SendCubesDataAsync(request);
            return Results.Ok(result);
        });

        // Last Published Data endpoints
        group.MapPost("/last-published-data", async (
            LastPublishedCubeDataRequest request,
            ILastPublishedCubeDataService service,
            ILogger<Program> logger) =>
        {
            // The last-published service handles both this load route and the distinct-values
            // route below.
            var result = await service.LoadAsync(request);
            return Results.Ok(result);
        });

        group.MapPost("/distinct-values", async (
            LastPublishedCubeDistinctValuesRequest request,
            ILastPublishedCubeDataService service,
            ILogger<Program> logger) =>
        {
            // Returns whatever the service produces for the request, wrapped in 200 OK.
            var result = await service.GetDistinctValuesAsync(request);
            return Results.Ok(result);
        });

        group.MapPost("/available-filter-values", async (
            GetDistinctFilterValuesRequest request,
            IDistinctFilterValuesService service,
            ILogger<Program> logger) =>
        {
            // Filter values come from a separate service rather than the last-published data
            // service.
            var result = await service.GetDistinctFilterValuesAsync(request);
            return Results.Ok(result);
        });

        // Returning the group lets these registrations be chained with other mappings on the same
        // group.
        return group;
    }
}
