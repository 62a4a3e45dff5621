/*
 * Wraps one SQLite file in a lazily opened connection with at most one active transaction, and
 * turns format-style SQL with {n} placeholders into either parameterised commands or literal SQL
 * text. Every execute method goes through CreateCommand, which opens the connection on first use
 * and attaches the current transaction, so every command between BeginTransaction and Commit or
 * Rollback joins it. Open hands back a scope that closes the connection only if that call opened
 * it and no transaction is pending; otherwise the owning manager closes it. The static constructor
 * registers the to_char SQL function before any instance opens a connection, and DBHelper adds
 * small conversion helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace DBAdapte
{
    public enum DBType
    {
        SQL = 0,
        SQLITE = 1,
    }

    /// <summary>
    /// SQLite 数据库适配器。连接在第一次使用时打开，由所属的 DBAdapterManager 关闭。
    /// 带参数执行时 SQL 中的 {n} 与 '{n}' 都绑定为参数 args[n]；GetSQL/Format 则把值写成 SQL 文本；
    /// 不带参数时 SQL 原样执行。
    /// </summary>
    public class DBAdapter
    {
        /// <summary>
        /// Group 1 matches the quoted form '{n}' and group 2 the bare {n}; only one of them
        /// succeeds per match, so concatenating both values yields the index. The quoted
        /// alternative is tried first so its quotes are consumed together with the braces.
        /// </summary>
        private static readonly Regex regPlace = new Regex(@"'\{(\d+)\}'|\{(\d+)\}", RegexOptions.Compiled);

        private string strFile;
        private SqliteConnection conn;
        private SqliteTransaction trans;

        static DBAdapter()
        {
            // Running in the static constructor guarantees registration precedes the first
            // connection any adapter opens.
            SqliteFunction.RegisterFunction(typeof(ToCharFunction));
        }

        internal DBAdapter(string strDBFile)
        {
            strFile = strDBFile;
        }

        private SqliteConnection GetConnection()
        {
            if (conn == null)
            {
                // Created and opened on the first command and then reused until Close; strFile is
                // the path the manager resolved against the application base directory.
                conn = new SqliteConnection("Data Source=" + strFile + ";Version=3");
                conn.Open();
            }
            return conn;
        }

        internal void Close()
        {
            // 未提交的事务随连接关闭而回滚
            trans = null;
            if (conn != null) conn.Dispose();
            conn = null;
        }

        /// <summary>
        /// 打开连接；本次打开的连接在 using 结束时关闭
        /// </summary>
        public IDisposable Open()
        {
            // Only the call that actually opens the connection gets a scope bound to this adapter;
            // nested Open calls get a scope whose Dispose does nothing, so they leave the outer
            // connection open.
            bool bOpened = conn == null;
            GetConnection();
            return new CloseScope(bOpened ? this : null);
        }

        private class CloseScope : IDisposable
        {
            private DBAdapter db;

            public CloseScope(DBAdapter adapter)
            {
                db = adapter;
            }

            public void Dispose()
            {
                // A pending transaction keeps the connection open past the scope, so the
                // transaction lives on until Commit, Rollback or the manager's Close.
                if (db != null && db.trans == null) db.Close();
            }
        }

        private SqliteCommand CreateCommand(string strSql, object[] args)
        {
            SqliteCommand cmd = GetConnection().CreateCommand();
            // The current transaction is attached even when it is null, so every command joins an
            // open BeginTransaction without callers passing it.
            cmd.Transaction = trans;
            // With no arguments the text runs unchanged, so braces written inside a literal stay
            // as they are.
            if (args != null && args.Length > 0)
            {
                // Both {2} and '{2}' become @p2: the quotes are dropped and the value is bound
                // instead, and a repeated index reuses the parameter already added. An index past
                // the end of args throws IndexOutOfRangeException.
                strSql = regPlace.Replace(strSql, m =>
                {
                    int n = int.Parse(m.Groups[1].Value + m.Groups[2].Value);
                    string strName = "@p" + n;
                    if (!cmd.Parameters.Contains(strName)) cmd.Parameters.AddWithValue(strName, ParamValue(args[n]));
                    return strName;
                });
            }
            cmd.CommandText = strSql;
            return cmd;
        }

        private static object ParamValue(object o)
        {
            // Null binds as SQL NULL, a DateTime as yyyy-MM-dd HH:mm:ss text that sorts
            // chronologically as a string, and an enum as its integer.
            if (o == null) return DBNull.Value;
            if (o is DateTime) return ValueText(o);
            if (o is Enum) return Convert.ToInt32(o);
            return o;
        }

        internal static string ValueText(object o)
        {
            // The invariant culture keeps number formatting independent of the server, so 1.5
            // stays 1.5 rather than 1,5.
            if (o is DateTime) return ((DateTime)o).ToString("yyyy-MM-dd HH:mm:ss");
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        private static string Literal(object o)
        {
            if (o == null || o == DBNull.Value) return "NULL";
            // Byte arrays become SQLite blob literals: the bytes 0x0A and 0xFF give X'0AFF'.
            if (o is byte[]) return "X'" + BitConverter.ToString((byte[])o).Replace("-", "") + "'";
            if (o is bool) return (bool)o ? "1" : "0";
            // Text-like values are quoted with embedded single quotes doubled, so it's becomes
            // 'it''s'; numbers and other types fall through unquoted.
            if (o is string || o is DateTime || o is char || o is Guid) return "'" + ValueText(o).Replace("'", "''") + "'";
            return ValueText(o);
        }

        /// <summary>
        /// 填充占位符并返回 SQL 文本：{n} 写成值的 SQL 字面量，'{n}' 写入值的原文
        /// </summary>
        public string GetSQL(string strFormat, params object[] args)
        {
            if (args == null || args.Length == 0) return strFormat;
            return regPlace.Replace(strFormat, m =>
            {
                object o = args[int.Parse(m.Groups[1].Value + m.Groups[2].Value)];
                // A bare {n} gets a full literal from Literal; the quoted form keeps its quotes
                // and inserts ValueText as is, with quotes not doubled and null as empty text.
                // With args 5 and "a", the text x={0} AND y='{1}' becomes x=5 AND y='a'.
                return m.Groups[1].Success ? "'" + ValueText(o) + "'" : Literal(o);
            });
        }

        public string Format(string strFormat, params object[] args)
        {
            return GetSQL(strFormat, args);
        }

        public string FormatDate(DateTime dt)
        {
            return Literal(dt);
        }

        public string GetProvider()
        {
            // Callers see the enum name SQLITE as text.
            return DBType.SQLITE.ToString();
        }

        public IDataReader ExecuteReader(string strSql, params object[] args)
        {
            return CreateCommand(strSql, args).ExecuteReader();
        }

        public int ExecuteCommand(string strSql, params object[] args)
        {
            using (SqliteCommand cmd = CreateCommand(strSql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public object GetSingleValue(string strSql, params object[] args)
        {
            using (SqliteCommand cmd = CreateCommand(strSql, args))
            {
                return cmd.ExecuteScalar();
            }
        }

        public DataSet ExecuteDataSet(string strSql, params object[] args)
        {
            DataSet ds = new DataSet();
            using (SqliteCommand cmd = CreateCommand(strSql, args))
            using (SqliteDataAdapter da = new SqliteDataAdapter(cmd))
            {
                da.Fill(ds);
            }
            return ds;
        }

        public List<T> GetValueList<T>(string strSql, Func<object, T> convert)
        {
            List<T> lst = new List<T>();
            // The SQL runs without arguments, so any placeholders stay unfilled; convert receives
            // column 0 of each row, which can be DBNull.
            using (IDataReader dr = ExecuteReader(strSql))
            {
                while (dr.Read()) lst.Add(convert(dr[0]));
            }
            return lst;
        }

        /// <summary>
        /// 分批执行已填充好的多条 SQL
        /// </summary>
        public void ExecuteHugeCommands(List<string> lstSql, int nBatch = 100)
        {
            // Statements are joined with semicolons and sent in groups of nBatch: 250 statements
            // with nBatch 100 run as three commands of 100, 100 and 50. nBatch must be positive
            // for the loop to advance.
            for (int i = 0; i < lstSql.Count; i += nBatch)
            {
                ExecuteCommand(string.Join(";\r\n", lstSql.Skip(i).Take(nBatch)));
            }
        }

        private int LastInsertID()
        {
            // last_insert_rowid reports the latest insert on this connection, which is why the
            // insert and this query must run on the same open connection.
            return Convert.ToInt32(GetSingleValue("SELECT last_insert_rowid()"));
        }

        /// <summary>
        /// 执行插入并返回新行的标识；失败时返回 null
        /// </summary>
        public object ExecuteCommandReturnID(string strSql, string strTable, params object[] args)
        {
            // Any failure, whether in the insert or in reading the id, returns null instead of
            // throwing.
            try
            {
                ExecuteCommand(strSql, args);
                return LastInsertID();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ExecuteInsertCommandGetID(string strSql)
        {
            ExecuteCommand(strSql);
            return LastInsertID();
        }

        /// <summary>
        /// 执行命令，成功返回 null，失败返回异常
        /// </summary>
        public Exception TryExecuteCommand(string strSql)
        {
            try
            {
                ExecuteCommand(strSql);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        public IDbTransaction BeginTransaction()
        {
            // There is one transaction per adapter: a second call returns the open one rather than
            // nesting a new one.
            if (trans == null) trans = GetConnection().BeginTransaction();
            return trans;
        }

        public void CommitTransaction()
        {
            if (trans == null) return;
            trans.Commit();
            // Clearing the field detaches later commands from the finished transaction and lets a
            // CloseScope close the connection again.
            trans = null;
        }

        public void RollbackTransaction()
        {
            if (trans == null) return;
            trans.Rollback();
            trans = null;
        }

        public void AddAuditLog(AuditLog alog)
        {
            // The ten placeholders match the ten columns in order; Time binds as text and the
            // three enums bind as integers through ParamValue.
            ExecuteCommand("INSERT INTO tbUserAuditLog (logtime,logusername,logusernum,logtype,logip,loglevel,logcontent,logextra,logresult,logexceptlevel) VALUES ({0},{1},{2},{3},{4},{5},{6},{7},{8},{9})",
                alog.Time, alog.UserName, alog.UserNum, alog.LogType, alog.ClientIP, alog.Level, alog.Content, alog.Extra, alog.Result, alog.ExceptLevel);
        }

        public void SaveAuditLog(AuditLog alog)
        {
            AddAuditLog(alog);
        }

        /// <summary>
        /// to_char(x)：把值转成文本
        /// </summary>
        [SqliteFunction(Name = "to_char", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class ToCharFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // NULL stays NULL; anything else goes through ValueText, so a date becomes
                // yyyy-MM-dd HH:mm:ss text and numbers use invariant formatting.
                return args[0] == null || args[0] == DBNull.Value ? (object)DBNull.Value : ValueText(args[0]);
            }
        }
    }

    public static class DBHelper
    {
        public static int GetIntFromDB(object value, int nDefault)
        {
            int n;
            // Null, DBNull (whose ToString is empty) and non-integer text all give nDefault: "12"
            // gives 12, "12.5" gives the default.
            if (value == null || !int.TryParse(value.ToString(), out n)) return nDefault;
            return n;
        }

        public static string Format(DBAdapter db, string strFormat, params object[] args)
        {
            return db.GetSQL(strFormat, args);
        }
    }
}
