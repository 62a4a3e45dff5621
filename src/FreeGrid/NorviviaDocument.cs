/*
 * Holds one parsed template. LoadFile reads the XML: data nodes become sources, tables and
 * condition columns, script nodes become ScriptBlock, and the remaining element becomes the main
 * control tree. Request-initial values live in dictInit, keyed by condition column id. The data
 * node seeds them, the query string fills them on the displaying page, dictArgs sets them last,
 * and every table's SQL reads them. After GenerateColumns binds controls to result columns,
 * LoadRecord, Save and Delete loop over the tables of each source in definition order. CreateWeb
 * builds the page controls and emits the client script.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Xml;

using DBAdapte;

namespace FreeGrid
{
    /// <summary>
    /// 一个模板文档：主控件、数据源/表/列、请求初始值、数据关系和页面脚本
    /// </summary>
    public class NorviviaDocument : IDisposable
    {
        /// <summary>
        /// Shared by all documents, so built-in tags and registered controls are set up once per
        /// application domain.
        /// </summary>
        private static bool bLibRegistered = false;

        private string strId;
        private Page page = null;
        private NorviviaControl ctrlMain = null;
        private List<NorviviaDataSource> lstSources = new List<NorviviaDataSource>();
        private List<Dictionary<string, string>> lstRelation = new List<Dictionary<string, string>>();
        /// <summary>
        /// Keys are condition column ids; a null value means no value was given.
        /// </summary>
        private Dictionary<string, string> dictInit = new Dictionary<string, string>();

        internal bool IsDesign = false;

        /// <summary>
        /// The concatenated text of the script nodes, run through Parse before output.
        /// </summary>
        public string ScriptBlock { get; set; } = "";

        public NorviviaDocument(string id)
        {
            strId = id;
        }

        public string ID
        {
            get { return strId; }
        }

        public void SetPage(Page p)
        {
            page = p;
        }

        public Page GetPage()
        {
            return page;
        }

        public NorviviaControl GetMainControl()
        {
            return ctrlMain;
        }

        #region 装载
        /// <summary>
        /// 第一次装载模板前注册内置标签和tbCtrlInfo里的控件
        /// </summary>
        private static void RegisterLib()
        {
            if (bLibRegistered)
                return;
            NorviviaGridEx.RegisterAllLib(false);
            bLibRegistered = true;
        }

        /// <summary>
        /// strFile为模板文件路径或模板XML文本；bDesign设计状态；bReadOnly时所有控件不可编辑；dictArgs为请求初始值
        /// </summary>
        public void LoadFile(string strFile, bool bDesign, bool bReadOnly, Dictionary<string, string> dictArgs = null)
        {
            RegisterLib();

            XmlDocument xd = new XmlDocument();
            // With no resolver, DTDs and entities referenced by the XML are not fetched.
            xd.XmlResolver = null;
            // Text whose first non-blank character is "<" is taken as XML; anything else is taken
            // as a file path.
            if (strFile.TrimStart().StartsWith("<"))
                xd.LoadXml(strFile);
            else
                xd.Load(strFile);

            IsDesign = bDesign;
            // State is reset so the same document can load another template.
            ctrlMain = null;
            lstSources.Clear();
            lstRelation.Clear();
            dictInit.Clear();
            ScriptBlock = "";

            foreach (XmlNode nd in xd.DocumentElement.ChildNodes)
            {
                if (nd.NodeType != XmlNodeType.Element)
                    continue;
                if (nd.Name == "data")
                {
                    ParseDataDefine(nd);
                    // 显示页面的请求初始值在解析控件之前取得：母版页解析时替换 init@
                    if (page != null && page == HttpContext.Current.Handler)
                        InitFromRequest();
                }
                else if (nd.Name == "script")
                    ScriptBlock += nd.InnerText;
                else
                {
                    // Each such element replaces ctrlMain, so only the last one remains the main
                    // control.
                    ctrlMain = NorviviaControl.Create(nd.Name);
                    ctrlMain.Document = this;
                    ctrlMain.Parse(nd);
                }
            }

            // This runs after parsing, so it overrides Editable on every control.
            if (bReadOnly)
                ctrlMain.DoSomething(c => c.Editable = false, c => true);
            // Explicit arguments come last and win over query-string values; keys not defined by a
            // w node are added too.
            if (dictArgs != null)
                foreach (KeyValuePair<string, string> kv in dictArgs)
                    SetRequestInit(kv.Key, kv.Value);
        }

        /// <summary>
        /// data节点：tb表（db数据源，w条件列id/col），rel数据关系
        /// </summary>
        private void ParseDataDefine(XmlNode nd)
        {
            foreach (XmlNode n in nd.ChildNodes)
            {
                if (n.Name == "tb")
                {
                    // A tb with the same db and name as an earlier one extends that table instead
                    // of creating another.
                    NorviviaDBTable t = GetTable(XmlUsing.XMLHelper.GetAttribute(n, "db"), XmlUsing.XMLHelper.GetAttribute(n, "name"));
                    foreach (XmlNode w in n.ChildNodes)
                    {
                        if (w.Name != "w")
                            continue;
                        NorviviaDBColumn col = new NorviviaDBColumn();
                        col.Id = XmlUsing.XMLHelper.GetAttribute(w, "id");
                        col.Name = XmlUsing.XMLHelper.GetAttribute(w, "col");
                        col.Type = NorviviaDBColType.Where;
                        // Order matters: the first w added becomes the table's key.
                        t.lstWhere.Add(col);
                        // Seeding the id with null tells InitFromRequest which query parameters to
                        // read. It also clears a value an earlier tb set for the same id.
                        dictInit[col.Id] = null;
                    }
                }
                else if (n.Name == "rel")
                {
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    foreach (XmlAttribute a in n.Attributes)
                        dict[a.Name] = a.Value;
                    lstRelation.Add(dict);
                }
            }
        }

        /// <summary>
        /// 按数据源名和表名取表，没有则新建；表名为空时取该数据源的第一个表
        /// </summary>
        private NorviviaDBTable GetTable(string strDB, string strTable)
        {
            // A source is created on first reference, including one with an empty name.
            NorviviaDataSource ds = lstSources.FirstOrDefault(s => s.Name == strDB);
            if (ds == null)
            {
                ds = new NorviviaDataSource();
                ds.Name = strDB;
                lstSources.Add(ds);
            }
            // An empty table name means the first table of the source, so controls with no tb bind
            // there. This throws when the source has no table yet, because no name is available to
            // create one.
            NorviviaDBTable t = strTable == "" ? ds.Tables.FirstOrDefault() : ds.Tables.FirstOrDefault(x => x.Name == strTable);
            if (t == null)
            {
                if (strTable == "")
                    throw new Exception("模板没有定义数据表");
                t = new NorviviaDBTable();
                t.Name = strTable;
                t.doc = this;
                ds.Tables.Add(t);
            }
            return t;
        }

        /// <summary>
        /// 为root下有绑定列的控件生成结果列
        /// </summary>
        public void GenerateColumns(NorviviaControl root)
        {
            // Clearing first lets this run again after the control tree changes without
            // duplicating columns.
            foreach (NorviviaDataSource ds in lstSources)
                foreach (NorviviaDBTable t in ds.Tables)
                    t.lstResult.Clear();

            root.DoSomething(c =>
            {
                NorviviaDataUnit u = (NorviviaDataUnit)c;
                NorviviaDBColumn col = new NorviviaDBColumn();
                // The control id becomes both the column id and the SELECT alias.
                col.Id = u.Id;
                col.Name = u.strCol;
                col.Data = u;
                col.IsNeedEncrypt = u.bEncrypt;
                col.IsNeedSave = u.bSave;
                // Tables are found through GetTable, so a tb naming a table missing from the data
                // node creates it with no condition columns.
                GetTable(u.strDB, u.strTable).lstResult.Add(col);
                u.DBColumn = col;
            }, c => c is NorviviaDataUnit && ((NorviviaDataUnit)c).strCol != "");
        }
        #endregion

        #region 数据
        public List<NorviviaDataSource> GetDataSources()
        {
            return lstSources;
        }

        public DBAdapter GetDBAdapter(string name)
        {
            // A null name is requested as the empty name.
            return NorviviaGrid.GetCurrDBManager().GetDBAdapter(name ?? "");
        }

        public List<Dictionary<string, string>> GetDataRelation()
        {
            return lstRelation;
        }

        /// <summary>
        /// 每个有条件列的表一项，col为主键列名
        /// </summary>
        public List<Dictionary<string, string>> GetDataKey()
        {
            List<Dictionary<string, string>> lst = new List<Dictionary<string, string>>();
            foreach (NorviviaDataSource ds in lstSources)
                foreach (NorviviaDBTable t in ds.Tables)
                    if (t.lstWhere.Count > 0)
                        lst.Add(new Dictionary<string, string> { { "col", t.lstWhere[0].Name } });
            return lst;
        }

        public void SetRequestInit(string id, object value)
        {
            dictInit[id] = value == null ? null : value.ToString();
        }

        public Dictionary<string, string> GetRequestInit()
        {
            return dictInit;
        }

        /// <summary>
        /// 主数据源主表的主键名，没有时为""
        /// </summary>
        public string GetMainRequestID()
        {
            // Only the first table of the first source counts as the main table.
            if (lstSources.Count == 0 || lstSources[0].Tables.Count == 0 || lstSources[0].Tables[0].lstWhere.Count == 0)
                return "";
            return lstSources[0].Tables[0].lstWhere[0].Id;
        }

        /// <summary>
        /// 请求初始值取自地址参数
        /// </summary>
        internal void InitFromRequest()
        {
            // Keys are copied first so that values can be assigned while looping. Only keys
            // already in dictInit are read, and a missing parameter leaves the current value.
            foreach (string strKey in dictInit.Keys.ToList())
            {
                string strValue = page.Request.QueryString[strKey];
                if (strValue != null)
                    dictInit[strKey] = strValue;
            }
        }

        /// <summary>
        /// 读出请求初始值指定的记录；dr不为空时直接用它
        /// </summary>
        internal void LoadRecord(IDataRecord dr, NorviviaControl skip)
        {
            // Each table reads through the adapter of its own source; when dr is set, every table
            // gets the same row.
            foreach (NorviviaDataSource ds in lstSources)
                foreach (NorviviaDBTable t in ds.Tables)
                    t.LoadRecord(GetDBAdapter(ds.Name), dr, skip);
        }

        /// <summary>
        /// 保存前先让控件准备（bReadySave），再按绑定列保存各表，最后各控件自己保存
        /// </summary>
        public void Save(bool bReadySave = true)
        {
            // Controls get a chance to prepare their values before the columns are read.
            if (bReadySave)
                ctrlMain.DoSomething(c => c.DoDocumentReadySave(this), c => true);
            // Tables are saved in definition order, so an id written back by an earlier insert is
            // visible to later tables that use it.
            foreach (NorviviaDataSource ds in lstSources)
                foreach (NorviviaDBTable t in ds.Tables)
                    t.Save(GetDBAdapter(ds.Name));
            // Control saves run after all tables, when new keys are already in the request-initial
            // values.
            ctrlMain.DoSomething(c => c.DoSave(this), c => true);
        }

        /// <summary>
        /// 按主键删除；bAllTables为false时只删主表
        /// </summary>
        public void Delete(bool bAllTables = true)
        {
            foreach (NorviviaDataSource ds in lstSources)
            {
                foreach (NorviviaDBTable t in ds.Tables)
                {
                    // The table itself skips the delete when it has no key value.
                    t.Delete(GetDBAdapter(ds.Name));
                    // Returning after the first table ends both loops, so only the first table of
                    // the first source is deleted.
                    if (!bAllTables)
                        return;
                }
            }
        }
        #endregion

        #region 显示
        public string Parse(string script)
        {
            return NorviviaScriptParser.Parse(this, script);
        }

        /// <summary>
        /// 建网页控件树，DoLoad、DoDocumentReadyLoad后加入容器，再DoDocumentLoadFinish，最后输出客户端脚本
        /// </summary>
        internal void CreateWeb(Control container)
        {
            // Web controls exist before DoLoad runs. The root is added to the container only after
            // both load passes, and DoDocumentLoadFinish runs once it is in the page.
            Control root = ctrlMain.CreateWeb(page);
            ctrlMain.DoSomething(c => c.DoLoad(this), c => true);
            ctrlMain.DoSomething(c => c.DoDocumentReadyLoad(this), c => true);
            if (root != null)
                container.Controls.Add(root);
            ctrlMain.DoSomething(c => c.DoDocumentLoadFinish(this), c => true);

            List<string> lstJson = new List<string>();
            StringBuilder sbShow = new StringBuilder();
            ctrlMain.DoSomething(c =>
            {
                // Only controls with an id are sent to the client factory, but every control may
                // add show script.
                if (c.Id != "")
                {
                    string strJson = c.GetJSON(false);
                    if (!string.IsNullOrEmpty(strJson))
                        lstJson.Add(strJson);
                }
                sbShow.Append(c.GetShowScript());
            }, c => true);

            // The script creates the client objects first, then runs the show scripts, then runs
            // the template's own script with $Y references mapped to client ids.
            string strScript = "g_norviviaFactory.Create([" + string.Join(",", lstJson) + "]);" + sbShow + Parse(ScriptBlock);
            // The key includes the document id, so two documents on one page each register their
            // script, while a repeat call for the same document adds nothing.
            page.ClientScript.RegisterStartupScript(page.GetType(), "norvivia_" + strId, strScript, true);
        }
        #endregion

        /// <summary>
        /// 文档不持有自己的资源（适配器属于请求的管理器），可重复调用，调用后仍可使用
        /// </summary>
        public void Dispose()
        {
        }
    }
}
