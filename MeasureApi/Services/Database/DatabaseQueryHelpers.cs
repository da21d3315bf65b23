using MeasureApi.Models;

namespace MeasureApi.Services.Database;

/// <summary>
/// Rewrites the top level ("depth zero") of a SQL statement for the engines' limit, paging and
/// count queries, and gives the catalogue queries behind the structure and column listings.
/// Depth zero means outside parentheses, string literals, quoted identifiers ("x", `x`, [x]) and
/// comments; a LIMIT inside a subquery or a CTE body is never touched.
/// </summary>
public static class DatabaseQueryHelpers
{
    #region Top-level scanner

    /// <summary>
    /// One depth-zero token. Text is the upper-cased word for words and numbers, "(" for a whole
    /// parenthesised group, and the first character for anything else (a literal, a symbol).
    /// </summary>
    private readonly record struct Token(int Start, int End, string Text);

    /// <summary>
    /// Splits the statement into its depth-zero tokens, skipping blanks and comments.
    /// </summary>
    private static List<Token> TopLevelTokens(string sql)
    {
        var tokens = new List<Token>();
        int depth = 0, groupStart = 0, i = 0;
        while (i < sql.Length)
        {
            int start = i;
            char c = sql[i];
            char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && next == '-') { i = EndOf(sql, "\n", i + 2); continue; }
            if (c == '/' && next == '*') { i = EndOf(sql, "*/", i + 2); continue; }

            if (c is '\'' or '"' or '`' or '[')
            {
                i = EndOfQuoted(sql, i, c == '[' ? ']' : c);
            }
            else if (IsWordChar(c))
            {
                while (i < sql.Length && IsWordChar(sql[i])) i++;
            }
            else
            {
                i++;
                if (c == '(')
                {
                    if (depth++ == 0) groupStart = start;
                    continue;
                }
                if (c == ')' && depth > 0)
                {
                    if (--depth == 0) tokens.Add(new Token(groupStart, i, "("));
                    continue;
                }
            }

            if (depth == 0)
                tokens.Add(new Token(start, i, IsWordChar(c) ? sql[start..i].ToUpperInvariant() : c.ToString()));
        }

        // An unclosed parenthesis runs to the end of the text.
        if (depth > 0) tokens.Add(new Token(groupStart, sql.Length, "("));
        return tokens;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '$' or '#' or '@';

    private static int EndOf(string sql, string terminator, int from)
    {
        int at = sql.IndexOf(terminator, from, StringComparison.Ordinal);
        return at < 0 ? sql.Length : at + terminator.Length;
    }

    /// <summary>End of a literal or quoted identifier; a doubled closing character is an escape.</summary>
    private static int EndOfQuoted(string sql, int open, char close)
    {
        int i = open + 1;
        while (true)
        {
            i = sql.IndexOf(close, i);
            if (i < 0) return sql.Length;
            i++;
            if (i < sql.Length && sql[i] == close) { i++; continue; }
            return i;
        }
    }

    /// <summary>
    /// True when token i is <paramref name="word"/> followed by one of <paramref name="next"/>, or,
    /// when <paramref name="next"/> is empty, by a value: a number, a parameter (@p, :p, ?, $1,
    /// {{key}}) or a parenthesised expression. The value rule keeps a column named "offset" or
    /// "first" from being read as a clause.
    /// </summary>
    private static bool Matches(List<Token> t, int i, string word, params string[] next)
    {
        if (i < 0 || i + 1 >= t.Count || t[i].Text != word) return false;
        var following = t[i + 1].Text;
        return next.Length > 0
            ? next.Contains(following)
            : char.IsDigit(following[0]) || following[0] is '(' or '@' or ':' or '?' or '$' or '{';
    }

    private static int Find(List<Token> t, string word, params string[] next)
    {
        for (int i = 0; i < t.Count; i++)
            if (Matches(t, i, word, next)) return i;
        return -1;
    }

    /// <summary>Index of the main query's SELECT (the first one at depth zero), or -1.</summary>
    private static int MainSelect(List<Token> t) => t.FindIndex(x => x.Text == "SELECT");

    /// <summary>Tokens [From, To) of "TOP n [PERCENT] [WITH TIES] [START AT m]" of the main SELECT.</summary>
    private static (int From, int To) TopRange(List<Token> t)
    {
        int s = MainSelect(t);
        if (s < 0) return (0, 0);
        int i = s + 1 < t.Count && t[s + 1].Text is "DISTINCT" or "ALL" ? s + 2 : s + 1;
        if (!Matches(t, i, "TOP")) return (i, i);
        int j = i + 2;
        if (j < t.Count && t[j].Text == "PERCENT") j++;
        if (Matches(t, j, "WITH", "TIES")) j += 2;
        if (Matches(t, j, "START", "AT")) j = Math.Min(j + 3, t.Count);
        return (i, j);
    }

    /// <summary>Tokens [From, To) of Firebird's "FIRST n SKIP m" of the main SELECT, and how many of the two are present.</summary>
    private static (int From, int To, int Count) FirstSkipRange(List<Token> t)
    {
        int s = MainSelect(t);
        if (s < 0) return (0, 0, 0);
        int j = s + 1, count = 0;
        if (Matches(t, j, "FIRST")) { j += 2; count++; }
        if (Matches(t, j, "SKIP")) { j += 2; count++; }
        return (s + 1, j, count);
    }

    /// <summary>
    /// Removes tokens [from, to) together with the blanks and comments around them. The result
    /// ends at the last remaining token, so a trailing line comment cannot swallow what callers
    /// append or wrap around it.
    /// </summary>
    private static string Cut(string sql, List<Token> t, int from, int to)
    {
        var head = from > 0 ? sql[..t[from - 1].End] : "";
        var tail = to < t.Count ? sql[t[to].Start..t[^1].End] : "";
        return head.Length > 0 && tail.Length > 0 ? head + " " + tail : head + tail;
    }

    /// <summary>Removes from the top-level <paramref name="word"/> clause up to the first of <paramref name="stops"/> or the end.</summary>
    private static string StripClause(string sql, string word, string[] next, params string[] stops)
    {
        var t = TopLevelTokens(sql);
        int i = Find(t, word, next);
        if (i < 0) return sql;
        int j = i + 1;
        while (j < t.Count && !stops.Contains(t[j].Text)) j++;
        return Cut(sql, t, i, j);
    }

    #endregion

    #region Clause checks

    public static bool HasOrderByAtDepthZero(string sql) => Find(TopLevelTokens(sql), "ORDER", "BY") >= 0;

    public static bool HasOffsetAtDepthZero(string sql) => Find(TopLevelTokens(sql), "OFFSET") >= 0;

    public static bool HasLimitAtDepthZero(string sql) => Find(TopLevelTokens(sql), "LIMIT") >= 0;

    /// <summary>FETCH FIRST / FETCH NEXT (Oracle, SQL Server, standard SQL).</summary>
    public static bool HasFetchFirstAtDepthZero(string sql) => Find(TopLevelTokens(sql), "FETCH", "FIRST", "NEXT") >= 0;

    /// <summary>A top-level UNION of any kind (ALL, DISTINCT or plain).</summary>
    public static bool HasUnionAtDepthZero(string sql) => TopLevelTokens(sql).Exists(x => x.Text == "UNION");

    /// <summary>SELECT [DISTINCT|ALL] TOP n on the main query.</summary>
    public static bool HasTopAtDepthZero(string sql)
    {
        var (from, to) = TopRange(TopLevelTokens(sql));
        return to > from;
    }

    /// <summary>SELECT FIRST n and/or SKIP m on the main query (Firebird).</summary>
    public static bool HasFirstSkipAtDepthZero(string sql) => FirstSkipRange(TopLevelTokens(sql)).Count > 0;

    /// <summary>SELECT FIRST n SKIP m on the main query: the query is already paged.</summary>
    public static bool HasFirstSkipPairClause(string sql) => FirstSkipRange(TopLevelTokens(sql)).Count == 2;

    #endregion

    #region Clause rewrites

    /// <summary>Removes a top-level LIMIT n [, m]; a following OFFSET or FETCH is kept.</summary>
    public static string StripLimitAtDepthZero(string sql) => StripClause(sql, "LIMIT", [], "OFFSET", "FETCH", "FOR");

    /// <summary>
    /// Removes a top-level OFFSET n [ROWS] together with a FETCH that follows it (SQL Server allows
    /// no FETCH without OFFSET); a following LIMIT is kept.
    /// </summary>
    public static string StripOffsetAtDepthZero(string sql) => StripClause(sql, "OFFSET", [], "LIMIT", "FOR");

    /// <summary>
    /// Removes the top-level ORDER BY and everything after it (the LIMIT, OFFSET or FETCH that
    /// can only follow it), so the rest can be wrapped in a subquery. Window and CTE ORDER BYs
    /// are inside parentheses and stay.
    /// </summary>
    public static string StripOrderBy(string sql) => StripClause(sql, "ORDER", ["BY"]);

    /// <summary>Removes a top-level FETCH FIRST/NEXT … clause to the end of the statement.</summary>
    public static string StripFetchFirstAtDepthZero(string sql) => StripClause(sql, "FETCH", ["FIRST", "NEXT"]);

    /// <summary>Removes TOP n (with PERCENT, WITH TIES, START AT) of the main SELECT.</summary>
    public static string StripTopAtDepthZero(string sql)
    {
        var t = TopLevelTokens(sql);
        var (from, to) = TopRange(t);
        return to > from ? Cut(sql, t, from, to) : sql;
    }

    /// <summary>Removes FIRST n and SKIP m of the main SELECT (Firebird).</summary>
    public static string StripFirstSkipAtDepthZero(string sql)
    {
        var t = TopLevelTokens(sql);
        var (from, to, count) = FirstSkipRange(t);
        return count > 0 ? Cut(sql, t, from, to) : sql;
    }

    /// <summary>
    /// "SELECT [DISTINCT] a" becomes "SELECT [DISTINCT] TOP n a" on the main query (after any WITH
    /// clause). A query without a top-level SELECT is returned unchanged.
    /// </summary>
    public static string AddTopAfterFirstSelect(string sql, int limit)
    {
        var t = TopLevelTokens(sql);
        int s = MainSelect(t);
        if (s < 0) return sql;
        int at = (s + 1 < t.Count && t[s + 1].Text is "DISTINCT" or "ALL" ? t[s + 1] : t[s]).End;
        return $"{sql[..at]} TOP {limit}{sql[at..]}";
    }

    /// <summary>
    /// "SELECT [DISTINCT] a" becomes "SELECT FIRST n SKIP m [DISTINCT] a" on the main query (Firebird
    /// puts FIRST/SKIP before DISTINCT). A query without a top-level SELECT is returned unchanged.
    /// </summary>
    public static string AddFirstSkipAfterFirstSelect(string sql, int first, int skip)
    {
        var t = TopLevelTokens(sql);
        int s = MainSelect(t);
        if (s < 0) return sql;
        int at = t[s].End;
        return $"{sql[..at]} FIRST {first} SKIP {skip}{sql[at..]}";
    }

    /// <summary>
    /// Splits "WITH a AS (…), b AS (…) SELECT …" into the WITH part and the main SELECT, so callers
    /// can wrap the main query and put the WITH part in front of the wrapper. Cte is "" and
    /// MainQuery the unchanged text when the statement does not start with WITH.
    /// </summary>
    public static (string Cte, string MainQuery) SplitCTEAndMainQuery(string sql)
    {
        var t = TopLevelTokens(sql);
        int w = t.FindIndex(x => x.Text != ";");
        int s = MainSelect(t);
        if (w < 0 || t[w].Text != "WITH" || s <= w) return ("", sql);
        return (sql[t[w].Start..t[s - 1].End], sql[t[s].Start..t[^1].End]);
    }

    #endregion

    #region Catalogue queries

    // The engines run these as plain text (they take no parameters), so names from the request go
    // in as quoted literals with quotes doubled; MySQL also treats backslash as an escape.
    private static string Lit(string value) => "'" + value.Replace("'", "''") + "'";

    private static string MySqlLit(string value) => Lit(value.Replace("\\", "\\\\"));

    /// <summary>Firebird has no schemas: every relation is listed under this fixed name.</summary>
    private const string FirebirdSchema = "default";

    private static NotSupportedException NotSupported(DatabaseType? databaseType) =>
        new($"Tipo de banco de dados não suportado: {databaseType}");

    /// <summary>
    /// Rows [schema, table, objectType ("TABLE" or "VIEW")] of the user's tables and views; null
    /// for ODBC (listed through driver metadata) and unknown types.
    /// </summary>
    public static string? GetVisualizationTreeQuery(DatabaseType? databaseType) => databaseType switch
    {
        DatabaseType.PostgreSQL => """
            SELECT table_schema, table_name, CASE WHEN table_type = 'VIEW' THEN 'VIEW' ELSE 'TABLE' END
            FROM information_schema.tables
            WHERE table_schema NOT IN ('pg_catalog', 'information_schema')
            ORDER BY 1, 2
            """,
        DatabaseType.MySQL => """
            SELECT table_schema, table_name, CASE WHEN table_type = 'VIEW' THEN 'VIEW' ELSE 'TABLE' END
            FROM information_schema.tables
            WHERE table_schema NOT IN ('mysql', 'information_schema', 'performance_schema', 'sys')
            ORDER BY 1, 2
            """,
        DatabaseType.SQLServer => """
            SELECT s.name, o.name, CASE WHEN o.type = 'V' THEN 'VIEW' ELSE 'TABLE' END
            FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id
            WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0
            ORDER BY 1, 2
            """,
        DatabaseType.OracleDB => """
            SELECT owner, table_name, 'TABLE' FROM all_tables
            WHERE dropped = 'NO' AND owner NOT IN (SELECT username FROM all_users WHERE oracle_maintained = 'Y')
            UNION ALL
            SELECT owner, view_name, 'VIEW' FROM all_views
            WHERE owner NOT IN (SELECT username FROM all_users WHERE oracle_maintained = 'Y')
            ORDER BY 1, 2
            """,
        DatabaseType.Firebird => $"""
            SELECT '{FirebirdSchema}', TRIM(RDB$RELATION_NAME), TRIM(CASE WHEN RDB$VIEW_BLR IS NULL THEN 'TABLE' ELSE 'VIEW' END)
            FROM RDB$RELATIONS
            WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0
            ORDER BY 2
            """,
        DatabaseType.SAPHANA => """
            SELECT SCHEMA_NAME, TABLE_NAME, 'TABLE' FROM SYS.TABLES
            WHERE SCHEMA_NAME <> 'SYS' AND SCHEMA_NAME NOT LIKE '\_SYS%' ESCAPE '\'
            UNION ALL
            SELECT SCHEMA_NAME, VIEW_NAME, 'VIEW' FROM SYS.VIEWS
            WHERE SCHEMA_NAME <> 'SYS' AND SCHEMA_NAME NOT LIKE '\_SYS%' ESCAPE '\'
            ORDER BY 1, 2
            """,
        _ => null
    };

    /// <summary>
    /// Rows [schema, table, column, dataType, nullable ("YES"/"TRUE"), ordinal, description,
    /// isPrimaryKey ("YES")] of one table or view, in column order. databaseName is not needed:
    /// every engine reads the catalogue of the database it is connected to (for MySQL the schema
    /// is the database).
    /// </summary>
    public static string GetFieldsQuery(DatabaseType? databaseType, string schemaName, string tableName, string? databaseName) => databaseType switch
    {
        DatabaseType.PostgreSQL => $"""
            SELECT c.table_schema, c.table_name, c.column_name, c.data_type, c.is_nullable, c.ordinal_position,
                   col_description(format('%I.%I', c.table_schema, c.table_name)::regclass, c.ordinal_position),
                   CASE WHEN EXISTS (
                       SELECT 1 FROM information_schema.table_constraints k
                       JOIN information_schema.key_column_usage u
                         ON u.constraint_schema = k.constraint_schema AND u.constraint_name = k.constraint_name
                        AND u.table_schema = k.table_schema AND u.table_name = k.table_name
                       WHERE k.constraint_type = 'PRIMARY KEY' AND k.table_schema = c.table_schema
                         AND k.table_name = c.table_name AND u.column_name = c.column_name) THEN 'YES' ELSE 'NO' END
            FROM information_schema.columns c
            WHERE c.table_schema = {Lit(schemaName)} AND c.table_name = {Lit(tableName)}
            ORDER BY c.ordinal_position
            """,
        DatabaseType.MySQL => $"""
            SELECT table_schema, table_name, column_name, data_type, is_nullable, ordinal_position, column_comment,
                   CASE WHEN column_key = 'PRI' THEN 'YES' ELSE 'NO' END
            FROM information_schema.columns
            WHERE table_schema = {MySqlLit(schemaName)} AND table_name = {MySqlLit(tableName)}
            ORDER BY ordinal_position
            """,
        DatabaseType.SQLServer => $"""
            SELECT s.name, o.name, c.name, ty.name, CASE WHEN c.is_nullable = 1 THEN 'YES' ELSE 'NO' END, c.column_id,
                   CAST(ep.value AS nvarchar(4000)),
                   CASE WHEN EXISTS (
                       SELECT 1 FROM sys.indexes i
                       JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                       WHERE i.is_primary_key = 1 AND i.object_id = c.object_id AND ic.column_id = c.column_id) THEN 'YES' ELSE 'NO' END
            FROM sys.columns c
            JOIN sys.objects o ON o.object_id = c.object_id
            JOIN sys.schemas s ON s.schema_id = o.schema_id
            JOIN sys.types ty ON ty.user_type_id = c.user_type_id
            LEFT JOIN sys.extended_properties ep
              ON ep.class = 1 AND ep.major_id = c.object_id AND ep.minor_id = c.column_id AND ep.name = 'MS_Description'
            WHERE s.name = N{Lit(schemaName)} AND o.name = N{Lit(tableName)}
            ORDER BY c.column_id
            """,
        DatabaseType.OracleDB => $"""
            SELECT c.owner, c.table_name, c.column_name, c.data_type, CASE WHEN c.nullable = 'Y' THEN 'YES' ELSE 'NO' END,
                   c.column_id, cc.comments,
                   CASE WHEN EXISTS (
                       SELECT 1 FROM all_constraints k
                       JOIN all_cons_columns kc ON kc.owner = k.owner AND kc.constraint_name = k.constraint_name
                       WHERE k.constraint_type = 'P' AND k.owner = c.owner AND k.table_name = c.table_name
                         AND kc.column_name = c.column_name) THEN 'YES' ELSE 'NO' END
            FROM all_tab_columns c
            LEFT JOIN all_col_comments cc
              ON cc.owner = c.owner AND cc.table_name = c.table_name AND cc.column_name = c.column_name
            WHERE c.owner = {Lit(schemaName)} AND c.table_name = {Lit(tableName)}
            ORDER BY c.column_id
            """,
        DatabaseType.Firebird => $"""
            SELECT '{FirebirdSchema}', TRIM(rf.RDB$RELATION_NAME), TRIM(rf.RDB$FIELD_NAME),
                   TRIM(CASE
                       WHEN f.RDB$FIELD_TYPE IN (7, 8, 16) AND f.RDB$FIELD_SUB_TYPE = 1 THEN 'NUMERIC'
                       WHEN f.RDB$FIELD_TYPE IN (7, 8, 16) AND f.RDB$FIELD_SUB_TYPE = 2 THEN 'DECIMAL'
                       WHEN f.RDB$FIELD_TYPE = 7 THEN 'SMALLINT'
                       WHEN f.RDB$FIELD_TYPE = 8 THEN 'INTEGER'
                       WHEN f.RDB$FIELD_TYPE = 16 THEN 'BIGINT'
                       WHEN f.RDB$FIELD_TYPE = 26 THEN 'INT128'
                       WHEN f.RDB$FIELD_TYPE = 10 THEN 'FLOAT'
                       WHEN f.RDB$FIELD_TYPE = 27 THEN 'DOUBLE PRECISION'
                       WHEN f.RDB$FIELD_TYPE IN (24, 25) THEN 'DECFLOAT'
                       WHEN f.RDB$FIELD_TYPE = 14 THEN 'CHAR'
                       WHEN f.RDB$FIELD_TYPE = 37 THEN 'VARCHAR'
                       WHEN f.RDB$FIELD_TYPE = 12 THEN 'DATE'
                       WHEN f.RDB$FIELD_TYPE = 13 THEN 'TIME'
                       WHEN f.RDB$FIELD_TYPE = 28 THEN 'TIME WITH TIME ZONE'
                       WHEN f.RDB$FIELD_TYPE = 35 THEN 'TIMESTAMP'
                       WHEN f.RDB$FIELD_TYPE = 29 THEN 'TIMESTAMP WITH TIME ZONE'
                       WHEN f.RDB$FIELD_TYPE = 23 THEN 'BOOLEAN'
                       WHEN f.RDB$FIELD_TYPE = 261 AND f.RDB$FIELD_SUB_TYPE = 1 THEN 'BLOB SUB_TYPE TEXT'
                       WHEN f.RDB$FIELD_TYPE = 261 THEN 'BLOB'
                       ELSE 'UNKNOWN' END),
                   CASE WHEN COALESCE(rf.RDB$NULL_FLAG, f.RDB$NULL_FLAG, 0) = 1 THEN 'NO' ELSE 'YES' END,
                   rf.RDB$FIELD_POSITION + 1,
                   rf.RDB$DESCRIPTION,
                   CASE WHEN EXISTS (
                       SELECT 1 FROM RDB$RELATION_CONSTRAINTS k
                       JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME = k.RDB$INDEX_NAME
                       WHERE k.RDB$CONSTRAINT_TYPE = 'PRIMARY KEY' AND k.RDB$RELATION_NAME = rf.RDB$RELATION_NAME
                         AND s.RDB$FIELD_NAME = rf.RDB$FIELD_NAME) THEN 'YES' ELSE 'NO' END
            FROM RDB$RELATION_FIELDS rf
            JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
            WHERE rf.RDB$RELATION_NAME = {Lit(tableName)}
            ORDER BY rf.RDB$FIELD_POSITION
            """,
        DatabaseType.SAPHANA => $"""
            SELECT c.SCHEMA_NAME, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE_NAME, c.IS_NULLABLE, c.POSITION, c.COMMENTS,
                   CASE WHEN k.COLUMN_NAME IS NULL THEN 'NO' ELSE 'YES' END
            FROM SYS.TABLE_COLUMNS c
            LEFT JOIN SYS.CONSTRAINTS k ON k.SCHEMA_NAME = c.SCHEMA_NAME AND k.TABLE_NAME = c.TABLE_NAME
             AND k.COLUMN_NAME = c.COLUMN_NAME AND k.IS_PRIMARY_KEY = 'TRUE'
            WHERE c.SCHEMA_NAME = {Lit(schemaName)} AND c.TABLE_NAME = {Lit(tableName)}
            UNION ALL
            SELECT SCHEMA_NAME, VIEW_NAME, COLUMN_NAME, DATA_TYPE_NAME, IS_NULLABLE, POSITION, COMMENTS, 'NO'
            FROM SYS.VIEW_COLUMNS
            WHERE SCHEMA_NAME = {Lit(schemaName)} AND VIEW_NAME = {Lit(tableName)}
            ORDER BY 6
            """,
        _ => throw NotSupported(databaseType)
    };

    /// <summary>
    /// Rows [fkSchema, fkTable, fkColumn, pkSchema, pkTable, pkColumn] of the table's foreign
    /// keys, one per column pair, in constraint and column order.
    /// </summary>
    public static string GetForeignKeysQuery(DatabaseType? databaseType, string schemaName, string tableName, string? databaseName) => databaseType switch
    {
        // pg_constraint rather than information_schema: constraint names are only unique per table.
        DatabaseType.PostgreSQL => $"""
            SELECT ns.nspname, cl.relname, a.attname, fns.nspname, fcl.relname, fa.attname
            FROM pg_constraint con
            JOIN pg_class cl ON cl.oid = con.conrelid
            JOIN pg_namespace ns ON ns.oid = cl.relnamespace
            JOIN pg_class fcl ON fcl.oid = con.confrelid
            JOIN pg_namespace fns ON fns.oid = fcl.relnamespace
            CROSS JOIN LATERAL unnest(con.conkey, con.confkey) WITH ORDINALITY AS k(col, fcol, pos)
            JOIN pg_attribute a ON a.attrelid = con.conrelid AND a.attnum = k.col
            JOIN pg_attribute fa ON fa.attrelid = con.confrelid AND fa.attnum = k.fcol
            WHERE con.contype = 'f' AND ns.nspname = {Lit(schemaName)} AND cl.relname = {Lit(tableName)}
            ORDER BY con.conname, k.pos
            """,
        DatabaseType.MySQL => $"""
            SELECT table_schema, table_name, column_name, referenced_table_schema, referenced_table_name, referenced_column_name
            FROM information_schema.key_column_usage
            WHERE table_schema = {MySqlLit(schemaName)} AND table_name = {MySqlLit(tableName)}
              AND referenced_table_name IS NOT NULL
            ORDER BY constraint_name, ordinal_position
            """,
        DatabaseType.SQLServer => $"""
            SELECT s.name, o.name, c.name, rs.name, ro.name, rc.name
            FROM sys.foreign_key_columns fkc
            JOIN sys.objects o ON o.object_id = fkc.parent_object_id
            JOIN sys.schemas s ON s.schema_id = o.schema_id
            JOIN sys.columns c ON c.object_id = fkc.parent_object_id AND c.column_id = fkc.parent_column_id
            JOIN sys.objects ro ON ro.object_id = fkc.referenced_object_id
            JOIN sys.schemas rs ON rs.schema_id = ro.schema_id
            JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
            WHERE s.name = N{Lit(schemaName)} AND o.name = N{Lit(tableName)}
            ORDER BY fkc.constraint_object_id, fkc.constraint_column_id
            """,
        DatabaseType.OracleDB => $"""
            SELECT a.owner, a.table_name, a.column_name, b.owner, b.table_name, b.column_name
            FROM all_constraints k
            JOIN all_cons_columns a ON a.owner = k.owner AND a.constraint_name = k.constraint_name
            JOIN all_cons_columns b ON b.owner = k.r_owner AND b.constraint_name = k.r_constraint_name AND b.position = a.position
            WHERE k.constraint_type = 'R' AND k.owner = {Lit(schemaName)} AND k.table_name = {Lit(tableName)}
            ORDER BY k.constraint_name, a.position
            """,
        DatabaseType.Firebird => $"""
            SELECT '{FirebirdSchema}', TRIM(k.RDB$RELATION_NAME), TRIM(s.RDB$FIELD_NAME),
                   '{FirebirdSchema}', TRIM(pk.RDB$RELATION_NAME), TRIM(ps.RDB$FIELD_NAME)
            FROM RDB$RELATION_CONSTRAINTS k
            JOIN RDB$REF_CONSTRAINTS r ON r.RDB$CONSTRAINT_NAME = k.RDB$CONSTRAINT_NAME
            JOIN RDB$RELATION_CONSTRAINTS pk ON pk.RDB$CONSTRAINT_NAME = r.RDB$CONST_NAME_UQ
            JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME = k.RDB$INDEX_NAME
            JOIN RDB$INDEX_SEGMENTS ps ON ps.RDB$INDEX_NAME = pk.RDB$INDEX_NAME AND ps.RDB$FIELD_POSITION = s.RDB$FIELD_POSITION
            WHERE k.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY' AND k.RDB$RELATION_NAME = {Lit(tableName)}
            ORDER BY k.RDB$CONSTRAINT_NAME, s.RDB$FIELD_POSITION
            """,
        DatabaseType.SAPHANA => $"""
            SELECT SCHEMA_NAME, TABLE_NAME, COLUMN_NAME, REFERENCED_SCHEMA_NAME, REFERENCED_TABLE_NAME, REFERENCED_COLUMN_NAME
            FROM SYS.REFERENTIAL_CONSTRAINTS
            WHERE SCHEMA_NAME = {Lit(schemaName)} AND TABLE_NAME = {Lit(tableName)}
            ORDER BY CONSTRAINT_NAME, POSITION
            """,
        _ => throw NotSupported(databaseType)
    };

    #endregion
}
