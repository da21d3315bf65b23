/*
 * Checks that a query string is one read-only SELECT, or a WITH clause ending in SELECT, and
 * returns a cleaned copy of it. ValidateReadOnlyQuery first substitutes {{key}} placeholders. Scan
 * then walks the text once, turning unquoted words into tokens tagged with their parenthesis depth
 * and start offset, and building a sanitized text in which comments become spaces. The token list
 * then goes through checks on the first keyword, forbidden keywords, INTO, and the SELECTs at the
 * outer level. All scan state is local to each call, and the static sets are only read. Separate
 * helpers clamp paging inputs.
 */
using System.Text;

namespace MeasureApi.Services.Database
{
    public static class SqlQuerySecurity
    {
        /// <summary>
        /// Returned by NormalizePageSize when the requested size is zero or negative.
        /// </summary>
        public const int DefaultPageSize = 10;
        public const int MaxPageSize = 1000;

        /// <summary>
        /// Compared against every word token at any depth, ignoring case. Only unquoted words
        /// become tokens, so a keyword inside a string literal or quoted identifier passes. An
        /// unquoted column or alias spelled like one of these words, such as comment, is rejected.
        /// REPLACE gets a single exemption when it is written as a function call.
        /// </summary>
        private static readonly HashSet<string> ForbiddenKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "INSERT", "UPDATE", "DELETE", "MERGE", "UPSERT", "REPLACE", "CREATE", "ALTER",
            "DROP", "TRUNCATE", "RENAME", "COMMENT", "GRANT", "REVOKE", "DENY", "CALL", "EXEC",
            "EXECUTE", "COPY", "LOAD", "UNLOAD", "BULK", "DO", "BEGIN", "DECLARE", "SET",
            "USE", "ATTACH", "DETACH", "PRAGMA", "LOCK", "COMMIT", "ROLLBACK", "SAVEPOINT",
            "VACUUM", "ANALYZE"
        };

        /// <summary>
        /// Clamps to at least 1, so 0 and -5 both become 1, while larger values are kept unchanged.
        /// </summary>
        public static int NormalizePageNumber(int pageNumber)
        {
            return Math.Max(1, pageNumber);
        }

        /// <summary>
        /// Zero or negative gives 10, anything above 1000 is cut to 1000, and values in between
        /// pass through: 50 stays 50, 5000 becomes 1000.
        /// </summary>
        public static int NormalizePageSize(int pageSize)
        {
            if (pageSize <= 0)
            {
                return DefaultPageSize;
            }

            return Math.Min(pageSize, MaxPageSize);
        }

        /// <summary>
        /// Runs its checks in a fixed order and returns at the first failure with its message. On
        /// success it returns the sanitized text rather than the input: comments are blanked, a
        /// trailing semicolon is removed and outer whitespace is trimmed.
        /// </summary>
        public static SqlQueryValidationResult ValidateReadOnlyQuery(
            string query,
            IReadOnlyDictionary<string, string>? queryReplacements = null)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return SqlQueryValidationResult.Invalid("Query SQL não fornecida");
            }

            // Placeholders are filled before scanning, so the substituted values are scanned and
            // checked like the rest of the query text.
            var rawQuery = ApplyQueryReplacements(query, queryReplacements);
            var sanitizedScan = Scan(rawQuery);
            if (!sanitizedScan.Success)
            {
                return SqlQueryValidationResult.Invalid(sanitizedScan.Error!);
            }

            var tokens = sanitizedScan.Tokens!;
            // A query with no word at all, such as "'x'" or "1 + 1", fails here.
            if (tokens.Count == 0)
            {
                return SqlQueryValidationResult.Invalid("A query deve conter uma consulta SELECT");
            }

            var firstKeyword = tokens[0].Text;
            if (!firstKeyword.Equals("SELECT", StringComparison.OrdinalIgnoreCase) &&
                !firstKeyword.Equals("WITH", StringComparison.OrdinalIgnoreCase))
            {
                return SqlQueryValidationResult.Invalid("Apenas uma consulta read-only SELECT ou CTE terminando em SELECT é permitida");
            }

            // The raw text is passed because token start offsets point into it. The sanitized text
            // can differ in length, since each comment shrinks to one space.
            var forbiddenToken = FindForbiddenKeyword(tokens, rawQuery);
            if (forbiddenToken is not null)
            {
                return SqlQueryValidationResult.Invalid($"O comando SQL '{forbiddenToken.Text.ToUpperInvariant()}' não é permitido neste endpoint");
            }

            // INTO is refused at any depth, including inside subqueries and CTE bodies.
            if (tokens.Any(token => token.Text.Equals("INTO", StringComparison.OrdinalIgnoreCase)))
            {
                return SqlQueryValidationResult.Invalid("SELECT INTO não é permitido neste endpoint");
            }

            // Keeps only words outside every parenthesis, so SELECTs in subqueries and CTE bodies
            // are left out of the checks below.
            var rootTokens = tokens
                .Where(token => token.Depth == 0)
                .ToList();

            // These are positions within rootTokens, not the full token list. For "WITH a AS
            // (SELECT 1) SELECT * FROM a" the root tokens are WITH, a, AS, SELECT, FROM, a, which
            // gives index 3. Digits and '*' are not tokens.
            var rootQuerySelectIndexes = rootTokens
                .Select((token, index) => new { token, index })
                .Where(item => item.token.Text.Equals("SELECT", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.index)
                .ToList();

            // An example is "WITH a AS (SELECT 1)" with no outer SELECT, where every SELECT is
            // nested.
            if (rootQuerySelectIndexes.Count == 0)
            {
                return SqlQueryValidationResult.Invalid("A CTE deve terminar em uma consulta SELECT");
            }

            var outerSelectIndex = rootQuerySelectIndexes[0];
            // This catches a query whose leading SELECT sits inside parentheses. In "(SELECT 1)
            // UNION SELECT 2" the root tokens are UNION and SELECT, so the first root SELECT is at
            // index 1 and the query is rejected.
            if (firstKeyword.Equals("SELECT", StringComparison.OrdinalIgnoreCase) && outerSelectIndex != 0)
            {
                return SqlQueryValidationResult.Invalid("A query deve iniciar com SELECT");
            }

            // Every later outer SELECT must directly follow UNION, INTERSECT or EXCEPT, optionally
            // with ALL or DISTINCT between. "SELECT 1 UNION ALL SELECT 2" passes, while "SELECT 1
            // SELECT 2" fails.
            foreach (var selectIndex in rootQuerySelectIndexes.Skip(1))
            {
                if (!IsSetOperatorSelect(rootTokens, selectIndex))
                {
                    return SqlQueryValidationResult.Invalid("Apenas uma instrução SQL é permitida");
                }
            }

            return SqlQueryValidationResult.Valid(sanitizedScan.SanitizedQuery!);
        }

        /// <summary>
        /// Looks one word back for a set operator, or two words back when the word in between is
        /// ALL or DISTINCT. Index 0 has nothing before it, so it is never a set-operator SELECT.
        /// </summary>
        private static bool IsSetOperatorSelect(IReadOnlyList<SqlToken> tokens, int selectIndex)
        {
            if (selectIndex <= 0)
            {
                return false;
            }

            var previous = tokens[selectIndex - 1].Text;
            if (IsSetOperator(previous))
            {
                return true;
            }

            if (selectIndex > 1)
            {
                if (previous.Equals("ALL", StringComparison.OrdinalIgnoreCase) ||
                    previous.Equals("DISTINCT", StringComparison.OrdinalIgnoreCase))
                {
                    return IsSetOperator(tokens[selectIndex - 2].Text);
                }
            }

            return false;
        }

        private static bool IsSetOperator(string token)
        {
            return token.Equals("UNION", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("INTERSECT", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("EXCEPT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first offending token in query order, which decides which keyword the error
        /// message names.
        /// </summary>
        private static SqlToken? FindForbiddenKeyword(IReadOnlyList<SqlToken> tokens, string query)
        {
            foreach (var token in tokens)
            {
                if (!ForbiddenKeywords.Contains(token.Text))
                {
                    continue;
                }

                // "REPLACE(col, 'a', 'b')" is allowed as a string function, while "REPLACE INTO t
                // ..." is rejected.
                if (token.Text.Equals("REPLACE", StringComparison.OrdinalIgnoreCase) &&
                    IsFunctionInvocation(query, token))
                {
                    continue;
                }

                return token;
            }

            return null;
        }

        /// <summary>
        /// Starts just past the word, using its offset into the raw text, and skips only
        /// whitespace. A comment between the name and '(' therefore makes this false.
        /// </summary>
        private static bool IsFunctionInvocation(string query, SqlToken token)
        {
            var index = token.StartIndex + token.Text.Length;
            while (index < query.Length && char.IsWhiteSpace(query[index]))
            {
                index++;
            }

            return index < query.Length && query[index] == '(';
        }

        /// <summary>
        /// Each key is matched as "{{key}}", case-sensitively; a null value removes the
        /// placeholder. Keys are applied one after another in dictionary order, so a value that
        /// itself contains a placeholder may or may not be expanded, depending on that order.
        /// </summary>
        private static string ApplyQueryReplacements(string query, IReadOnlyDictionary<string, string>? replacements)
        {
            if (replacements is null || replacements.Count == 0)
            {
                return query;
            }

            var result = query;
            foreach (var replacement in replacements)
            {
                result = result.Replace(
                    $"{{{{{replacement.Key}}}}}",
                    replacement.Value ?? string.Empty,
                    StringComparison.Ordinal);
            }

            return result;
        }

        /// <summary>
        /// Works through the text one character at a time. Whitespace, punctuation, numbers and
        /// quoted text are copied as they are. Each comment becomes one space, and the single
        /// allowed semicolon is dropped. Words are both copied and recorded as tokens, and depth
        /// counts the currently open parentheses.
        /// </summary>
        private static SqlScanResult Scan(string query)
        {
            var sanitized = new StringBuilder(query.Length);
            var tokens = new List<SqlToken>();
            var depth = 0;
            var seenStatementTerminator = false;
            var index = 0;

            while (index < query.Length)
            {
                var current = query[index];

                if (char.IsWhiteSpace(current))
                {
                    sanitized.Append(current);
                    index++;
                    continue;
                }

                // A "--" comment is blanked up to the line break.
                if (current == '-' && Peek(query, index + 1) == '-')
                {
                    SkipLineComment(query, sanitized, ref index);
                    continue;
                }

                // "#" starts a comment wherever it does not continue a word: identifiers such as a#b
                // are read whole by the word branch below, so they stay intact.
                if (current == '#')
                {
                    SkipLineComment(query, sanitized, ref index);
                    continue;
                }

                if (current == '/' && Peek(query, index + 1) == '*')
                {
                    var second = Peek(query, index + 2);
                    if (second == '!')
                    {
                        return SqlScanResult.Invalid("Comentários SQL executáveis não são permitidos");
                    }

                    var blockCommentError = SkipBlockComment(query, sanitized, ref index);
                    if (blockCommentError is not null)
                    {
                        return SqlScanResult.Invalid(blockCommentError);
                    }

                    continue;
                }

                // Whitespace and comments are handled above this check, so "SELECT 1; -- note"
                // passes. Any other character after the semicolon, as in "SELECT 1; SELECT 2",
                // fails here.
                if (seenStatementTerminator)
                {
                    return SqlScanResult.Invalid("Apenas uma instrução SQL é permitida");
                }

                // A semicolon inside parentheses is rejected. At depth 0 it is only recorded and
                // is not copied to the sanitized text.
                if (current == ';')
                {
                    if (depth != 0)
                    {
                        return SqlScanResult.Invalid("Ponto e vírgula só é permitido ao final da consulta");
                    }

                    seenStatementTerminator = true;
                    index++;
                    continue;
                }

                // String literals are copied whole and never tokenized, so their contents cannot
                // trigger any keyword check.
                if (current == '\'')
                {
                    var error = CopyQuotedValue(query, sanitized, ref index, '\'', '\'');
                    if (error is not null)
                    {
                        return SqlScanResult.Invalid(error);
                    }

                    continue;
                }

                if (current == '"' || current == '`')
                {
                    var error = CopyQuotedValue(query, sanitized, ref index, current, current);
                    if (error is not null)
                    {
                        return SqlScanResult.Invalid(error);
                    }

                    continue;
                }

                // A bracketed identifier closes at ']', and "]]" inside it stands for a literal
                // bracket.
                if (current == '[')
                {
                    var error = CopyQuotedValue(query, sanitized, ref index, '[', ']');
                    if (error is not null)
                    {
                        return SqlScanResult.Invalid(error);
                    }

                    continue;
                }

                // When no well-formed $tag$...$tag$ follows, the '$' falls through and is copied
                // as a plain character at the end of the loop.
                if (current == '$' && TryCopyDollarQuotedValue(query, sanitized, ref index))
                {
                    continue;
                }

                if (current == '(')
                {
                    depth++;
                    sanitized.Append(current);
                    index++;
                    continue;
                }

                if (current == ')')
                {
                    depth--;
                    if (depth < 0)
                    {
                        return SqlScanResult.Invalid("Parênteses desbalanceados na query");
                    }

                    sanitized.Append(current);
                    index++;
                    continue;
                }

                // A word starts with a letter or underscore and may go on with letters, digits,
                // '_', '$' or '#'. It records the depth and offset where it starts. Text starting
                // with a digit is not a word and is copied one character at a time.
                if (char.IsLetter(current) || current == '_')
                {
                    var start = index;
                    while (index < query.Length &&
                        (char.IsLetterOrDigit(query[index]) || query[index] is '_' or '$' or '#'))
                    {
                        index++;
                    }

                    var identifier = query[start..index];
                    tokens.Add(new SqlToken(identifier, depth, start));
                    sanitized.Append(identifier);
                    continue;
                }

                // A NUL character in the input is rejected; Peek also uses '\0' to mean "past the
                // end".
                if (current == '\0')
                {
                    return SqlScanResult.Invalid("A query contém caractere inválido");
                }

                sanitized.Append(current);
                index++;
            }

            // Unclosed '(' is caught here, while an extra ')' is caught as soon as depth goes
            // below zero.
            if (depth != 0)
            {
                return SqlScanResult.Invalid("Parênteses desbalanceados na query");
            }

            return SqlScanResult.Valid(tokens, sanitized.ToString().Trim());
        }

        /// <summary>
        /// Leaves the index on the line break, so the main loop copies it as whitespace. A comment
        /// that runs to the end of the input simply ends the scan.
        /// </summary>
        private static void SkipLineComment(string query, StringBuilder sanitized, ref int index)
        {
            sanitized.Append(' ');
            while (index < query.Length && query[index] is not '\r' and not '\n')
            {
                index++;
            }
        }

        private static string? SkipBlockComment(string query, StringBuilder sanitized, ref int index)
        {
            var depth = 0;
            sanitized.Append(' ');

            while (index < query.Length)
            {
                if (query[index] == '/' && Peek(query, index + 1) == '*')
                {
                    depth++;
                    index += 2;
                    continue;
                }

                if (query[index] == '*' && Peek(query, index + 1) == '/')
                {
                    depth--;
                    index += 2;
                    if (depth == 0)
                    {
                        return null;
                    }

                    continue;
                }

                if (query[index] is '\n' or '\r')
                {
                    sanitized.Append(query[index]);
                }

                index++;
            }

            return "Comentário SQL de bloco não foi encerrado";
        }

        /// <summary>
        /// Copies the opening character, then everything through the matching closing character. A
        /// doubled closing character counts as an escape, so 'it''s' is copied whole as one
        /// literal. Reaching the end of the input returns an error that is worded by the kind of
        /// quote.
        /// </summary>
        private static string? CopyQuotedValue(
            string query,
            StringBuilder sanitized,
            ref int index,
            char opening,
            char closing)
        {
            sanitized.Append(query[index++]);

            while (index < query.Length)
            {
                var current = query[index];
                sanitized.Append(current);
                index++;

                if (current == closing)
                {
                    if (index < query.Length && query[index] == closing)
                    {
                        sanitized.Append(query[index]);
                        index++;
                        continue;
                    }

                    return null;
                }
            }

            return opening == '\'' ? "Literal SQL não foi encerrado" : "Identificador SQL delimitado não foi encerrado";
        }

        /// <summary>
        /// The tag between the first two '$' may be empty ($$) or made of letters, digits and '_'.
        /// For "$fn$ body $fn$" everything through the closing "$fn$" is copied. It returns false
        /// without moving the index when the tag or the closing delimiter is missing: in "$1, $2"
        /// the tag would be "1, ", which is invalid.
        /// </summary>
        private static bool TryCopyDollarQuotedValue(string query, StringBuilder sanitized, ref int index)
        {
            var end = query.IndexOf('$', index + 1);
            if (end < 0)
            {
                return false;
            }

            var tag = query[(index + 1)..end];
            if (tag.Any(character => !char.IsLetterOrDigit(character) && character != '_'))
            {
                return false;
            }

            var delimiter = query[index..(end + 1)];
            var close = query.IndexOf(delimiter, end + 1, StringComparison.Ordinal);
            if (close < 0)
            {
                return false;
            }

            var length = close + delimiter.Length - index;
            sanitized.Append(query, index, length);
            index += length;
            return true;
        }

        /// <summary>
        /// Returns '\0' for any out-of-range index, so lookahead at the end of the text never
        /// throws.
        /// </summary>
        private static char Peek(string value, int index)
        {
            return index >= 0 && index < value.Length ? value[index] : '\0';
        }

        /// <summary>
        /// Holds the word as written, the parenthesis depth where it starts, and its offset into
        /// the scanned text.
        /// </summary>
        private sealed record SqlToken(string Text, int Depth, int StartIndex);

        /// <summary>
        /// Invalid leaves Success false and Tokens and SanitizedQuery null. Callers read those two
        /// values with '!' only after Success has been checked.
        /// </summary>
        private sealed class SqlScanResult
        {
            public bool Success { get; private init; }
            public string? Error { get; private init; }
            public List<SqlToken>? Tokens { get; private init; }
            public string? SanitizedQuery { get; private init; }

            public static SqlScanResult Invalid(string error)
            {
                return new SqlScanResult { Error = error };
            }

            public static SqlScanResult Valid(List<SqlToken> tokens, string sanitizedQuery)
            {
                return new SqlScanResult
                {
                    Success = true,
                    Tokens = tokens,
                    SanitizedQuery = sanitizedQuery
                };
            }
        }
    }
}
