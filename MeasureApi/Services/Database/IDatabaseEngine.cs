using MeasureApi.Models;

namespace MeasureApi.Services.Database;

/// <summary>
/// Interface para engines de diferentes tipos de bancos de dados.
/// </summary>
public interface IDatabaseEngine
{
    /// <summary>
    /// Identificador do tipo de banco de dados (ex: "postgresql", "mysql", "sqlserver")
    /// </summary>
    string DatabaseType { get; }

    /// <summary>
    /// Nome para exibição em UI/logs
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Executa uma query no banco de dados
    /// </summary>
    /// <param name="settings">Configurações de conexão</param>
    /// <param name="query">SQL a executar</param>
    /// <param name="queryReplacements">Substituições de placeholders no SQL</param>
    /// <param name="cancellationToken">Token de cancelamento</param>
    Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string>? queryReplacements = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Constrói a connection string para o tipo de banco específico
    /// </summary>
    string BuildConnectionString(DbConnectionSettings settings);

    /// <summary>
    /// Constrói query COUNT(*) a partir da query original
    /// </summary>
    string BuildCountQuery(string originalQuery);

    /// <summary>
    /// Aplica limite de registros na query
    /// </summary>
    string ApplyLimit(string query, int limit);

    /// <summary>
    /// Aplica paginação na query SQL
    /// </summary>
    string ApplyPagination(string query, int pageNumber, int pageSize);
}
