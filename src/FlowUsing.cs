/*
 * Provides static helpers that build FlowServer and FlowHTMLReader instances bound to a flow's
 * chart database, plus AjaxPro and web methods the browser calls for node lists, action-button
 * HTML and batch passing. Each flow's chart database is named by the FlowDB config entry keyed by
 * flow id. GetFlowServer and every SetFlowDB overload resolve that name through the current DB
 * manager. The remote methods take the user number from the session, or from a page control in
 * GetUserNodesBar, and create a fresh FlowServer for each call.
 */
using System;
using System.Collections.Generic;
using System.Web;
using FreeGrid;
using FlowServer;
using System.Web.Services;
using SolteTec;
using System.Data;
using DBAdapte;
using NorviviaClassExt;

public class FlowUsing
{
    private static string GetFlowDB(string flowid)
    {
        return Common.GetConfigEx("FlowDB", flowid);
    }

    public static FlowServer.FlowServer GetFlowServer(string flowid)
    {
        FlowServer.FlowServer fs = new FlowServer.FlowServer(NorviviaGrid.GetUserDB());
        SetFlowDB(fs, flowid);
        return fs;
    }

    private static void SetFlowDB(FlowServer.FlowServer fs, string flowid)
    {
        fs.SetChartDB(NorviviaGrid.GetCurrDBManager().GetDBAdapter(GetFlowDB(flowid)));
    }

    public static void SetFlowDB(FlowHTMLReader fhr, string flowid)
    {
        fhr.SetChartDB(NorviviaGrid.GetCurrDBManager().GetDBAdapter(GetFlowDB(flowid)));
    }

    public static void SetFlowDB(ChartDB db, string flowid)
    {
        db.SetDB(NorviviaGrid.GetCurrDBManager().GetDBAdapter(GetFlowDB(flowid)));
    }

    /// <summary>
    /// Returns "2" when every non-empty private field is one of the six known right names, and "0"
    /// as soon as any other field appears. For example, ["Print","Amount"] gives "0", while
    /// ["Print"] or an empty list gives "2".
    /// </summary>
    private static string GetNodeSelectType(FlowServer.FlowServer fs,string flowid,string nodeid)
    {
        List<string> lsField = fs.GetPrivField(flowid, nodeid);
        foreach (string strField in lsField)
        {
            if (string.IsNullOrEmpty(strField))
                continue;
            if (strField == "NoSave")
                continue;
            if (strField == "Opinion")
                continue;
            if (strField == "Appraise")
                continue;
            if (strField == "Export")
                continue;
            if (strField == "Print")
                continue;
            if (strField == "SeeHistory")
                continue;
            return "0";
        }
        return "2";
    }

    /// <summary>
    /// Returns the intersection of two lists: items with history rows in flowstate 3 or 4 for this
    /// flow, and the ids returned by the configured SQL on the flow database. The result keeps the
    /// order of the history query, and DISTINCT keeps it free of duplicates.
    /// </summary>
    private static List<string> GetNeedOverItems(FlowServer.FlowServer fs, string flowid, string strOverSQL, string strFlowDB)
    {
        string strHadOver = "select DISTINCT itemid from tbItemHis WHERE flowid='{0}' AND (flowstate=3 or flowstate=4)";
        // GetSQL fills the flow id into the {0} placeholder of the history query.
        strHadOver = fs.GetChartDB().GetSQL(strHadOver, flowid);
        List<string> hadOverItems = null;
        using (IDataReader reader = fs.GetChartDB().ExecuteReader(strHadOver))
        {
            hadOverItems = ReaderHelper.ReadList<string>(reader, () => reader[0].ToString());
        }

        List<string> allCouldOverItems = null;
        using (IDataReader reader = NorviviaGrid.GetCurrDBManager().GetDBAdapter(strFlowDB).ExecuteReader(strOverSQL))
        {
            allCouldOverItems = ReaderHelper.ReadList<string>(reader, () => reader[0].ToString());
        }

        List<string> itemsCanOver = new List<string>();
        foreach (string item in hadOverItems)
        {
            if (allCouldOverItems.IndexOf(item) >= 0)
                itemsCanOver.Add(item);
        }
        return itemsCanOver;
    }

    [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.ReadWrite, Description = "ajax取用户的流程结点")]
    public static Dictionary<string, string> GetUserNodesBar(FreeGrid.NorviviaDocument doc, params string[] arrArg)
    {
        var request = doc.GetRequestInit();
        NorviviaControl norviviaSession = doc.GetMainControl().GetControlById(arrArg[1]);
        string flowid = request[arrArg[0]];
        string strUser = ((NorviviaDataUnit)norviviaSession).GetData().ToStr();

        FlowServer.FlowServer fs = GetFlowServer(flowid);

        var dic = new Dictionary<string, string>();
        Flow flow = fs.GetFlow(flowid);
        System.Collections.ArrayList arrNode = fs.GetHasPrivNodes(strUser, flowid);
        foreach (string node in arrNode)
        {
            GeneralNode n = flow.FindNode(node) as GeneralNode;
            string key = flowid + "," + node + "," + (string.IsNullOrEmpty(n.ListFile) ? flow.ListFile : n.ListFile)
                + "," + GetNodeSelectType(fs, flowid, node);
            string value = n.Name + "(" + fs.GetCurrentItems(flowid, node, strUser).Count.ToString() + ")";
            dic[key] = value;
        }

        // An extra entry is added only when NeedOverSQL_<flowid> is configured and the user's bit
        // privilege 152 equals 1. In that entry's key, the fourth part is the matching item ids
        // joined with "@", instead of a select type.
        string strOverSQL = Common.GetConfig("NeedOverSQL_" + flowid);
        if (!string.IsNullOrEmpty(strOverSQL))
        {
            UserPrivilege.UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
            if (1 == ucc.GetBitPrivilege(int.Parse(strUser), 152))
            {
                List<string> itemsCanOver = GetNeedOverItems(fs, flowid, strOverSQL, Common.GetConfigEx("FlowDB", flowid));
                string key = flowid + ",[NeedOver]," + flow.ListFile + "," + itemsCanOver.Link("@");
                string value = "终结(" + itemsCanOver.Count + ")";
                dic[key] = value;
            }
        }

        return dic;
    }

    [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.Read, Description = "获取流程数据并改变结点状态")]
    public static AjaxPro.JavaScriptArray GetItemFlowHtml(string strItem, string strFlow, string strNode, AjaxPro.JavaScriptArray arrState)
    {

        string st = System.Web.HttpContext.Current.Session["usernum"].ToString();

        FlowHTMLReader fhr = new FlowHTMLReader(st, strItem, strFlow, strNode, "FlowSubmit(3)", Common.GetConfig("WorkFlowPath"));
        FlowUsing.SetFlowDB(fhr, strFlow);
        foreach (AjaxPro.JavaScriptObject o in arrState)
        {
            fhr.SetItemState(o["id"].ToString(), o["value"].ToString());
        }
        string strResultHtml = fhr.GetItemNodeHTML();
        string strResultScript = fhr.GetItemNodeScript();
        AjaxPro.JavaScriptArray arr = new AjaxPro.JavaScriptArray();
        arr.Add(strResultHtml);
        arr.Add(strResultScript);
        return arr;
    }

    [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.Read, Description = "获取一个或多个项目的流程数据（仅支持相同flow、相同node的条件）")]
    public static AjaxPro.JavaScriptArray GetItemsFlowHtml(string[] arrItem, string strFlow, string strNode)
    {
        AjaxPro.JavaScriptArray arr = new AjaxPro.JavaScriptArray();
        if (arrItem.Length == 0) return arr;

        string resultHtml = string.Empty;
        string resultScript = string.Empty;
        string strHidden = string.Empty;
        foreach (var item in arrItem)
        {
            FlowHTMLReader fhr = new FlowHTMLReader(System.Web.HttpContext.Current.Session["usernum"].ToString(), item, strFlow, strNode, "", Common.GetConfig("WorkFlowPath"));
            FlowUsing.SetFlowDB(fhr, strFlow);
            string html = fhr.GetItemNodeHTML(false);
            if (string.IsNullOrEmpty(html))
                return arr;

            if (string.IsNullOrEmpty(resultHtml))
            {
                resultHtml = html;
                strHidden = fhr.GetItemNodeHidden();
                resultScript = fhr.GetItemNodeScript();
            }
            else
            {
                if (resultHtml != html)
                    return arr;
            }
        }

        arr.Add(resultHtml + strHidden);
        arr.Add(resultScript);
        return arr;
    }



    [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.Read)]
    [WebMethod(EnableSession = true, Description = "通过项目所处节点审核权限检测(item/flow)")]
    public static bool ItemsBatchPass(string strFlow, string strNode, string[] arrItem,string strFlowData)
    {
        FlowServer.FlowServer fs = GetFlowServer(strFlow);
        // Decoded the same way InitPage decodes flow_data. All items are passed in one
        // ItemsPassNext call, and the method returns true unless that call throws.
        strFlowData = HttpContext.Current.Server.UrlDecode(strFlowData);
        fs.ItemsPassNext(new FlowDealInfo(HttpContext.Current.Session["usernum"].ToString(), arrItem, strFlow, strNode, NorviviaWebUI.GetClientIP()), strFlowData);
        return true;
    }

    [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.ReadWrite, Description = "取得登陆的用户的经办入口权限")]
    public static List<string> GetHasPrivItems(DBAdapter db, List<string> lstItem)
    {
        string strUser = HttpContext.Current.Session["usernum"].ToStr();
        List<string> data = new List<string>();
        foreach (string item in lstItem)
        {
            FlowServer.FlowServer fs = GetFlowServer(item);
            data.Add(fs.GetItemsForUser(strUser, item).Count.ToString());
        }
        return data;
    }
}
