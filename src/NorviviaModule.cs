/*
 * Builds the module navigation tree from tbModuleInfo and renders it as client script calls.
 * GetModuleList reads one level of modules and filters them through a NorviviaPrivHelper.
 * GetTreeNodes expands each module into ShowNodeInfo entries by type: folder, page, flow entries,
 * DLL-produced page list, or a remote subsystem tree fetched over a web service. GetTreeText turns
 * each node into an addMenuFolderItem or addMenuItem call, and GetTreeScript concatenates these
 * for a root level and a list of parent levels. GetFirstPageNode descends through folders to find
 * the first page. GetAllModuleInfo and CombineModuleTree build the full parent/child tree in
 * memory without privilege filtering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Linger.Common;
using DBAdapte;
using NorviviaEncode;
using FreeGrid;

/// <summary>
///     模块导航条辅助类
/// </summary>
public class NorviviaModule
{
    /// <summary>
    ///     模块类型
    /// </summary>
    public enum eModuleType
    {
        eModule = 1,
        ePage = 2,
        eFlow = 3,
        ePageList = 4,
        ePDP = 5,
    }

    /// <summary>
    ///     节点类型
    /// </summary>
    public enum eNodeType
    {
        eFold = 0,
        ePage = 1,
    }

    /// <summary>
    ///     模块信息
    /// </summary>
    public class ModuleInfo
    {
        /// <summary>
        ///     模块id，模块名称，模块类型，模块参数，模块图标，模块权限
        /// </summary>
        public int _id = 0;
        public string _name = string.Empty;
        public eModuleType _type = eModuleType.eModule;
        public string _priv = string.Empty;
        public string _arg = string.Empty;

        public string _img = string.Empty;
        public string _img_hover = string.Empty;
        public string _img_select = string.Empty;

        /// <summary>
        /// _idx is the sort position within the parent, and a _pid of 0 marks a root in
        /// CombineModuleTree.
        /// </summary>
        public int _idx = 0;
        public int _pid = 0;
        /// <summary>
        /// Filled only by CombineModuleTree.
        /// </summary>
        public List<ModuleInfo> lstSub = new List<ModuleInfo>();

        /// <summary>
        /// GetModuleInfoFromReader does not set _system; when it is set, links are routed through
        /// the single-connect page.
        /// </summary>
        public string _system = string.Empty;

        public string GetRealURL(string strUrl)
        {
            // With _system "A" and url /p.aspx, the result is /SingleConnect/C.aspx?S=A&U=/p.aspx,
            // with the url appended as it is.
            if (!string.IsNullOrEmpty(_system))
                return "/SingleConnect/C.aspx?S=" + _system + "&U=" + strUrl;
            else
                return strUrl;
        }
    }

    /// <summary>
    ///     显示节点对象
    /// </summary>
    public class ShowNodeInfo
    {
        /// <summary>
        /// Folders carry their key in _id and pages carry it in _data; a node's _parent is looked
        /// up on the client against these keys.
        /// </summary>
        public eNodeType _type = eNodeType.ePage;
        public string _text = string.Empty;
        public string _parent = string.Empty;
        public string _id = "0";
        public string _linkurl = string.Empty;
        public string _data = string.Empty;
        public bool _jump = false;

        /// <summary>
        /// Folder node whose id is the module number.
        /// </summary>
        public ShowNodeInfo(string strNodeText, string strParentNode, string strLinkURL, int nFoldId)
        {
            _type = eNodeType.eFold;
            _text = strNodeText;
            _parent = strParentNode;
            _linkurl = strLinkURL;
            _id = nFoldId.ToString();
        }
        /// <summary>
        /// Folder node with a string id; _jump makes its script mark the client node as already
        /// loaded.
        /// </summary>
        public ShowNodeInfo(string strNodeText, string strParentNode, string id, string strLinkURL, bool bNoUse)
        {
            _jump = true;
            _type = eNodeType.eFold;
            _text = strNodeText;
            _parent = strParentNode;
            _id = id;
            _linkurl = strLinkURL;
        }
        /// <summary>
        /// Page node; strNodeData is the key that child nodes use as their parent.
        /// </summary>
        public ShowNodeInfo(string strNodeText, string strParentNode, string strLinkURL, string strNodeData)
        {
            _type = eNodeType.ePage;
            _text = strNodeText;
            _parent = strParentNode;
            _linkurl = strLinkURL;
            _data = strNodeData;
        }

        public string GetTreeText()
        {
            string extraInfo;
            // Top-level nodes pass null as the parent; other nodes look the parent up by key
            // through tree.getNodeByData.
            if (String.IsNullOrEmpty(_parent))
            {
                extraInfo = "null";
            }
            else
            {
                extraInfo = "tree.getNodeByData('" + WebUsing.ClientHelper.GetClientScript(_parent) + "')";
            }

            if (_type == eNodeType.eFold)
            {
                if (!_jump)
                    return String.Format("addMenuFolderItem('{0}',{1},'{2}','{3}');", WebUsing.ClientHelper.GetClientScript(_text), extraInfo, WebUsing.ClientHelper.GetClientScript(_id), WebUsing.ClientHelper.GetClientScript(_linkurl));
                else
                    return String.Format("addMenuFolderItem('{0}',{1},'{2}','{3}').isLoaded = true;", WebUsing.ClientHelper.GetClientScript(_text), extraInfo, WebUsing.ClientHelper.GetClientScript(_id), WebUsing.ClientHelper.GetClientScript(_linkurl));
            }
            else
            {
                // A page whose text is "欢迎" produces no script.
                if (_text == "欢迎") return "";
                return String.Format("addMenuItem('{0}',{1},'{2}','{3}');", WebUsing.ClientHelper.GetClientScript(_text), extraInfo, WebUsing.ClientHelper.GetClientScript(_linkurl), WebUsing.ClientHelper.GetClientScript(_data));
            }
        }
    }

    #region 静态方法

    /// <summary>
    ///     desc:获取真正URL
    /// </summary>
    public static string GetRealURL(string strUrl)
    {
        // Every occurrence of localhost is replaced, including inside paths or query values.
        strUrl = strUrl.Replace("localhost", NorviviaWebUI.GetServerIP());

        string strLogin = "[login]";
        // [login] becomes login=<encrypted session userid>&token=<session userpwd>. If either
        // session value is null, ToString throws.
        if (strUrl.Contains(strLogin))
        {
            EncryptClass ec = new EncryptClass();
            strUrl = strUrl.Replace(strLogin,
                "login=" + ec.Encrypt(System.Web.HttpContext.Current.Session["userid"].ToString(), "1") +
                "&token=" + System.Web.HttpContext.Current.Session["userpwd"].ToString());
        }
        return strUrl;
    }

    private static ModuleInfo GetModuleInfoFromReader(IDataReader r)
    {
        ModuleInfo ret = new ModuleInfo();
        ret._id = DBAdapte.DBHelper.GetIntFromDB(r["moduleid"], 0);
        ret._name = r["modulename"].ToString();
        // A missing moduletype defaults to 1 (eModule); a number outside the enum still casts but
        // matches no case in GetTreeNodes.
        ret._type = (eModuleType)DBAdapte.DBHelper.GetIntFromDB(r["moduletype"], 1);
        // The argument passes through GetRealURL, so reading a row whose argument holds [login]
        // needs a session.
        ret._arg = GetRealURL(r["modulearg"].ToString());
        ret._img = r["img"].ToString();
        ret._img_hover = r["imghover"].ToString();
        ret._img_select = r["imgselect"].ToString();
        ret._priv = r["modulepriv"].ToString();
        ret._pid = DBAdapte.DBHelper.GetIntFromDB(r["pmoduleid"], 0);
        ret._idx = DBAdapte.DBHelper.GetIntFromDB(r["moduleidx"], 0);

        return ret;
    }

    /// <summary>
    ///     获取导航条对象列表
    /// </summary>
    public static List<ModuleInfo> GetModuleList(DBAdapter db, NorviviaPrivHelper helper, string strParent)
    {
        // An empty parent selects modules whose pmoduleid is NULL; otherwise db.GetSQL formats
        // strParent into the comparison.
        string strSql = "SELECT * FROM tbModuleInfo WHERE pmoduleid";
        if (string.IsNullOrEmpty(strParent))
        {
            strSql += " IS NULL";
        }
        else
        {
            strSql += db.GetSQL("={0}", strParent);
        }
        strSql += " ORDER BY moduleidx";

        List<ModuleInfo> lstModule = new List<ModuleInfo>();
        using (IDataReader r = db.ExecuteReader(strSql))
        {
            while (r.Read())
            {
                string strPriv = r["modulepriv"].ToString();
                // Rows whose modulepriv the helper rejects are skipped before conversion.
                if (!helper.Judge(strPriv)) { continue; }
                lstModule.Add(GetModuleInfoFromReader(r));
            }
        }
        return lstModule;
    }

    /// <summary>
    ///     获取节点列表
    /// </summary>
    public static List<ShowNodeInfo> GetTreeNodes(
        string strUser, DBAdapter db, string strParentNode, List<ModuleInfo> lstModule)
    {
        List<ShowNodeInfo> lstNode = new List<ShowNodeInfo>();
        foreach (ModuleInfo m in lstModule)
        {
            // eModule becomes a folder keyed by the module id. ePage becomes one page keyed by the
            // module id and linked through m.GetRealURL. The other types expand into zero or more
            // nodes, and a type value with no case adds nothing.
            switch (m._type)
            {
                case eModuleType.eModule:
                    lstNode.Add(new ShowNodeInfo(m._name, strParentNode, m._arg, m._id));
                    break;
                case eModuleType.eFlow:
                    AddFlowNode(m, lstNode, strParentNode, m._name, m._arg, strUser);
                    break;
                case eModuleType.ePage:
                    lstNode.Add(new ShowNodeInfo(m._name, strParentNode, m.GetRealURL(m._arg), m._id.ToString()));
                    break;
                case eModuleType.ePageList:
                    AddPageListNode(m, lstNode, db, strParentNode, m._name, m._arg, m._id.ToString());
                    break;
                case eModuleType.ePDP:
                    // ePDP treats the argument as a web service address. It fetches the remote
                    // system id and the show-info tree for this user and module name, then adds
                    // each top-level entry recursively. Data keys are prefixed
                    // <SubSystemName>_<moduleid>_, so with SubSystemName S, module 7 and item 3
                    // the key is S_7_3. A user string that is not numeric makes Int32.Parse throw.
                    SolteTec.WebServiceObject webService = new SolteTec.WebServiceObject();
                    webService.OpenWeb(m._arg);
                    string strSystemID = webService.Invoke(
                        "SystemModule", "GetSystemID", new object[] { }).ToString();
                    string strAllShowInfos = webService.Invoke(
                        "SystemModule", "GetAllShowInfoXml", new object[] { Int32.Parse(strUser), m._name }).ToString();
                    List<ShowInfo> lstAllShowInfo = ModuleHelper.GetShowInfoFromXml(strAllShowInfos);

                    string strParentData = Common.GetConfig("SubSystemName") + "_" + m._id.ToString() + "_";

                    foreach (ShowInfo si in lstAllShowInfo)
                    {
                        AddJumpNode(lstNode, si, strParentNode, strParentData, strSystemID);
                    }
                    break;
            }
        }

        return lstNode;
    }

    private static void AddJumpNode(List<ShowNodeInfo> lstNode, ShowInfo si, string strParentNode,
        string strParentData, string strSystemID)
    {
        // Folders without a parent hang under strParentNode, and nested folders reference their
        // parent's prefixed id. Children are added right after their folder, so each parent's
        // script precedes its children's.
        if (si.Type == FreeGrid.eNodeType.eFold)
        {
            if (si.GetParent() == null)
            {
                lstNode.Add(new ShowNodeInfo(si.Text, strParentNode, strParentData + si.ID, si.LinkURL, false));
            }
            else
            {
                lstNode.Add(new ShowNodeInfo(si.Text, strParentData + si.ParentID, strParentData + si.ID, si.LinkURL, false));
            }

            foreach (ShowInfo sinfo in si.Children)
            {
                AddJumpNode(lstNode, sinfo, strParentNode, strParentData, strSystemID);
            }

        }
        else
        {
            // Pages link through ModuleHelper.GetRealURL with the remote system id and use the
            // prefixed Data as their key.
            if (si.GetParent() == null)
            {
                lstNode.Add(new ShowNodeInfo(si.Text, strParentNode,
                    ModuleHelper.GetRealURL(strSystemID, si.LinkURL), strParentData + si.Data));
            }
            else
            {
                lstNode.Add(new ShowNodeInfo(si.Text, strParentData + si.ParentID,
                    ModuleHelper.GetRealURL(strSystemID, si.LinkURL), strParentData + si.Data));
            }
        }
    }

    private static void AddFlowNode(ModuleInfo info, List<ShowNodeInfo> lstNode, string strParentNode, string strName, string arg, string strUser)
    {
        // The argument needs at least six comma-separated parts: flow id, open item id, field,
        // value, search item name, search item value; fewer parts throw.
        string[] arrParams = arg.Split(',');
        string strFlowID = arrParams[0];
        string strOpenItemID = arrParams[1];
        string strOpenItemField = arrParams[2];
        string strOpenItemValue = arrParams[3];
        string strSearchItemName = arrParams[4];
        string strSearchItemValue = arrParams[5];
        FlowServer.FlowServer flow = FlowUsing.GetFlowServer(strFlowID);
        // The create entry appears only for users with write privilege on the flow.
        if (FlowHelper.HasWritePriv(flow, strUser, strFlowID))
            lstNode.Add(new ShowNodeInfo("创建" + strName, strParentNode,
                info.GetRealURL(String.Format("/f.aspx?flowid={0}", strFlowID)),
                "createitem_" + strFlowID));

        // With FlowNodeDetail set to 1, one entry is added per node returned for the user,
        // labelled name(count). Otherwise a single processing entry is added when the user has any
        // privileged node.
        if (Common.GetConfig("FlowNodeDetail") == "1")
        {
            List<FlowHelper.FlowNode> lstFlowNode = FlowHelper.GetUserNode(strFlowID, strUser, flow);
            foreach (FlowHelper.FlowNode fn in lstFlowNode)
            {
                lstNode.Add(new ShowNodeInfo(String.Format("{0}({1})", fn.nodename, fn.nodeitems), strParentNode,
                    info.GetRealURL(String.Format("/fil.aspx?flowid={0}&nodeid={1}", strFlowID, fn.nodeid)),
                    "node_" + strFlowID + fn.nodeid));
            }
        }
        else
        {
            ArrayList arrNode = flow.GetHasPrivNodes(strUser, strFlowID);

            if (arrNode.Count > 0)
            {
                lstNode.Add(new ShowNodeInfo(strName + "处理", strParentNode,
                    info.GetRealURL(String.Format("/p.aspx?f=flowlist&flowid={0}", strFlowID)),
                    "dealitem_" + strFlowID));
            }
        }

        // The search entry is added for every flow module; slx and slc both receive
        // strSearchItemValue.
        lstNode.Add(new ShowNodeInfo(strName + "查找", strParentNode,
            info.GetRealURL(String.Format("fis.aspx?flowid={0}&sx={1}&slx={2}&slc={3}",
            strFlowID, strSearchItemName, strSearchItemValue, strSearchItemValue)),
            "search_" + strFlowID));
    }

    private static void AddPageListNode(ModuleInfo info, List<ShowNodeInfo> lstNode, DBAdapter db, string strParentNode,
        string strListGetter, string strUrl, string strId)
    {
        // The module name is parsed as a DLL method reference and invoked with (db, null). Its
        // result is read as a list of label and format-argument pairs.
        SolteTec.NorviviaDllUsing subDll = new SolteTec.NorviviaDllUsing();
        subDll.Parse(strListGetter);
        List<KeyValuePair<string, object[]>> lstHistory = null;
        try
        {
            lstHistory = subDll.Invoke(new object[] { db, null }) as List<KeyValuePair<string, object[]>>;
        }
        catch
        {
            // A failed call adds an error node; lstHistory stays null, so the method then returns.
            lstNode.Add(new ShowNodeInfo("模块错误", strParentNode, "", "pl_" + strId + "_error"));
        }
        if (lstHistory == null) return;
        foreach (KeyValuePair<string, object[]> kv in lstHistory)
        {
            // Each label's link is strUrl formatted with its object[] values. The data key uses
            // the label up to the first '(', so "Orders(5)" with id 9 gives pl_9_Orders while the
            // full label is shown; a '(' at position 0 is kept.
            string result = kv.Key;
            int nIndex = result.IndexOf('(');
            if (nIndex > 0) result = result.Substring(0, nIndex);
            lstNode.Add(new ShowNodeInfo(kv.Key, strParentNode,
                info.GetRealURL(String.Format(strUrl, kv.Value)), "pl_" + strId + "_" + result));
        }
    }
    
    /// <summary>
    ///     获取第一个页面节点
    /// </summary>
    public static ShowNodeInfo GetFirstPageNode(DBAdapter db, NorviviaPrivHelper helper, string strUser, string strParent)
    {
        // Modules are tried in order, and the first one that yields a page wins; the result is
        // null when none does.
        List<NorviviaModule.ModuleInfo> lst = NorviviaModule.GetModuleList(db, helper, strParent);
        if (lst.Count == 0) return null;
        foreach (ModuleInfo m in lst)
        {
            ShowNodeInfo n = GetFirstPageNode(db, helper, strUser, strParent, m);
            if (n != null) return n;
        }
        return null;
    }

    /// <summary>
    ///     获取指定模块下的第一个页面节点
    /// </summary>
    public static ShowNodeInfo GetFirstPageNode(DBAdapter db, NorviviaPrivHelper helper, string strUser, string strParent, ModuleInfo m)
    {
        List<NorviviaModule.ModuleInfo> lst = new List<ModuleInfo>();
        lst.Add(m);
        // Only the first node of the module's expansion is examined. A page is returned at once,
        // and a folder makes the search continue on the level whose parent is the folder's _id.
        List<NorviviaModule.ShowNodeInfo> lstNode = NorviviaModule.GetTreeNodes(strUser, db, strParent, lst);
        if (lstNode.Count == 0) return null;
        NorviviaModule.ShowNodeInfo n = lstNode[0];
        if (n._type == eNodeType.ePage) return n;
        return GetFirstPageNode(db, helper, strUser, n._id.ToString());
    }

    /// <summary>
    ///     首页使用
    /// </summary>
    public static NorviviaModule.ShowNodeInfo GetFirstPageNode(int nUserNum, bool bCheckVersion)
    {
        // Starts at the root level (empty parent), using the user number as the user string and
        // the current DB manager's default adapter.
        NorviviaPrivHelper helper = new NorviviaPrivHelper(nUserNum, bCheckVersion);
        DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);
        return GetFirstPageNode(db, helper, nUserNum.ToString(), "");
    }

    /// <summary>
    ///     读取所有模块信息
    /// </summary>
    public static List<ModuleInfo> GetAllModuleInfo(DBAdapter db)
    {
        // Ordering by parent and then index lets CombineModuleTree append children in display
        // order.
        String strSql = "SELECT * FROM tbModuleInfo ORDER BY pmoduleid,moduleidx";
        List<ModuleInfo> lst = new List<ModuleInfo>();
        using (IDataReader r = db.ExecuteReader(strSql))
        {
            while (r.Read())
            {
                ModuleInfo mod = GetModuleInfoFromReader(r);
                lst.Add(mod);
            }
        }
        return lst;
    }

    /// <summary>
    ///     组合模块树
    /// </summary>
    public static ModuleInfo CombineModuleTree(List<ModuleInfo> lstAllModule)
    {
        ModuleInfo full = new ModuleInfo();
        List<ModuleInfo> lstRoot = full.lstSub;
        foreach (ModuleInfo mi in lstAllModule)
        {
            // Modules with _pid 0 become roots, and children whose parent id is not in the list
            // are dropped. Parents are found by linear search in the same list, so a child that
            // appears before its parent is still attached.
            if (mi._pid == 0)
            {
                lstRoot.Add(mi);
            }
            else
            {
                ModuleInfo parent = lstAllModule.Find(
                    delegate(ModuleInfo m1) { return m1._id == mi._pid; });
                if (parent == null) continue;
                parent.lstSub.Add(mi);
            }
        }
        return full;
    }

    /// <summary>
    ///     获取模块导航条
    /// </summary>
    public static string GetTreeScript(DBAdapter db, NorviviaPrivHelper helper, string strRoot, int nUserNum, string[] arrParent)
    {
        // The root level comes first, then each level in arrParent, and node scripts are joined
        // with no separator. A child node finds its parent through getNodeByData, so the parent's
        // script must come earlier in the output.
        string strScript = string.Empty;

        List<NorviviaModule.ModuleInfo> lstModule = GetModuleList(db, helper, strRoot);
        List<NorviviaModule.ShowNodeInfo> lstNode = NorviviaModule.GetTreeNodes(nUserNum.ToString(), db, strRoot, lstModule);
        
        strScript += SolteTec.StringHelper.LinkArray(lstNode, "",
            delegate(NorviviaModule.ShowNodeInfo n) { return n.GetTreeText(); });

        foreach (string strParentNode in arrParent)
        {
            List<NorviviaModule.ModuleInfo> lstTemp = GetModuleList(db, helper, strParentNode);
            List<NorviviaModule.ShowNodeInfo> lstTempNode = NorviviaModule.GetTreeNodes(nUserNum.ToString(), db, strParentNode, lstTemp);
            strScript += SolteTec.StringHelper.LinkArray(lstTempNode, "",
                delegate(NorviviaModule.ShowNodeInfo n) { return n.GetTreeText(); });
        }

        return strScript;
    }
    #endregion
}
