using MeasureApi.Models;
using System.Data;

namespace MeasureApi.Services.Database
{
    /// <summary>
    /// Classe base para engines de banco de dados que fornece funcionalidade comum
    /// </summary>
    public abstract class BaseDatabaseEngine : IDatabaseEngine
    {
        protected readonly ILogger Logger;

        #region Propriedades Abstratas

        public abstract string DatabaseType { get; }

        public abstract string DisplayName { get; }

        #endregion

        #region Construtor

        protected BaseDatabaseEngine(ILogger logger)
        {
            Logger = logger;
        }

        #endregion

        #region Construção de Strings

        public abstract string BuildConnectionString(DbConnectionSettings settings);

        /// <summary>
        /// pageNumber is 1-based: page 3 with size 50 gives OFFSET 100. A query that already has a
        /// top-level OFFSET is returned unchanged. Otherwise any top-level LIMIT is removed. If
        /// there is no top-level ORDER BY, ORDER BY 1 is added so that paging has a defined order.
        /// </summary>
        public virtual string ApplyPagination(string query, int pageNumber, int pageSize)
        {
            int offset = (pageNumber - 1) * pageSize;

            // A trailing semicolon would leave the added ORDER BY and LIMIT outside the statement.
            query = query.Trim().TrimEnd(';');

            if (DatabaseQueryHelpers.HasOffsetAtDepthZero(query))
            {
                return query;
            }

            query = DatabaseQueryHelpers.StripLimitAtDepthZero(query);

            if (!DatabaseQueryHelpers.HasOrderByAtDepthZero(query))
            {
                query = query + " ORDER BY 1";
            }

            return $"{query} LIMIT {pageSize} OFFSET {offset}";
        }

        public abstract string ApplyLimit(string query, int limit);

        #endregion

        #region Execução de Queries

        public abstract Task<DatabaseReadResult> ExecuteQueryAsync(DbConnectionSettings settings, string query, Dictionary<string, string>? queryReplacements = null, CancellationToken cancellationToken = default);

        #endregion

        #region Helpers Comuns

        /// <summary>
        /// Aplica substituições de variáveis na query
        /// </summary>
        protected string ApplyQueryReplacements(string query, Dictionary<string, string>? replacements)
        {
            if (replacements == null || replacements.Count == 0)
                return query;

            var processed = query;
            // Placeholders take the form {{Key}} with an exact, case-sensitive match. Values are
            // inserted as raw text with no quoting, and a null value becomes empty. Replacements
            // run in dictionary order, so a value that contains another {{Key}} can be expanded by
            // a later pass.
            foreach (var replacement in replacements)
            {
                var pattern = "{{" + replacement.Key + "}}";
                processed = processed.Replace(pattern, replacement.Value ?? "");
            }
            return processed;
        }

        /// <summary>
        /// Lê dados do DataReader em batches de forma eficiente.
        /// Usa GetValues() em vez de GetValue() individual para reduzir overhead.
        /// </summary>
        protected async Task<DatabaseReadResult> ReadDataReaderAsync(IDataReader reader, CancellationToken cancellationToken = default)
        {
            var fieldCount = reader.FieldCount;
            var fields = new List<string>(fieldCount);
            var columnDefinitions = new List<ColumnDefinitionDto>(fieldCount);

            for (int i = 0; i < fieldCount; i++)
            {
                var fieldName = reader.GetName(i);
                fields.Add(fieldName);

                // Capturar tipo de dado da coluna
                try
                {
                    var (originalDataType, jsDataType) = GetColumnTypeInfo(reader, i);
                    columnDefinitions.Add(new ColumnDefinitionDto
                    {
                        Name = fieldName,
                        OriginalDataType = originalDataType,
                        DataTypeName = jsDataType
                    });
                }
                catch (Exception ex)
                {
                    // A column whose type lookup fails is still reported, as unknown/string, so
                    // that fields and columnDefinitions keep the same length and order.
                    Logger.LogWarning(ex, "Erro ao obter tipo da coluna {FieldIndex} ({FieldName}), usando valores padrão", i, fieldName);
                    columnDefinitions.Add(new ColumnDefinitionDto
                    {
                        Name = fieldName,
                        OriginalDataType = "unknown",
                        DataTypeName = "string"
                    });
                }
            }

            // Read rows in batches for pagination efficiency
            var rows = new List<List<object?>>(256);
            // The buffer is shared across rows, so each row must be copied out before the next
            // read. NormalizeBuffer does that by building a new list.
            var buffer = new object[fieldCount]; // reusable buffer — avoids new array per row

            if (reader is System.Data.Common.DbDataReader dbReader)
            {
                // DbDataReader supports async reads and cancellation. A plain IDataReader is read
                // synchronously and ignores the cancellation token.
                while (await dbReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    rows.Add(ReadRow(reader, buffer, fieldCount));
                }
            }
            else
            {
                while (reader.Read())
                {
                    rows.Add(ReadRow(reader, buffer, fieldCount));
                }
            }

            Logger.LogDebug("Total de linhas lidas: {RowCount}", rows.Count);

            return new DatabaseReadResult
            {
                Success = true,
                Fields = fields,
                Rows = rows,
                ColumnDefinitions = columnDefinitions
            };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private List<object?> ReadRow(IDataReader reader, object[] buffer, int fieldCount)
        {
            // If GetValues throws, the whole row is read again field by field, so one bad column
            // does not drop the row.
            try
            {
                // GetValues() copia TODOS os valores de uma vez — muito mais rápido
                // que N chamadas individuais a GetValue(i)
                reader.GetValues(buffer);
                return NormalizeBuffer(buffer, fieldCount);
            }
            catch
            {
                // Fallback to per-field read
                return ReadRowFallback(reader, fieldCount);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static List<object?> NormalizeBuffer(object[] buffer, int fieldCount)
        {
            var row = new List<object?>(fieldCount);
            for (int i = 0; i < fieldCount; i++)
            {
                // DBNull is mapped to null so callers see a single null representation.
                row.Add(buffer[i] is DBNull ? null : buffer[i]);
            }
            return row;
        }

        private List<object?> ReadRowFallback(IDataReader reader, int fieldCount)
        {
            var row = new List<object?>(fieldCount);
            for (int i = 0; i < fieldCount; i++)
            {
                try
                {
                    var value = reader.GetValue(i);
                    row.Add(value is DBNull ? null : value);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Erro ao ler campo {FieldIndex}, tentando fallback", i);
                    try
                    {
                        // The second attempt returns the value's string form. If that also fails,
                        // the cell is null and the row keeps its full width.
                        row.Add(reader.IsDBNull(i) ? null : reader.GetValue(i)?.ToString());
                    }
                    catch
                    {
                        row.Add(null);
                    }
                }
            }
            return row;
        }

        /// <summary>
        /// Configura a conexão como READ ONLY quando possível
        /// </summary>
        protected virtual Task SetReadOnlyTransactionAsync(IDbConnection connection)
        {
            // Sobrescrever em classes derivadas específicas de cada banco
            return Task.CompletedTask;
        }

        /// <summary>
        /// Extrai detalhes do erro para retorno estruturado
        /// </summary>
        protected virtual DatabaseErrorDetails ExtractErrorDetails(Exception ex, string? originalQuery = null, string? modifiedQuery = null)
        {
            return DatabaseErrorExtractor.ExtractGenericError(ex, originalQuery, modifiedQuery);
        }

        /// <summary>
        /// Obtém informações do tipo da coluna (método abstrato que deve ser implementado por cada engine)
        /// </summary>
        /// <param name="reader">DataReader contendo os dados</param>
        /// <param name="columnIndex">Índice da coluna</param>
        /// <returns>Tupla com (originalDataType, jsDataType)</returns>
        protected abstract (string originalDataType, string jsDataType) GetColumnTypeInfo(IDataReader reader, int columnIndex);

        /// <summary>
        /// Constrói uma query COUNT(*) baseada na query original
        /// Cada engine deve implementar de acordo com as capacidades do banco
        /// </summary>
        /// <param name="originalQuery">Query original que será encapsulada em uma contagem</param>
        /// <returns>Query SQL que retorna apenas o número total de linhas</returns>
        public abstract string BuildCountQuery(string originalQuery);

        #endregion
    }
}
