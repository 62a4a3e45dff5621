/*
 * Static entry points that tie pages to the per-request database manager: adapters by name, the
 * user database, privilege and department helpers, stored SQL lookup, grid template loading, and
 * the Ajax method that refreshes select options. Each database access here goes through
 * GetCurrDBManager, so helpers created during one request share its current manager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Xml;

using AjaxPro;
using DBAdapte;
using FreeGrid;
using NorviviaClassExt;

public class NorviviaGrid
{
    /// <summary>
    /// 新建数据库管理器并设为当前；释放时恢复之前的管理器，因此 using 块可以嵌套
    /// </summary>
    public static DBAdapterManager CreateDBManager()
    {
        return DBAdapterManager.CreateCurrent();
    }

    /// <summary>
    /// 当前的数据库管理器；没有时为本次请求（或本线程）建一个，请求结束时提交并释放
    /// </summary>
    public static DBAdapterManager GetCurrDBManager()
    {
        DBAdapterManager m = DBAdapterManager.Current;
        return m != null ? m : DBAdapterManager.CreateCurrent();
    }

    public static DBAdapter GetDBAdapter(string strName)
    {
        return GetCurrDBManager().GetDBAdapter(strName);
    }

    /// <summary>
    /// 用户库（ConnCfg.xml 的 ConnUser 节点）
    /// </summary>
    public static DBAdapter GetUserDB()
    {
        return GetCurrDBManager().GetDBAdapter("ConnUser");
    }

    /// <summary>
    /// 用户与权限（用户库）
    /// </summary>
    public static UserPrivilege.UserCtrlClass GetUserPrivilege()
    {
        return new UserPrivilege.UserCtrlClass(GetUserDB());
    }

    /// <summary>
    /// 部门查询（用户库）
    /// </summary>
    public static Linger.Device.DeviceParamOperate GetDeviceParamOperate()
    {
        return new Linger.Device.DeviceParamOperate(GetUserDB());
    }

    /// <summary>
    /// 按名称取存放在 Config/Sql.xml（ROOT/名称）里的SQL；不是存放的名称时原样返回
    /// </summary>
    public static string GetSQLStatement(string strSql)
    {
        // Only a single word such as "UserList" is looked up in the Sql config. Text with spaces
        // or punctuation, such as a full SELECT, comes back unchanged, as does a name with no
        // stored SQL.
        string strStored = System.Text.RegularExpressions.Regex.IsMatch(strSql.Trim(), @"^\w+$") ? ConfigHelper.GetConfig("Sql", strSql.Trim()) : "";
        return strStored == "" ? strSql : strStored;
    }

    /// <summary>
    /// 把 conn/gridxml 下的模板 strFile 装入页面的容器 c：请求初始值取自地址参数，再由 fInit 设定；
    /// bLoadData 时显示请求初始值指定的记录（dr 不为空时用 dr），fGetList 给出的列表控件不取记录值
    /// </summary>
    public static void LoadForDisplay(Type tGrid, Control c, string strFile, NorviviaDocument doc, IDataRecord dr,
        GetFunc1<NorviviaDocument, NorviviaControl> fGetList, DoFunc1<NorviviaDocument> fInit, bool bLoadData = true)
    {
        Page p = HttpContext.Current.Handler as Page;
        if (tGrid != null)
            AjaxPro.Utility.RegisterTypeForAjax(tGrid);

        string strBase = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "conn/gridxml/");
        // Both paths are normalized, and the resolved template must start with the gridxml folder,
        // so a name like "../x" that resolves outside it throws ArgumentException.
        string strPath = Path.GetFullPath(strBase + strFile + ".xml");
        if (!strPath.StartsWith(strBase, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("模板文件无效！");

        // The page is set before loading. Columns are generated before fInit, so the initializer
        // sees them. The record is loaded after fInit and before CreateWeb, so the created
        // controls carry the record's values.
        doc.SetPage(p);
        doc.LoadFile(strPath, false, false);
        doc.GenerateColumns(doc.GetMainControl());
        if (fInit != null)
            fInit(doc);
        if (bLoadData)
            doc.LoadRecord(dr, fGetList == null ? null : fGetList(doc));
        NorviviaGridEx.RegisterClientClass(p);
        doc.CreateWeb(c);
    }

    /// <summary>
    /// 下拉框的相关控件改变后重取选项（客户端 UpdateOption）：strType、options 为 GetInnerDataJson 给出的选项说明，
    /// values 为相关控件的值，键为 ClientID（文档ID_模板id），SQL 里的 $Y('模板id') 取它；返回 [值,文字] 的数组
    /// </summary>
    [AjaxMethod]
    public static List<string[]> GetSelectItems(string strType, JavaScriptObject options, JavaScriptObject values)
    {
        // Every option becomes an attribute except "sql", which becomes the element text, giving
        // the shape that ParseXml reads.
        XmlElement nd = new XmlDocument().CreateElement("options");
        foreach (KeyValuePair<string, object> kv in options)
        {
            if (kv.Key == "sql")
                nd.InnerText = kv.Value.ToStr();
            else
                nd.SetAttribute(kv.Key, kv.Value.ToStr());
        }
        // An unknown type falls back to the base NorviviaSelectData.
        NorviviaSelectData data = NorviviaSelectData.CreateData(strType) ?? new NorviviaSelectData();
        data.ParseXml(nd);

        // 没有控件的文档：引用都按请求初始值取；文档ID不知道，ClientID 各个"_"之后的部分都作为id
        NorviviaDocument doc = new NorviviaDocument("");
        foreach (KeyValuePair<string, object> kv in values)
        {
            // "doc1_dept_id" registers "doc1_dept_id", "dept_id" and "id", and the loop ends after
            // the key with no underscore. That way $Y('dept_id') resolves whatever the document ID
            // was.
            for (string strId = kv.Key; ; strId = strId.Substring(strId.IndexOf('_') + 1))
            {
                doc.SetRequestInit(strId, kv.Value);
                if (strId.IndexOf('_') < 0)
                    break;
            }
        }
        List<string[]> lstItems = new List<string[]>();
        foreach (KeyValuePair<string, string> kv in data.GetItems(doc))
            lstItems.Add(new string[] { kv.Key, kv.Value });
        return lstItems;
    }
}
