namespace MeasureApi.Services;

/// <summary>
/// Lists the configuration files of the current environment: the appsettings files found in the
/// base configuration path.
/// </summary>
public class EnvironmentConfigurationDiscovery
{
    public EnvironmentConfigurationDiscovery(IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        EnvironmentCode = configuration["Environment"] ?? hostEnvironment.EnvironmentName;
        BaseConfigPath = configuration["BaseConfigPath"] ?? hostEnvironment.ContentRootPath;
    }

    public string EnvironmentCode { get; }

    public string BaseConfigPath { get; }

    public List<object> GetAvailableConfigurations()
    {
        if (!Directory.Exists(BaseConfigPath))
            return new List<object>();

        return Directory.GetFiles(BaseConfigPath, "appsettings*.json")
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path => (object)new { name = Path.GetFileName(path), path })
            .ToList();
    }
}
