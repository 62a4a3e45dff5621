/*
 * Wraps workflow and department queries for pages. Department lookups go through the device
 * parameter operator, whose calls return an object array holding a success flag first and the
 * payload second. Flow queries use a FlowServer instance that is either passed in or obtained per
 * flow. GetNodeCount builds on GetUserNode to produce labelled per-node item counts, and
 * DefaultItemLimit plugs userlist into the flow server's item limit mechanism.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using FlowServer;
using System.Data;

public class FlowHelper
{
    public static bool userlist(FlowServer.FlowServer fs, string strLimitType, string strFlowId, string strItemId, string strUserNum)
    {
        // Returns false for every input, and DefaultItemLimit.JudgeLimit passes this result
        // straight through.
        return false;
    }

    public static string GetDept(string userid)
    {
        Linger.Device.DeviceParamOperate driver = NorviviaGrid.GetDeviceParamOperate();
        object[] oRetArr = driver.GetDeptByUser(userid);
        // The first slot is the success flag; the department id is the first string of the
        // payload, and an empty string is returned otherwise.
        if ((bool)oRetArr[0])
        {
            string[] oResParams = oRetArr[1] as string[];
            if (oResParams != null && oResParams.Length > 0)
            {
                return oResParams[0];
            }
        }

        return string.Empty;
    }

    public static string GetDeptName(string userid)
    {
        Linger.Device.DeviceParamOperate driver = NorviviaGrid.GetDeviceParamOperate();
        object[] oRetArr = driver.GetDeptByUser(userid);
        if ((bool)oRetArr[0])
        {
            string[] oResParams = oRetArr[1] as string[];
            if (oResParams != null && oResParams.Length > 0)
            {
                // The department id must be numeric, because Convert.ToInt32 throws on other text.
                int nDept = Convert.ToInt32(oResParams[0]);
                return driver.GetDeptName(nDept);
            }
        }
        return string.Empty;
    }

    public static string GetParentDept(int nDept)
    {
        Linger.Device.DeviceParamOperate driver = NorviviaGrid.GetDeviceParamOperate();
        // Queries the department table for nDept and returns the pDeptIdx column of the first row,
        // or an empty string on failure or when no row is found.
        object[] oRetArr = driver.GetDataSet("dbDept WHERE deptidx='{0}'", nDept);
        if ((bool)oRetArr[0])
        {
            DataSet oResParams = oRetArr[1] as DataSet;
            if (oResParams != null)
            {
                if (oResParams.Tables.Count > 0)
                {
                    if (oResParams.Tables[0].Rows.Count > 0)
                        return oResParams.Tables[0].Rows[0]["pDeptIdx"].ToString();
                }
            }
        }
        return string.Empty;
    }

    public struct FlowNode
    {
        public string nodeid;
        public string nodename;
        public int   nodeitems;
    };


    // 获取当前工作流中用户所有有权限的节点
    public static List<FlowNode> GetUserNode(string strFlow, string strUser, FlowServer.FlowServer fs)
    {
        List <FlowNode> arr = new List<FlowNode>();
        // For each node the user has privileges on, records its name and the number of items
        // currently waiting there for that user.
        ArrayList nodelist = fs.GetHasPrivNodes(strUser, strFlow);
        FlowServer.FlowServer.UserLimitFunc userListDelegation = userlist;
        for (int i = 0; i < nodelist.Count; i++)
        {
            FlowNode item;
            item.nodeid = nodelist[i].ToString();
            item.nodename = fs.GetNodeName(strFlow, item.nodeid);
            List<string> items = fs.GetCurrentItems(strFlow, item.nodeid, strUser);
            item.nodeitems = items.Count;
            arr.Add(item);
        }
        return arr;
    }

    public static bool HasWritePriv(FlowServer.FlowServer fs, string strUser, string strFlowId)
    {
        // True as soon as the user holds privilege on any start node of the flow.
        System.Collections.IList arrNodes = fs.GetStartNodes(strFlowId);
        foreach (string node in arrNodes)
        {
            if (fs.IsHasPriv(strUser, strFlowId, node)) return true;
        }
        return false;
    }

    public static Dictionary<string, string> GetNodeCount(string strFlow, string strUser, string strType, FlowServer.FlowServer fs)
    {
        Dictionary<string, string> itemname = new Dictionary<string, string>();
        List<FlowNode> arr = GetUserNode(strFlow, strUser, fs);

        foreach (FlowNode item in arr)
        {
            // Keys take the form type_nodeid, and values are quoted as 'name(count)'. A node id
            // that appears twice would make Add throw.
            if (fs.IsEndingNode(strFlow, item.nodeid)) continue;  // 是结束节点，忽略

            itemname.Add(strType + "_" + item.nodeid, "'" + item.nodename + "(" + item.nodeitems + ")'");
        }

        return itemname;
    }


    // 获取节点名称
    public static string GetNodeName(string strFlow, string strNode)
    {
        // The literal Invaild, spelled as the flow data uses it, or an empty node id maps to the
        // voided label without contacting a server.
        if (strNode == "Invaild" || strNode == "") return "已作废";

        FlowServer.FlowServer fs = FlowUsing.GetFlowServer(strFlow);
        string strName = fs.GetNodeName(strFlow, strNode);
        return strName;
    }

    // 获取工作流状态
    public static string GetFlowState(FlowServer.FlowServer fs, FlowServer.Flow flow, string strItem,bool bCheckExist)
    {
        // With no staying nodes, the state is empty unless bCheckExist is set; finished is checked
        // before voided, and otherwise the item counts as not started. Staying nodes are joined
        // with a full-width comma, and an unknown node adds an empty segment.
        ArrayList arr = fs.GetStayNodesForItem(strItem, flow.ID);
        if (arr.Count == 0)
        {
            if (!bCheckExist) return "";

            if (fs.IsItemFinish(strItem, flow.ID)) return "已归档";

            if (fs.IsItemInvalid(strItem, flow.ID)) return "已作废";

            return "未流转";
        }

        // 取存在文件的节点的名称拼装成字符串返回
        return SolteTec.StringHelper.LinkArray<string>(arr, "，", strNode =>
        {
            Node node = flow.FindNode(strNode);
            return node == null ? "" : node.Name;
        });
    }


    // 建立默认权限条件
    public static FlowServer.ItemLimitClass CreateLimit(string strLimitType)
    {
        return new DefaultItemLimit(strLimitType);
    }


    // 内建的默认工作流权限条件类
    public class DefaultItemLimit : FlowServer.ItemLimitClass
    {
        string _type = string.Empty;
        public DefaultItemLimit(string strLimitType)
        {
            _type = strLimitType;
        }

        /// <summary>
        /// 判断当前登陆用户是否符合条件
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="flowid"></param>
        /// <param name="usernum"></param>
        /// <param name="itemid"></param>
        /// <param name="cache"></param>
        /// <returns></returns>
        protected override bool JudgeLimit(FlowServer.FlowServer fs, string flowid, string usernum, string itemid, object cache)
        {
            // Delegates the check to userlist with the limit type given at construction.
            return userlist(fs, _type, flowid, itemid, usernum);
        }
    };

}
