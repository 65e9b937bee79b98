// Stand-in for SQL Server: the shared SQLite database behind the TDS listener, with the T-SQL
// functions the migration uses and the rewrites that turn its T-SQL into SQLite's dialect.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>One result set: column names and rows of plain values (long, double, string or null).</summary>
    sealed class ResultSet
    {
        public List<string> Columns = new List<string>();
        public List<object[]> Rows = new List<object[]>();
    }

    sealed class BatchResult
    {
        public List<ResultSet> ResultSets = new List<ResultSet>();
        public int RecordsAffected;
    }

    sealed class Database
    {
        /// <summary>
        /// All data lives in one in-memory SQLite database for the life of the process, so nothing
        /// outlasts it, unlike a SQL Server database.
        /// </summary>
        private readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
        private readonly object gate = new object();

        public Database()
        {
            connection.Open();
            // CHARINDEX here compares ordinally, so it is case-sensitive, while SQL Server
            // compares by collation, which is case-insensitive under common default collations.
            connection.CreateFunction("CHARINDEX", (string find, string text) => CharIndex(find, text, 1));
            connection.CreateFunction("CHARINDEX", (string find, string text, long start) => CharIndex(find, text, start));
            connection.CreateFunction("LEN", (string text) => text == null ? null : (object)(long)text.TrimEnd(' ').Length);
            connection.CreateFunction("STUFF", (string text, long start, long length, string insert) => Stuff(text, start, length, insert));
            // NEWID gives an upper-case text string here, not a uniqueidentifier value as in SQL
            // Server.
            connection.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant());
            Execute("ATTACH DATABASE ':memory:' AS sys; ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA;" +
                    "CREATE TABLE sys.tables (object_id INTEGER PRIMARY KEY, name TEXT);" +
                    "CREATE TABLE sys.columns (object_id INTEGER, column_id INTEGER, name TEXT);" +
                    "CREATE INDEX sys.ix_columns ON columns (object_id, column_id);" +
                    "CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_NAME TEXT, COLUMN_NAME TEXT, ORDINAL_POSITION INTEGER);", null);
        }

        private static object CharIndex(string find, string text, long start)
        {
            if (find == null || text == null)
                return null;
            int from = (int)Math.Max(start, 1) - 1;
            return from > text.Length ? 0L : (long)(text.IndexOf(find, from, StringComparison.Ordinal) + 1);
        }

        private static object Stuff(string text, long start, long length, string insert)
        {
            if (text == null || start < 1 || start > text.Length || length < 0)
                return null;
            int cut = (int)Math.Min(start - 1 + length, text.Length);
            return text.Substring(0, (int)start - 1) + (insert ?? "") + text.Substring(cut);
        }

        /// <summary>Runs a SQL file of plain DDL and inserts; lines holding only GO separate batches.</summary>
        public void LoadFile(string path)
        {
            string sql = Regex.Replace(File.ReadAllText(path), @"^\s*GO\s*$", "", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            Execute(sql, null);
        }

        /// <summary>Fills sys.tables, sys.columns and INFORMATION_SCHEMA.COLUMNS from the base tables, in creation order.</summary>
        public void FillCatalog()
        {
            var tables = Execute("SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY rowid", null).ResultSets[0].Rows;
            for (int i = 0; i < tables.Count; i++)
            {
                string table = (string)tables[i][0];
                var parameters = new Dictionary<string, object> { ["@id"] = (long)(i + 1), ["@name"] = table };
                Execute("INSERT INTO sys.tables VALUES (@id, @name);" +
                        "INSERT INTO sys.columns SELECT @id, cid + 1, name FROM pragma_table_info(@name);" +
                        "INSERT INTO INFORMATION_SCHEMA.COLUMNS SELECT @name, name, cid + 1 FROM pragma_table_info(@name);", parameters);
            }
        }

        /// <summary>Translates a T-SQL batch and runs it, buffering every result set.</summary>
        public BatchResult Execute(string sql, Dictionary<string, object> parameters)
        {
            // One lock and one SQLite connection serve every client session, so batches run one at
            // a time and share transaction state, whereas SQL Server runs sessions concurrently
            // and keeps each session's transactions apart.
            lock (gate)
            {
                using var command = connection.CreateCommand();
                command.CommandText = TSql.ToSqlite(sql);
                if (parameters != null)
                    foreach (var p in parameters)
                        command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                var result = new BatchResult();
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        var set = new ResultSet();
                        for (int i = 0; i < reader.FieldCount; i++)
                            set.Columns.Add(reader.GetName(i));
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            set.Rows.Add(row);
                        }
                        result.ResultSets.Add(set);
                    } while (reader.NextResult());
                    result.RecordsAffected = Math.Max(reader.RecordsAffected, 0);
                }
                return result;
            }
        }
    }

    /// <summary>The rewrites from the T-SQL that the migration sends to SQLite's dialect.</summary>
    static class TSql
    {
        public static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bTRUNCATE\s+TABLE\s+([\w\[\]]+)", "DELETE FROM $1;", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bCONVERT\s*\(\s*DATETIME2\s*\(\s*0\s*\)\s*,\s*([\w\.\[\]]+)\s*,\s*20\s*\)", "strftime('%Y-%m-%d %H:%M:%S', $1)", RegexOptions.IgnoreCase);
            // ISNULL is an operator keyword in SQLite; IFNULL is its function of the same meaning.
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            // SQL Server compares a quoted number with a number as a number; SQLite would not.
            sql = Regex.Replace(sql, @"'(\d+)'(\s+as\b)", "$1$2", RegexOptions.IgnoreCase);
            // group_concat joins the values as they are, without the XML escaping (such as &
            // becoming &amp;) that FOR XML PATH('') applies in SQL Server.
            sql = ForXmlPathToGroupConcat(sql);
            sql = MoveStuffAliases(sql);
            sql = CrossApplySplitToJsonEach(sql);
            return sql;
        }

        /// <summary>Index of the parenthesis that closes the one at open, skipping string literals.</summary>
        private static int Closing(string sql, int open)
        {
            int depth = 0;
            for (int i = open; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                    i = sql.IndexOf('\'', i + 1);
                else if (sql[i] == '(')
                    depth++;
                else if (sql[i] == ')' && --depth == 0)
                    return i;
            }
            throw new InvalidOperationException("unbalanced parentheses");
        }

        /// <summary>Replaces + outside string literals and parentheses by the string operator ||.</summary>
        private static string PlusToConcat(string expr)
        {
            var sb = new StringBuilder();
            bool quoted = false;
            foreach (char c in expr)
            {
                if (c == '\'')
                    quoted = !quoted;
                sb.Append(c == '+' && !quoted ? "||" : c.ToString());
            }
            return sb.ToString();
        }

        /// <summary>(SELECT a + b FROM … FOR XML PATH ('')) becomes (SELECT group_concat(a || b, '') FROM …).</summary>
        private static string ForXmlPathToGroupConcat(string sql)
        {
            var forXml = new Regex(@"\s*FOR\s+XML\s+PATH\s*\(\s*''\s*\)", RegexOptions.IgnoreCase);
            Match m;
            while ((m = forXml.Match(sql)).Success)
            {
                int open = m.Index;
                for (int depth = 0; open >= 0; open--)
                {
                    if (sql[open] == ')') depth++;
                    else if (sql[open] == '(' && depth-- == 0) break;
                }
                string inner = sql.Substring(open + 1, m.Index - open - 1);
                Match select = Regex.Match(inner, @"^\s*SELECT\s", RegexOptions.IgnoreCase);
                int from = TopLevelKeyword(inner, "FROM", select.Length);
                string expr = inner.Substring(select.Length, from - select.Length);
                inner = "SELECT group_concat(" + PlusToConcat(expr) + ", '') " + inner.Substring(from);
                sql = sql.Substring(0, open + 1) + inner + sql.Substring(m.Index + m.Length);
            }
            return sql;
        }

        private static int TopLevelKeyword(string sql, string keyword, int start)
        {
            int depth = 0;
            for (int i = start; i < sql.Length; i++)
            {
                if (sql[i] == '\'') i = sql.IndexOf('\'', i + 1);
                else if (sql[i] == '(') depth++;
                else if (sql[i] == ')') depth--;
                else if (depth == 0 && string.Compare(sql, i, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) == 0
                         && (!char.IsLetter(keyword[0]) || (i == 0 || !char.IsLetterOrDigit(sql[i - 1])) && (i + keyword.Length == sql.Length || !char.IsLetterOrDigit(sql[i + keyword.Length]))))
                    return i;
            }
            throw new InvalidOperationException(keyword + " not found");
        }

        /// <summary>NAME = STUFF(…) in a select list becomes STUFF(…) AS NAME.</summary>
        private static string MoveStuffAliases(string sql)
        {
            var alias = new Regex(@"(?<=(,|\bSELECT)\s*)(\w+)\s*=\s*(?=STUFF\s*\()", RegexOptions.IgnoreCase);
            Match m;
            while ((m = alias.Match(sql)).Success)
            {
                int close = Closing(sql, sql.IndexOf('(', m.Index + m.Length));
                sql = sql.Substring(0, m.Index) + sql.Substring(m.Index + m.Length, close + 1 - m.Index - m.Length) + " AS " + m.Groups[2].Value + sql.Substring(close + 1);
            }
            return sql;
        }

        /// <summary>CROSS APPLY MIG_PLM_STRING_SPLIT_Fn(text, sep) X gives one row per part as X.value, through json_each.</summary>
        private static string CrossApplySplitToJsonEach(string sql)
        {
            var apply = new Regex(@"CROSS\s+APPLY\s+\[?MIG_PLM_STRING_SPLIT_Fn\]?\s*\(", RegexOptions.IgnoreCase);
            Match m;
            while ((m = apply.Match(sql)).Success)
            {
                int open = m.Index + m.Length - 1;
                int close = Closing(sql, open);
                string args = sql.Substring(open + 1, close - open - 1);
                int comma = TopLevelKeyword(args, ",", 0);
                string text = args.Substring(0, comma).Trim(), separator = args.Substring(comma + 1).Trim();
                string json = "'[\"' || replace(replace(replace(" + text + ", '\\', '\\\\'), '\"', '\\\"'), " + separator + ", '\",\"') || '\"]'";
                sql = sql.Substring(0, m.Index) + "JOIN json_each(" + json + ")" + sql.Substring(close + 1);
            }
            return sql;
        }
    }
}
