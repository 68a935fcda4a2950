// Stand-in for MercatorApi (Mercator ERP's data and helper library), written from this project's calls.
// Every statement, and the text and parameters of every SqlCommand handed to it, runs on the SQLite database
// "mercator.db" of the Mercator data folder, created from the embedded mercator.sql when missing: on the connection
// (and its transaction) handed to the call or held by the command, else on a connection of its own.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace MercatorApi
{
    public enum IifLangueEnum { WontFindKey, ObjetInexistant }

    public class OneDriveIdDescriptor
    {
        public string IdDrive { get; set; }
    }

    public class MercatorSqlParam
    {
        public MercatorSqlParam() { }
        public MercatorSqlParam(string name, object value, SqlDbType sqlDbType = SqlDbType.Variant)
        {
            Name = name;
            Value = value;
            SqlDbType = sqlDbType;
        }
        public string Name { get; set; }
        public object Value { get; set; }
        public SqlDbType SqlDbType { get; set; }
    }

    /// <summary>A connection open on the data folder's database; Connection is null, and LastError tells why, when it cannot be opened.</summary>
    public class MercatorSqlConnection : IDisposable
    {
        public MercatorSqlConnection(string repData, bool pooled = true)
        {
            try { Connection = new SqlConnection(Api.Open(repData)); }
            catch (Exception ex) { LastError = Api.LastError = ex.Message; }
        }
        public SqlConnection Connection { get; }
        public string LastError { get; }
        public void Dispose() => Connection?.Dispose();
    }

    public static class Api
    {
        public enum SqlFilePathRoots { Nom }
        public static bool IsWeb { get; set; }
        public static string LastError { get; set; } = "";
        public static OneDriveIdDescriptor OneDriveIdDescriptor { get; set; }
        public static string GetLastError() => LastError;
        public static void SetLastError(string error) => LastError = error;

        #region SQLite
        private static readonly object createLock = new object();
        [ThreadStatic] private static SqlConnection ambient;
        /// <summary>The transaction of the statement running on this thread, which the database's functions read in.</summary>
        [ThreadStatic] private static SqliteTransaction executing;

        private static string DatabasePath(string repData) => Path.Combine(repData.TrimEnd('\\', '/'), "mercator.db");

        internal static SqliteConnection Open(string repData)
        {
            string path = DatabasePath(repData ?? MercatorUi.Globals.RepData);
            lock (createLock)
            {
                bool create = !File.Exists(path);
                var connection = new SqliteConnection("Data Source=" + path);
                connection.Open();
                // Unlike SQL Server's GETDATE, which gives a datetime, this function gives the
                // local time as text. Only a column declared datetime, or a datetime variable,
                // turns it back into a DateTime.
                connection.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                // SQL Server's case- and accent-sensitive collation sorts in dictionary order.
                // This collation compares code points ordinally, so every capital comes before
                // every lower-case letter ("B" sorts before "a") and trailing spaces count.
                connection.CreateCollation("SQL_Latin1_General_CP1_CS_AS", string.CompareOrdinal);
                createFunctions(connection);
                if (create)
                    using (var stream = typeof(Api).Assembly.GetManifestResourceStream("mercator.sql"))
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = new StreamReader(stream).ReadToEnd();
                        command.ExecuteNonQuery();
                    }
                return connection;
            }
        }

        private static readonly Regex functionName = new Regex(@"^(dbo\.)?\[?(LIBTARGETSIG_(CLI|FOU|STOCK)|XDESIGN_[FNED])\]?$", RegexOptions.IgnoreCase);

        /// <summary>The functions of the Mercator database: newid, the item's designation in each language (XDESIGN_F/N/E/D), the label of a
        /// client, supplier or item (LIBTARGETSIG_CLI/FOU/STOCK, as the start-up's CREATE FUNCTION bodies compute it), and object_id and
        /// OBJECTPROPERTY, which find these.</summary>
        private static void createFunctions(SqliteConnection connection)
        {
            string lookup(string sql, string id)
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = executing;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@id", (object)id ?? DBNull.Value);
                    return (cmd.ExecuteScalar() as string)?.TrimEnd();
                }
            }
            string designation(string id) => lookup("select s_modele from STOCK where s_id=@id", id);
            // SQL Server's NEWID gives a uniqueidentifier, but here it is the Guid's text. A
            // column or variable typed Guid parses it back in FromSqlite.
            connection.CreateFunction("newid", () => Guid.NewGuid().ToString());
            foreach (char langue in "FNED")
                connection.CreateFunction("XDESIGN_" + langue, (string id) => designation(id));
            connection.CreateFunction("LIBTARGETSIG_CLI", (string id, string langue) => lookup("select rtrim(c_nom)||' ('||rtrim(c_ville)||')' from CLI where c_id=@id", id) ?? "");
            connection.CreateFunction("LIBTARGETSIG_FOU", (string id, string langue) => lookup("select rtrim(f_nom)||' ('||rtrim(f_ville)||')' from FOU where f_id=@id", id) ?? "");
            connection.CreateFunction("LIBTARGETSIG_STOCK", (string id, string langue) => langue?.Length == 1 && "FNED".Contains(langue) ? designation(id) : "?");
            // SQL Server's object_id gives the id of any object of the database, tables included.
            // Here only a name that functionName matches gives 1, and every other name, tables
            // too, gives null.
            connection.CreateFunction("object_id", (string name) => functionName.IsMatch(name ?? "") ? 1 : (long?)null);
            // SQL Server's OBJECTPROPERTY answers for the property named and gives null for an
            // unknown id. Here the property is ignored and the id comes back unchanged, so any
            // property test is 1 for the matched functions and null otherwise.
            connection.CreateFunction("OBJECTPROPERTY", (long? id, string property) => id);
        }

        /// <summary>Runs work on the connection given, else on the ambient one of a save in progress on this thread, else on a new one;
        /// on a given or ambient connection, in its pending transaction.</summary>
        private static T run<T>(string repData, SqlConnection connection, Func<SqliteConnection, SqliteTransaction, T> work)
        {
            connection ??= ambient;
            if (connection != null)
                return work(connection.Sqlite, connection.Transaction?.Sqlite);
            using (var sqlite = Open(repData))
                return work(sqlite, null);
        }

        /// <summary>Runs a save in one transaction that every Api call of this thread joins; false rolls it back.
        /// On a connection handed in, the save joins its transaction, which its owner ends.</summary>
        internal static bool InTransaction(string repData, Func<bool> work, SqlConnection connection = null)
        {
            using (var own = connection == null ? new SqlConnection(Open(repData)) : null)
            using (var transaction = own?.BeginTransaction())
            {
                ambient = connection ?? own;
                try
                {
                    bool ok = work();
                    if (ok) transaction?.Commit(); else transaction?.Rollback();
                    return ok;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    transaction?.Rollback();
                    return false;
                }
                finally
                {
                    ambient = null;
                }
            }
        }

        private static readonly Regex noLock = new Regex(@"\s*(with\s*)?\(\s*nolock\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex isNull = new Regex(@"\bisnull\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex dbo = new Regex(@"\bdbo\.\[?(\w+)\]?\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex tempName = new Regex(@"(?<![\w""])#(\w+)");
        private static readonly Regex statementStart = new Regex(@"^\s*(select|insert|update|delete|drop|declare|set|if|else|begin|end)\b", RegexOptions.IgnoreCase);

        /// <summary>The T-SQL forms that the project sends, in SQLite's dialect, string literals left as they are.</summary>
        private static string rewrite(string sql) => concatenation(string.Concat(Regex.Split(sql, "('(?:[^']|'')*')").Select((part, i) => i % 2 == 1 ? part
            : tempName.Replace(dbo.Replace(isNull.Replace(noLock.Replace(part, ""), "ifnull("), "$1("), "\"#$1\""))));

        /// <summary>T-SQL's + joins strings where a string literal, rtrim(…), ltrim(…) or isnull(…,'…') stands beside it: || in SQLite.</summary>
        private static string concatenation(string sql)
        {
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'') quoted = !quoted;
                sb.Append(!quoted && sql[i] == '+' && (stringOperand(sql, i, -1) || stringOperand(sql, i, 1)) ? "||" : sql[i].ToString());
            }
            return sb.ToString();
        }

        /// <summary>Whether the operand before (step -1) or after (step 1) the + at index i is a string.</summary>
        private static bool stringOperand(string sql, int i, int step)
        {
            int j = i + step;
            while (j >= 0 && j < sql.Length && char.IsWhiteSpace(sql[j])) j += step;
            if (j < 0 || j >= sql.Length) return false;
            if (sql[j] == '\'') return true;
            int open = j, close = j;
            if (step < 0 && sql[j] == ')') open = matching(sql, j, -1);
            else if (step > 0 && Regex.Match(sql.Substring(j), @"^\w+\s*\(") is var call && call.Success) close = matching(sql, open = j + call.Length - 1, 1);
            else return false;
            string name = Regex.Match(sql.Substring(0, Math.Max(open, 0)), @"(\w+)\s*$").Groups[1].Value.ToLowerInvariant();
            return name == "rtrim" || name == "ltrim" || name == "ifnull" && close > open && sql.Substring(open, close - open).TrimEnd().EndsWith("'");
        }

        /// <summary>The index of the bracket that matches the one at index i, looking in the direction of step.</summary>
        private static int matching(string sql, int i, int step)
        {
            bool quoted = false;
            for (int depth = 0; i >= 0 && i < sql.Length; i += step)
            {
                if (sql[i] == '\'') quoted = !quoted;
                else if (!quoted && (sql[i] == '(' || sql[i] == ')'))
                {
                    depth += (sql[i] == '(') == (step > 0) ? 1 : -1;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        /// <summary>T-SQL needs no ";" between statements: a line that begins one, outside brackets and quotes, ends the one before.</summary>
        private static Queue<string> split(string sql)
        {
            var statements = new Queue<string>();
            var sb = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            foreach (string line in sql.Split('\n'))
            {
                if (depth == 0 && !quoted && statementStart.IsMatch(line) && sb.ToString().Trim() != "")
                {
                    statements.Enqueue(sb.ToString());
                    sb.Clear();
                }
                foreach (char c in line)
                {
                    if (c == '\'') quoted = !quoted;
                    else if (!quoted && c == '(') depth++;
                    else if (!quoted && c == ')') depth--;
                }
                sb.Append(line).Append('\n');
            }
            if (sb.ToString().Trim() != "") statements.Enqueue(sb.ToString());
            return statements;
        }

        private static object toSqlite(object value) => value switch
        {
            null => DBNull.Value,
            Guid g => g.ToString(),
            DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
            bool b => b ? 1 : 0,
            char c => c.ToString(),
            _ => value
        };

        /// <summary>
        /// Only a parameter typed Char has its trailing spaces trimmed. SQL Server's = also ignores
        /// trailing spaces on varchar and nvarchar, so here a Variant or VarChar parameter with
        /// trailing spaces can miss a row that SQL Server would find.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, object>> pairs(MercatorSqlParam[] parameters) =>
            (parameters ?? new MercatorSqlParam[0]).Select(p => new KeyValuePair<string, object>(p.Name, charValue(p.Value, p.SqlDbType)));

        private static IEnumerable<KeyValuePair<string, object>> pairs(SqlCommand cmd) =>
            cmd.Parameters.Cast<SqlParameter>().Select(p => new KeyValuePair<string, object>(p.ParameterName, charValue(p.Value, p.SqlDbType)));

        /// <summary>SQL Server compares char values with their trailing spaces ignored.</summary>
        private static object charValue(object value, SqlDbType type) => type == SqlDbType.Char && value is string s ? s.TrimEnd() : value;

        /// <summary>The .NET type that SQL Server gives a column of this declared type.</summary>
        internal static Type TypeOfDeclared(string declared)
        {
            string t = Regex.Replace((declared ?? "").ToLowerInvariant(), @"\(.*", "").Trim();
            switch (t)
            {
                case "bit": return typeof(bool);
                case "int": return typeof(int);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bigint": return typeof(long);
                // SQL Server gives real columns as float (System.Single), but here real is read as
                // double like float.
                case "float": case "real": return typeof(double);
                case "numeric": case "decimal": case "money": return typeof(decimal);
                case "datetime": case "date": case "smalldatetime": return typeof(DateTime);
                case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": return typeof(string);
                case "varbinary": case "binary": case "image": return typeof(byte[]);
                case "uniqueidentifier": return typeof(Guid);
                default: return null;
            }
        }

        internal static object FromSqlite(object value, Type type)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            if (type == typeof(Guid)) return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(value.ToString());
            if (type == typeof(DateTime)) return value is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDateTime(value);
            if (type == typeof(byte[])) return value is byte[] ? value : Encoding.UTF8.GetBytes(value.ToString());
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(bool) && value is string b) return long.TryParse(b, out long n) ? n != 0 : bool.Parse(b);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static DataTable read(SqliteDataReader reader, int index)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }
            var dt = new DataTable(index == 0 ? "Table" : "Table" + index);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                Type type = TypeOfDeclared(reader.GetDataTypeName(i));
                if (type == null)
                {
                    // Columns with no declared type take the type of their first non-null value as
                    // SQLite returns it. An integer result such as count(*) therefore comes out as
                    // long where SQL Server gives int, and a column that is null in every row
                    // becomes string.
                    object first = rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull));
                    type = first == null ? typeof(string) : first.GetType();
                }
                string name = reader.GetName(i);
                // SQLite names an unaliased expression column by its text, so select count(*)
                // gives a column "count(*)" where SQL Server's unnamed column is filled as
                // Column1. A repeated name here becomes Column plus its position, while the SQL
                // Server data adapter appends a number to the name instead.
                dt.Columns.Add(dt.Columns.Contains(name) || name == "" ? "Column" + (i + 1) : name, type);
            }
            foreach (var values in rows)
                dt.Rows.Add(values.Select((v, i) => FromSqlite(v, dt.Columns[i].DataType)).ToArray());
            dt.AcceptChanges();
            return dt;
        }

        private static DataSet select(string repData, SqlConnection on, string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            try
            {
                return run(repData, on, (connection, transaction) => new Batch(connection, transaction, sql, parameters).Run());
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        private static bool exec(string repData, SqlConnection on, string sql, IEnumerable<KeyValuePair<string, object>> parameters) =>
            select(repData, on, sql, parameters) != null;

        /// <summary>A T-SQL batch, run statement by statement on one connection and transaction. The caller's parameters and the batch's
        /// variables are one set, whose current values each statement is given; each select that assigns no variable is one table.</summary>
        private class Batch
        {
            private static readonly Regex assignment = new Regex(@"^\s*select\s+(@\w+)\s*=\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            private static readonly Regex setting = new Regex(@"^\s*set\s+(@\w+)\s*=\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            private static readonly Regex variablesOnly = new Regex(@"^\s*select\s+@\w+(\s*,\s*@\w+)*\s*$", RegexOptions.IgnoreCase);
            private static readonly Regex selectInto = new Regex(@"^\s*select\s+(.*?)\s+into\s+(""#\w+"")\s+from\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            private static readonly Regex selectTop = new Regex(@"^\s*select\s+top\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            private readonly SqliteConnection connection;
            private readonly SqliteTransaction transaction;
            private readonly Queue<string> statements;
            private readonly Dictionary<string, (object Value, Type Type)> variables = new Dictionary<string, (object, Type)>(StringComparer.OrdinalIgnoreCase);
            private readonly DataSet ds = new DataSet();

            internal Batch(SqliteConnection connection, SqliteTransaction transaction, string sql, IEnumerable<KeyValuePair<string, object>> parameters)
            {
                this.connection = connection;
                this.transaction = transaction;
                statements = split(rewrite(sql.Replace("\r", "")));
                foreach (var p in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
                    variables.TryAdd(p.Key.StartsWith("@") ? p.Key : "@" + p.Key, (p.Value, p.Value is null or DBNull ? null : p.Value.GetType()));
            }

            internal DataSet Run()
            {
                while (statements.Count > 0) next(true);
                return ds;
            }

            private static string head(string statement) => Regex.Match(statement, @"^\s*(\w*)").Groups[1].Value.ToLowerInvariant();

            /// <summary>Takes the next statement, or begin … end block, or if … [else …], and runs it when run is true.</summary>
            private void next(bool run)
            {
                string statement = statements.Dequeue();
                switch (head(statement))
                {
                    case "begin":
                        while (statements.Count > 0 && head(statements.Peek()) != "end") next(run);
                        if (statements.Count > 0) statements.Dequeue();
                        break;
                    case "if":
                        bool holds = run && Convert.ToBoolean(query($"select case when {statement.Trim().Substring(2)} then 1 else 0 end").Tables[0].Rows[0][0]);
                        // As in T-SQL, only the single statement or begin … end block after the
                        // condition belongs to the if. Statements that follow it run regardless of
                        // the condition.
                        if (statements.Count > 0) next(holds);
                        if (statements.Count > 0 && head(statements.Peek()) == "else")
                        {
                            statements.Dequeue();
                            next(run && !holds);
                        }
                        break;
                    case "declare":
                        if (run)
                            foreach (Match m in Regex.Matches(statement, @"(@\w+)\s+(?:as\s+)?(\w+)", RegexOptions.IgnoreCase))
                                variables[m.Groups[1].Value] = (null, TypeOfDeclared(m.Groups[2].Value));
                        break;
                    case "set":
                        Match set = setting.Match(statement);
                        if (run) assign(set.Groups[1].Value, query("select " + set.Groups[2].Value).Tables[0].Rows[0][0]);
                        break;
                    default:
                        if (run) execute(statement);
                        break;
                }
            }

            private void execute(string statement)
            {
                Match m = assignment.Match(statement);
                if (m.Success)
                {
                    // select @v=… : no table; when no row comes back the variable keeps its value
                    DataTable dt = query("select " + m.Groups[2].Value).Tables[0];
                    if (dt.Rows.Count > 0) assign(m.Groups[1].Value, dt.Rows[dt.Rows.Count - 1][0]);
                }
                else if (variablesOnly.IsMatch(statement))
                {
                    var names = Regex.Matches(statement, @"@\w+").Select(v => v.Value).ToList();
                    DataTable dt = ds.Tables.Add(ds.Tables.Count == 0 ? "Table" : "Table" + ds.Tables.Count);
                    names.ForEach(v => dt.Columns.Add("Column" + (dt.Columns.Count + 1), variables[v].Type ?? typeof(object)));
                    dt.Rows.Add(names.Select(v => variables[v].Value ?? DBNull.Value).ToArray());
                    dt.AcceptChanges();
                }
                else
                    query(selectTop.Replace(selectInto.Replace(statement, "create temp table $2 as select $1 from"), "select $2 limit $1"), ds);
            }

            private void assign(string name, object value)
            {
                Type type = variables[name].Type;
                variables[name] = (type == null ? value : FromSqlite(value, type), type);
            }

            /// <summary>Runs sql with the current values of the parameters and variables: a table for each result that has columns,
            /// added to the DataSet given, else to a new one.</summary>
            private DataSet query(string sql, DataSet into = null)
            {
                using (var cmd = connection.CreateCommand())
                {
                    // The transaction is also stored in the thread-static field so that the lookup
                    // functions registered in createFunctions read rows this statement's
                    // transaction has written but not yet committed.
                    cmd.Transaction = executing = transaction;
                    cmd.CommandText = sql;
                    foreach (var v in variables)
                        cmd.Parameters.AddWithValue(v.Key, toSqlite(v.Value.Value));
                    using (var reader = cmd.ExecuteReader())
                    {
                        var result = into ?? new DataSet();
                        do
                        {
                            if (reader.FieldCount > 0)
                                result.Tables.Add(read(reader, result.Tables.Count));
                        } while (reader.NextResult());
                        return result;
                    }
                }
            }
        }

        public static DataSet Zselect(string repData, string sql, params MercatorSqlParam[] parameters) => select(repData, null, sql, pairs(parameters));
        public static DataSet Zselect(MercatorSqlConnection connection, string sql, params MercatorSqlParam[] parameters) => select(null, connection.Connection, sql, pairs(parameters));
        public static DataSet Zselect(SqlConnection connection, SqlCommand cmd) => select(null, connection ?? cmd.Connection, cmd.CommandText, pairs(cmd));

        public static object ZselectDirect(string repData, string sql, params MercatorSqlParam[] parameters)
        {
            DataSet ds = Zselect(repData, sql, parameters);
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return null;
            return ds.Tables[0].Rows[0][0];
        }

        public static List<T> Zselect<T>(string repData, string sql) where T : new()
        {
            DataSet ds = Zselect(repData, sql);
            if (ds == null) return null;
            var properties = typeof(T).GetProperties().Where(p => p.CanWrite).ToList();
            var list = new List<T>();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                var item = new T();
                foreach (DataColumn dc in ds.Tables[0].Columns)
                {
                    var property = properties.FirstOrDefault(p => p.Name.Equals(dc.ColumnName, StringComparison.InvariantCultureIgnoreCase));
                    if (property != null && dr[dc] != DBNull.Value)
                        property.SetValue(item, FromSqlite(dr[dc], Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
                }
                list.Add(item);
            }
            return list;
        }

        public static bool SqlExec(string repData, string sql) => exec(repData, null, sql, null);
        public static bool SqlExec(string repData, SqlCommand cmd) => exec(repData, cmd.Connection, cmd.CommandText, pairs(cmd));
        public static bool SqlExec(SqlCommand cmd) => exec(null, cmd.Connection, cmd.CommandText, pairs(cmd));

        public static bool ZfieldExists(string table, string field)
        {
            DataSet ds = Zselect(MercatorUi.Globals.RepData, "select name from pragma_table_info(@table) where name=@field collate nocase",
                new MercatorSqlParam("@table", table), new MercatorSqlParam("@field", field));
            return ds != null && ds.Tables[0].Rows.Count > 0;
        }

        /// <summary>Copies the rows of dt into tableName on the connection and its transaction; a "#" name, a T-SQL temporary table,
        /// is first created as a temporary table of dt's columns.</summary>
        public static bool BulkDataTable(DataTable dt, string tableName, SqlConnection connection, SqlTransaction transaction, string module)
        {
            var columns = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            string table = "\"" + tableName + "\"", list = string.Join(",", columns);
            if (tableName.StartsWith("#") && !exec(null, connection, $"create temp table {table} ({list})", null))
                return false;
            string insert = $"insert into {table} ({list}) values ({string.Join(",", columns.Select(c => "@" + c))})";
            // Each row is inserted by its own batch on the connection. A failing row stops the
            // copy, but the rows inserted before it stay in place unless the caller's transaction
            // is rolled back.
            return dt.Rows.Cast<DataRow>().All(dr => exec(null, connection, insert, columns.Select(c => new KeyValuePair<string, object>(c, dr[c]))));
        }

        public static void SafeRollback(SqlTransaction transaction)
        {
            try { transaction?.Rollback(); } catch { }
        }

        public static void SafeCommit(SqlTransaction transaction)
        {
            try { transaction?.Commit(); } catch { }
        }

        /// <summary>Mercator's update of a dossier's main folder: nothing to update on this stand-in.</summary>
        public static void MainDirUpdate(string mercatorPath, string dossier, string repData, Action<string> log) { }
        #endregion

        #region Json and Xml
        public static string JsonConvertSerializeObject(object value, bool ignoreNullValues = false) =>
            JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = ignoreNullValues ? NullValueHandling.Ignore : NullValueHandling.Include });
        public static object JsonConvertDeserializeObject(string json, Type type) => JsonConvert.DeserializeObject(json, type);
        public static T JsonConvertDeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);

        public static string DataSetToXmlString(this DataSet ds)
        {
            using (var sw = new StringWriter())
            {
                ds.WriteXml(sw, XmlWriteMode.WriteSchema);
                return sw.ToString();
            }
        }

        public static string DataTableToXmlString(DataTable dt)
        {
            using (var sw = new StringWriter())
            {
                dt.WriteXml(sw, XmlWriteMode.WriteSchema);
                return sw.ToString();
            }
        }

        public static DataSet DataSetFromXmlString(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            try
            {
                var ds = new DataSet();
                using (var sr = new StringReader(xml))
                    ds.ReadXml(sr);
                return ds;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }
        #endregion

        #region DataTable and DataRow
        public static void TrimEndDataTable(this DataTable dt)
        {
            foreach (DataColumn dc in dt.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(string)))
                foreach (DataRow dr in dt.Rows)
                    if (dr.RowState != DataRowState.Deleted && dr[dc] is string s && s != s.TrimEnd())
                        dr[dc] = s.TrimEnd();
        }

        public static void TrimEndDataSet(DataSet ds)
        {
            foreach (DataTable dt in ds.Tables) TrimEndDataTable(dt);
        }

        internal static object EmptyValue(Type type)
        {
            if (type == typeof(string)) return "";
            if (type == typeof(bool)) return false;
            if (type == typeof(DateTime)) return new DateTime(1900, 1, 1);
            if (type == typeof(Guid)) return Guid.Empty;
            if (type == typeof(byte[])) return DBNull.Value;
            if (TypeIsNumeric(type)) return Convert.ChangeType(0, type);
            return DBNull.Value;
        }

        public static void DataRowResetContent(DataRow dr, bool evenReadOnly = false)
        {
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (dc.ReadOnly && !evenReadOnly) continue;
                bool readOnly = dc.ReadOnly;
                dc.ReadOnly = false;
                dr[dc] = EmptyValue(dc.DataType);
                dc.ReadOnly = readOnly;
            }
        }

        /// <summary>Copies the source's values into the destination's columns of the same name, but the columns listed.</summary>
        public static void DataRowMerge(this DataRow destination, DataRow source, bool mergeSchema, string[] exceptColumns, bool skipNullValues, bool ignoreErrors = false)
        {
            foreach (DataColumn dc in source.Table.Columns)
            {
                if (!destination.Table.Columns.Contains(dc.ColumnName)
                    || exceptColumns?.Any(c => c.Equals(dc.ColumnName, StringComparison.InvariantCultureIgnoreCase)) == true
                    || skipNullValues && source[dc] == DBNull.Value)
                    continue;
                try { destination[dc.ColumnName] = source[dc]; }
                catch when (ignoreErrors) { }
            }
        }

        public static void DataRowMerge(this DataRow destination, DataRow source, bool mergeSchema = false, params string[] exceptColumns) =>
            DataRowMerge(destination, source, mergeSchema, exceptColumns, false);

        public static int DataRowIndexInDataTable(DataRow dr) => dr.Table.Rows.IndexOf(dr);

        public static bool TypeIsNumeric(Type type) =>
            new[] { typeof(byte), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal) }.Contains(type);

        public static void SmartReplace(DataRow dr, string column, double value, int decimals)
        {
            if (Math.Round(Convert.ToDouble(dr[column]), decimals) != Math.Round(value, decimals))
                dr[column] = Math.Round(value, decimals);
        }
        #endregion

        #region Strings
        public static string AddBS(string path) =>
            string.IsNullOrEmpty(path) || path.EndsWith("\\") || path.EndsWith("/") ? path : path + "\\";

        public static string Left(string s, int length) => s == null ? "" : s.Substring(0, Math.Max(0, Math.Min(length, s.Length)));
        public static string Right(string s, int length) => s == null ? "" : s.Substring(s.Length - Math.Max(0, Math.Min(length, s.Length)));

        /// <summary>The text between the occurrence-th begin and the end that follows it, "" when there is none.</summary>
        public static string StrExtract(string s, string begin, string end, int occurrence = 1)
        {
            int start = -begin.Length;
            for (int i = 0; i < occurrence; i++)
            {
                start = s.IndexOf(begin, start + begin.Length, StringComparison.Ordinal);
                if (start < 0) return "";
            }
            start += begin.Length;
            int stop = s.IndexOf(end, start, StringComparison.Ordinal);
            return stop < 0 ? "" : s.Substring(start, stop - start);
        }

        public static string UnquoteSql(this string s) => (s ?? "").Replace("'", "''");
        public static int ValSafeInt(string s) => int.TryParse((s ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out int i) ? i : 0;
        public static long ValSafeInt64(string s) => long.TryParse((s ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out long l) ? l : 0;
        public static double ValSafeDouble(this string s) => double.TryParse((s ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : 0;
        public static string EncodeTo64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        public static string DecodeFrom64(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));
        public static string JustFName(string path) => path == null ? "" : path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        public static string Ident() => Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
        public static string CleanRep(string fileName) => string.Concat(fileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' ? '_' : c));
        public static bool IsPathForSqlFileView(string path) => path.StartsWith("<");
        /// <summary>
        /// Gives an empty builder whatever the path, so no directory query text is produced here.
        /// </summary>
        public static StringBuilder ReqSqlForDirectories(string path) => new StringBuilder();

        public static string Iif_langue(char langue, string e, string n, string f) => Iif_langue(langue, e, e, n, f);
        public static string Iif_langue(char langue, string d, string e, string n, string f) =>
            langue == 'D' ? d : langue == 'N' ? n : langue == 'F' ? f : e;

        public static string Iif_langue(char langue, IifLangueEnum text) => text == IifLangueEnum.WontFindKey
            ? Iif_langue(langue, "Schlüssel nicht gefunden!", "Key not found!", "Sleutel niet gevonden!", "Clé introuvable !")
            : Iif_langue(langue, "Dieses Objekt existiert nicht!", "This object does not exist!", "Dit object bestaat niet!", "Cet objet n'existe pas !");
        #endregion

        #region Assemblies
        public class AssemblySmartLoadedEventArgs : EventArgs
        {
            public string AssemblySqlFullPath { get; set; }
            public bool WithPdb { get; set; }
        }
        public delegate void AssemblySmartLoadedEventHandler(AssemblySmartLoadedEventArgs e);
        public static event AssemblySmartLoadedEventHandler AssemblySmartLoaded;

        /// <summary>Loads the named assembly (a path, or a file of the main folder) from its bytes, with its pdb when one stands beside it.</summary>
        public static Assembly AssemblySmartLoad(string assembly)
        {
            string path = File.Exists(assembly) ? Path.GetFullPath(assembly) : Path.Combine(MercatorUi.Globals.MainDir ?? "", assembly);
            if (!File.Exists(path) && File.Exists(path + ".dll")) path += ".dll";
            string pdb = Path.ChangeExtension(path, ".pdb");
            bool withPdb = File.Exists(pdb);
            Assembly loaded = withPdb ? Assembly.Load(File.ReadAllBytes(path), File.ReadAllBytes(pdb)) : Assembly.Load(File.ReadAllBytes(path));
            AssemblySmartLoaded?.Invoke(new AssemblySmartLoadedEventArgs { AssemblySqlFullPath = path, WithPdb = withPdb });
            return loaded;
        }
        #endregion
    }
}
