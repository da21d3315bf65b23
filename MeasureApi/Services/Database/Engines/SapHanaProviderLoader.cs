/*
 * Finds an SAP HANA client installation on disk, picks the newest ADO.NET provider assembly the
 * running runtime can use, loads it and caches its DbProviderFactory for the process.
 * TryGetFactory runs the search under a lock and tries each existing client root in turn. For each
 * root it asks FindProviderAssembly for a provider file, loads it with LoadAssembly and reads
 * HanaFactory.Instance through GetFactoryInstance. It then creates one connection with the current
 * directory moved to the native library folder. A success is cached in a static field, but a
 * failure is not, so each later call searches again.
 */
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Database.Engines;

/// <summary>
/// Localiza e carrega o provider ADO.NET do SAP HANA a partir da instalação do SAP HANA Client,
/// indicada pela variável de ambiente HDBDOTNETCORE (ou HDB_CLIENT) ou pelos caminhos padrão.
/// </summary>
internal static class SapHanaProviderLoader
{
    private const string FactoryTypeName = "Sap.Data.Hana.HanaFactory";
    private const string ProviderFilePattern = "Sap.Data.Hana*.dll";

    /// <summary>
    /// Serializes the whole search, so concurrent first callers neither load nor initialize the
    /// provider twice, and covers both _factory and the process-wide environment and directory
    /// changes made while loading.
    /// </summary>
    private static readonly object LoadLock = new();
    /// <summary>
    /// Matches version tags such as v9.06 in provider file or folder names, capturing major and
    /// minor.
    /// </summary>
    private static readonly Regex VersionRegex = new(@"v(\d+)\.(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Set only after a complete successful load; null means no load has succeeded yet.
    /// </summary>
    private static DbProviderFactory? _factory;

    public const string ClientNotFoundMessage =
        "SAP HANA Client não encontrado. Instale o SAP HANA Client e defina a variável de ambiente HDBDOTNETCORE " +
        "apontando para o diretório de instalação (ex: C:\\Program Files\\SAP\\hdbclient).";

    /// <summary>
    /// Obtém a <see cref="DbProviderFactory"/> do SAP HANA, carregando o provider do SAP HANA Client.
    /// </summary>
    public static bool TryGetFactory(ILogger logger,
        [NotNullWhen(true)] out DbProviderFactory? factory,
        [NotNullWhen(false)] out string? error)
    {
        lock (LoadLock)
        {
            if (_factory != null)
            {
                factory = _factory;
                error = null;
                return true;
            }

            // Roots are filtered to existing directories, keeping priority order; the error log
            // lists every candidate, including the ones that do not exist.
            var clientRoots = GetClientRootCandidates().Where(Directory.Exists).ToList();
            if (clientRoots.Count == 0)
            {
                logger.LogError("SAP HANA Client não encontrado. Caminhos verificados: {Paths}",
                    string.Join(", ", GetClientRootCandidates()));
                factory = null;
                error = ClientNotFoundMessage;
                return false;
            }

            string? lastAssemblyError = null;
            foreach (var clientRoot in clientRoots)
            {
                var providerPath = FindProviderAssembly(clientRoot);
                if (providerPath == null)
                {
                    logger.LogDebug("Nenhum {Pattern} encontrado em {Root}", ProviderFilePattern, clientRoot);
                    continue;
                }

                // O provider resolve as DLLs nativas pelo diretório do SAP HANA Client.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HDBDOTNETCORE")))
                {
                    // HDBDOTNETCORE is set for the whole process to the root being tried only when
                    // it is empty, so a value already present is kept.
                    Environment.SetEnvironmentVariable("HDBDOTNETCORE", clientRoot);
                }

                // Any exception while loading, reading the factory or initializing moves on to the
                // next root; only the last failure's message is kept for the result.
                try
                {
                    var assembly = LoadAssembly(providerPath);
                    var providerFactory = GetFactoryInstance(assembly, providerPath);
                    logger.LogInformation(
                        "Provider SAP HANA carregado do cliente instalado: {Path} ({Version})",
                        providerPath, assembly.GetName().Version);

                    InitializeNativeClient(providerFactory, clientRoot, providerPath, logger);

                    _factory = providerFactory;
                    factory = _factory;
                    error = null;
                    return true;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Falha ao carregar o provider SAP HANA de {Path}", providerPath);
                    lastAssemblyError = "Falha ao carregar o provider ADO.NET do SAP HANA Client em " +
                                        $"{providerPath}: {ex.GetBaseException().Message}";
                }
            }

            factory = null;
            // Reached when no root produced a working provider: a recorded load failure is
            // reported if there was one, otherwise no root held a provider assembly.
            error = lastAssemblyError ??
                    "SAP HANA Client encontrado, mas sem o provider ADO.NET para .NET (pasta dotnetcore). " +
                    "Reinstale o SAP HANA Client incluindo o componente .NET Core.";
            return false;
        }
    }

    /// <summary>
    /// Inicializa o cliente nativo criando uma conexão com o diretório corrente apontando para o
    /// diretório de libadonetHDB.dll (quando encontrado), restaurando-o em seguida.
    /// </summary>
    private static void InitializeNativeClient(DbProviderFactory factory, string clientRoot, string providerPath, ILogger logger)
    {
        // A missing native library folder is only logged; the connection is then created with the
        // current directory unchanged.
        var nativeLibraryDir = FindNativeLibraryDirectory(clientRoot, providerPath);
        if (nativeLibraryDir == null)
        {
            logger.LogWarning("{Library} não encontrada perto de {Root}; o provider SAP HANA fará a própria busca",
                NativeLibraryFileName, clientRoot);
        }

        // The current directory is process-wide, so it is restored in finally even if creating the
        // connection throws; the connection is only created and disposed, never opened.
        var originalCurrentDirectory = Environment.CurrentDirectory;
        try
        {
            if (nativeLibraryDir != null)
            {
                Environment.CurrentDirectory = nativeLibraryDir;
            }

            using var connection = factory.CreateConnection();
        }
        finally
        {
            if (nativeLibraryDir != null)
            {
                Environment.CurrentDirectory = originalCurrentDirectory;
            }
        }
    }

    internal static string NativeLibraryFileName => "libadonetHDB.dll";

    /// <summary>
    /// Localiza o diretório do cliente nativo: sobe a partir da DLL managed até a raiz do cliente
    /// e, em seguida, tenta a raiz, a pasta dotnetcore e o diretório de HDBDOTNETCORE.
    /// </summary>
    internal static string? FindNativeLibraryDirectory(string clientRoot, string providerPath)
    {
        // Example: root C:\hdb and provider C:\hdb\dotnetcore\v8.0\Sap.Data.Hana.dll give
        // C:\hdb\dotnetcore\v8.0, C:\hdb\dotnetcore and C:\hdb from the upward walk. Then come
        // C:\hdb again, C:\hdb\dotnetcore and HDBDOTNETCORE if set, and the first folder holding
        // the native library wins.
        var candidates = new List<string>();

        var full = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var dir = Path.GetDirectoryName(Path.GetFullPath(providerPath));
        while (dir != null)
        {
            candidates.Add(dir);
            // The comparison ignores case and trailing separators; if the provider is not under
            // the root, the walk continues up to the filesystem root.
            if (string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), full, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            dir = Path.GetDirectoryName(dir);
        }

        candidates.Add(full);
        candidates.Add(Path.Combine(full, "dotnetcore"));
        var hdbDotNetCore = Environment.GetEnvironmentVariable("HDBDOTNETCORE");
        if (!string.IsNullOrWhiteSpace(hdbDotNetCore))
        {
            candidates.Add(hdbDotNetCore.Trim());
        }

        return candidates.FirstOrDefault(dir => File.Exists(Path.Combine(dir, NativeLibraryFileName)));
    }

    /// <summary>
    /// Order sets priority, with the two environment variables ahead of the standard install
    /// folders; entries are trimmed, blanks dropped and duplicates removed ignoring case.
    /// </summary>
    private static IEnumerable<string> GetClientRootCandidates()
    {
        var candidates = new List<string?>
        {
            Environment.GetEnvironmentVariable("HDBDOTNETCORE"),
            Environment.GetEnvironmentVariable("HDB_CLIENT"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SAP", "hdbclient"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SAP", "hdbclient"),
            @"C:\Program Files\SAP\hdbclient",
            @"C:\Program Files (x86)\SAP\hdbclient",
            "/usr/sap/hdbclient",
            "/opt/sap/hdbclient"
        };

        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    internal static string? FindProviderAssembly(string root)
    {
        // Layouts: [hdbclient]\dotnetcore\v9.06 e os equivalentes em Linux/macOS.
        var subDirectories = new List<string> { root };
        // Searched folders are the root itself plus every v* subfolder of root/dotnetcore and of
        // the root; the dotnetcore folder itself is not searched directly.
        var dotnetCoreRoot = Path.Combine(root, "dotnetcore");
        foreach (var candidate in new[] { dotnetCoreRoot, root })
        {
            if (Directory.Exists(candidate))
            {
                subDirectories.AddRange(Directory.EnumerateDirectories(candidate, "v*"));
            }
        }

        // Example: on runtime 8 with providers tagged v6.0 and v9.0, v9.0 is excluded and v6.0
        // returned; an untagged file parses as 0.0, so it always qualifies but ranks below any
        // tagged one.
        var runtimeMajor = Environment.Version.Major;

        // Nunca carrega provider mais novo que o runtime em execução; entre os compatíveis, usa o mais recente.
        var candidates = subDirectories.Distinct()
            .Where(Directory.Exists)
            .SelectMany(dir => Directory.EnumerateFiles(dir, ProviderFilePattern, SearchOption.TopDirectoryOnly))
            .Select(path => new { Path = path, Target = ParseTargetVersion(path) })
            .Where(c => c.Target.Major <= runtimeMajor)
            .OrderByDescending(c => c.Target)
            .ToList();

        return candidates.Select(c => c.Path).FirstOrDefault();
    }

    private static Version ParseTargetVersion(string providerPath)
    {
        // The file name is tried first, then the name of its folder; v9.06 gives version 9.6, and
        // no match gives 0.0.
        var match = VersionRegex.Match(Path.GetFileName(providerPath));
        if (!match.Success)
        {
            match = VersionRegex.Match(Path.GetFileName(Path.GetDirectoryName(providerPath)) ?? string.Empty);
        }

        return match.Success
            ? new Version(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value))
            : new Version(0, 0);
    }

    private static Assembly LoadAssembly(string providerPath)
    {
        var fullPath = Path.GetFullPath(providerPath);
        // An assembly already in the default load context with the same simple name, ignoring
        // case, is returned even if it came from another path, so a retry from a later root reuses
        // the first loaded copy.
        var assemblyName = AssemblyName.GetAssemblyName(fullPath).Name!;

        // Reutiliza a assembly já carregada se houver
        var loaded = AssemblyLoadContext.Default.Assemblies
            .FirstOrDefault(a => string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase));

        return loaded ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(fullPath);
    }

    /// <summary>
    /// Reflection on a type from an assembly loaded at runtime triggers these two trimming analyzer
    /// warnings, which the attributes suppress.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Assembly externo carregado em runtime; não passa pelo trimmer.")]
    [UnconditionalSuppressMessage("Trimming", "IL2075", Justification = "Assembly externo carregado em runtime; não passa pelo trimmer.")]
    private static DbProviderFactory GetFactoryInstance(Assembly assembly, string providerPath)
    {
        // A missing HanaFactory type throws because of throwOnError; a public static field named
        // Instance is preferred over a property of that name, and a value that is not a
        // DbProviderFactory throws InvalidOperationException, both caught by the loop in
        // TryGetFactory.
        var factoryType = assembly.GetType(FactoryTypeName, throwOnError: true)!;

        // HanaFactory.Instance: campo (ou propriedade) estático público da factory
        var instance = factoryType.GetField("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                       ?? factoryType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);

        return instance as DbProviderFactory
               ?? throw new InvalidOperationException(
                   $"{FactoryTypeName}.Instance não encontrado em {providerPath}.");
    }
}
