/*
 * Master page base class that holds workflow context for content pages: flow, item and node
 * identifiers, node alert text, a cell file name, permission flags, and references to a Flow, a
 * FlowServer and a DBAdapter. Pages set and read these through properties. Several flags are
 * write-only from outside, so only derived code reads them, through the protected fields.
 * AddFlowOpinion and AddFlowAppraise return false unless a derived page overrides them. PageExtend
 * adds a Page extension that registers a script exposing the page's absolute URL to client code as
 * pageProperty.url.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using FreeGrid;
using DBAdapte;
using FlowServer;

/// <summary>
///NKMasterFlow 的摘要说明
/// </summary>
public class NKMasterFlow : System.Web.UI.MasterPage
{
    #region 全局变量

    /// <summary>
    /// This initializer runs each time the master page is constructed, so the config value is read
    /// once per page instance.
    /// </summary>
    protected string strFlowMap = Common.GetConfig("WorkFlowPath");//工作流路径
    protected string strFlow = "";
    protected string strItem = "";
    protected string strNode = "";
    protected string strNodeAlert = "";
    protected string strCell = "";
    protected bool bFileUpload = false;
    protected bool bFileDelete = false;
    protected bool bOpinion = false;
    protected bool bAppraise = false;
    protected bool bCanPrint = false;
    protected bool bCanExport = false;
    /// <summary>
    /// Seeing history is allowed by default, while every other permission flag starts false.
    /// </summary>
    protected bool bCanSeeHis = true;
    protected bool bCanSeeAccessHis = false;

    protected Flow flow = null;
    protected FlowServer.FlowServer fs = null;
    protected DBAdapter db = null;

    #endregion


    #region 属性

    public string FlowID
    {
        get { return strFlow; }
        set { strFlow = value; }
    }

    public string ItemID
    {
        get { return strItem; }
        set { strItem = value; }
    }

    public string NodeID
    {
        get { return strNode; }
        set { strNode = value; }
    }

    public string NodeAlert
    {
        get { return strNodeAlert; }
        set { strNodeAlert = value; }
    }

    public Flow Flow
    {
        get { return flow; }
        set { flow = value; }
    }

    public FlowServer.FlowServer FlowServer
    {
        get { return fs; }
        set { fs = value; }
    }


    public DBAdapter DB
    {
        set { db = value; }
    }

    public string CellName
    {
        // The getter prefixes Common.CellPath and the setter stores only the bare name, so setting
        // "a" and reading back gives CellPath + "a".
        get { return Common.CellPath + strCell; }
        set { strCell = value; }
    }

    public bool CanPrint
    {
        set { bCanPrint = value; }
    }

    public bool CanExport
    {
        set { bCanExport = value; }
    }

    public bool CanSeeHis
    {
        set { bCanSeeHis = value; }
    }

    public bool CanFlowOpinion
    {
        get { return bOpinion; }
        set { bOpinion = value; }
    }

    public bool CanFlowAppraise
    {
        get { return bAppraise; }
        set { bAppraise = value; }
    }
    public bool CanSeeAccessHis
    {
        set { bCanSeeAccessHis = value; }
    }
    #endregion

    public virtual bool AddFlowOpinion()
    {
        return false;
    }


    public virtual bool AddFlowAppraise()
    {
        return false;
    }

}

public static class PageExtend
{
    public static void RegisterPageUrlScript(this System.Web.UI.Page p)
    {
        string str = "<script type='text/javascript' language='JavaScript'>";
        str += "var pageProperty = (function(){";
        str += "  return {";
        // The URL goes through WebUsing.ClientHelper.GetClientScript before it is placed inside a
        // single-quoted script literal.
        str += "    url: '" + WebUsing.ClientHelper.GetClientScript(p.Request.Url.AbsoluteUri) + "'";
        str += "  }";
        str += "})()";
        str += "</script>\n";
        // ASP.NET registers a block only once per type and key, so repeated calls on the same page
        // add a single PageUrlScript block.
        p.ClientScript.RegisterClientScriptBlock(p.GetType(), "PageUrlScript", str);
    }
}
