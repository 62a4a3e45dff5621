/*
 * Two parts. TreeSource describes where a tree's rows come from: either an in-memory DataTable or
 * a database table or SQL statement, plus the names of the name, value, image, color and
 * self-relation columns. It can also run its query into a DataTable. NorviviaTreeControl is a user
 * control that holds a father and a son TreeSource, the column relating them, and display and
 * behaviour options. TreeSource's GetDataTable overloads get an adapter through GetDBAdapter and
 * build the select text from SQL or the table name plus Condition. They pass that text through
 * NorviviaScriptParser when a Document is set, then copy the reader's rows into a new DataTable.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using DBAdapte;
using FreeGrid;
using System.Xml.Serialization;
using System.Collections.Generic;


[Serializable]
public class TreeSource
{
    private DataTable dt = null;
    private string tbName = "";
    private string sql = "";
    private string nameCol = "";
    private string valueCol = "";
    private string selfRela = "";
    private string selfRelaCol = "";
    private string colorCol = "";
    private string condition = "";
    /// <summary>
    /// The default TreeConn is always created, so Conn is non-null unless a caller assigns null.
    /// </summary>
    private TreeConn conn = new TreeConn();

    private FreeGrid.NorviviaDocument doc = null;
    public FreeGrid.NorviviaDocument Document
    {
        set { doc = value; }
    }

    public enum dataType
    {
        DataBase,
        DataTable
    }

    /// <summary>
    /// Only the DataTable constructor changes this to DataTable. GetDataTable below always queries
    /// through an adapter; DataType and DataSource are only stored for callers to read.
    /// </summary>
    private dataType datatype = dataType.DataBase;
    /// <summary>
    /// Named connection node; when non-empty, GetDBAdapter passes it to the DB manager.
    /// </summary>
    private string node = "";
    public string Condition
    {
        get { return condition; }
        set { condition = value; }
    }
    public string Node
    {
        get { return node; }
        set { node = value; }
    }
    public dataType DataType
    {
        get { return datatype; }
        set { datatype = value; }
    }
    public TreeConn Conn
    {
        get { return conn; }
        set { conn = value; }
    }
    [Serializable]
    public class TreeConn
    {
        private string _ip = "127.0.0.1";
        private string _database = "";
        private DBType _provider = DBType.SQL;
        private string _username = "testtest";
        private string _password = "abc";

        public TreeConn()
        {
        }
        public TreeConn(string ip, string database, DBType provider, string username, string pwd)
        {
            _ip = ip;
            _database = database;
            _provider = provider;
            _username = username;
            _password = pwd;
        }

        public string Ip
        {
            get { return _ip; }
            set { _ip = value; }
        }

        public string Database
        {
            get { return _database; }
            set { _database = value; }
        }

        public DBType Provider
        {
            get { return _provider; }
            set { _provider = value; }
        }

        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Both overloads ask NorviviaGrid's current DB manager for an adapter, passing either an
        /// empty node name or the given one. The stored ip, database, provider and credentials are
        /// not used.
        /// </summary>
        public DBAdapter GetDBAdapter()
        {
            return NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);
        }
        public DBAdapter GetDBAdapter(string ConnNode)
        {
            return NorviviaGrid.GetCurrDBManager().GetDBAdapter(ConnNode);
        }
        /// <summary>
        /// Lower-cases and trims the name, maps "sqlserver" to "SQL", then parses it
        /// case-insensitively as DBType; " SqlServer " becomes DBType.SQL. An unknown name makes
        /// Enum.Parse throw.
        /// </summary>
        public DBType GetProvider(string p)
        {

            p = p.ToLower().Trim();
            if (p == "sqlserver") p = "SQL";
            return (DBType)Enum.Parse(typeof(DBType), p, true);
        }

        /// <summary>
        /// Builds a conn fragment with ip, db, pv, uid and pwd elements in that order, writing the
        /// provider by its enum name; values are inserted as they are.
        /// </summary>
        public string GetString()
        {
            string deststr = "<conn>";
            deststr += "<ip>" + _ip + "</ip>";
            deststr += "<db>" + _database + "</db>";
            deststr += "<pv>" + _provider.ToString() + "</pv>";
            deststr += "<uid>" + _username + "</uid>";
            deststr += "<pwd>" + _password + "</pwd></conn>";
            return deststr;
        }

    }

    public TreeSource()
    {
    }
    public TreeSource(DataTable data, string NameCol, string ValueCol)
    {
        dt = data;
        nameCol = NameCol;
        valueCol = ValueCol;

        datatype = dataType.DataTable;
    }

    public TreeSource(string TableName, string NameCol, string ValueCol)
    {
        tbName = TableName;
        nameCol = NameCol;
        valueCol = ValueCol;
    }
    /// <summary>
    /// SelfRela and SelfRelaCol are only stored here; the queries in this class do not use them.
    /// </summary>
    public TreeSource(string TableName, string NameCol, string ValueCol,string SelfRela,string SelfRelaCol)
    {
        tbName = TableName;
        nameCol = NameCol;
        valueCol = ValueCol;
        selfRela = SelfRela;
        selfRelaCol = SelfRelaCol;
    }

    public DataTable DataSource
    {
        get { return dt; }
        set { dt = value; }
    }
    public string NameCol
    {
        get { return nameCol; }
        set { nameCol = value; }
    }

    public string ValueCol
    {
        get { return valueCol; }
        set { valueCol = value; }
    }

    private string sImage = "";

    public string ImageCol
    {
        get { return sImage; }
        set { sImage = value; }
    }


    public string ColorCol
    {
        get { return colorCol; }
        set { colorCol = value; }
    }


    public string SelfRelaCol
    {
        get { return selfRelaCol; }
        set { selfRelaCol = value; }
    }


    public string SelfRela
    {
        get { return selfRela; }
        set { selfRela = value; }
    }

    public string TblName
    {
        get { return tbName; }
        set { tbName = value; }
    }

    public string SQL
    {
        get { return sql; }
        set { sql = value; }
    }

    /// <summary>
    /// Any failure while getting an adapter is replaced by a new exception with a fixed message,
    /// and the original is not attached as the inner exception.
    /// </summary>
    public DBAdapter GetDBAdapter()
    {
        try
        {
            if (node != "")
            {
                return conn.GetDBAdapter(node);
            }
            return conn.GetDBAdapter();
        }
        catch
        {
            throw new Exception("连接数据库失败");
        }
    }

    public DataTable GetDataTable()
    {
        DBAdapter db = GetDBAdapter();
        // Tables[0] always exists because GetDataSet(db, sql) adds exactly one table, even when
        // there are no rows.
        return GetDataSet(db).Tables[0];
    }

    public DataTable GetDataTable(string col, string param)
    {
        DBAdapter db = GetDBAdapter();
        return GetDataSet(db, col, param).Tables[0];
    }

    /// <summary>
    /// A set SQL takes priority over the table name. Whatever NorviviaGrid.GetSQLStatement returns
    /// is placed directly after "from".
    /// </summary>
    private string GetRealTable()
    {
        if (!String.IsNullOrEmpty(SQL))
            return NorviviaGrid.GetSQLStatement(SQL);
        else
            return tbName;
    }

    private DataSet GetDataSet(DBAdapter db)
    {
        string strSql = "select * from " + GetRealTable();
        if (condition != "")
        {
            // The "1=1 and" prefix lets the condition be appended as a plain term; with table T
            // and condition "a=1" the text is "select * from T where 1=1 and a=1".
            strSql += " where 1=1 and " + condition;
        }
        // Parsing happens after the condition is appended, so the condition text is parsed too.
        if (doc != null)
            strSql = NorviviaScriptParser.ParseSQL(db, doc, strSql);
        return GetDataSet(db, strSql);
    }

    private DataSet GetDataSet(DBAdapter db, string col, string param)
    {
        // The format keeps a literal "{0}" for db.GetSQL to fill with param; with table T and col
        // "id", GetSQL receives "select * from T where id = {0}".
        string strSql = db.GetSQL(string.Format("select * from {0} where {1} = {2}", GetRealTable(), col, "{0}"), param);
        if (condition != "")
        {
            strSql += " and " + condition;
        }
        if (doc != null)
            strSql = NorviviaScriptParser.ParseSQL(db, doc, strSql);
        return GetDataSet(db, strSql);
    }
    /// <summary>
    /// All rows are read into lists inside the using block, so the reader is disposed before the
    /// DataTable is built.
    /// </summary>
    private DataSet GetDataSet(DBAdapter db, string strSql)
    {
        List<string> cols = new List<string>();
        List<List<object>> rows = new List<List<object>>();
        DataSet ds;
        using (IDataReader reader = db.ExecuteReader(strSql))
        {
            //获得列名
            for (int i = 0; i < reader.FieldCount; i++)
                cols.Add(reader.GetName(i));
            //获得数据
            while (reader.Read())
            {
                List<object> row = new List<object>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row.Add(reader[i]);
                }
                rows.Add(row);
            }
        }
        ds = new DataSet();
        DataTable dt = new DataTable();
        // Columns are added without a type, so they are string columns and values are converted as
        // rows are added. Two result columns with the same name would make Columns.Add throw.
        cols.ForEach(delegate(string k) { dt.Columns.Add(k); });
        rows.ForEach(delegate(List<object> l) { dt.Rows.Add(l.ToArray()); });
        ds.Tables.Add(dt);
        return ds;
    }

}


/// <summary>
/// NorviviaTreeControl 的摘要说明
/// </summary>
public class NorviviaTreeControl : NorviviaUserControl
{
    protected string _showTopFold = "";

    /// <summary>
    /// 1左键单击2双击3右键
    /// </summary>
    protected int _clickMode = 1;

    /// <summary>
    /// Father and son sources each start as an empty TreeSource, so FSource and SSource are
    /// non-null until assigned otherwise.
    /// </summary>
    protected TreeSource _fdt = new TreeSource();
    protected TreeSource _sdt = new TreeSource();

    public DataTable FatherTable = null;
    public DataTable SonTable = null;



    public bool bAllowLoad = true;

    protected string _rela = "";
    protected string defaultnode = "";
    public String funcName = "";
    public String strEvent ="";

    public GroupFunc GroupFuncs;

    public string ShowTopFold
    {
        get { return _showTopFold; }
        set { _showTopFold = value; }
    }

    public int ClickMode
    {
        get { return _clickMode; }
        set { _clickMode = value; }
    }

    public TreeSource FSource
    {
        get { return _fdt; }
        set { _fdt = value; }
    }

    public TreeSource SSource
    {
        get { return _sdt; }
        set { _sdt = value; }
    }

    public string RelaColName
    {
        get { return _rela; }
        set { _rela = value; }
    }

    public string DefaultNode
    {
        set { defaultnode = value; }
    }

    protected int _style = 1;

    public int Style
    {
        get { return _style; }
        set { _style = value; }
    }

    protected bool _autoExpand = false;

    public bool AutoExpand
    {
        get { return _autoExpand; }
        set { _autoExpand = value; }
    }

    /// <summary>
    /// Stored as the lowercase text "true" or "false"; the setter turns true into "True" and then
    /// "true", and the getter parses it back with Convert.ToBoolean.
    /// </summary>
    protected string _showCheckBox = "false";

    public bool ShowCheckBox
    {
        get { return Convert.ToBoolean(_showCheckBox); }
        set { _showCheckBox = value.ToString().ToLower(); }
    }

    /// <summary>
    /// 1 means multiple selection and 0 single; CanSelectMult maps a bool onto these two values.
    /// </summary>
    protected int _selectMode = 0;
    protected string strSelectMode = "";
    public bool CanSelectMult
    {
        get { return _selectMode == 1; }
        set { _selectMode = value ? 1 : 0; }
    }

    protected bool _canSelFolder = true;

    public bool CanSelFolder
    {
        get { return _canSelFolder; }
        set { _canSelFolder = value; }
    }

    protected String strAnimate = "";
    protected bool _animate = true;

    public bool Animate
    {
        get { return _animate; }
        set { _animate = value; }
    }

    protected string _groupCol = "";

    public string GroupCol
    {
        get { return _groupCol; }
        set { _groupCol = value; }
    }

    protected string _groupIcon = "";

    public string GroupIcon
    {
        get { return _groupIcon; }
        set { _groupIcon = value; }
    }

    protected bool _needModify = false;

    public bool NeedModify
    {
        get { return _needModify; }
        set { _needModify = value; }
    }
    protected bool _needSearch = false;
    public bool NeedSearch
    {
        get { return _needSearch; }
        set { _needSearch = value; }
    }

    protected bool _lazyLoad = false;

    public bool LazyLoad
    {
        get { return _lazyLoad; }
        set { _lazyLoad = value; }
    }

    protected string _folderUrl = "";

    public string FolderUrl
    {
        get { return _folderUrl; }
        set { _folderUrl = value; }
    }

    protected string _fileUrl = "";

    public string FileUrl
    {
        get { return _fileUrl; }
        set { _fileUrl = value; }
    }

    protected string _frameId = "";

    public string FrameId
    {
        get { return _frameId; }
        set { _frameId = value; }
    }

    protected string addfunction = "";
    public string AddFunction
    {
        get { return addfunction; }
        set { addfunction = value; }
    }

    protected string addpfunction = "";
    public string AddPFunction
    {
        get { return addpfunction; }
        set { addpfunction = value; }
    }
    /// <summary>
    /// Maps a value to a group label; GroupFuncs holds one, and GetNameGroup matches this
    /// signature.
    /// </summary>
    public delegate string GroupFunc(object o);

    

    /// <summary>
    /// 创建的配置文件的Tree.config的初始化节点
    /// </summary>
    /// <param name="TreeNode"></param>
    public virtual void LoadFromXml(XmlNode TreeNode)
    {
    }

    public override void SetData(object o)
    {
    }

    public override object GetData()
    {
        return null;
    }
    #region DoLoad & DoSave

    public override object DoLoad(NorviviaDocument doc)
    {
        return null;
    }

    public override void DoSave(NorviviaDocument doc)
    {
    }

    #endregion

    /// <summary>
    /// Returns "测试" when the value's text contains that substring, otherwise "其他"; "测试A" gives
    /// "测试". The argument must be non-null because ToString is called on it.
    /// </summary>
    public string GetNameGroup(object o)
    {
        if (o.ToString().IndexOf("测试")>=0)
        {
            return "测试";
        }
        return "其他";
    }
}
