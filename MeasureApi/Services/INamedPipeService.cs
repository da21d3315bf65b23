/*
 * Declares an asynchronous start and a synchronous stop for a named pipe server.
 */
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace MeasureApi.Services;

public interface INamedPipeService
{
    Task StartServer();
    void StopServer();
}
