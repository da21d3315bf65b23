/*
 * Runs queries against SAP HANA through an ADO.NET provider loaded at runtime and reads the
 * results into a DatabaseReadResult with column metadata. ExecuteQueryAsync first gets the
 * provider factory from SapHanaProviderLoader and returns a failed result at once if none is
 * available. Only then does it apply replacements, build the connection string and open a
 * connection created by that factory. Rows are read by ReadHanaDataReaderAsync, which combines
 * GetColumnTypeInfo with the reader's schema table. Exceptions raised while connecting and
 * reading, other than cancellation, become failed results, with separate handling for driver
 * initialization failures and provider errors.
 */
using System.Data;
using System.Data.Common;
using MeasureApi.Models;
using Microsoft.Extensions.Logging;

namespace MeasureApi.Services.Database.Engines;

/// <summary>
/// Engine de banco de dados para SAP HANA.
/// O driver Sap.Data.Hana é carregado em runtime a partir da instalação do
/// SAP HANA Client (variável de ambiente HDBDOTNETCORE) — veja SapHanaProviderLoader.
/// </summary>
public class SapHanaDatabaseEngine : BaseDatabaseEngine
{
    public override string DatabaseType => "saphana";
    public override string DisplayName => "SAP HANA";

    public SapHanaDatabaseEngine(ILogger<SapHanaDatabaseEngine> logger) : base(logger) { }

    /// <summary>
    /// A non-empty ConnectionString in settings is used as is. Otherwise keys go on a generic
    /// DbConnectionStringBuilder: Database is set only when a name is present, and Server is
    /// host:port with 30015 when no port is given (Host "db" gives "db:30015"). Encryption with
    /// certificate validation is set on in every built string.
    /// </summary>
    public override string BuildConnectionString(DbConnectionSettings settings)
    {
        if (!string.IsNullOrEmpty(settings.ConnectionString))
        {
            return settings.ConnectionString;
        }

        var connectionStringBuilder = new System.Data.Common.DbConnectionStringBuilder();
        
        // SAP HANA usa Database como nome do schema/database
        var databaseName = settings.GetDatabaseName();
        if (!string.IsNullOrEmpty(databaseName))
        {
            connectionStringBuilder["Database"] = databaseName;
        }
        
        connectionStringBuilder["Password"] = settings.Password;
        connectionStringBuilder["Server"] = $"{settings.Host}:{settings.Port ?? 30015}";
        connectionStringBuilder["User ID"] = settings.Username;
        connectionStringBuilder["encrypt"] = "True";
        connectionStringBuilder["sslValidateCertificate"] = "True";

        return connectionStringBuilder.ConnectionString;
    }

    /// <summary>
    /// An existing LIMIT or TOP at depth zero leaves the query untouched; otherwise LIMIT is
    /// appended after trailing whitespace and semicolons are removed.
    /// </summary>
    public override string ApplyLimit(string query, int limit)
    {
        if (DatabaseQueryHelpers.HasLimitAtDepthZero(query) || DatabaseQueryHelpers.HasTopAtDepthZero(query))
            return query;

        // SAP HANA suporta TOP e LIMIT
        return $"{query.Trim().TrimEnd(';')} LIMIT {limit}";
    }

    public override async Task<DatabaseReadResult> ExecuteQueryAsync(
        DbConnectionSettings settings,
        string query,
        Dictionary<string, string>? queryReplacements = null,
        CancellationToken cancellationToken = default)
    {
        // The factory check sits before the try block, so a missing client yields a
        // HanaClientNotFound result without reaching any connection code.
        if (!SapHanaProviderLoader.TryGetFactory(Logger, out var factory, out var factoryError))
        {
            return new DatabaseReadResult
            {
                Success = false,
                Error = factoryError,
                ErrorDetails = new DatabaseErrorDetails
                {
                    Message = factoryError,
                    ErrorType = "HanaClientNotFound"
                }
            };
        }

        var originalQuery = query;

        try
        {
            // Replacements run before the semicolon trim, so a trailing semicolon introduced by a
            // replacement is removed as well.
            var finalQuery = ApplyQueryReplacements(query, queryReplacements);

            // Remover ponto e vírgula final (SAP HANA não suporta)
            finalQuery = finalQuery.TrimEnd(';');

            var connectionString = BuildConnectionString(settings);

            // A null connection from the factory becomes an InvalidOperationException, which the
            // general catch below turns into a failed result.
            await using var connection = factory.CreateConnection()
                ?? throw new InvalidOperationException("O provider SAP HANA não criou a conexão.");
            connection.ConnectionString = connectionString;
            await connection.OpenAsync(cancellationToken);

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = finalQuery;
            // With no command timeout, only the cancellation token can stop a long query.
            cmd.CommandTimeout = 0; // Sem timeout

            // The reader is disposed in the finally block, so it is released even when reading
            // rows throws, before the command and connection are disposed.
            var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            try
            {
                return await ReadHanaDataReaderAsync(reader, cancellationToken);
            }
            finally
            {
                await reader.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown ahead of the general catch so cancellation reaches the caller instead of
            // becoming a failed result.
            throw; // Propagar cancelamento
        }
        catch (TypeInitializationException ex)
        {
            // Caught before DbException and Exception, so a driver that cannot initialize gets a
            // fixed explanatory message and ErrorType HanaDriverInitializationError.
            Logger.LogError(ex, "Falha na inicialização do driver SAP HANA (DLLs nativas não encontradas)");
            var message = "Falha ao inicializar o driver SAP HANA. Verifique se o SAP HANA Client está instalado corretamente e se a variável de ambiente HDBDOTNETCORE está configurada apontando para o diretório do cliente.";
            return new DatabaseReadResult
            {
                Success = false,
                Error = message,
                ErrorDetails = new DatabaseErrorDetails
                {
                    Message = message,
                    ErrorType = "HanaDriverInitializationError"
                }
            };
        }
        catch (DbException ex)
        {
            Logger.LogError(ex, "Erro ao executar query SAP HANA");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, query);
            
            // Verificar se é erro de driver não encontrado
            var errorMessage = ex.Message?.ToLower() ?? "";
            // Messages containing driver, hdbodbc or connection, compared in lower case, get a
            // generic ConnectionError detail only when the extractor returned none; when it
            // returned one, that detail and its message are kept.
            if (errorMessage.Contains("driver") || errorMessage.Contains("hdbodbc") || errorMessage.Contains("connection"))
            {
                errorDetails ??= new DatabaseErrorDetails
                {
                    Message = $"Erro ao conectar ao SAP HANA. Verifique se o SAP HANA Client está instalado e as configurações de conexão estão corretas.",
                    ErrorType = "ConnectionError"
                };

                return new DatabaseReadResult
                {
                    Success = false,
                    Error = errorDetails.Message,
                    ErrorDetails = errorDetails
                };
            }
            
            // Other provider errors fall back to a message built from the exception text when no
            // details were extracted.
            return new DatabaseReadResult
            {
                Success = false,
                Error = errorDetails?.Message ?? $"Erro ao executar query SAP HANA: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Erro ao executar query SAP HANA");
            var errorDetails = ExtractErrorDetails(ex, originalQuery, query);
            return new DatabaseReadResult
            {
                Success = false,
                Error = errorDetails?.Message ?? $"Erro ao executar query SAP HANA: {ex.Message}",
                ErrorDetails = errorDetails
            };
        }
    }

    /// <summary>
    /// Extrai informações do tipo da coluna do SAP HANA.
    /// </summary>
    protected override (string originalDataType, string jsDataType) GetColumnTypeInfo(IDataReader reader, int columnIndex)
    {
        // If reading or mapping the type name throws, the column is reported as "unknown" with JS
        // type "string".
        try
        {
            var dataTypeName = reader.GetDataTypeName(columnIndex);
            var jsType = Mappings.SapHanaTypeMapping.MapToJsType(dataTypeName);
            return (dataTypeName, jsType);
        }
        catch
        {
            return ("unknown", "string");
        }
    }

    /// <summary>
    /// Lê o resultado de SAP HANA com os metadados das colunas; se a leitura da linha
    /// inteira falhar, lê valor por valor.
    /// </summary>
    private async Task<DatabaseReadResult> ReadHanaDataReaderAsync(DbDataReader reader, CancellationToken cancellationToken = default)
    {
        var fieldCount = reader.FieldCount;
        var fields = new List<string>(fieldCount);
        var columnDefinitions = new List<ColumnDefinitionDto>(fieldCount);

        // The schema table is optional; without it, columns carry only name and types, and length,
        // precision, scale, nullability and table stay null.
        DataTable? schemaTable = null;
        try
        {
            schemaTable = reader.GetSchemaTable();
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Não foi possível obter GetSchemaTable do HanaDataReader");
        }

        for (int i = 0; i < fieldCount; i++)
        {
            var fieldName = reader.GetName(i);
            fields.Add(fieldName);

            try
            {
                var (dataTypeName, jsType) = GetColumnTypeInfo(reader, i);

                int? length = null;
                int? precision = null;
                int? scale = null;
                bool? nullable = null;
                string? tableName = null;

                // Schema rows are matched to columns by position, so row i must describe column i;
                // a column with no matching row keeps null metadata.
                if (schemaTable != null && schemaTable.Rows.Count > i)
                {
                    // Values read before a failure here are kept: if ColumnSize is read and
                    // AllowDBNull throws, the column keeps its length while nullable and table
                    // stay null.
                    try
                    {
                        var row = schemaTable.Rows[i];
                        if (row["ColumnSize"] != DBNull.Value)
                            length = Convert.ToInt32(row["ColumnSize"]);
                        if (row["AllowDBNull"] != DBNull.Value)
                            nullable = Convert.ToBoolean(row["AllowDBNull"]);
                        if (row["BaseTableName"] != DBNull.Value)
                            tableName = row["BaseTableName"]?.ToString();

                        var clrType = reader.GetFieldType(i);
                        // Precision and scale are read only for decimal, double and float columns.
                        if (clrType == typeof(decimal) || clrType == typeof(double) || clrType == typeof(float))
                        {
                            if (row["NumericPrecision"] != DBNull.Value)
                                precision = Convert.ToInt32(row["NumericPrecision"]);
                            if (row["NumericScale"] != DBNull.Value)
                                scale = Convert.ToInt32(row["NumericScale"]);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug(ex, "Não foi possível extrair metadados completos da coluna {FieldIndex} ({FieldName})", i, fieldName);
                    }
                }

                columnDefinitions.Add(new ColumnDefinitionDto
                {
                    Name = fieldName,
                    OriginalDataType = dataTypeName,
                    DataTypeName = jsType,
                    Length = length,
                    Precision = precision,
                    Scale = scale,
                    Nullable = nullable,
                    TableName = tableName
                });
            }
            catch (Exception ex)
            {
                // If anything in this block throws, the column is still added as unknown/string,
                // so columnDefinitions keeps one entry per field, in the same order as fields.
                Logger.LogWarning(ex, "Erro ao obter tipo da coluna {FieldIndex} ({FieldName}), usando valores padrão", i, fieldName);
                columnDefinitions.Add(new ColumnDefinitionDto
                {
                    Name = fieldName,
                    OriginalDataType = "unknown",
                    DataTypeName = "string"
                });
            }
        }

        var rows = new List<List<object?>>(capacity: 256);
        // One buffer is reused for every row; its values are copied into a new list for each row,
        // so rows never share storage.
        var buffer = new object?[fieldCount];
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                // DBNull becomes null here and in the per-value fallback, so callers never see
                // DBNull.
                reader.GetValues(buffer);

                var rowValues = new List<object?>(fieldCount);
                for (int i = 0; i < fieldCount; i++)
                {
                    var value = buffer[i];
                    rowValues.Add(value is DBNull ? null : value);
                }
                rows.Add(rowValues);
            }
            catch
            {
                // Fallback: ler valor por valor com tratamento de erro individual
                var rowValues = new List<object?>(fieldCount);
                // When GetValues fails, the row is read one value at a time and each value that
                // cannot be read becomes null, so one bad cell does not drop the row.
                for (int i = 0; i < fieldCount; i++)
                {
                    try
                    {
                        var value = reader.GetValue(i);
                        rowValues.Add(value is DBNull ? null : value);
                    }
                    catch
                    {
                        rowValues.Add(null);
                    }
                }
                rows.Add(rowValues);
            }
        }

        Logger.LogDebug("SAP HANA: total de linhas lidas: {RowCount}", rows.Count);

        return new DatabaseReadResult
        {
            Success = true,
            Fields = fields,
            Rows = rows,
            ColumnDefinitions = columnDefinitions
        };
    }

    /// <summary>
    /// Same rewrite as the PostgreSQL engine: trailing semicolons, LIMIT, OFFSET and ORDER BY are
    /// removed before the query is wrapped in a SELECT COUNT(*) subquery named count_query_wrapper.
    /// </summary>
    public override string BuildCountQuery(string originalQuery)
    {
        var query = originalQuery.Trim().TrimEnd(';');
        query = DatabaseQueryHelpers.StripLimitAtDepthZero(query);
        query = DatabaseQueryHelpers.StripOffsetAtDepthZero(query);
        query = DatabaseQueryHelpers.StripOrderBy(query);
        
        return $"SELECT COUNT(*) as total_count FROM ({query}) AS count_query_wrapper";
    }
}
