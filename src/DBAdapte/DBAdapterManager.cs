/*
 * Keeps one DBAdapter per database file for the current request, or for the current thread when
 * there is no request, and closes them all on Dispose. Managers form a stack: CreateCurrent makes
 * a new one current and remembers the previous, and Dispose switches back to it, so an inner
 * scope's connections close without touching the outer scope's. GetDBAdapter maps a name to a file
 * through bin/ConnCfg.xml on each call and reuses the adapter cached for that path. At the end of
 * each request the module commits pending transactions and disposes every manager that is still
 * current, innermost first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;

namespace DBAdapte
{
    /// <summary>
    /// 一次请求（或一段 using）内的数据库适配器集合。同一个库文件只有一个适配器（一个连接、一个事务）。
    /// 库节点在 bin/ConnCfg.xml：&lt;DB name="节点名" file="库文件（相对站点根目录）"/&gt;，name 为空是默认库。
    /// </summary>
    public class DBAdapterManager : IDisposable
    {
        private const string ItemKey = "DBAdapte.DBAdapterManager";

        /// <summary>
        /// Used only when there is no HttpContext; during a request the manager lives in
        /// HttpContext.Items and so follows the request rather than the thread.
        /// </summary>
        [ThreadStatic]
        private static DBAdapterManager threadManager;

        private Dictionary<string, DBAdapter> dictAdapter = new Dictionary<string, DBAdapter>();
        private DBAdapterManager prevManager;

        /// <summary>
        /// 当前的管理器：有请求时存于请求，否则存于线程
        /// </summary>
        internal static DBAdapterManager Current
        {
            get
            {
                HttpContext ctx = HttpContext.Current;
                return ctx != null ? ctx.Items[ItemKey] as DBAdapterManager : threadManager;
            }
            set
            {
                HttpContext ctx = HttpContext.Current;
                if (ctx != null) ctx.Items[ItemKey] = value;
                else threadManager = value;
            }
        }

        /// <summary>
        /// 新建管理器并设为当前，释放时恢复之前的管理器
        /// </summary>
        internal static DBAdapterManager CreateCurrent()
        {
            DBAdapterManager m = new DBAdapterManager();
            m.prevManager = Current;
            Current = m;
            return m;
        }

        public DBAdapter GetDBAdapter(string strName)
        {
            // Null means the empty name, which selects the default node. The cache is keyed by the
            // resolved path, so two names for the same file share one adapter, connection and
            // transaction.
            string strFile = GetDBFile(strName ?? string.Empty);
            DBAdapter db;
            if (!dictAdapter.TryGetValue(strFile, out db))
            {
                db = new DBAdapter(strFile);
                dictAdapter[strFile] = db;
            }
            return db;
        }

        private static string GetDBFile(string strName)
        {
            string strBase = AppDomain.CurrentDomain.BaseDirectory;
            XmlDocument doc = new XmlDocument();
            // The configuration is re-read on every lookup, so edits take effect without a
            // restart; a name with no node throws instead of returning null.
            doc.Load(Path.Combine(strBase, "bin/ConnCfg.xml"));
            foreach (XmlElement nd in doc.SelectNodes("ROOT/DB"))
            {
                // The first node whose name matches wins. Its file attribute is combined with the
                // base directory, and under Path.Combine an absolute path there replaces the base.
                if (nd.GetAttribute("name") == strName) return Path.Combine(strBase, nd.GetAttribute("file"));
            }
            throw new Exception("ConnCfg.xml 中没有数据库节点：" + strName);
        }

        /// <summary>
        /// 提交各适配器上未结束的事务，没有事务时什么也不做
        /// </summary>
        public void CommitTransaction()
        {
            foreach (DBAdapter db in dictAdapter.Values) db.CommitTransaction();
        }

        public void Dispose()
        {
            foreach (DBAdapter db in dictAdapter.Values) db.Close();
            dictAdapter.Clear();
            // The previous manager is restored only while this one is still current, so disposing
            // out of order does not unwind another scope.
            if (Current == this) Current = prevManager;
        }
    }

    /// <summary>
    /// 请求结束时提交并释放请求中仍为当前的管理器（Web.config 的 httpModules 中注册）
    /// </summary>
    public class DBManagerModule : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            app.BeginRequest += (sender, e) =>
            {
                // Origin 不是本站（请求地址的协议、主机与端口）的请求做跨域检查
                HttpContext ctx = ((HttpApplication)sender).Context;
                string strOrigin = ctx.Request.Headers["Origin"];
                // The Origin header is compared, ignoring case, with the request's scheme, host
                // and port; only an origin that differs goes to the cross-origin check.
                if (strOrigin != null && !string.Equals(strOrigin, ctx.Request.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                    NorviviaWebUI.CheckAcrossOrigin(ctx.Request, ctx.Response);
            };
            app.EndRequest += (sender, e) =>
            {
                DBAdapterManager m;
                // Each Dispose makes the previous manager current, so the loop walks the stack
                // down until Current is null. Commit comes before Dispose because closing a
                // connection rolls back its open transaction.
                while ((m = DBAdapterManager.Current) != null)
                {
                    m.CommitTransaction();
                    m.Dispose();
                }
            };
        }

        public void Dispose()
        {
        }
    }
}
