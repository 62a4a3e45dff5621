/*
 * Records and queries where each flow item currently waits and what has been done to it, through
 * the DBAdapter passed to SetDB, which must be called first. When an item moves on, its stays in
 * tbItemNode are switched to done=1 rather than deleted, which lets GetBack reopen the most recent
 * stay at a node. tbItemHis gains one row per action until Delete clears both tables for an item.
 * Flow, item and node ids are always bound as parameters, and ReadList returns column 0 of each
 * row as text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DBAdapte;

namespace FlowServer
{
    /// <summary>
    /// 流程库中项目的状态：tbItemNode 记项目停留的节点（done=0 当前停留，done=1 已离开），
    /// tbItemHis 记每次操作，flowstate 为 ItemHistoryRecord.OptType
    /// </summary>
    public class ChartDB
    {
        /// <summary>
        /// This field is null until SetDB, and every method dereferences it.
        /// </summary>
        internal DBAdapter db = null;

        public void SetDB(DBAdapter chartDb)
        {
            db = chartDb;
        }

        internal List<string> ReadList(string strSql, params object[] args)
        {
            List<string> lst = new List<string>();
            using (IDataReader dr = db.ExecuteReader(strSql, args))
            {
                while (dr.Read())
                    lst.Add(dr[0].ToString());
            }
            return lst;
        }

        internal bool IsStay(string strFlow, string strItem, string strNode)
        {
            return ReadList("SELECT id FROM tbItemNode WHERE flowid={0} AND itemid={1} AND nodeid={2} AND done=0", strFlow, strItem, strNode).Count > 0;
        }

        internal List<string> GetStayNodes(string strFlow, string strItem)
        {
            // Ordering by id returns the nodes in the order the item arrived at them.
            return ReadList("SELECT nodeid FROM tbItemNode WHERE flowid={0} AND itemid={1} AND done=0 ORDER BY id", strFlow, strItem);
        }

        internal List<string> GetItems(string strFlow, string strNode)
        {
            // DISTINCT returns each item once even when it has several open rows at the node.
            return ReadList("SELECT DISTINCT itemid FROM tbItemNode WHERE flowid={0} AND nodeid={1} AND done=0", strFlow, strNode);
        }

        // 送到结束节点（归档）的项目
        internal List<string> GetFinishItems(string strFlow, string strNode)
        {
            // Looks in the history for Finish operations sent to strNode, so the result does not
            // depend on whether any stay is still open.
            return ReadList("SELECT DISTINCT itemid FROM tbItemHis WHERE flowid={0} AND tonode={1} AND flowstate={2}", strFlow, strNode, (int)ItemHistoryRecord.OptType.Finish);
        }

        internal bool HasState(string strFlow, string strItem, ItemHistoryRecord.OptType type)
        {
            return ReadList("SELECT hisid FROM tbItemHis WHERE flowid={0} AND itemid={1} AND flowstate={2}", strFlow, strItem, (int)type).Count > 0;
        }

        // 项目从哪个节点来到此节点
        internal string GetFromNode(string strFlow, string strItem, string strNode)
        {
            List<string> lst = ReadList("SELECT fromnode FROM tbItemNode WHERE flowid={0} AND itemid={1} AND nodeid={2} AND done=0", strFlow, strItem, strNode);
            // Returns an empty string when the item is not open at the node; with several open
            // rows, the first one returned is used.
            return lst.Count > 0 ? lst[0] : "";
        }

        // 项目创建时的节点
        internal string GetCreateNode(string strFlow, string strItem)
        {
            List<string> lst = ReadList("SELECT nodeid FROM tbItemHis WHERE flowid={0} AND itemid={1} AND flowstate={2}", strFlow, strItem, (int)ItemHistoryRecord.OptType.Create);
            // Returns the node of the Create history row, or an empty string when none is
            // recorded.
            return lst.Count > 0 ? lst[0] : "";
        }

        // 用户从此节点送出、下一节点还没有处理的项目
        internal bool CanGetBack(string strFlow, string strItem, string strNode, string strUser)
        {
            // True only while a stay this user created from strNode is still open, meaning the
            // next node has not moved the item on yet.
            return ReadList("SELECT id FROM tbItemNode WHERE flowid={0} AND itemid={1} AND fromnode={2} AND fromuser={3} AND done=0", strFlow, strItem, strNode, strUser).Count > 0;
        }

        internal void AddStay(string strFlow, string strItem, string strNode, string strFrom, string strUser)
        {
            // Checking before inserting keeps at most one open stay per flow, item and node for
            // calls made here; intime is bound as yyyy-MM-dd HH:mm:ss text.
            if (!IsStay(strFlow, strItem, strNode))
                db.ExecuteCommand("INSERT INTO tbItemNode (flowid,itemid,nodeid,fromnode,fromuser,intime,done) VALUES ({0},{1},{2},{3},{4},{5},0)",
                    strFlow, strItem, strNode, strFrom, strUser, DateTime.Now);
        }

        // 离开节点，strNode 为null时离开所有节点
        internal void LeaveStay(string strFlow, string strItem, string strNode)
        {
            // A null node closes every open stay of the item at once.
            if (strNode == null)
                db.ExecuteCommand("UPDATE tbItemNode SET done=1 WHERE flowid={0} AND itemid={1} AND done=0", strFlow, strItem);
            else
                db.ExecuteCommand("UPDATE tbItemNode SET done=1 WHERE flowid={0} AND itemid={1} AND nodeid={2} AND done=0", strFlow, strItem, strNode);
        }

        // 取回：撤销从此节点送出的停留，恢复此节点最近一次的停留
        internal void GetBack(string strFlow, string strItem, string strNode, string strUser)
        {
            // Order matters: the user's open stays sent from strNode are deleted first, and then
            // the newest closed stay at strNode is reopened. Example: with stay 5 at A (done=1)
            // and stay 6 at B from A (done=0), taking back from A deletes 6 and sets 5 to done=0.
            db.ExecuteCommand("DELETE FROM tbItemNode WHERE flowid={0} AND itemid={1} AND fromnode={2} AND fromuser={3} AND done=0", strFlow, strItem, strNode, strUser);
            db.ExecuteCommand("UPDATE tbItemNode SET done=0 WHERE id=(SELECT MAX(id) FROM tbItemNode WHERE flowid={0} AND itemid={1} AND nodeid={2} AND done=1)", strFlow, strItem, strNode);
        }

        internal void AddHis(FlowDealInfo info, string strItem, string strTo, string strOpt, ItemHistoryRecord.OptType type, string strRemark)
        {
            // The operation type is stored as an integer in flowstate, and the read queries
            // compare it using the same cast.
            db.ExecuteCommand("INSERT INTO tbItemHis (flowid,itemid,nodeid,tonode,usernum,opttime,opt,flowstate,remark,clientip) VALUES ({0},{1},{2},{3},{4},{5},{6},{7},{8},{9})",
                info.flow, strItem, info.node, strTo, info.user, DateTime.Now, strOpt, (int)type, strRemark, info.ip);
        }

        internal void Delete(string strFlow, string strItem)
        {
            // Both stays and history go, so HasState and GetCreateNode find nothing for the item
            // afterwards.
            db.ExecuteCommand("DELETE FROM tbItemNode WHERE flowid={0} AND itemid={1}", strFlow, strItem);
            db.ExecuteCommand("DELETE FROM tbItemHis WHERE flowid={0} AND itemid={1}", strFlow, strItem);
        }

        internal Dictionary<string, ItemFlowHisList> GetHistory(string strFlow, CompsiteCondition cond)
        {
            List<object> lstArg = new List<object>();
            lstArg.Add(strFlow);
            // The condition's SQL is appended after flowid={0}, with lstArg (the flow id at index
            // 0) passed to it; the filled list is then bound as the command arguments.
            string strSql = "SELECT itemid,nodeid,tonode,usernum,opttime,opt,flowstate,remark FROM tbItemHis WHERE flowid={0}"
                + cond.GetSQL(lstArg) + " ORDER BY hisid";
            Dictionary<string, ItemFlowHisList> dict = new Dictionary<string, ItemFlowHisList>();
            using (IDataReader dr = db.ExecuteReader(strSql, lstArg.ToArray()))
            {
                while (dr.Read())
                {
                    string strItem = dr["itemid"].ToString();
                    // Rows are grouped per item id, and ORDER BY hisid keeps each item's records
                    // in the order they were written.
                    if (!dict.ContainsKey(strItem))
                        dict[strItem] = new ItemFlowHisList();
                    ItemHistoryRecord r = new ItemHistoryRecord();
                    r.NodeID = dr["nodeid"].ToString();
                    r.ToNode = dr["tonode"].ToString();
                    r.UserNum = dr["usernum"].ToString();
                    // opttime was written as text by ParamValue and is parsed back here, so its
                    // stored format must stay parseable as a date.
                    r.Time = Convert.ToDateTime(dr["opttime"]);
                    r.Opt = dr["opt"].ToString();
                    r.Type = (ItemHistoryRecord.OptType)Convert.ToInt32(dr["flowstate"]);
                    r.Remark = dr["remark"].ToString();
                    dict[strItem].Add(r);
                }
            }
            return dict;
        }
    }
}
