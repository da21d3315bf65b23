using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace MeasureApi.Tests;

/// <summary>
/// The program as Program.cs joins it, with settings of the test's own (a pipe name of its own,
/// so that several hosts can run side by side).
/// </summary>
public class MeasureApiFactory : WebApplicationFactory<Program>
{
    public string PipeName { get; } = "measure-test-" + Guid.NewGuid().ToString("N")[..8];

    public Dictionary<string, string?> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("NamedPipe:PipeName", PipeName);
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
    }
}
