/*
 * Converts exceptions from the SQL Server, PostgreSQL, MySQL and Oracle client libraries, or any
 * other exception, into a DatabaseErrorDetails with a code, line and position, an error category,
 * a Portuguese message and an optional suggestion. Each Extract method fills the basic fields and
 * pulls line or position numbers out of the message text with regular expressions. It then calls
 * DetectPaginationError, which must run before the message and suggestion builders because both
 * read the IsPaginationError flag it sets. The generic path keeps the raw message, uses the
 * category Unknown and builds no suggestion.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Npgsql;
using MySqlConnector;
using Oracle.ManagedDataAccess.Client;

namespace MeasureApi.Services.Database;

/// <summary>
/// Extrai informações detalhadas de erros de banco de dados
/// </summary>
public static class DatabaseErrorExtractor
{
    /// <summary>
    /// Takes the line number from the exception only when it is positive, so a reported 0 becomes
    /// null and the message builder leaves out the line prefix.
    /// </summary>
    public static DatabaseErrorDetails ExtractSqlServerError(
        SqlException ex,
        string? originalQuery = null,
        string? modifiedQuery = null)
    {
        var error = new DatabaseErrorDetails
        {
            ErrorCode = ex.Number,
            LineNumber = ex.LineNumber > 0 ? ex.LineNumber : null,
            OriginalMessage = ex.Message,
            ErrorType = DetermineErrorType(ex.Number, ex.Message)
        };

        // SQL Server não fornece número de coluna explícito na mensagem
        if (Regex.Match(ex.Message, @"near '([^']+)'", RegexOptions.IgnoreCase).Success)
        {
            error.ColumnNumber = null; // SQL Server não fornece coluna específica
        }

        // Detectar se é erro relacionado a paginação
        DetectPaginationError(error, ex.Message, originalQuery, modifiedQuery);

        // Mensagem mais amigável
        error.Message = GetSqlServerFriendlyMessage(ex.Number, ex.Message, error);
        // Passes the pagination flag set just above, so a pagination error always gets the ORDER
        // BY advice instead of a code-specific hint.
        error.Suggestion = GetSqlServerSuggestion(ex.Number, error.IsPaginationError);

        return error;
    }

    /// <summary>
    /// No error code is read here, so DetermineErrorType can only classify the error from keywords
    /// in the message.
    /// </summary>
    public static DatabaseErrorDetails ExtractPostgresError(
        NpgsqlException ex,
        string? originalQuery = null,
        string? modifiedQuery = null)
    {
        var error = new DatabaseErrorDetails
        {
            ErrorCode = null,
            OriginalMessage = ex.Message,
            ErrorType = DetermineErrorType(null, ex.Message)
        };

        // PostgreSQL geralmente inclui posição na mensagem
        var lineMatch = Regex.Match(ex.Message, @"line (\d+)", RegexOptions.IgnoreCase);
        // Only the first "line N" in the message is used. TryParse skips digit runs too long for
        // an int instead of throwing.
        if (lineMatch.Success && int.TryParse(lineMatch.Groups[1].Value, out var line))
        {
            error.LineNumber = line;
        }

        // The number after "position" is stored as ColumnNumber without any conversion.
        var columnMatch = Regex.Match(ex.Message, @"position (\d+)", RegexOptions.IgnoreCase);
        if (columnMatch.Success && int.TryParse(columnMatch.Groups[1].Value, out var column))
        {
            error.ColumnNumber = column;
        }

        // Detectar se é erro relacionado a paginação
        DetectPaginationError(error, ex.Message, originalQuery, modifiedQuery);

        error.Message = GetPostgresFriendlyMessage(ex.Message, error);
        error.Suggestion = GetPostgresSuggestion(error.IsPaginationError);

        return error;
    }

    /// <summary>
    /// Only a line number is parsed for MySQL. ColumnNumber stays unset.
    /// </summary>
    public static DatabaseErrorDetails ExtractMySqlError(
        MySqlException ex,
        string? originalQuery = null,
        string? modifiedQuery = null)
    {
        var error = new DatabaseErrorDetails
        {
            ErrorCode = ex.Number,
            OriginalMessage = ex.Message,
            ErrorType = DetermineErrorType(ex.Number, ex.Message)
        };

        // MySQL geralmente inclui linha na mensagem
        var lineMatch = Regex.Match(ex.Message, @"line (\d+)", RegexOptions.IgnoreCase);
        if (lineMatch.Success && int.TryParse(lineMatch.Groups[1].Value, out var line))
        {
            error.LineNumber = line;
        }

        // Detectar se é erro relacionado a paginação
        DetectPaginationError(error, ex.Message, originalQuery, modifiedQuery);

        error.Message = GetMySqlFriendlyMessage(ex.Number, ex.Message, error);
        error.Suggestion = GetMySqlSuggestion(ex.Number, error.IsPaginationError);

        return error;
    }

    /// <summary>
    /// Oracle messages are scanned for both "line N" and "position N", the same way as the
    /// PostgreSQL path.
    /// </summary>
    public static DatabaseErrorDetails ExtractOracleError(
        OracleException ex,
        string? originalQuery = null,
        string? modifiedQuery = null)
    {
        var error = new DatabaseErrorDetails
        {
            ErrorCode = ex.Number,
            OriginalMessage = ex.Message,
            ErrorType = DetermineErrorType(ex.Number, ex.Message)
        };

        // Oracle geralmente inclui linha na mensagem
        var lineMatch = Regex.Match(ex.Message, @"line (\d+)", RegexOptions.IgnoreCase);
        if (lineMatch.Success && int.TryParse(lineMatch.Groups[1].Value, out var line))
        {
            error.LineNumber = line;
        }

        var positionMatch = Regex.Match(ex.Message, @"position (\d+)", RegexOptions.IgnoreCase);
        if (positionMatch.Success && int.TryParse(positionMatch.Groups[1].Value, out var position))
        {
            error.ColumnNumber = position;
        }

        // Detectar se é erro relacionado a paginação
        DetectPaginationError(error, ex.Message, originalQuery, modifiedQuery);

        error.Message = GetOracleFriendlyMessage(ex.Number, ex.Message, error);
        error.Suggestion = GetOracleSuggestion(ex.Number, error.IsPaginationError);

        return error;
    }

    /// <summary>
    /// Fallback for other exception types: ErrorType is fixed to Unknown, Message is the raw
    /// exception text and Suggestion is left unset, while pagination detection still runs.
    /// </summary>
    public static DatabaseErrorDetails ExtractGenericError(
        Exception ex,
        string? originalQuery = null,
        string? modifiedQuery = null)
    {
        var error = new DatabaseErrorDetails
        {
            OriginalMessage = ex.Message,
            ErrorType = "Unknown",
            Message = ex.Message
        };

        // Detectar se é erro relacionado a paginação
        DetectPaginationError(error, ex.Message, originalQuery, modifiedQuery);

        return error;
    }

    /// <summary>
    /// Detecta se o erro está relacionado à cláusula de paginação (OFFSET/FETCH ou LIMIT)
    /// </summary>
    private static void DetectPaginationError(
        DatabaseErrorDetails details,
        string errorMessage,
        string? originalQuery,
        string? modifiedQuery)
    {
        // Both queries are copied onto the details even when they are null, so callers can show
        // them whatever the detection result.
        details.OriginalQuery = originalQuery;
        details.ModifiedQuery = modifiedQuery;

        // Se não temos as queries, não podemos detectar de forma confiável
        if (string.IsNullOrEmpty(originalQuery) || string.IsNullOrEmpty(modifiedQuery))
        {
            // Tentar detectar pela mensagem de erro apenas
            var paginationKeywords = new[] { "FETCH", "NEXT", "OFFSET", "LIMIT", "ROWS", "ORDER BY" };
            // Without both queries only the message is checked, by case-insensitive substring
            // match, and ORDER BY counts as a pagination keyword in this branch.
            var upperMessage = errorMessage.ToUpperInvariant();
            foreach (var keyword in paginationKeywords)
            {
                if (upperMessage.Contains(keyword))
                {
                    details.IsPaginationError = true;
                    break;
                }
            }
            // Returns early, so the line-number heuristic below only runs when both queries are
            // present.
            return;
        }

        // Verificar se a diferença entre queries indica adição de paginação
        var originalLength = originalQuery.Length;

        // Se a query modificada é maior, provavelmente tem paginação
        if (modifiedQuery.Length > originalLength)
        {
            // This branch runs only when the modified query is longer than the original. ORDER BY
            // is not a keyword here, and if the modified query is not longer the flag keeps its
            // previous value.
            var paginationKeywords = new[] { "FETCH", "NEXT", "OFFSET", "LIMIT", "ROWS" };
            var upperMessage = errorMessage.ToUpperInvariant();
            
            foreach (var keyword in paginationKeywords)
            {
                if (upperMessage.Contains(keyword))
                {
                    details.IsPaginationError = true;
                    break;
                }
            }

            // Se o erro está além das linhas estimadas da query original,
            // provavelmente é erro na paginação
            if (details.LineNumber.HasValue)
            {
                var estimatedOriginalLines = (int)Math.Ceiling(originalLength / 80.0); // Estimativa de linhas
                if (details.LineNumber.Value > estimatedOriginalLines + 2)
                {
                    // Erro está em uma linha que normalmente não existe na query original
                    details.IsPaginationError = true;
                }
            }
        }
    }

    /// <summary>
    /// Codes are checked range by range and then message keywords are checked. For example, 102
    /// gives SyntaxError, 207 gives DataError, and 12541 (in no listed range) falls through to the
    /// keywords. Codes 300–499, 600–999 and 2000 or more are classified only by the message.
    /// </summary>
    private static string DetermineErrorType(int? errorCode, string message)
    {
        // Erros de sintaxe (parse errors)
        if (errorCode.HasValue && errorCode >= 1 && errorCode < 100)
            return "SyntaxError";

        // Erros de objeto inválido, coluna inválida, etc
        if (errorCode.HasValue && errorCode >= 100 && errorCode < 200)
            return "SyntaxError";

        // Erros de dados (2xx)
        if (errorCode.HasValue && errorCode >= 200 && errorCode < 300)
            return "DataError";

        // Codes 500–599 are classed as connection errors before any keyword check runs.
        if (errorCode.HasValue && errorCode >= 500 && errorCode < 600)
            return "ConnectionError";

        // Erros de sistema (1xxx)
        if (errorCode.HasValue && errorCode >= 1000 && errorCode < 2000)
            return "SystemError";

        // Verificar keywords na mensagem
        var upperMessage = message.ToUpperInvariant();
        // Keyword order decides ties: a message containing both CONNECT and SYNTAX is classed as
        // ConnectionError.
        if (upperMessage.Contains("CONNECTION") || upperMessage.Contains("CONNECT") || 
            upperMessage.Contains("TIMEOUT"))
            return "ConnectionError";

        if (upperMessage.Contains("SYNTAX") || upperMessage.Contains("PARSE") || 
            upperMessage.Contains("INVALID"))
            return "SyntaxError";

        if (upperMessage.Contains("PERMISSION") || upperMessage.Contains("ACCESS DENIED") || 
            upperMessage.Contains("PRIVILEGE"))
            return "PermissionError";

        return "Unknown";
    }

    /// <summary>
    /// A pagination error returns early with a fixed prefix and leaves out the line and code
    /// details added below.
    /// </summary>
    private static string GetSqlServerFriendlyMessage(int errorCode, string originalMessage, DatabaseErrorDetails details)
    {
        if (details.IsPaginationError)
        {
            return "Erro ao aplicar paginação na query: " + GetSqlServerErrorMessage(errorCode, originalMessage);
        }

        // Known codes get fixed Portuguese text. Any other code keeps the server's message
        // unchanged.
        var message = GetSqlServerErrorMessage(errorCode, originalMessage);
        
        if (details.LineNumber.HasValue)
        {
            message = $"Erro SQL Server (linha {details.LineNumber.Value}): {message}";
        }
        else
        {
            message = $"Erro SQL Server: {message}";
        }

        // ErrorCode always comes from ex.Number on this path, so the code line is always appended.
        if (details.ErrorCode.HasValue)
        {
            message += $"\nCódigo: {details.ErrorCode.Value}";
        }

        return message;
    }

    /// <summary>
    /// Maps a few SQL Server error numbers, including 10713 for OFFSET/FETCH without ORDER BY, to
    /// fixed text. Every other number returns the original message.
    /// </summary>
    private static string GetSqlServerErrorMessage(int errorCode, string originalMessage)
    {
        return errorCode switch
        {
            102 => "Erro de sintaxe SQL. Verifique a sintaxe da query.",
            207 => "Nome de coluna inválido. Verifique se a coluna existe na tabela.",
            208 => "Nome de objeto inválido. Verifique se a tabela ou view existe.",
            10713 => "OFFSET/FETCH requer uma cláusula ORDER BY.",
            _ => originalMessage
        };
    }

    /// <summary>
    /// The combined prefix needs both line and position. A position without a line gets the plain
    /// prefix, and the position is not shown.
    /// </summary>
    private static string GetPostgresFriendlyMessage(string originalMessage, DatabaseErrorDetails details)
    {
        if (details.IsPaginationError)
        {
            return "Erro ao aplicar paginação na query: " + originalMessage;
        }

        var message = $"Erro PostgreSQL: {originalMessage}";
        if (details.LineNumber.HasValue && details.ColumnNumber.HasValue)
        {
            message = $"Erro PostgreSQL (linha {details.LineNumber.Value}, posição {details.ColumnNumber.Value}): {originalMessage}";
        }
        else if (details.LineNumber.HasValue)
        {
            message = $"Erro PostgreSQL (linha {details.LineNumber.Value}): {originalMessage}";
        }
        return message;
    }

    /// <summary>
    /// The line prefix is added when a line was parsed. The code line is always appended because
    /// this path always sets ErrorCode.
    /// </summary>
    private static string GetMySqlFriendlyMessage(int errorCode, string originalMessage, DatabaseErrorDetails details)
    {
        if (details.IsPaginationError)
        {
            return "Erro ao aplicar paginação na query: " + originalMessage;
        }

        var message = $"Erro MySQL: {originalMessage}";
        if (details.LineNumber.HasValue)
        {
            message = $"Erro MySQL (linha {details.LineNumber.Value}): {originalMessage}";
        }
        if (details.ErrorCode.HasValue)
        {
            message += $"\nCódigo: {details.ErrorCode.Value}";
        }
        return message;
    }

    /// <summary>
    /// Known Oracle numbers for logon, TNS listener, service name, SID, connect identifier and
    /// syntax errors get fixed text. Any other number keeps the original message.
    /// </summary>
    private static string GetOracleFriendlyMessage(int errorCode, string originalMessage, DatabaseErrorDetails details)
    {
        if (details.IsPaginationError)
        {
            return "Erro ao aplicar paginação na query: " + originalMessage;
        }

        var baseMessage = errorCode switch
        {
            1017 => "Usuário ou senha inválidos para o banco de dados Oracle.",
            12541 => "Nenhum \"listener\" TNS foi encontrado no endereço de host e porta fornecidos.",
            12514 => "O serviço (nome do banco) não foi encontrado no listener do Oracle. Verifique o \"Service Name\".",
            12505 => "O listener não reconhece o SID informado. Tente usar \"host:porta:SID\" ou verifique o SID correto.",
            12154 => "TNS: não foi possível resolver o identificador de conexão especificado. Verifique o `connectString`.",
            933 => "Erro de sintaxe SQL. Verifique a query executada.",
            _ => originalMessage
        };

        var message = baseMessage;
        if (details.LineNumber.HasValue)
        {
            message = $"Erro Oracle (linha {details.LineNumber.Value}): {message}";
        }
        else
        {
            message = $"Erro Oracle: {message}";
        }

        if (details.ErrorCode.HasValue)
        {
            message += $"\nCódigo: {details.ErrorCode.Value}";
        }

        return message;
    }

    /// <summary>
    /// The pagination advice takes priority. Otherwise only codes 102, 207 and 208 get a
    /// suggestion, and any other code returns null.
    /// </summary>
    private static string? GetSqlServerSuggestion(int errorCode, bool isPaginationError)
    {
        if (isPaginationError)
        {
            return "A query não possui ORDER BY, que é necessário para paginação. Adicione uma cláusula ORDER BY à sua query.";
        }

        return errorCode switch
        {
            102 => "Verifique a sintaxe SQL. Revise a documentação do SQL Server para a versão utilizada.",
            207 => "Verifique se o nome da coluna está correto e se a tabela/view existe no schema especificado.",
            208 => "Verifique se o nome da tabela ou view está correto e se você tem permissão para acessá-la.",
            _ => null
        };
    }

    /// <summary>
    /// PostgreSQL errors only get a suggestion when they were flagged as pagination errors.
    /// </summary>
    private static string? GetPostgresSuggestion(bool isPaginationError)
    {
        if (isPaginationError)
        {
            return "A query não possui ORDER BY, que é necessário para paginação. Adicione uma cláusula ORDER BY à sua query.";
        }
        return null;
    }

    /// <summary>
    /// Returns the pagination advice when the flag is set and null in every other case.
    /// </summary>
    private static string? GetMySqlSuggestion(int errorCode, bool isPaginationError)
    {
        if (isPaginationError)
        {
            return "A query não possui ORDER BY, que é necessário para paginação. Adicione uma cláusula ORDER BY à sua query.";
        }
        return null;
    }

    /// <summary>
    /// The pagination advice takes priority over the code-specific connection and credential hints.
    /// Any unmapped code returns null.
    /// </summary>
    private static string? GetOracleSuggestion(int errorCode, bool isPaginationError)
    {
        if (isPaginationError)
        {
            return "A query não possui ORDER BY, que é necessário para paginação. Adicione uma cláusula ORDER BY à sua query.";
        }

        return errorCode switch
        {
            1017 => "Verifique as credenciais de acesso ao banco de dados Oracle.",
            12541 => "Verifique se o servidor Oracle está em execução e se o host e porta estão corretos.",
            12514 => "Verifique se o Service Name está correto. Consulte o arquivo tnsnames.ora se necessário.",
            12505 => "Verifique se o SID está correto ou tente usar o formato Service Name.",
            12154 => "Verifique a string de conexão e o arquivo tnsnames.ora.",
            _ => null
        };
    }
}
