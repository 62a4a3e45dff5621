/*
 * Hosts an inner table control loaded from ~/InnerTable.ascx and serves its rows to the browser
 * through AjaxPro calls. DoLoad turns the node's own attributes into an <innertable> XML block for
 * the control and records the control's resolved ConnlUnitData SQL in the session. GetData later
 * refuses any SQL text that was not recorded that way. RefreshByNode and RefreshByInfo differ only
 * in how they obtain a DBAdapter inside a CreateDBManager scope; both hand off to GetData, which
 * returns client script that calls this.addRow once per selected row. GetSql reads a control's
 * ConnlUnitData text from a grid XML file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data;
using System.Net.Mail;
using Linger.Common;
using NorviviaClassExt;
using DBAdapte;
using SolteTec;
using FreeGrid;


public class NorviviaInnerTableBase : NorviviaAscxControl
{
    public NorviviaInnerTableBase()
        : base("innertable", "~/InnerTable.ascx")
    { }

    private InnerTableControl GetInnerControl()
    {
        return GetWebControl() as InnerTableControl;
    }

    public override void Parse(XmlNode nd)
    {
        ParseBaseInfo(nd);
        base.Parse(nd);

        // An empty TableID attribute falls back to the control's Id; if the key is absent it stays
        // absent.
        if (dictAttribute.ContainsKey("TableID") && dictAttribute["TableID"] == "")
            dictAttribute["TableID"] = Id;
    }

    public override void DoLoad(NorviviaDocument doc)
    {
        // Registering the type lets the client proxy call the AjaxMethod members of this class.
        AjaxPro.Utility.RegisterTypeForAjax(typeof(NorviviaInnerTableBase));

        InnerTableControl c = GetInnerControl();
        //inner table
        string strContent = "<innertable>";
        foreach (var one in dictSelfAttr)
        {
            // ConnlControl and ConnlUnitData go through ParseValue, and every other attribute goes
            // through Parse; the results are inserted between the tags exactly as returned.
            if (one.Key == "ConnlControl" || one.Key == "ConnlUnitData")
                strContent += "<" + one.Key + ">" + NorviviaScriptParser.ParseValue(Document, one.Value) + "</" + one.Key + ">";
            else
                strContent += "<" + one.Key + ">" + NorviviaScriptParser.Parse(Document, one.Value) + "</" + one.Key + ">";
        }
        strContent += "</innertable>";

        c.LoadFromXml(strContent);
        // The key holds the SQL as the control read it back, so GetData accepts a strSql only when
        // it matches this text exactly within the same session.
        HttpContext.Current.Session["InnerTableSql:" + c.ConnlUnitData] = true; // 本会话页面给出的对接数据SQL
    }

    [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.Read)]
    public string GetSql(string xmlName, string ctrlId)
    {
        string strSql = "";
        // The path is <app base>\conn\gridxml\<xmlName>.xml; if the file is missing, Load throws.
        string strGridXMLPath = String.Format(@"{0}conn\gridxml\{1}.xml", AppDomain.CurrentDomain.BaseDirectory, xmlName);
        XElement xeXml = XElement.Load(strGridXMLPath);

        List<XElement> lstAllCtrl = xeXml.GetAllElements();
        // Every element is scanned with no early exit, so with duplicate ids the last match wins;
        // no match returns an empty string.
        foreach (var xeOne in lstAllCtrl)
        {
            if (xeOne.GetAttribute("id") == ctrlId)
                strSql = xeOne.Element("sa").Element("ConnlUnitData").Value;
        }

        return strSql;
    }

    [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.Read)]
    public string RefreshByNode(string[] lstColType, string[] lstTimeStyle, string strConnColumn, string dataIdentity,
        string strSql, string itemSql, string connNode, string[] args)
    {
        using (NorviviaGrid.CreateDBManager())
        {
            // connNode names a connection known to the current DB manager.
            DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(connNode);
            return GetData(lstColType, lstTimeStyle, strConnColumn, dataIdentity, strSql, itemSql, db, args);
        }
    }

    [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.Read)]
    public string RefreshByInfo(string[] lstColType, string[] lstTimeStyle, string strConnColumn, string dataIdentity,
        string strSql, string itemSql, string connInfo, string[] args)
    {
        using (NorviviaGrid.CreateDBManager())
        {
            // connInfo needs at least five comma-separated parts in this order: connection name,
            // server IP, DB type, catalog, schema. Fewer parts throw IndexOutOfRangeException, and
            // the DB type is matched case-insensitively against the DBType enum names.
            string[] arrArgs = connInfo.Split(',');

            string strConnName = arrArgs[0];
            string strServerIp = arrArgs[1];
            string strDBType = arrArgs[2];
            string strCataLog = arrArgs[3];
            string strSchema = arrArgs[4];

            TreeSource.TreeConn conn = new TreeSource.TreeConn(strServerIp, strConnName,
                (DBType)Enum.Parse(typeof(DBType), strDBType, true), strCataLog, strSchema);
            DBAdapter db = conn.GetDBAdapter();
            return GetData(lstColType, lstTimeStyle, strConnColumn, dataIdentity, strSql, itemSql, db, args);
        }
    }

    public string GetData(string[] lstColType, string[] lstTimeStyle, string strConnColumn, string dataIdentity,
        string strSql, string itemSql, DBAdapter db, string[] args)
    {
        // lstColType and lstTimeStyle are indexed in step with these column names, so each must
        // have at least as many entries.
        string[] lstConnColu = strConnColumn.Split(',');
        if (HttpContext.Current.Session["InnerTableSql:" + strSql] == null) throw new Exception("对接数据SQL无效！");
        // The SQL runs with args, and the first result table is then filtered with itemSql as a
        // DataTable.Select expression; an empty filter keeps every row.
        DataRow[] dataRows = db.ExecuteDataSet(db.GetSQL(NorviviaGrid.GetSQLStatement(strSql), args)).Tables[0].Select(itemSql);
        StringBuilder sb = new StringBuilder("");
        for (int i = 0; i < dataRows.Length; i++)
        {
            sb.Append("var arrNewContent=new Array();");
            for (int j = 0; j < lstConnColu.Length; j++)
            {
                // Datetime columns are formatted with the numeric style at the same index in
                // lstTimeStyle. Other values have backslashes and CR/LF escaped, and every single
                // quote is written as #$#$, so the value fits inside the quoted JS literal.
                if (lstColType[j] == "datetime")
                    sb.AppendFormat("arrNewContent.push('{0}');",
                        Timer.getCNDateTime(Convert.ToDateTime(dataRows[i][lstConnColu[j]]), Convert.ToInt32(lstTimeStyle[j])));
                else
                    sb.AppendFormat("arrNewContent.push('{0}');",
                        dataRows[i][lstConnColu[j]].ToString().Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("'", "\'").Replace("'", "#$#$"));
            }
            string strIdentity;
            // A missing identity column is caught and gives an empty identity, which is still
            // pushed as the last array entry.
            try
            {
                strIdentity = dataRows[i][dataIdentity].ToString();
            }
            catch (Exception)
            {
                strIdentity = "";
            }
            sb.AppendFormat("arrNewContent.push('{0}');", HttpUtility.JavaScriptStringEncode(strIdentity));

            // Each row's array holds the column values followed by the identity, and addRow
            // receives it on the object the client evaluates this script against.
            sb.AppendFormat("this.addRow(arrNewContent);");
        }
        return sb.ToString();
    }

}

/**
 无逻辑联动的列表/表
 * <innertable>
<ConnlControl id="key1">{a,"1"}</ConnlControl>
<ConnlUnitData>         
select * from tbGridenum where enumtypeid=@^a^([_d^]==1?1:2)^a@
</ConnlUnitData>    
<ConnlColumn>enumname,enumvalue,enumorder</ConnlColumn>
<DataIdentity>appid</DataIdentity>
<DataItemSql>enumorder>=1 and enumorder&lt;=2</DataItemSql>
<ConnlNode>solarcell</ConnlNode>
<ConnlColumnType>text,ctrl,ctrl</ConnlColumnType>
<ConnlColumnCtrl>text,text,text</ConnlColumnCtrl>   
<ConnlColumnTimeStyle>0,0,0</ConnlColumnTimeStyle>
</innertable>
 */
public class NorviviaInnerTable : NorviviaInnerTableBase
{
    public NorviviaInnerTable()
    {
    }
}
