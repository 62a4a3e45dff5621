/*
 * Search user control whose settings are loaded from an XML string: target element ID, click
 * handler, connection details, select statement, where-clause mappings, keyword fields and a list
 * of SearchCondition entries. Each setting property carries a Description attribute. The attribute
 * on ArrConditions is built from SearchCondition's own described properties, giving a nested array
 * of labels, input kinds and names. LoadFromXml sets any property whose name matches a child of
 * the root element, then parses a Conditions element into SearchCondition objects the same way.
 * GetSaveType reports MultReocrd, and the data and document-ready overrides do nothing here.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using Linger.Common;
using FreeGrid;
using DBAdapte;

/// <summary>
/// SearchControl 的摘要说明
/// </summary>
public class SearchControl:NorviviaUserControl
{
    protected string strTableID = "";
    protected string strOnclick = "";

    /// <summary>
    /// One search field; LoadFromXml fills its properties by matching element names, and any
    /// missing element leaves its property as "".
    /// </summary>
    public class SearchCondition
    {
        private string conditionName = "";
        private string conditionType = "";
        private string conditionId = "";
        private string conditionSourceType = "";
        private string conditionSourceNode = "";
        private string conditionSourceContent = "";
        public SearchCondition()
        {
        }
        [Description("条件名称")]
        public string ConditionName
        {
            get { return conditionName; }
            set { conditionName = value; }
        }

        [Description("条件控件类型","text:text,select:select,datetime:datetime")]
        public string ConditionType
        {
            get { return conditionType; }
            set { conditionType = value; }
        }
        [Description("条件控件ID")]
        public string ConditionId
        {
            get { return conditionId; }
            set { conditionId = value; }
        }
        [Description("数据源类型(list/sql)/时间控件格式*")]
        public string ConditionSourceType
        {
            get { return conditionSourceType; }
            set { conditionSourceType = value; }
        }

        [Description("数据节点/时间格式*")]
        public string ConditionSourceNode
        {
            get { return conditionSourceNode; }
            set { conditionSourceNode = value; }
        }
        [Description("数据源内容*")]
        public string ConditionSourceContent {
            get { return conditionSourceContent; }
            set { conditionSourceContent = value; }
        }
    }

    [Description("控件ID")]
    public string TableID
    {
        get { return strTableID; }
        set { strTableID = value; }
    }
    [Description("onclick：在用户用鼠标左键单击对象时触发")]
    public string Onclick
    {
        get { return strOnclick; }
        set { strOnclick = value; }
    }

    private string connNode = "";
    /// <summary>
    /// The option string ":不使用节点" yields [['','不使用节点']], an entry with an empty value.
    /// </summary>
    [Description("使用连接节点", ":不使用节点")]
    public string ConnbNode
    {
        get { return connNode; }
        set { connNode = value; }
    }
    private string connBase = "";
    [Description("数据源所在数据库")]
    public string ConncBase
    {
        get { return connBase; }
        set { connBase = value; }
    }

    private string connIp = "127.0.0.1";
    [Description("连接IP/服务名")]
    public string ConneIp {
        get { return connIp; }
        set { connIp = value; }
    }

    private string connProvider = "SQL";
    /// <summary>
    /// The option list is generated from DBType's members as number and name pairs.
    /// </summary>
    [Description("连接类型",typeof(DBType))]
    public string ConnfProvider
    {
        get { return connProvider; }
        set { connProvider = value; }
    }
    private string connUsername = "testtest";
    [Description("连接用户名")]
    public string ConngUsername {
        get { return connUsername; }
        set { connUsername = value; }
    }

    private string connPwd = "abc";
    [Description("连接密码")]
    public string ConnhPwd
    {
        get { return connPwd; }
        set { connPwd = value; }
    }

    private string tableSql = "";
    [Description("Select语句")]
    public string ConniDataSql
    {
        get { return tableSql; }
        set { tableSql = value; }
    }

    protected string[] connColumn = null;
    [Description("where条件(字段名:控件ID:连接类型)")]
    public string ConnjColumn
    {
        get { return connColumn == null ? "" : string.Join(",", connColumn); }
        // An empty string stores null and reads back as "". Other values are split only on commas,
        // so "a:b:c,d:e:f" becomes two entries.
        set { connColumn = (value == "" ? null : (value.Split(','))); }
    }

    private string connKey = "";
    [Description("关键字查询涉及字段")]
    public string ConnkKey
    {
        get { return connKey; }
        set { connKey = value; }
    }

    
    protected List<SearchCondition> arrConditions = new List<SearchCondition>();
    /// <summary>
    /// There is no setter; LoadFromXml appends parsed conditions to the existing list, so a second
    /// load adds them again.
    /// </summary>
    [Description(typeof(SearchCondition))]
    public List<SearchCondition> ArrConditions
    {
        get { return arrConditions; }
    }

    public void LoadFromXml(string strXml)
    {
        XmlDocument xml = new XmlDocument();
        xml.LoadXml(strXml);
        

        XmlNode root = xml.DocumentElement;
        foreach (XmlNode nd in root.ChildNodes)
        {
            // Property lookup is by exact element name. For a match, the element's text is
            // converted with Convert.ChangeType to the property type; <TableID>t1</TableID> sets
            // TableID to "t1". Elements with no matching property are ignored unless they are
            // named Conditions.
            Type t = this.GetType();
            if (t.GetProperty(nd.Name) != null)
            {
                t.GetProperty(nd.Name).SetValue(this, Convert.ChangeType(nd.InnerText, t.GetProperty(nd.Name).PropertyType), null);    
            }

            if (nd.Name == "Conditions")
            {
                // Line-break pairs and every space are removed from the outer XML before
                // URL-decoding and reparsing. Spaces in values survive only when written encoded,
                // for example as + or %20.
                string s = HttpContext.Current.Server.UrlDecode(nd.OuterXml.Replace("\n\r","").Replace("\r\n","").Replace(" ", ""));
                XmlDocument tempXml=new XmlDocument();
               
                tempXml.LoadXml(s);
                // Each child of the Conditions element becomes one SearchCondition. Its child
                // elements set the property of the same name, and unknown names are ignored.
                foreach (XmlNode c in tempXml.ChildNodes[0].ChildNodes)
                {
                    SearchCondition item=new SearchCondition();
                    Type t1 = item.GetType();

                    foreach (PropertyInfo pi in t1.GetProperties()){
                        foreach (XmlNode cc in c.ChildNodes) {
                            if (pi.Name == cc.Name)
                            {
                                pi.SetValue(item, Convert.ChangeType(cc.InnerText, t1.GetProperty(cc.Name).PropertyType), null);
                            }
                        }
                        
                    }
                    arrConditions.Add(item);
                    
                }
            }
        }
    }
    public override void DoDocumentReadyLoad(NorviviaDocument doc)
    {
       
    }
    public override void SetData(object o)
    {
    }

    public override object GetData()
    {
        return null;
    }

    private DataTable dataSource = null;
    public DataTable DataSource
    {
        get { return dataSource; }
        set { dataSource = value; }
    }
    private string dataIdentity = "";
    public string DataIdentity
    {
        get { return dataIdentity; }
        set { dataIdentity = value; }
    }

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
    }

    public override FreeGrid.SaveType GetSaveType()
    {
        return FreeGrid.SaveType.MultReocrd;
    }
    
}
