/*
 * Value types passed to and from the flow server. They cover the operation context, the kick-back
 * and history-state enums, and the history rows. The condition classes render an SQL filter with
 * numbered placeholders for the history query.
 */
using System;
using System.Collections.Generic;
using DBSearch;

namespace FlowServer
{
    /// <summary>
    /// 一次流程操作的信息：操作人、项目（或批量项目）、流程、节点、客户端IP
    /// </summary>
    public class FlowDealInfo
    {
        /// <summary>
        /// These internal fields are read directly by FlowServer, and single-item operations use
        /// items[0].
        /// </summary>
        internal string user, flow, node, ip;
        internal string[] items;

        /// <summary>
        /// Wraps one item id in a one-element array, so single and batch operations share one
        /// shape.
        /// </summary>
        public FlowDealInfo(string strUser, string strItem, string strFlow, string strNode, string strIP)
            : this(strUser, new string[] { strItem }, strFlow, strNode, strIP)
        {
        }

        public FlowDealInfo(string strUser, string[] arrItem, string strFlow, string strNode, string strIP)
        {
            user = strUser;
            items = arrItem;
            flow = strFlow;
            node = strNode;
            ip = strIP;
        }
    }

    /// <summary>
    /// 打回方式
    /// </summary>
    public enum FlowExceptEnum
    {
        KickToNode = 0,     // 打回到指定节点(flow_kicknode)
        KickToPrev = 1,     // 打回到项目来自的节点
        KickToStart = 2,    // 打回到项目创建时的节点
    }

    /// <summary>
    /// 项目权限条件
    /// </summary>
    public abstract class ItemLimitClass
    {
        protected abstract bool JudgeLimit(FlowServer fs, string flowid, string usernum, string itemid, object cache);
    }

    /// <summary>
    /// 流程历史记录（tbItemHis 一行）
    /// </summary>
    public class ItemHistoryRecord
    {
        /// <summary>
        /// FlowServer writes one of these values with every history row, and it tests for Finish
        /// and Abort to recognise archived and voided items.
        /// </summary>
        public enum OptType
        {
            Create = 0,     // 创建
            Save = 1,       // 保存
            Pass = 2,       // 提交
            Finish = 3,     // 提交到结束节点，归档
            Abort = 4,      // 作废
            KickBack = 5,   // 打回
            GetBack = 6,    // 取回
        }

        public string NodeID, ToNode, UserNum, Opt, Remark;
        public DateTime Time;
        public OptType Type;
    }

    /// <summary>
    /// 一个项目的历史记录，按时间先后
    /// </summary>
    public class ItemFlowHisList : List<ItemHistoryRecord>
    {
    }

    public enum RelateEnum
    {
        relateAnd,
    }

    /// <summary>
    /// 历史查询的单个条件：列 比较 值
    /// </summary>
    public class FlowHistoryCondition
    {
        /// <summary>
        /// Column names for the constructors; the chosen name is placed verbatim into the generated
        /// SQL.
        /// </summary>
        public const string Column_user = "usernum";
        public const string Column_time = "opttime";
        public const string Column_opt = "opt";
        public const string Column_type = "flowstate";

        private string strColumn;
        private object oValue;
        private CompareEnum compare;

        public FlowHistoryCondition(string strCol, int nValue)
            : this(strCol, nValue, CompareEnum.Equal)
        {
        }

        public FlowHistoryCondition(string strCol, string strValue)
            : this(strCol, strValue, CompareEnum.Equal)
        {
        }

        /// <summary>
        /// Dates need an explicit comparison, whereas the int and string constructors always use
        /// Equal.
        /// </summary>
        public FlowHistoryCondition(string strCol, DateTime dtValue, CompareEnum ce)
            : this(strCol, (object)dtValue, ce)
        {
        }

        private FlowHistoryCondition(string strCol, object value, CompareEnum ce)
        {
            strColumn = strCol;
            oValue = value;
            compare = ce;
        }

        /// <summary>
        /// Appends the value to the shared argument list and refers to it by its index. Example:
        /// with two arguments already in lstArg, a usernum condition adds a third and returns
        /// usernum, then the text from GetOperator, then {2}.
        /// </summary>
        internal string GetSQL(List<object> lstArg)
        {
            lstArg.Add(oValue);
            return strColumn + FreeGrid.NorviviaDBTable.GetOperator(compare) + "{" + (lstArg.Count - 1) + "}";
        }
    }

    /// <summary>
    /// 组合条件
    /// </summary>
    public class CompsiteCondition
    {
        private List<FlowHistoryCondition> lstSub = new List<FlowHistoryCondition>();

        public CompsiteCondition(RelateEnum relate)
        {
        }

        public void AddSubCondition(FlowHistoryCondition c)
        {
            lstSub.Add(c);
        }

        /// <summary>
        /// Each subcondition is prefixed with " AND ", so the result follows an existing condition,
        /// and an empty list gives "". The same lstArg is passed through every subcondition, so the
        /// placeholder indices keep increasing.
        /// </summary>
        internal string GetSQL(List<object> lstArg)
        {
            string strSql = "";
            foreach (FlowHistoryCondition c in lstSub)
                strSql += " AND " + c.GetSQL(lstArg);
            return strSql;
        }
    }
}
