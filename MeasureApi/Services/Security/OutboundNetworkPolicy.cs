using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MeasureApi.Models;

namespace MeasureApi.Services.Security;

/// <summary>
/// Política de destinos de rede e leitura de arquivos alcançáveis pelo servidor.
/// </summary>
public sealed class OutboundNetworkPolicy
{
    public const string BlockedDestinationMessage =
        "Destino de rede não permitido na versão web (endereço interno, loopback ou de metadados).";

    private static readonly HashSet<string> DataFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csv", ".tsv", ".txt", ".xlsx", ".xls", ".xlsm"
    };

    /// <summary>Chaves comuns de host em connection strings e strings de descritor (EZCONNECT, TNS…).</summary>
    private static readonly string[] HostKeys = ["server", "data source", "datasource", "host", "address", "addr", "network address", "hostname"];

    private static readonly Regex DescriptorHost = new(@"HOST\s*=\s*([^)\s;]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Instância que não bloqueia nada — para uso no desktop e em testes.</summary>
    public static OutboundNetworkPolicy Permissive { get; } = new();

    /// <summary>Bloqueia destinos internos, loopback e metadados de nuvem (web).</summary>
    public bool BlockPrivateNetworks { get; init; }

    /// <summary>Permite caminhos absolutos de arquivos de dados.</summary>
    public bool AllowRawLocalFilePaths { get; init; } = true;

    /// <summary>Hosts que escapam do bloqueio (com '.' inicial, vale para subdomínios).</summary>
    public IReadOnlyCollection<string> TrustedHosts { get; init; } = Array.Empty<string>();

    public static bool IsAllowedDataFilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            // Path.GetExtension can throw ArgumentException on some invalid paths, which counts as
            // not allowed.
            return DataFileExtensions.Contains(Path.GetExtension(path.Trim()));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Aceita apenas caminhos de arquivo de dados, quando caminhos absolutos são permitidos.
    /// </summary>
    public string? FilterRawLocalFilePath(string? path)
    {
        // Returns the path unchanged when allowed, otherwise null.
        if (!AllowRawLocalFilePaths || !IsAllowedDataFilePath(path))
            return null;

        return path;
    }

    public bool IsTrustedHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;

        // Trailing dots are dropped so the fully qualified form "host." matches the same trusted
        // entry.
        host = host.Trim().TrimEnd('.');
        foreach (var trusted in TrustedHosts)
        {
            if (string.IsNullOrWhiteSpace(trusted))
                continue;

            if (trusted.StartsWith('.'))
            {
                // A leading-dot entry matches by suffix: ".example.org" accepts "db.example.org"
                // but not "example.org" itself.
                if (host.EndsWith(trusted, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            else if (string.Equals(host, trusted, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Endereços que apontam para a própria rede do servidor ou para serviços internos.</summary>
    public static bool IsBlockedAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any)
            || address.Equals(IPAddress.None))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 0                                           // 0.0.0.0/8
                || b[0] == 10                                         // 10.0.0.0/8
                || b[0] == 127                                        // 127.0.0.0/8
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)         // 100.64.0.0/10
                || (b[0] == 169 && b[1] == 254)                       // link-local / metadados
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)          // 172.16.0.0/12
                || (b[0] == 192 && b[1] == 168)                       // 192.168.0.0/16
                || (b[0] == 192 && b[1] == 0 && b[2] == 0)            // reservado IETF
                || (b[0] == 168 && b[1] == 63 && b[2] == 129 && b[3] == 16) // Azure wire server
                || b[0] >= 224;                                       // multicast / reservado
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return address.IsIPv6LinkLocal
                || address.IsIPv6SiteLocal
                || address.IsIPv6Multicast
                || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;     // fc00::/7 unique-local
        }

        // Any address family other than IPv4 and IPv6 is treated as blocked.
        return true;
    }

    /// <summary>
    /// Valida um host antes da conexão. Retorna a mensagem de bloqueio ou null se permitido.
    /// </summary>
    public async Task<string?> CheckHostAsync(string? host, CancellationToken cancellationToken = default)
    {
        // When blocking is off every host passes, including empty ones.
        if (!BlockPrivateNetworks)
            return null;

        var normalized = NormalizeHost(host);
        // An empty host after normalizing is blocked rather than allowed.
        if (string.IsNullOrEmpty(normalized))
            return BlockedDestinationMessage;

        if (IsTrustedHost(normalized))
            return null;

        // These names are rejected by name before any DNS lookup happens.
        if (string.Equals(normalized, "localhost", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(".internal", StringComparison.OrdinalIgnoreCase))
        {
            return BlockedDestinationMessage;
        }

        // IP literals are judged directly without DNS.
        if (IPAddress.TryParse(normalized, out var literal))
            return IsBlockedAddress(literal) ? BlockedDestinationMessage : null;

        IPAddress[] addresses;
        try
        {
            addresses = await Dns.GetHostAddressesAsync(normalized, cancellationToken);
        }
        catch (SocketException)
        {
            // Falha de DNS é tratada na etapa de conexão, que traz a mensagem de erro adequada.
            return null;
        }

        // A host is blocked if any of its resolved addresses is blocked.
        return addresses.Any(IsBlockedAddress) ? BlockedDestinationMessage : null;
    }

    public async Task<string?> CheckDatabaseAsync(DbConnectionSettings settings, CancellationToken cancellationToken = default)
    {
        if (!BlockPrivateNetworks)
            return null;

        if (settings.DatabaseType.GetValueOrDefault() == DatabaseType.Odbc)
            return "Conexão ODBC não é permitida na versão web.";

        // An explicit connection string takes precedence; the Host field is consulted only when it
        // is blank.
        var hosts = !string.IsNullOrWhiteSpace(settings.ConnectionString)
            ? ExtractHostsFromConnectionString(settings.ConnectionString!)
            : SplitHosts(settings.Host);

        // Sem host identificável, nada garante que o destino seja seguro.
        if (hosts.Count == 0)
            return BlockedDestinationMessage;

        // Every extracted host must pass; the first blocked one ends the check with its message.
        foreach (var host in hosts)
        {
            var message = await CheckHostAsync(host, cancellationToken);
            if (message != null)
                return message;
        }

        return null;
    }

    /// <summary>
    /// Prepara o handler HTTP que resolve o destino, valida o endereço e conecta no IP resolvido.
    /// </summary>
    public HttpMessageHandler CreateHttpHandler()
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All
        };

        if (!BlockPrivateNetworks)
            return handler;

        // The callback is installed only when blocking is on, so the permissive handler connects
        // normally.
        handler.ConnectCallback = async (context, cancellationToken) =>
        {
            var host = context.DnsEndPoint.Host;
            var port = context.DnsEndPoint.Port;
            var trusted = IsTrustedHost(host);

            IPAddress[] addresses = IPAddress.TryParse(host, out var literal)
                ? [literal]
                : await Dns.GetHostAddressesAsync(host, cancellationToken);

            // Trusted hosts keep every resolved address; for others, one blocked address in the
            // DNS answer rejects the whole connection, not just that address.
            var allowed = trusted ? addresses : addresses.Where(a => !IsBlockedAddress(a)).ToArray();
            if (allowed.Length == 0 || (!trusted && allowed.Length != addresses.Length))
                throw new HttpRequestException(BlockedDestinationMessage);

            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // Connects to the addresses already checked rather than resolving the name again,
                // so a second DNS answer cannot swap in an internal address.
                await socket.ConnectAsync(allowed, port, cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                // The socket is disposed on failure because the stream that would own it was never
                // created.
                socket.Dispose();
                throw;
            }
        };

        return handler;
    }

    /// <summary>Extrai hosts de providers comuns, ADO.NET e strings de descritor (EZCONNECT/TNS).</summary>
    internal static List<string> ExtractHostsFromConnectionString(string connectionString)
    {
        var hosts = new List<string>();

        // Strings de descritor carregam os hosts como HOST=... entre parênteses.
        foreach (Match match in DescriptorHost.Matches(connectionString))
            hosts.AddRange(SplitHosts(match.Groups[1].Value));

        try
        {
            // Parsing throws ArgumentException on strings that are not KEY=VALUE, which is caught
            // below.
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            foreach (var key in HostKeys)
            {
                if (!builder.TryGetValue(key, out var value))
                    continue;

                // Values starting with '(' are descriptors, whose HOST entries the regex has
                // already collected.
                if (value is string text && !text.TrimStart().StartsWith('('))
                    hosts.AddRange(SplitHosts(text));
            }
        }
        catch (ArgumentException)
        {
            // Descritores e strings fora do padrão KEY=VALUE são tratados pela expressão acima.
        }

        return hosts;
    }

    /// <summary>Separa lista de hosts (ex.: "host1,host2") em hosts válidos.</summary>
    internal static List<string> SplitHosts(string? value)
    {
        var hosts = new List<string>();
        if (string.IsNullOrWhiteSpace(value))
            return hosts;

        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var host = NormalizeHost(part);
            // Purely numeric parts are dropped, e.g. a port left over from "host,1433".
            if (!string.IsNullOrEmpty(host) && !int.TryParse(host, out _))
                hosts.Add(host);
        }

        return hosts;
    }

    /// <summary>
    /// Reduz host ou endpoint a apenas o host: remove prefixo de protocolo do SQL Server,
    /// nome de instância ("host\\instancia"), porta e colchetes de IPv6.
    /// </summary>
    internal static string? NormalizeHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return null;

        var value = host.Trim();

        // Lista de hosts: usa apenas o host do primeiro candidato.
        var comma = value.IndexOf(',');
        if (comma >= 0)
            value = value[..comma].Trim();

        var colon = value.IndexOf(':');
        // Strips SQL Server protocol prefixes: "tcp:db1,1433" becomes "db1".
        if (colon > 0 && value[..colon].ToLowerInvariant() is "tcp" or "np" or "lpc" or "admin")
            value = value[(colon + 1)..];

        // "srv\\SQLEXPRESS" or "srv/service" keeps only "srv".
        var instanceSeparator = value.IndexOfAny(['\\', '/']);
        if (instanceSeparator >= 0)
            value = value[..instanceSeparator];

        // Bracketed IPv6: "[::1]:5432" yields "::1"; done before the port split because IPv6 has
        // many colons.
        if (value.StartsWith('['))
        {
            var closing = value.IndexOf(']');
            return closing > 0 ? value[1..closing] : value.Trim('[', ']');
        }

        // host:porta (apenas um dois-pontos, após removidos prefixos de protocolo).
        if (value.Count(c => c == ':') == 1)
            value = value[..value.IndexOf(':')];

        return value.Trim().TrimEnd('.');
    }

}
