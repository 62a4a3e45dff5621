<%@ Control Language="C#" Inherits="SearchControl" %>
<%@ Import Namespace="System.Data" %>
<script runat="server">
    // 预检索：每个条件一个输入（名称和 id 为 ConditionId）：text 文本框；select 下拉框，选项为 list（"值:文字,值:文字"）或
    // sql（ConditionSourceNode 连接节点上的语句，第一列为值，第二列为文字），前加空项；datetime 时间控件
    // （ConditionSourceType 为 dtstyle，ConditionSourceNode 为 disstyle）。按钮执行 Onclick
    protected override void OnLoad(EventArgs e)
    {
        WebUsing.ClientHelper.RegisterFileScript(Page, "/conn/jsfile/DateTimeCtrl.js");
    }

    protected string GetInput(SearchCondition c)
    {
        string strId = HttpUtility.HtmlAttributeEncode(c.ConditionId);
        if (c.ConditionType == "datetime")
            return "<script type=\"text/javascript\">show_picker_datetime(" + HttpUtility.JavaScriptStringEncode(c.ConditionId, true) + ",\"\","
                + HttpUtility.JavaScriptStringEncode(c.ConditionSourceType, true) + ","
                + HttpUtility.JavaScriptStringEncode(c.ConditionSourceNode == "" ? "111000" : c.ConditionSourceNode, true) + ",false);</" + "script>";
        if (c.ConditionType != "select")
            return "<input type=\"text\" id=\"" + strId + "\" name=\"" + strId + "\" />";
        string strHtml = "<select id=\"" + strId + "\" name=\"" + strId + "\"><option value=\"\"></option>";
        if (c.ConditionSourceType == "sql")
        {
            DBAdapte.DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(c.ConditionSourceNode);
            using (IDataReader dr = db.ExecuteReader(NorviviaGrid.GetSQLStatement(c.ConditionSourceContent)))
            {
                while (dr.Read())
                    strHtml += "<option value=\"" + HttpUtility.HtmlAttributeEncode(dr[0].ToString()) + "\">" + HttpUtility.HtmlEncode(dr[1].ToString()) + "</option>";
            }
        }
        else
        {
            foreach (string s in c.ConditionSourceContent.Split(','))
            {
                string[] arr = s.Split(':');
                strHtml += "<option value=\"" + HttpUtility.HtmlAttributeEncode(arr[0]) + "\">" + HttpUtility.HtmlEncode(arr[arr.Length - 1]) + "</option>";
            }
        }
        return strHtml + "</select>";
    }
</script>
<div id="<%= ClientID %>" class="nsearch">
<% foreach (SearchCondition c in ArrConditions) { %><label><%= HttpUtility.HtmlEncode(c.ConditionName) %></label> <%= GetInput(c) %> <% } %>
<input type="button" value="查询" onclick="<%= HttpUtility.HtmlAttributeEncode(Onclick) %>" />
</div>
