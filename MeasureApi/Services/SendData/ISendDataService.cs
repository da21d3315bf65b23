/*
 * Declares sending data for several cubes in one request, or for one cube with its token, base
 * URL, schedule flag, API config and an optional pre-request token.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.SendData;

public interface ISendDataService
{
    Task<SendCubeDataResponse> SendCubesDataAsync(SendCubeDataRequest request);
    Task<CubeSendResult> SendSingleCubeDataAsync(CubeToSendDto cubeToSend, string authToken, string baseUrl, bool isScheduled, ApiConfig apiConfig, string? preRequestToken = null);
}
