/*
 * Builds navigation menus from the tbModuleInfo table. Module rows are read through a DBAdapter,
 * filtered by a NorviviaPrivHelper's Judge check, and turned into ShowInfo folder and page entries
 * according to each row's module type. Flow modules expand into create, process or node, and
 * search pages through FlowServer, while page-list modules call a parsed method whose key/value
 * pairs become one page each. GetAllShowInfo builds the whole tree in memory with
 * CombineModuleTree, fetching other systems' subtrees over a web service, and serialises one
 * folder's children to the XML that GetShowInfoFromXml reads back. GetRealURL rewrites links with
 * the request host and session login values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using DBAdapte;
using NorviviaClassExt;
using FreeGrid;
using SolteTec;

namespace FreeGrid
{
    public class ModuleHelper
    {
        public static string GetRealURL(string strUrl)
        {
            strUrl = strUrl.Replace("localhost", System.Web.HttpContext.Current.Request.ServerVariables["HTTP_HOST"].Split(':')[0]);
            string strLogin = "[login]";
            // When the "[login]" marker is present, it is replaced by a login parameter and a
            // token parameter. The login value is the session userid passed through
            // EncryptClass.Encrypt with the argument "1", and the token is the session userpwd
            // value. Both session entries must exist or ToString throws.
            if (strUrl.Contains(strLogin))
            {
                NorviviaEncode.EncryptClass encode = new NorviviaEncode.EncryptClass();
                strUrl = strUrl.Replace(strLogin, "login="+ encode.Encrypt(System.Web.HttpContext.Current.Session["userid"].ToString(),"1") + "&token=" +System.Web.HttpContext.Current.Session["userpwd"].ToString());
            }
            return strUrl;
        }
        
        /// <summary>
        /// Each call creates a new ModuleInfo filled from the reader's current row, so callers can
        /// keep the returned object after the reader moves on.
        /// </summary>
        private static ModuleInfo GetModuleInfoFromReader(IDataReader r)
        {
            ModuleInfo info = new ModuleInfo();
            info.LoadFromReader(r);
            return info;
        }
        /// <summary>
        /// 得到模块列表
        /// </summary>
        public static List<ModuleInfo> GetModuleList(DBAdapter db, NorviviaPrivHelper helper, string strParent)
        {
            // Selects the direct children of strParent ordered by moduleidx. A null or empty
            // strParent selects the top-level rows with "IS NULL", because a "= NULL" comparison
            // matches no row in SQL.
            string strSQL = @"SELECT * FROM tbModuleInfo WHERE pmoduleid";
            if (string.IsNullOrEmpty(strParent)) strSQL += " IS NULL";
            else strSQL += db.GetSQL("={0}", strParent);
            strSQL += " ORDER BY moduleidx";

            List<ModuleInfo> lst = new List<ModuleInfo>();
            using (IDataReader r = db.ExecuteReader(strSQL))
            {
                while (r.Read())
                {
                    // A row whose modulepriv fails helper.Judge is skipped, so the list holds only
                    // the allowed modules, still in moduleidx order.
                    string strPriv = r["modulepriv"].ToString();
                    if (!helper.Judge(strPriv))
                        continue;
                    lst.Add(GetModuleInfoFromReader(r));
                }
            }
            return lst;
        }
        /// <summary>
        /// 同上，显示信息不同
        /// </summary>
        public static List<ShowInfo> GetTreeNodes(string strUser, DBAdapter db, string strParentNode, List<ModuleInfo> lstModule)
        {
            // Maps each module to zero or more entries under strParentNode, keeping the input
            // order. A module becomes one folder and a page becomes one page whose URL is the raw
            // Argument. A flow or a page list may add several pages, and PDP or unlisted types add
            // nothing. No privilege check or GetRealURL rewriting happens here; the list passed in
            // is expected to be filtered already, as GetModuleList does.
            List<ShowInfo> lstNode = new List<ShowInfo>();
            foreach (ModuleInfo info in lstModule)
            {
                switch (info.Type)
                {
                    case eModuleType.eModule:
                        //新增
                        ShowInfo node = ShowInfo.CreateFoldInfo(info.Name, strParentNode, info.ID.ToString());
                        lstNode.Add(node);
                        break;
                    case eModuleType.eFlow:
                        AddFlowNode(info, lstNode, strParentNode, info.Name, info.Argument, strUser);

                        break;
                    case eModuleType.ePage:
                        ShowInfo nodePage = ShowInfo.CreatePageInfo(info.Name, strParentNode, info.Argument, info.ID.ToString());
                        lstNode.Add(nodePage);
                        break;
                    case eModuleType.ePageList:
                        AddPageListNode(info, lstNode, db, strParentNode, info.Name, info.Argument, info.ID.ToString());
                        break;
                    case eModuleType.ePDP:
                        break;
                }
            }

            return lstNode;
        }

        /// <summary>
        /// Adds up to three kinds of pages for one flow. A create page is added only with write
        /// privilege, then either per-node pages or a single process page, and finally a search
        /// page that is added without any privilege check.
        /// </summary>
        private static void AddFlowNode(ModuleInfo info, List<ShowInfo> lstNode, string strParentNode, string strName, string arg, string strUser)
        {
            // Argument must have at least six comma-separated fields, or the indexing throws
            // IndexOutOfRangeException. For example, "12,a,b,c,s,t" gives flow id 12 and a search
            // URL ending in "sx=s&slx=t&slc=t", because field 5 fills both slx and slc.
            string[] arr = arg.Split(',');
            string strFlowid = arr[0];
            string strWord = arr[1];
            string stSelType = arr[2];
            string stHasCode = arr[3];
            string strStateItem = arr[4];
            string strFlowType = arr[5];

            FlowServer.FlowServer flow = FlowUsing.GetFlowServer(strFlowid);
            
            //创建权限
            if (FlowHelper.HasWritePriv(flow, strUser, strFlowid))
                lstNode.Add(ShowInfo.CreatePageInfo("创建" + strName, strParentNode, string.Format("/f.aspx?flowid={0}", strFlowid), "createitem_" + strFlowid));
            
            // When the FlowNodeDetail setting is "1", one page is added per node that GetUserNode
            // returns, labelled "name(items)". Otherwise a single process page is added, and only
            // when GetHasPrivNodes returns at least one node.
            if (Common.GetConfig("FlowNodeDetail") == "1")//是否显示审批项目
            {
                List<FlowHelper.FlowNode> lstNodes = FlowHelper.GetUserNode(strFlowid, strUser, flow);
                foreach (FlowHelper.FlowNode fnode in lstNodes)
                {
                    lstNode.Add(ShowInfo.CreatePageInfo(string.Format("{0}({1})", fnode.nodename, fnode.nodeitems), strParentNode, string.Format("/fil.aspx?flowid={0}&nodeid={1}", strFlowid, fnode.nodeid), "node_"+ strFlowid+ fnode.nodeid));
                }
            }
            else
            {
                ArrayList lst = flow.GetHasPrivNodes(strUser, strFlowid);
                if (lst.Count > 0)//处理权限，用户至少有一个节点的审核权限
                {
                    lstNode.Add(ShowInfo.CreatePageInfo(strName + "处理", strParentNode, string.Format("/p.aspx?f=flowlist&flowid={0}", strFlowid), "dealitem_" + strFlowid));
                }
            }
            //按照主题查找权限
            lstNode.Add(ShowInfo.CreatePageInfo(strName + "查找", strParentNode, string.Format("fis.aspx?flowid={0}&sx={1}&slx={2}&slc={3}", strFlowid, strStateItem, strFlowType, strFlowType), "search_" + strFlowid));
        }


        /// <summary>
        /// Treats strListGetter, which is the module's name, as a call description for
        /// NorviviaDllUsing. It invokes that call with the adapter and a null second argument and
        /// expects a List&lt;KeyValuePair&lt;string, object[]&gt;&gt;. Any exception or any other
        /// result type leaves lstNode unchanged.
        /// </summary>
        private static void AddPageListNode(ModuleInfo info, List<ShowInfo> lstNode, DBAdapter db, string strParentNode, string strListGetter, string strUrl, string strId)
        {
            NorviviaDllUsing using_ = new NorviviaDllUsing();
            using_.Parse(strListGetter);

            object o;
            try
            {
                o = using_.Invoke(new object[] { db, null });
            }
            catch 
            {
                return;
            }
            List<KeyValuePair<string, object[]>> lstKV = o as List<KeyValuePair<string, object[]>>;
            if (lstKV == null) return;
            foreach (KeyValuePair<string, object[]> pair in lstKV)
            {
                string strArg = pair.Key;
                // The id suffix is the key up to its first '('. For example, "Sales(3)" gives
                // "pl_<id>_Sales", while a key without '(' or one starting with it is used whole.
                // The full key stays the label, and the pair's values fill the {0}, {1}…
                // placeholders of strUrl.
                int nIndex = strArg.IndexOf('(');

                if (nIndex > 0) strArg = strArg.Substring(0, nIndex);
                lstNode.Add(ShowInfo.CreatePageInfo(pair.Key, strParentNode, string.Format(strUrl, pair.Value), "pl_"+strId+"_"+strArg));

            }

        }

        /// <summary>
        /// Depth-first search for the first reachable page. Children of strParent are tried in
        /// moduleidx order and the first one that yields a page wins. Returns null when no module
        /// or descendant produces one.
        /// </summary>
        private static ShowInfo GetFirstPageNode(DBAdapter db, NorviviaPrivHelper helper, string strUser, string strParent)
        {
            List<ModuleInfo> lstModule = GetModuleList(db, helper, strParent);
            if (lstModule.Count == 0) return null;

            foreach (ModuleInfo info in lstModule)
            {
                ShowInfo info2 = GetFirstPageNode(db, helper, strUser, strParent, info);
                if (info2 != null)
                    return info2;
            }
            return null;
        }

        /// <summary>
        /// Expands one module with GetTreeNodes and looks only at its first entry. An entry of Type
        /// ePage is returned. Any other entry has its ID used as a parent module id for another
        /// search, which fits a folder whose ID is the module id. The helper and user pass through
        /// unchanged, so privilege filtering applies at every depth.
        /// </summary>
        private static ShowInfo GetFirstPageNode(DBAdapter db, NorviviaPrivHelper helper, string strUser, string strParent,ModuleInfo m)
        {
            List<ModuleInfo> lstModule = new List<ModuleInfo>();
            lstModule.Add(m);

            List<ShowInfo> lstShow = GetTreeNodes(strUser, db, strParent, lstModule);
            if (lstShow.Count == 0) return null;
            ShowInfo si = lstShow[0];

            if (si.Type == eNodeType.ePage) return si;
            return GetFirstPageNode(db, helper,  strUser, si.ID.ToString());
        }

        /// <summary>
        /// Uses the current manager's adapter named by an empty string and starts at the top level.
        /// Unlike GetAllShowInfo, it does not call CreateDBManager itself.
        /// </summary>
        public static ShowInfo GetFirstPageNode(int nUserNum, bool bCheckVersion)
        {
            NorviviaPrivHelper helper = new NorviviaPrivHelper(nUserNum, bCheckVersion);
            DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);

            return GetFirstPageNode( db, helper, nUserNum.ToString(), "");
        }


        /// <summary>
        /// Returns every row as a flat list ordered by parent, then index. For a PDP row, the text
        /// before the first ':' in Argument names the adapter of another database. That database's
        /// rows are read recursively and combined into a tree that becomes the row's Children.
        /// Those remote rows are not added to the flat list.
        /// </summary>
        public static List<ModuleInfo> GetAllModuleInfo(DBAdapter db)
        {
            string strSQL = @"SELECT * FROM tbModuleInfo ORDER BY pmoduleid,moduleidx";

            List<ModuleInfo> lst = new List<ModuleInfo>();
            using (IDataReader r = db.ExecuteReader(strSQL))
            {
                while (r.Read())
                {
                    ModuleInfo info = GetModuleInfoFromReader(r);
                    lst.Add(info);

                    //同时解决远程关联的子模块
                    if (info.Type == eModuleType.ePDP)
                    {
                        string[] result = info.Argument.Split(':');
                        DBAdapter dbRemote = NorviviaGrid.GetCurrDBManager().GetDBAdapter(result[0]);
                        List<ModuleInfo> lstChildren = GetAllModuleInfo(dbRemote);
                        info.Children = CombineModuleTree(lstChildren).Children;
                    }
                }
            }
            return lst;
        }

		/// <summary>
		/// Links a flat list into a tree in place, returning a new empty root. Rows with Parent 0
		/// go under the root, and every other row is appended to the Children of the first row
		/// whose ID equals its Parent. A row whose parent is absent is dropped. For example, A(ID
		/// 1, Parent 0), B(ID 2, Parent 1) and C(ID 3, Parent 9) give root→A→B, with C dropped.
		/// Objects are shared, not copied, so a second call on the same list appends the children
		/// again.
		/// </summary>
		public static ModuleInfo CombineModuleTree(List<ModuleInfo> lstAllModule)//特定记录列表：表示父节点为0的模块
		{
			ModuleInfo allmodule = new ModuleInfo();//父节点为0的模块
			// lstfirst is the root's own Children list, so adding to it fills the returned tree.
			List<ModuleInfo> lstfirst = allmodule.Children;
            
            foreach (ModuleInfo mi in lstAllModule)
            {
                if (mi.Parent == 0)//父节点
                {
                    lstfirst.Add(mi);
                    continue;
                }
                //其余节点遍历当前所有record判断父节点并添加,包含子模块记录，如果父节点不存在，则放弃此记录
                ModuleInfo q = lstAllModule.Find(delegate(ModuleInfo m)
                {
                    return m.ID == mi.Parent;
                });
                if (null == q) continue;
                q.Children.Add(mi);
                
            }

			return allmodule;
		}

        /// <summary>
        /// 根据目录得到全部的树形内容
        /// </summary>
        public static string GetTreeScript(DBAdapter db, NorviviaPrivHelper helper, int nUserNum, string[] arrParent)
        {
            // Concatenates the tree text of the top-level entries, then of the entries under each
            // id in arrParent, in array order. Each level is filtered by GetModuleList and
            // expanded by GetTreeNodes. LinkArray joins the entries' GetTreeText values with an
            // empty separator.
            string strText = string.Empty;
            List<ModuleInfo> lstModule = GetModuleList(db, helper,  "");
            List<ShowInfo> lstShow = GetTreeNodes(nUserNum.ToString(), db, "", lstModule);

            strText += StringHelper.LinkArray<ShowInfo>(lstShow, "", n => n.GetTreeText());

            foreach (string strParent in arrParent)
            {
                lstModule = GetModuleList(db, helper, strParent);
                lstShow = GetTreeNodes(nUserNum.ToString(), db, strParent, lstModule);
                strText += StringHelper.LinkArray<ShowInfo>(lstShow, "", n => n.GetTreeText());
            }

            return strText;
        }

        #region 创建模块树
        /// <summary>
        /// Appends one ModuleInfo per result row to parent.Children without privilege checks or
        /// nesting. arrArgs are handed to ExecuteReader together with the SQL.
        /// </summary>
        private static void FillSubModuleBySQL(ModuleInfo parent, DBAdapter db, string strSQL, params object[] arrArgs)
        {
            using (IDataReader r = db.ExecuteReader(strSQL, arrArgs))
            {
                while (r.Read())
                {
                    ModuleInfo submi = new ModuleInfo();
                    submi.LoadFromReader(r);
                    parent.Children.Add(submi);
                }
            }
        }

        /// <summary>
        /// Loads all rows under a scratch root, then rebuilds them into a tree; the returned root
        /// is the new one from CombineModuleTree.
        /// </summary>
        public static ModuleInfo GetAllModules(DBAdapter db)
        {
            ModuleInfo all = new ModuleInfo();
            FillSubModuleBySQL(all, db, "SELECT * FROM tbModuleInfo ORDER BY pmoduleid,moduleidx");
            return CombineModuleTree(all.Children);
        }


        public static void FillSubModules(ModuleInfo parent, DBAdapter db)
        {
            // An ID of 0 or below is treated as the top level (pmoduleid IS NULL); otherwise the
            // rows whose pmoduleid equals parent.ID are loaded. A repeated call appends the rows
            // again rather than replacing them.
            if (!(parent.ID > 0))
                FillSubModuleBySQL(parent, db, "SELECT * FROM tbModuleInfo WHERE pmoduleid IS NULL ORDER BY moduleidx");
            else FillSubModuleBySQL(parent, db, "SELECT * FROM tbModuleInfo WHERE pmoduleid={0} ORDER BY moduleidx", parent.ID);
        }

        #endregion

        #region 根据用户权限和数据自动创建起菜单树
        public static string GetAllModuleInfo(int nUserNum, bool bCheckVersion)
        {
            using (NorviviaGrid.CreateDBManager())
            {
                DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);
                NorviviaPrivHelper priv = new NorviviaPrivHelper(nUserNum, bCheckVersion);

                return string.Empty;
            }
        }

        public static List<ShowInfo> GetShowInfoList(List<ModuleInfo> moduleList, NorviviaPrivHelper helper)
        {
            return null;
        }
        #endregion
        /// <summary>
        /// 
        /// </summary>
        /// <param name="strSystem">系统英文名</param>
        /// <param name="strUrl"></param>
        /// <returns></returns>
        public static string GetRealURL(string strSystem, string strUrl)
        {
            // With a system name, the URL becomes the U parameter of the SingleConnect page. For
            // example, "HR" and "/a.aspx" give "/SingleConnect/C.aspx?S=HR&U=/a.aspx". With a null
            // or empty name, the URL is returned unchanged.
            if(!string.IsNullOrEmpty(strSystem))
                return "/SingleConnect/C.aspx?S=" + strSystem + "&U=" + strUrl;
            return strUrl;
        }

        public static string GetSubShowInfoXml(int nUserNum, string parent)
        {
            using (NorviviaGrid.CreateDBManager())
            {
                return string.Empty;
            }
        }

        public static string ShowInfoListToXml(List<ShowInfo> lstInfo)
        {
            // Wraps each entry's GetXml output in a ROOT element behind a UTF-8 declaration.
            // GetAllShowInfo builds the same layout, and GetShowInfoFromXml parses it.
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" ?>");
            strBuilder.Append(@"<ROOT>");

            foreach (ShowInfo info in lstInfo)
            {
                strBuilder.Append(info.GetXml());
            }

            strBuilder.Append(@"</ROOT>");
            return strBuilder.ToString();
        }

        public static List<ShowInfo> GetShowInfoFromXml(string strXml)
        {
            List<ShowInfo> lstInfo = new List<ShowInfo>();
            // A null or empty string yields an empty list instead of a parse error. Any other text
            // must be well-formed XML, or LoadXml throws.
            if (string.IsNullOrEmpty(strXml)) return lstInfo;
            XmlDocument doc = new XmlDocument();
            // With no resolver, DTDs and external entities referenced by the text are not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(strXml);
            // Every child node of the document element becomes one ShowInfo through LoadXml.
            foreach(XmlNode xnChild in doc.DocumentElement.ChildNodes)
            {
                ShowInfo info = new ShowInfo();
                info.LoadXml(xnChild);
                lstInfo.Add(info);
            }
            return lstInfo;
        }

        /// <summary>
        /// Opens its own DBManager scope and loads the whole module tree. It then builds a
        /// privilege-checked ShowInfo tree under an empty root, using a helper without version
        /// checking. Only the children of the folder named by path are written out, where "/" means
        /// the root.
        /// </summary>
        public static string GetAllShowInfo(int nUserNum,string path)
        {
            using (NorviviaGrid.CreateDBManager())
            {
                DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);
                NorviviaPrivHelper helper = new NorviviaPrivHelper(nUserNum, false);
                ModuleInfo allmodule = new ModuleInfo();
                FillSubModuleBySQL(allmodule, db, "SELECT * FROM tbModuleInfo ORDER BY pmoduleid,moduleidx");
                allmodule = CombineModuleTree(allmodule.Children);
                ShowInfo root = ShowInfo.CreateFoldInfo("", "", "");
                string strRoot = "/";
                // Remote subtrees are fetched only when the full tree is requested with path "/";
                // any other path sets the skip flag.
                bool bPath = (path != strRoot);
                foreach (ModuleInfo mi in allmodule.Children)
                {
                    GetModuleShowInfo(db,helper,nUserNum,mi,root, bPath);
                }
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" ?>");
                strBuilder.Append(@"<ROOT>");
                if(path != strRoot)
                {
                    // The second FindFold argument is true when the path does not start with '/'.
                    // A folder that is not found gives null and so an empty ROOT element.
                    root = root.FindFold(path, !path.StartsWith(strRoot));
                }
                if (root != null)
                {
                    for (int i = 0; i < root.GetChildCount(); i++)
                    {
                        ShowInfo subInfo = root.GetChild(i);
                        strBuilder.Append(subInfo.GetXml());
                    }
                }

                strBuilder.Append(@"</ROOT>");
                return strBuilder.ToString();
            }

        }

        /// <summary>
        /// Recursive version of GetTreeNodes that walks the in-memory tree and attaches entries to
        /// si. A module failing Judge is skipped together with its whole subtree, and a folder
        /// recurses into its Children. Every page URL goes through GetRealURL, so "localhost" and
        /// "[login]" are rewritten. Entries take the module's Parent as their parent id.
        /// </summary>
        private static void GetModuleShowInfo(DBAdapter db,NorviviaPrivHelper helper,int nUserNum,ModuleInfo mi,ShowInfo si,bool bSkipPDP)
        {
            if (!helper.Judge(mi.Priv)) return ;
            switch (mi.Type)
            {
                case eModuleType.eModule:
                    ShowInfo folder = ShowInfo.CreateFoldInfo(mi.Name, mi.Parent.ToString(), mi.ID.ToString());
                    si.AddChild(folder);
                    foreach (ModuleInfo subMi in mi.Children)
                    {
                        GetModuleShowInfo(db, helper, nUserNum, subMi, folder, bSkipPDP);
                    }
                    break;
                case eModuleType.ePage:
                    ShowInfo page1 = ShowInfo.CreatePageInfo(mi.Name, mi.Parent.ToString(), GetRealURL(mi.Argument), mi.ID.ToString());//处理链接
                    si.AddChild(page1);
                    break;
                case eModuleType.ePageList:
                    NorviviaDllUsing using_ = new NorviviaDllUsing();
                    // Same expansion as AddPageListNode, except that each formatted URL goes
                    // through GetRealURL. A failing invoke is swallowed and adds nothing.
                    using_.Parse(mi.Name);

                    List<KeyValuePair<string, object[]>> lstKV = null;
                    try
                    {
                        lstKV = using_.Invoke(new object[] { db, null }) as List<KeyValuePair<string, object[]>>;
                    }
                    catch
                    {

                    }
                    if (lstKV != null)
                    {
                        foreach (KeyValuePair<string, object[]> pair in lstKV)
                        {
                            string strArg = pair.Key;
                            int nIndex = strArg.IndexOf('(');

                            if (nIndex > 0) strArg = strArg.Substring(0, nIndex);
                            ShowInfo subInfo = ShowInfo.CreatePageInfo(pair.Key, mi.Parent.ToString(), GetRealURL(string.Format(mi.Argument, pair.Value)), "pl_" + mi.ID + "_" + strArg);
                            si.AddChild(subInfo);
                        }
                    }
                    break;
                case eModuleType.eFlow:
                    string strUser = nUserNum.ToString();
                    string strIndex = mi.Parent.ToString();
                    // Same six-field Argument layout as AddFlowNode; fewer fields throw.
                    string[] argss = mi.Argument.Split(',');
                    string strFlowid = argss[0];
                    string strWord = argss[1];
                    string stSelType = argss[2];
                    string stHasCode = argss[3];
                    string strStateItem = argss[4];
                    string strFlowType = argss[5];

                    FlowServer.FlowServer flow = FlowUsing.GetFlowServer(strFlowid);

                    //创建权限
                    if (FlowHelper.HasWritePriv(flow, strUser, strFlowid))
                        si.AddChild(ShowInfo.CreatePageInfo("创建" + mi.Name, strIndex, GetRealURL(string.Format("/f.aspx?flowid={0}", strFlowid)), "createitem_" + strFlowid));

                    if (Common.GetConfig("FlowNodeDetail") == "1")//是否显示审批项目
                    {
                        List<FlowHelper.FlowNode> lstNodes = FlowHelper.GetUserNode(strFlowid, nUserNum.ToString(), flow);
                        foreach (FlowHelper.FlowNode fnode in lstNodes)
                        {
                            si.AddChild(ShowInfo.CreatePageInfo(string.Format("{0}({1})", fnode.nodename, fnode.nodeitems), strIndex, GetRealURL(string.Format("/fil.aspx?flowid={0}&nodeid={1}", strFlowid, fnode.nodeid)), "node_" + strFlowid + fnode.nodeid));
                        }
                    }
                    else
                    {
                        ArrayList lst2 = flow.GetHasPrivNodes(strUser, strFlowid);
                        if (lst2.Count > 0)//处理权限，用户至少有一个节点的审核权限
                        {
                            si.AddChild(ShowInfo.CreatePageInfo(mi.Name + "处理", strIndex, GetRealURL(string.Format("/p.aspx?f=flowlist&flowid={0}", strFlowid)), "dealitem_" + strFlowid));
                        }
                    }
                    //按照主题查找权限
                    si.AddChild(ShowInfo.CreatePageInfo(mi.Name + "查找", strIndex, GetRealURL(string.Format("fis.aspx?flowid={0}&sx={1}&slx={2}&slc={3}", strFlowid, strStateItem, strFlowType, strFlowType)), "search_" + strFlowid));
                    break;
                default:
                    // Any type not handled above is treated as a remote system unless the skip
                    // flag is set. The web service at Argument is asked for its system id and for
                    // this user's entries under the module's Name, in GetShowInfoFromXml's format.
                    // Each entry is marked with SetSingleLogin(system id) before being added.
                    // Service errors are not caught here.
                    if (bSkipPDP) break;

                    WebServiceObject wsObject = new WebServiceObject();
                    wsObject.OpenWeb(mi.Argument);

                    string strSN = wsObject.Invoke("SystemModule", "GetSystemID").ToString();

                    string strShowInfoString = wsObject.Invoke("SystemModule", "GetAllShowInfoXml", nUserNum, mi.Name).ToString();
                    List<ShowInfo> lstInfo = GetShowInfoFromXml(strShowInfoString);
                    foreach(ShowInfo info in lstInfo)
                    {
                        info.SetSingleLogin(strSN);
                        si.AddChild(info);
                    }
                    break;
            }
        }
    }
}
