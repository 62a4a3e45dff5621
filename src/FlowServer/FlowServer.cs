/*
 * Answers workflow questions and moves items between nodes. Node definitions come from flow files,
 * which are loaded once per flow name and kept in dictFlow. Item stay records and history are kept
 * through chart, and node rights are checked against the user database. Query methods such as
 * IsHasPriv, IsItemHasPriv and NodeCan decide who may act. Every Item* operation except ItemDelete
 * changes stay records through chart and then appends one history row. The chart store is created
 * without a database and gets one only through SetChartDB.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DBAdapte;

namespace FlowServer
{
    /// <summary>
    /// 工作流服务：流程定义来自 WorkFlowPath 下的流程文件，项目状态在流程库（ChartDB），
    /// 按用户号或权限位（用户库）判断节点处理权
    /// </summary>
    public class FlowServer
    {
        /// <summary>
        /// Signature for a pluggable item-level rights check that receives the server, a limit
        /// type, the flow, the item and the user number.
        /// </summary>
        public delegate bool UserLimitFunc(FlowServer fs, string strLimitType, string strFlowId, string strItemId, string strUserNum);

        private UserDB userDB;
        private ChartDB chart = new ChartDB();
        /// <summary>
        /// Cache of flows keyed by flow name. Whatever Flow.Load returns is stored, so each name is
        /// loaded at most once per FlowServer instance.
        /// </summary>
        private Dictionary<string, Flow> dictFlow = new Dictionary<string, Flow>();

        public FlowServer(DBAdapter userDb)
        {
            userDB = new UserDB(userDb);
        }

        public void SetChartDB(DBAdapter chartDb)
        {
            chart.SetDB(chartDb);
        }

        public DBAdapter GetChartDB()
        {
            return chart.db;
        }

        public Flow GetFlow(string strFlow)
        {
            Flow flow;
            if (!dictFlow.TryGetValue(strFlow, out flow))
            {
                // Flow files are read from the directory named by the FLOW_PATH configuration
                // value.
                flow = Flow.Load(Common.GetConfig(PDPConfig.FLOW_PATH), strFlow);
                dictFlow[strFlow] = flow;
            }
            return flow;
        }

        private GeneralNode GetNode(string strFlow, string strNode)
        {
            Flow flow = GetFlow(strFlow);
            // Yields null when the flow is missing, the node id is unknown, or the node is not a
            // GeneralNode, so callers treat all three cases alike.
            return flow == null ? null : flow.FindNode(strNode) as GeneralNode;
        }

        private List<string> GetNodes(string strFlow, string strType)
        {
            Flow flow = GetFlow(strFlow);
            // A missing flow gives an empty list rather than null, so GetStartNodes and
            // GetEndNodes then return an empty array.
            return flow == null ? new List<string>() : flow.GetNodes(strType);
        }

        public string[] GetStartNodes(string strFlow)
        {
            return GetNodes(strFlow, "start").ToArray();
        }

        public string[] GetEndNodes(string strFlow)
        {
            return GetNodes(strFlow, "end").ToArray();
        }

        public string GetNodeName(string strFlow, string strNode)
        {
            GeneralNode n = GetNode(strFlow, strNode);
            return n == null ? "" : n.Name;
        }

        public string GetNodeInfo(string strNode, string strFlow, string strKey)
        {
            GeneralNode n = GetNode(strFlow, strNode);
            return n == null ? "" : n.GetInfo(strKey);
        }

        public bool IsEndingNode(string strFlow, string strNode)
        {
            GeneralNode n = GetNode(strFlow, strNode);
            return n != null && n.Type == "end";
        }

        public List<string> GetPrivField(string strFlow, string strNode)
        {
            GeneralNode n = GetNode(strFlow, strNode);
            // Copies the node's "fields" list into a new list on each call, so callers can change
            // the result without touching the node definition.
            return n == null ? new List<string>() : new List<string>(n.GetList("fields"));
        }

        // 节点处理权：用户号在 users 中，或有 bits 中的某个权限位
        public bool IsHasPriv(string strUser, string strFlow, string strNode)
        {
            GeneralNode n = GetNode(strFlow, strNode);
            if (n == null)
                return false;
            // A direct grant by user number is checked first. The user database is queried only
            // when that fails, with one query per permission bit until a bit matches.
            if (Array.IndexOf(n.GetList("users"), strUser) >= 0)
                return true;
            foreach (string strBit in n.GetList("bits"))
            {
                if (userDB.IsHasBitPriv(strUser, strBit))
                    return true;
            }
            return false;
        }

        // 项目处理权：有节点处理权，且项目正停留在此节点（新项目则为开始节点）
        public bool IsItemHasPriv(string strUser, string strItem, string strFlow, string strNode)
        {
            if (!IsHasPriv(strUser, strFlow, strNode))
                return false;
            // An empty item id means a new item, which may only be handled at a start node.
            // GetNode cannot return null here, because IsHasPriv already returned false for an
            // unknown node.
            if (string.IsNullOrEmpty(strItem))
                return GetNode(strFlow, strNode).Type == "start";
            return chart.IsStay(strFlow, strItem, strNode);
        }

        public bool IsItemFinish(string strItem, string strFlow)
        {
            return chart.HasState(strFlow, strItem, ItemHistoryRecord.OptType.Finish);
        }

        public bool IsItemInvalid(string strItem, string strFlow)
        {
            return chart.HasState(strFlow, strItem, ItemHistoryRecord.OptType.Abort);
        }

        private bool NodeCan(string strItem, string strFlow, string strNode, string strRight)
        {
            GeneralNode n = GetNode(strFlow, strNode);
            // Delete, kickback, invalid and getback rights need an existing item, so an empty item
            // id is refused before the node's rights are consulted.
            return !string.IsNullOrEmpty(strItem) && n != null && n.Can(strRight);
        }

        public bool IsItemCanDelete(string strItem, string strFlow, string strNode)
        {
            return NodeCan(strItem, strFlow, strNode, "delete");
        }

        public bool IsItemCanKickBack(string strItem, string strFlow, string strNode)
        {
            return NodeCan(strItem, strFlow, strNode, "kickback");
        }

        public bool IsItemCanInvalid(string strItem, string strFlow, string strNode)
        {
            return NodeCan(strItem, strFlow, strNode, "invalid");
        }

        // 取回：此节点可取回，且用户从此节点送出的项目下一节点还没有处理
        public bool IsItemCanGetBack(string strUser, string strItem, string strFlow, string strNode)
        {
            return NodeCan(strItem, strFlow, strNode, "getback") && chart.CanGetBack(strFlow, strItem, strNode, strUser);
        }

        public ArrayList GetHasPrivNodes(string strUser, string strFlow)
        {
            ArrayList arr = new ArrayList();
            Flow flow = GetFlow(strFlow);
            if (flow == null)
                return arr;
            foreach (GeneralNode n in flow.lstNode)
            {
                // Each node is tested through IsHasPriv, which looks the node up again by id; the
                // result keeps the flow's node order.
                if (IsHasPriv(strUser, strFlow, n.ID))
                    arr.Add(n.ID);
            }
            return arr;
        }

        public ArrayList GetStayNodesForItem(string strItem, string strFlow)
        {
            return new ArrayList(chart.GetStayNodes(strFlow, strItem));
        }

        public ArrayList GetItemsInStayNode(string strFlow, string[] arrNode)
        {
            ArrayList arr = new ArrayList();
            foreach (string strNode in arrNode)
            {
                foreach (string strItem in chart.GetItems(strFlow, strNode))
                {
                    // An item staying at several of the given nodes is listed once, at its first
                    // position. Example: nodes [A,B] with A holding [1,2] and B holding [2,3] give
                    // [1,2,3].
                    if (!arr.Contains(strItem))
                        arr.Add(strItem);
                }
            }
            return arr;
        }

        // 停留在节点、等待此用户处理的项目；结束节点为已归档的项目
        public List<string> GetCurrentItems(string strFlow, string strNode, string strUser)
        {
            if (!IsHasPriv(strUser, strFlow, strNode))
                return new List<string>();
            // Items at an end node are archived, so they come from the finished-item query instead
            // of the stay query.
            return IsEndingNode(strFlow, strNode) ? chart.GetFinishItems(strFlow, strNode) : chart.GetItems(strFlow, strNode);
        }

        // 等待此用户处理的所有项目
        public ArrayList GetItemsForUser(string strUser, string strFlow)
        {
            // Converts the ArrayList of node ids into a string array for GetItemsInStayNode.
            return GetItemsInStayNode(strFlow, (string[])GetHasPrivNodes(strUser, strFlow).ToArray(typeof(string)));
        }

        public Dictionary<string, ItemFlowHisList> GetHistoryList(string strFlow, CompsiteCondition cond)
        {
            return chart.GetHistory(strFlow, cond);
        }

        public void ItemCreate(FlowDealInfo info)
        {
            // Only the first item in info is used. The stay record has empty from-node and
            // from-user values and is added before the creation is logged.
            chart.AddStay(info.flow, info.items[0], info.node, "", "");
            chart.AddHis(info, info.items[0], "", "创建", ItemHistoryRecord.OptType.Create, "");
        }

        public void ItemSave(FlowDealInfo info)
        {
            chart.AddHis(info, info.items[0], "", "保存", ItemHistoryRecord.OptType.Save, "");
        }

        public void ItemPassNext(FlowDealInfo info, string strFlowData)
        {
            PassNext(info, info.items[0], strFlowData);
        }

        public void ItemsPassNext(FlowDealInfo info, string strFlowData)
        {
            foreach (string strItem in info.items)
            {
                // Every item is checked before any item is passed, so a lost right on one item
                // stops the batch before the first PassNext runs.
                if (!IsItemHasPriv(info.user, strItem, info.flow, info.node))
                    throw new SolteTec.CanSeeExcept("有人已经处理或权限已经改变，您不能从此节点提交！");
            }
            foreach (string strItem in info.items)
                PassNext(info, strItem, strFlowData);
        }

        // flowData：选中的下一节点，逗号分隔；送到结束节点即归档
        private void PassNext(FlowDealInfo info, string strItem, string strFlowData)
        {
            // Rechecks at submit time that the item still stays at this node, and refuses an
            // unknown node the same way.
            GeneralNode n = GetNode(info.flow, info.node);
            if (n == null || !chart.IsStay(info.flow, strItem, info.node))
                throw new SolteTec.CanSeeExcept("项目已不在此节点，不能提交！");
            List<string> lstNext = n.GetNext();
            List<string> lstTo = new List<string>();
            // Prefixing "" turns a null flowData into an empty string. The chosen ids are kept
            // only if they are successors of this node, and duplicates are dropped. Example:
            // successors [B,C] and flowData "B,X,B,C" give lstTo [B,C]; null or "" gives an empty
            // list and the exception below.
            foreach (string s in ("" + strFlowData).Split(','))
            {
                if (lstNext.Contains(s) && !lstTo.Contains(s))
                    lstTo.Add(s);
            }
            if (lstTo.Count == 0)
                throw new SolteTec.CanSeeExcept("请选择下一节点！");

            // If any chosen successor is an end node, the whole submission counts as archiving.
            // LeaveStay receives null instead of the current node, no new stay records are added
            // even for non-end targets, and history records Finish instead of Pass.
            bool bEnd = lstTo.Exists(s => IsEndingNode(info.flow, s));
            chart.LeaveStay(info.flow, strItem, bEnd ? null : info.node);
            if (!bEnd)
            {
                // Each target gets its own stay record carrying the current node and user, so
                // after a multi-target submit the item stays at several nodes.
                foreach (string s in lstTo)
                    chart.AddStay(info.flow, strItem, s, info.node, info.user);
            }
            // The history row lists all targets joined with commas.
            chart.AddHis(info, strItem, string.Join(",", lstTo), "提交", bEnd ? ItemHistoryRecord.OptType.Finish : ItemHistoryRecord.OptType.Pass, "");
        }

        public void ItemDelete(string strItem, string strFlow)
        {
            chart.Delete(strFlow, strItem);
        }

        public void ItemKickBack(FlowDealInfo info, string strKickNode, FlowExceptEnum type, string strReason)
        {
            string strItem = info.items[0];
            string strTo = strKickNode;
            // KickToNode uses the given strKickNode. The other two modes ask chart for the node
            // the item came from or the node where it was created.
            if (type == FlowExceptEnum.KickToPrev)
                strTo = chart.GetFromNode(info.flow, strItem, info.node);
            else if (type == FlowExceptEnum.KickToStart)
                strTo = chart.GetCreateNode(info.flow, strItem);
            // An unknown target aborts before any stay record changes.
            if (GetNode(info.flow, strTo) == null)
                throw new SolteTec.CanSeeExcept("没有可打回的节点！");

            // Leaves the current node, then re-enters the item at the target, recording this node
            // and user as its source.
            chart.LeaveStay(info.flow, strItem, info.node);
            chart.AddStay(info.flow, strItem, strTo, info.node, info.user);
            chart.AddHis(info, strItem, strTo, "打回", ItemHistoryRecord.OptType.KickBack, strReason);
        }

        public void ItemInvalid(FlowDealInfo info, string strReason)
        {
            // Passes null to LeaveStay as archiving does, then logs Abort, which is the state
            // IsItemInvalid tests for.
            chart.LeaveStay(info.flow, info.items[0], null);
            chart.AddHis(info, info.items[0], "", "作废", ItemHistoryRecord.OptType.Abort, strReason);
        }

        public void ItemGetBack(FlowDealInfo info)
        {
            // The stay change is left wholly to chart; this method only adds the GetBack history
            // row.
            chart.GetBack(info.flow, info.items[0], info.node, info.user);
            chart.AddHis(info, info.items[0], "", "取回", ItemHistoryRecord.OptType.GetBack, "");
        }
    }
}
