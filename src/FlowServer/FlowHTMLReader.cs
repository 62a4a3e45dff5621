/*
 * Renders the next-node choice for an item at a node, together with the hidden fields and the
 * FlowPass script that carry the choice back on submit. The constructor loads the flow definition;
 * for an existing item SetChartDB must be called before GetItemNodeHTML, because the stay check
 * queries the database. SetItemState overrides which choices start checked. The script gathers the
 * checked flow_next inputs into flow_data and then returns the pass script's result, so the form
 * posts only when both allow it.
 */
using System.Collections.Generic;
using System.Text;
using DBAdapte;

namespace FlowServer
{
    /// <summary>
    /// 项目在节点上的提交控件：下一节点的选择、隐藏域 flow_itemid/flow_nodeid/flow_data 和提交脚本
    /// </summary>
    public class FlowHTMLReader
    {
        private string strItem, strFlow, strNode, strPassScript;
        private Flow flow;
        private ChartDB chart = new ChartDB();
        private Dictionary<string, string> dictState = new Dictionary<string, string>();

        public FlowHTMLReader(string strUser, string strItem, string strFlow, string strNode, string strPassScript, string strWorkFlowPath)
        {
            this.strItem = strItem;
            this.strFlow = strFlow;
            this.strNode = strNode;
            this.strPassScript = strPassScript;
            flow = Flow.Load(strWorkFlowPath, strFlow);
        }

        public void SetChartDB(DBAdapter chartDb)
        {
            chart.SetDB(chartDb);
        }

        // 下一节点的选中状态，value 为 "1" 选中
        public void SetItemState(string strId, string strValue)
        {
            dictState[strId] = strValue;
        }

        public string GetItemNodeHTML()
        {
            return GetItemNodeHTML(true);
        }

        // 项目不在此节点或节点没有去向时返回""；bHidden 为 false 时不带隐藏域（批量提交时各项目的HTML相同）
        public string GetItemNodeHTML(bool bHidden)
        {
            GeneralNode n = flow == null ? null : flow.FindNode(strNode) as GeneralNode;
            // An empty item id, meaning a new item, skips the stay check; an existing item must
            // have an open stay at this node, or nothing is rendered.
            if (n == null || (!string.IsNullOrEmpty(strItem) && !chart.IsStay(strFlow, strItem, strNode)))
                return "";
            List<string> lstNext = n.GetNext();
            if (lstNext.Count == 0)
                return "";

            // The node's multi right switches from a single choice to several; both kinds share
            // the name flow_next that the script reads.
            string strType = n.Can("multi") ? "checkbox" : "radio";
            StringBuilder sb = new StringBuilder("下一节点：");
            for (int i = 0; i < lstNext.Count; i++)
            {
                Node next = flow.FindNode(lstNext[i]);
                string strValue;
                // An explicit state wins when one is set; otherwise only the first next node
                // starts checked. Example: next nodes B and C with states B="0" and C="1" give B
                // unchecked and C checked.
                bool bChecked = dictState.TryGetValue(lstNext[i], out strValue) ? strValue == "1" : i == 0;
                sb.AppendFormat("<label><input type=\"{0}\" name=\"flow_next\" value=\"{1}\"{2} />{3}</label> ", strType, lstNext[i],
                    bChecked ? " checked=\"checked\"" : "", next == null ? lstNext[i] : next.Name);
            }
            // The submit button, whose click runs FlowPass, is added only when a pass script was
            // given.
            if (!string.IsNullOrEmpty(strPassScript))
                sb.Append("<input type=\"submit\" onclick=\"return FlowPass()\" class=\"btnDefault\" value=\"提交\" />");
            if (bHidden)
                sb.Append(GetItemNodeHidden());
            return sb.ToString();
        }

        public string GetItemNodeHidden()
        {
            // Values are inserted as given; flow_data starts empty and FlowPass fills it before
            // the post.
            return "<input type=\"hidden\" id=\"flow_itemid\" name=\"flow_itemid\" value=\"" + strItem + "\" />"
                + "<input type=\"hidden\" id=\"flow_nodeid\" name=\"flow_nodeid\" value=\"" + strNode + "\" />"
                + "<input type=\"hidden\" id=\"flow_data\" name=\"flow_data\" value=\"\" />";
        }

        // FlowPass()：把选中的下一节点（逗号分隔、URL编码）放入 flow_data，再执行 passScript
        public string GetItemNodeScript()
        {
            // FlowPass returning false cancels the submit click, which happens when nothing is
            // checked or when the pass script returns false. Example: checking B and C stores
            // B%2CC, the encodeURIComponent form of "B,C", in flow_data.
            return "function FlowPass(){var a=[],c=document.getElementsByName('flow_next');"
                + "for(var i=0;i<c.length;i++){if(c[i].checked)a.push(c[i].value);}"
                + "if(a.length==0){alert('请选择下一节点');return false;}"
                + "document.getElementById('flow_data').value=encodeURIComponent(a.join(','));"
                + "return " + (string.IsNullOrEmpty(strPassScript) ? "true" : strPassScript) + ";}";
        }
    }
}
