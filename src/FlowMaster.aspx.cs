/*
 * Serves as the base page for a workflow item form. Page_Load works out the flow, item and node
 * from the request and session, then InitPage builds the action buttons and the master-page state,
 * and ShowItem renders the item. On postback, Page_PreRender reads the posted flow_type code and
 * runs the matching action inside one transaction on dba. It commits only if that action returns
 * true and throws nothing. Subclasses supply the item data through GetDefaultItem, CreateItem,
 * UpdateItem, ShowItem and ShowFlowResult, which here do nothing or return empty or false. The
 * fields strFlow, strItem, strNode and strUser are shared state, and the actions reassign strItem
 * and strNode from posted fields before using them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SolteTec;
using FlowServer;
using FreeGrid;
using Linger.Web;
using System.Web.UI;
using DBAdapte;

public class FlowMaster : PDPBasePage
{
    /// <summary>
    /// The integer values of this enum are the codes posted in flow_type. The buttons built in
    /// InitButton submit 2, 4, 5, 6 and 7, which map to eSave, eDelete, eKickBack, eInvaild and
    /// eGetBack, and FlowHTMLReader is given FlowSubmit(3), which maps to ePass.
    /// </summary>
    public enum FlowState
    {
        eShow,
        eCreate,
        eSave,
        ePass,
        eDelete,
        eKickBack,
        eInvaild,
        eGetBack,
    }
    protected string strFlow = "";
    public string strNode = "";
    protected string strItem = ""; 
    protected string strUser = "";
    protected string strFlowData = "";
    protected string strHTMLButton = "";
    protected string strErrMsg = "";
    /// <summary>
    /// Filled only by InitButton, and only when the user may save. Otherwise it stays empty, so
    /// every Contains check in InitMaster is false.
    /// </summary>
    protected List<string> lsPrivField = new List<string>();
    protected DBAdapter dba = null;
    protected FlowServer.FlowServer fs = null;
    protected Flow flow = null;
    /// <summary>
    /// True only when the flow has a FlowDataManageBit config entry and the user holds that bit. It
    /// lets the user save and delete regardless of node privilege.
    /// </summary>
    protected bool bIsFlowDataManager = false;
    /// <summary>
    /// Subclasses can override this to work against a different database adapter. All actions and
    /// the transaction in Page_PreRender use what it returns.
    /// </summary>
    protected virtual DBAdapter GetDB()
    {
        return NorviviaGrid.GetCurrDBManager().GetDBAdapter("");
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!NorviviaWebUI.PreLogin(this))
            return;
        if (!NorviviaWebUI.CheckLogin(this))
            return;

        dba = GetDB();
        strItem = Linger.Web.Pager.getRequest("itemid", "");
        strUser = Linger.Web.Pager.getSession("usernum");
        strNode = Linger.Web.Pager.getRequest("nodeid", "");
        strFlow = Linger.Web.Pager.getRequest("flowid", "");

        if (string.IsNullOrEmpty(strFlow)) throw new CanSeeExcept("没有流程信息");
        fs = FlowUsing.GetFlowServer(strFlow);
        flow = fs.GetFlow(strFlow);
        if (flow == null) throw new CanSeeExcept("流程信息被破坏，请检查流程数据");

        string strUserBit = Common.GetConfigEx("FlowDataManageBit", strFlow);
        if (!string.IsNullOrEmpty(strUserBit))
        {
            bIsFlowDataManager = new UserDB(NorviviaGrid.GetUserDB()).IsHasBitPriv(strUser, strUserBit);
        }

        // A node id starting with "[" is treated as no node and is resolved below. GetUserNodesBar
        // builds one such bracketed pseudo-node, "[NeedOver]".
        if (strNode.StartsWith("["))
            strNode = "";

        if (strItem == "")
            strItem = GetDefaultItem(dba, fs);

        // Resolves the node for an existing item in a fixed order. A finished item goes to the
        // first end node. Otherwise the first privileged node where the user currently holds the
        // item is used, then the first node from which the user can get it back, then simply the
        // first privileged node.
        if ((strItem != "") && (strNode == ""))
        {
            if (fs.IsItemFinish(strItem, strFlow))
                strNode = fs.GetEndNodes(strFlow)[0].ToString();
            else
            {
                System.Collections.ArrayList hpns = fs.GetHasPrivNodes(strUser, strFlow);
                System.Collections.ArrayList nfe = fs.GetStayNodesForItem(strItem, strFlow);
                for (int i = 0; i < hpns.Count; i++)
                {
                    if (fs.IsItemHasPriv(strUser, strItem, strFlow, hpns[i].ToString()))
                    {
                        strNode = hpns[i].ToString();
                        break;
                    }
                }
                if (strNode == "")
                {
                    for (int i = 0; i < hpns.Count; i++)
                    {
                        if (fs.IsItemCanGetBack(strUser, strItem, strFlow, hpns[i].ToString()))
                        {
                            strNode = hpns[i].ToString();
                            break;
                        }
                    }
                }
                if ((strNode == "") && (hpns.Count > 0)) strNode = hpns[0].ToString();
            }
        }

        // Reached for a new item, or when the user has no privileged node. The first start node
        // the user has privilege on is chosen; if there is none, strNode stays empty.
        if (strNode == "")
        {
            string[] arrStartNodes = fs.GetStartNodes(strFlow);
            foreach (string strN in arrStartNodes)
            {
                if (fs.IsHasPriv(strUser, strFlow, strN))
                {
                    strNode = strN;
                    break;
                }
            }
        }

        // Must run before ShowItem and Page_PreRender, because it sets strFlowData and
        // lsPrivField, which later steps read.
        InitPage(dba);

        ShowItem(dba,fs);
    }

    /// <summary>
    /// Runs after Page_Load, so the resolved flow, item, node and privileges are already in the
    /// fields when the posted action executes. For example, flow_type "3" becomes ePass and calls
    /// PassItem.
    /// </summary>
    protected void Page_PreRender(object sender, EventArgs e)
    {
        if (!IsPostBack)
            return;

        string strType = Request.Form["flow_type"];
        if (string.IsNullOrEmpty(strType))
            return;
     
        int iType = int.Parse(strType);

        // Every write made by the chosen action shares this transaction. Any exception, including
        // the visible CanSeeExcept privilege checks, is appended to strErrMsg and causes a
        // rollback.
        IDbTransaction tran = dba.BeginTransaction();

        bool bOk = true;
        try
        {
            bOk = FlowAction(dba, fs, iType);
        }
        catch (Exception ex)
        {
            strErrMsg += ExceptHelper.LogMsg(ex);
            bOk = false;
        }
        if (bOk)
            dba.CommitTransaction();
        else
            dba.RollbackTransaction();
        // Called after the commit or rollback, so a subclass can report the outcome for the given
        // action code.
        ShowFlowResult(iType, bOk);
    }

    private bool FlowAction(DBAdapter dba, FlowServer.FlowServer fs, int iFlowType)
    {
        // Codes with no case here, such as 0 (eShow) or 1 (eCreate), return false, which rolls
        // back the transaction.
        FlowState e = (FlowState)iFlowType;
        switch (e)
        {
            case FlowState.eSave:
                return SaveItem(dba, fs);
            case FlowState.ePass:
                return PassItem(dba, fs);
            case FlowState.eDelete:
                return DeleteItem(dba, fs);
            case FlowState.eKickBack:
                return KickBackItem(dba, fs);
            case FlowState.eInvaild:
                return InvaildItem(dba, fs);
            case FlowState.eGetBack:
                return GetBackItem(dba, fs);
        }
        return false;
    }

    protected virtual void ShowItem(DBAdapter dba, FlowServer.FlowServer fs)
    {

    }

    protected virtual void ShowFlowResult(int iFlowType, bool bOK)
    {

    }

    /// <summary>
    /// flow_data is URL-decoded here and later handed to ItemPassNext. InitButton must run before
    /// InitMaster because InitMaster reads lsPrivField.
    /// </summary>
    protected virtual void InitPage(DBAdapter dba)
    {
        if (Request.Form["flow_data"] != null)
            strFlowData = Server.UrlDecode(Request.Form["flow_data"]);
        InitButton(dba);
        InitMaster();
    }

    /// <summary>
    /// Does nothing unless the master page is an NKMasterFlow.
    /// </summary>
    private void InitMaster()
    {
        NKMasterFlow ms = Master as NKMasterFlow;
        if (ms == null)
            return;
        ms.FlowID = strFlow;
        ms.ItemID = strItem;
        ms.NodeID = strNode;
        ms.Flow = flow;
        ms.FlowServer=fs;
        ms.DB = dba;
        ms.NodeAlert = fs.GetNodeInfo(strNode, strFlow, "workduty").Replace("\r\n", "<br /><br />");
        ms.CanSeeAccessHis = lsPrivField.Contains("SeeAccess");
        // Opinion, appraisal, export, print and history rights are granted only while the user
        // holds the item at this node and the item is neither finished nor invalid. SeeAccess is
        // checked without that condition.
        if (fs.IsItemHasPriv(strUser, strItem, strFlow, strNode) && !fs.IsItemFinish(strItem, strFlow) && !fs.IsItemInvalid(strItem, strFlow))
        {
            ms.CanFlowOpinion = lsPrivField.Contains("Opinion");
            ms.CanFlowAppraise = lsPrivField.Contains("Appraise");
            ms.CanExport = lsPrivField.Contains("Export");
            ms.CanPrint = lsPrivField.Contains("Print");
            ms.CanSeeHis = lsPrivField.Contains("SeeHistory");
        }

        // On postback, an opinion is added whenever it is allowed. An appraisal is added too,
        // except for flow_type 5, which is eKickBack.
        if (IsPostBack)
        {
            if (ms.CanFlowOpinion)
                ms.AddFlowOpinion();
            if (Request.Form["flow_type"] != "5")
            {
                if (ms.CanFlowAppraise)
                    ms.AddFlowAppraise();
            }
        }
    }

    
    /// <summary>
    /// Appends the action markup to strHTMLButton and registers the node script. Each button's
    /// visibility is checked again by its action method on postback.
    /// </summary>
    private void InitButton(DBAdapter dba)
    {
        FlowHTMLReader fhr = new FlowHTMLReader(strUser, strItem, strFlow, strNode, "FlowSubmit(3)", Common.GetConfig("WorkFlowPath"));
        FlowUsing.SetFlowDB(fhr, strFlow);

        // Page_PreRender reads this hidden field back as the action code.
        strHTMLButton += "<input type=\"hidden\" name=\"flow_type\" id=\"flow_type\">";

        bool bItemHasPriv = fs.IsItemHasPriv(strUser, strItem, strFlow, strNode);
        bool bIsStop = fs.IsItemFinish(strItem, strFlow) || fs.IsItemInvalid(strItem, strFlow);
        // Saving is allowed when the user holds the item at a live node, or is a data manager. For
        // example, a finished item viewed by a non-manager gets no save button, no node buttons,
        // and an empty lsPrivField.
        bool bSave = (bItemHasPriv && !bIsStop) || bIsFlowDataManager;
        if (bSave)
        {
            lsPrivField = fs.GetPrivField(strFlow, strNode);

            // A NoSave right hides the save button, except for data managers.
            if ((!lsPrivField.Contains("NoSave")) || (bIsFlowDataManager))
            {
                strHTMLButton += "<input type=\"submit\" onclick=\"return FlowSubmit(2)\" class=\"btnDefault\" value=\"保存\" />";
            }

            strHTMLButton = strHTMLButton + "<span id=\"spanFlowButton\">" + fhr.GetItemNodeHTML() + "</span>";
            // These save_* fields are read back by SaveItem(dba, fs) on postback.
            strHTMLButton = strHTMLButton + "<input id='save_flowid' name='save_flowid' type='hidden' value='" + Server.HtmlEncode(strFlow) + "'>";
            strHTMLButton = strHTMLButton + "<input id='save_itemid' name='save_itemid' type='hidden' value='" + Server.HtmlEncode(strItem) + "'>";
            strHTMLButton = strHTMLButton + "<input id='save_nodeid' name='save_nodeid' type='hidden' value='" + Server.HtmlEncode(strNode) + "'>";
        }

        // On a live node the user holds, the node's delete rule decides; otherwise only a super
        // user may delete. CanDeleteItem repeats the same test when the delete is posted.
        bool bDelete = false;
        if (bItemHasPriv && !bIsStop)
        {
            bDelete = fs.IsItemCanDelete(strItem, strFlow, strNode);
        }
        else
        {
            UserPrivilege.UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
            bDelete = ucc.CheckSuper(ucc.GetUserIDByNum(Convert.ToInt32(strUser)));
        }

        if (bDelete || bIsFlowDataManager)
            strHTMLButton += "<input type=\"submit\" onclick=\"return FlowSubmit(4)\" class=\"btnDefault\" value=\"删除\" />";

        // Kick-back and invalidation are offered only on a live node the user holds. The hidden
        // kick and invalid fields are read by KickBackItem and InvaildItem.
        if (bItemHasPriv && !bIsStop)
        {
            if (fs.IsItemCanKickBack(strItem, strFlow, strNode))
            {
                strHTMLButton += "<input type=\"submit\" onclick=\"return FlowSubmit(5,['/WorkFlow/'," +
                    "'" + strFlow + "','" + strNode + "','" + strItem + "'])\" class=\"btnDefault\" value=\"打回\" />";

                strHTMLButton += string.Format("<input type=\"hidden\" id=\"{0}\" name=\"{0}\">", "flow_kicknode");
                strHTMLButton += string.Format("<input type=\"hidden\" id=\"{0}\" name=\"{0}\">", "flow_kicktype");
                strHTMLButton += string.Format("<input type=\"hidden\" id=\"{0}\" name=\"{0}\">", "flow_kickreason");
            }
            if (fs.IsItemCanInvalid(strItem,strFlow,strNode))
            {
                // The invalidate button is hidden whenever the request carries a non-empty incover
                // parameter.
                if (Pager.getRequest("incover", "") == "")
                {
                    strHTMLButton += "<input id=\"btnInvalid\" type=\"submit\" onclick=\"return FlowSubmit(6,['/WorkFlow/'," + "'" + strFlow
                          + "','" + strNode + "','" + strItem + "'])\" class=\"btnDefault\" value=\"作废\" />";
                    strHTMLButton += string.Format("<input type=\"hidden\" id=\"{0}\" name=\"{0}\">", "flow_invalidreason");
                }
            }
        }
        // Get-back does not depend on the user holding the item at this node; the flow server
        // alone decides.
        if (fs.IsItemCanGetBack(strUser, strItem, strFlow, strNode))
            strHTMLButton += "<input type=\"submit\" onclick=\"return FlowSubmit(7)\" class=\"btnDefault\" value=\"取回\" />";

        Page.ClientScript.RegisterStartupScript(this.GetType(), "fsScript", fhr.GetItemNodeScript(), true);
    }

    protected virtual string GetDefaultItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        return "";
    }

    /// <summary>
    /// Captures the current field values, so it must be called after strItem and strNode have been
    /// reassigned.
    /// </summary>
    protected FlowDealInfo GetDealInfo()
    {
        return new FlowDealInfo(strUser, strItem, strFlow, strNode, NorviviaWebUI.GetClientIP(Request));
    }

    /// <summary>
    /// Reads flow_itemid and flow_nodeid, not the save_* fields. It saves with bPass true, which
    /// skips the ItemSave record, and then passes the item on with strFlowData.
    /// </summary>
    protected virtual bool PassItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        strItem = Request.Form["flow_itemid"];
        strNode = Request.Form["flow_nodeid"];
        if (!SaveItem(dba, fs, strItem, strNode, true))
            return false;
        fs.ItemPassNext(GetDealInfo(), strFlowData);

        return true;
    }

    /// <summary>
    /// Rechecks the delete rule at post time, because the item may have moved since the page was
    /// rendered.
    /// </summary>
    protected virtual bool DeleteItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        if (!(bIsFlowDataManager || CanDeleteItem(fs)))
            throw new CanSeeExcept("有人已经处理或权限已经改变，您不能从此节点进行删除！");
        fs.ItemDelete(strItem, strFlow);
        return true;
    }

    private bool CanDeleteItem(FlowServer.FlowServer fs)
    {
        bool bItemHasPriv = fs.IsItemHasPriv(strUser, strItem, strFlow, strNode);
        bool bIsStop = fs.IsItemFinish(strItem, strFlow) || fs.IsItemInvalid(strItem, strFlow);
        if (bItemHasPriv && !bIsStop)
            return fs.IsItemCanDelete(strItem, strFlow, strNode);
        UserPrivilege.UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
        return ucc.CheckSuper(ucc.GetUserIDByNum(Convert.ToInt32(strUser)));
    }

    protected virtual bool KickBackItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        if (!(fs.IsItemCanKickBack(strItem, strFlow, strNode) && fs.IsItemHasPriv(strUser, strItem, strFlow, strNode)))
            throw new CanSeeExcept("有人已经处理或权限已经改变，您不能从此节点进行打回！");
        // flow_kicktype must be an integer that is cast to FlowExceptEnum.
        fs.ItemKickBack(GetDealInfo(), Request.Form["flow_kicknode"], (FlowExceptEnum)int.Parse(Request.Form["flow_kicktype"]), Request.Form["flow_kickreason"]);
        return true;
    }

    protected virtual bool InvaildItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        if (!(fs.IsItemCanInvalid(strItem, strFlow, strNode) && fs.IsItemHasPriv(strUser, strItem, strFlow, strNode)))
            throw new CanSeeExcept("有人已经处理或权限已经改变，您不能从此节点进行作废！");
        fs.ItemInvalid(GetDealInfo(), Request.Form["flow_invalidreason"]);
        return true;
    }
  

    protected virtual bool GetBackItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        if (!(fs.IsItemCanGetBack(strUser, strItem, strFlow, strNode)))
            throw new CanSeeExcept("有人已经处理或权限已经改变，您不能从此节点取回！");
        fs.ItemGetBack(GetDealInfo());
        return true;
    }

    /// <summary>
    /// An empty item id creates a new item through CreateItem, and an empty result returns false,
    /// which rolls back. For an existing item, a non-manager must hold it at the node. Because the
    /// base UpdateItem returns false, saving fails and rolls back unless a subclass overrides it.
    /// ItemSave is recorded only for a plain save when the user holds the item, so a manager
    /// without node privilege updates the data with no save record.
    /// </summary>
    protected bool SaveItem(DBAdapter dba, FlowServer.FlowServer fs,string itemID , string nodeID , bool bPass)
    {
        bool bOk = true;
        strItem = itemID ; 
        strNode = nodeID; 

        if ((strItem == null) || (strItem == ""))
        {
            string strNewItem = CreateItem(dba, fs);
            if (strNewItem == "")
                return false;
            strItem = strNewItem;
            fs.ItemCreate(GetDealInfo());
        }
        else
        {
            if (!bIsFlowDataManager)
            {
                if (!fs.IsItemHasPriv(strUser, strItem, strFlow, strNode))
                    throw new CanSeeExcept("有人已经处理或权限已经改变，您不能从此节点保存或提交！");
            }

            bOk = bOk && UpdateItem(dba, fs);
            if (!bPass)
                if (fs.IsItemHasPriv(strUser, strItem, strFlow, strNode))
                    fs.ItemSave(GetDealInfo());
        }
        
        return bOk;

    }

    protected bool SaveItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        strItem = Request.Form["save_itemid"];
        strNode = Request.Form["save_nodeid"];
        return SaveItem(dba, fs, strItem, strNode, false);
    }

    /// <summary>
    /// Overrides must return the new item id, or "" to abort the save.
    /// </summary>
    protected virtual string CreateItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        return "";
    }

    protected virtual bool UpdateItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        return false;
    }
}
