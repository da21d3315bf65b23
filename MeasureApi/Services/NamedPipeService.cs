/*
 * Runs a named-pipe server that accepts clients in a loop, reads one JSON request from each,
 * passes it to the cube processor and writes the result back as a single JSON line. StartServer
 * creates the cancellation source that StopServer cancels, so stopping only has an effect after
 * starting. Each accepted connection is handed to a background task that owns its pipe instance,
 * and the loop then creates a fresh instance for the next client. Errors other than cancellation
 * are logged, and the loop retries after a one-second pause.
 */
using System.IO.Pipes;
using System.Text;
using MeasureApi.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeasureApi.Services;

/// <summary>
/// Serviço para gerenciar comunicação via Named Pipe
/// </summary>
public class NamedPipeService : INamedPipeService
{
    private readonly ILogger<NamedPipeService> _logger;
    private readonly IConfiguration _configuration;
    private readonly ICubeProcessorService _cubeProcessorService;
    private CancellationTokenSource? _cancellationTokenSource;
    private readonly string _pipeName;

    public NamedPipeService(
        ILogger<NamedPipeService> logger,
        IConfiguration configuration,
        ICubeProcessorService cubeProcessorService)
    {
        _logger = logger;
        _configuration = configuration;
        _cubeProcessorService = cubeProcessorService;
        // The pipe name comes from the "NamedPipe:PipeName" configuration key, with a fixed
        // fallback when the key is missing.
        _pipeName = configuration.GetValue<string>("NamedPipe:PipeName") ?? "branonor-measure-pipe";
    }

    /// <summary>
    /// Inicia o servidor Named Pipe
    /// </summary>
    public async Task StartServer()
    {
        // A new source is created on every call, so StopServer cancels only the most recently
        // started loop.
        _cancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = _cancellationTokenSource.Token;

        _logger.LogInformation("Iniciando servidor Named Pipe: {PipeName}", _pipeName);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Allowing the maximum number of instances lets a new instance listen while
                // earlier clients are still being handled. The asynchronous option is what lets
                // WaitForConnectionAsync observe the token.
                var pipeServer = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                _logger.LogInformation("Aguardando conexão no pipe {PipeName}...", _pipeName);

                try
                {
                    await pipeServer.WaitForConnectionAsync(cancellationToken);
                }
                catch
                {
                    // The instance is disposed here because no handler has taken ownership of it
                    // yet.
                    pipeServer.Dispose();
                    throw;
                }

                // From here HandleClientAsync owns the stream. Its task is not awaited, so its
                // failures surface only through its own logging.
                _logger.LogInformation("Cliente conectado ao pipe {PipeName}", _pipeName);

                // Processa cada conexão em uma task separada
                _ = Task.Run(async () => await HandleClientAsync(pipeServer), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Servidor Named Pipe cancelado");
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro no servidor Named Pipe");
                // This delay runs inside a catch block, so cancellation during the pause throws
                // out of StartServer instead of reaching the cancellation handler above.
                await Task.Delay(1000, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Processa a comunicação com um cliente
    /// </summary>
    private async Task HandleClientAsync(NamedPipeServerStream pipeServer)
    {
        try
        {
            using (var reader = new StreamReader(pipeServer, Encoding.UTF8))
            using (var writer = new StreamWriter(pipeServer, Encoding.UTF8) { AutoFlush = true })
            {
                // Lê a requisição: um único valor JSON, sem esperar o fim do stream (o cliente pode
                // manter o pipe aberto para ler a resposta); datas ficam como texto até a deserialização
                var jsonReader = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None };
                // Reads exactly one JSON value and re-serializes it compactly. On an empty stream
                // ReadAsync returns false and the request becomes null.
                var requestJson = await jsonReader.ReadAsync() ? (await JToken.ReadFromAsync(jsonReader)).ToString(Formatting.None) : null;

                // No reply is written in this case; the finally block still disconnects the
                // client.
                if (string.IsNullOrEmpty(requestJson))
                {
                    _logger.LogWarning("Requisição vazia recebida via Named Pipe");
                    return;
                }

                _logger.LogDebug("Requisição recebida: {Length} caracteres", requestJson.Length);

                // Deserializa a requisição
                var request = JsonConvert.DeserializeObject<CubeProcessRequest>(requestJson);

                // A request consisting of the JSON literal null deserializes to null and receives
                // a failure reply.
                if (request == null)
                {
                    _logger.LogWarning("Falha ao deserializar requisição");
                    await writer.WriteLineAsync(JsonConvert.SerializeObject(new { success = false, message = "" }));
                    return;
                }

                // Processa o cubo
                var response = await _cubeProcessorService.ProcessCubeAsync(request);

                // Envia a resposta
                var responseJson = JsonConvert.SerializeObject(response);
                // AutoFlush together with the trailing newline lets the client read the response
                // as one line.
                await writer.WriteLineAsync(responseJson);

                _logger.LogInformation("Resposta enviada via Named Pipe para cubo {CubeId}", response.CubeId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao processar requisição do Named Pipe");
        }
        finally
        {
            try
            {
                // Disconnect runs whatever the outcome, and any error from it is ignored.
                if (pipeServer.IsConnected)
                {
                    pipeServer.Disconnect();
                }
            }
            catch
            {
                // Ignora erros ao desconectar
            }
        }
    }

    /// <summary>
    /// Para o servidor
    /// </summary>
    public void StopServer()
    {
        _logger.LogInformation("Parando servidor Named Pipe");
        // Does nothing if StartServer has not created a source yet.
        _cancellationTokenSource?.Cancel();
    }
}
