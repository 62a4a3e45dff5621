<%@ Control Language="C#" Inherits="SolteTec.GantteGraphControl" ClassName="UserControl_GantteGraph" %>
<%@ Import Namespace="System.Data" %>
<%-- 替身：甘特图的 ActiveX 控件（CodeBase /conn/cabfile/activet.cab）不重建。这里把控件的行（ConniDataSql 的结果，
     列为 GantteDataField，列头取 Cols）和时间字段（GantteDataTimeField，列头 GantteETimeFieldName）列成表，
     双击行执行 DblFunction，右键列出 Menus，参数 lPrimaryID（NoteField）、groupID（GroupField） --%>
<script runat="server">
    protected DataTable dtRows = new DataTable();

    protected override void OnLoad(EventArgs e)
    {
        using (IDataReader dr = new TreeSource.TreeConn().GetDBAdapter(ConnbNode).ExecuteReader(NorviviaGrid.GetSQLStatement(ConniDataSql)))
            dtRows.Load(dr);
    }

    protected string Cell(DataRow r, string strField, bool bTime = false)
    {
        object o = strField == "" ? null : r[strField];
        return HttpUtility.HtmlEncode(bTime && o != DBNull.Value ? Convert.ToDateTime(o).ToString("yyyy-MM-dd HH:mm") : Convert.ToString(o));
    }

    protected string GetMenus()
    {
        string strJs = "";
        foreach (GantteMenu m in arrMenus)
            strJs += "{name:" + HttpUtility.JavaScriptStringEncode(m.MenuName, true) + ",show:function(lPrimaryID,groupID){return " + (m.ShowFilter == "" ? "true" : m.ShowFilter)
                + ";},run:function(lPrimaryID,groupID){" + m.MenuFunction + "}},";
        return "[" + strJs.TrimEnd(',') + "]";
    }
</script>
<div id="<%= ClientID %>" class="ngantte" style="width:<%= Width %>;height:<%= Height %>;overflow:auto">
<table border="1" cellspacing="0" cellpadding="3" style="width:100%"><tr><% if (ShowNum) { %><th>序号</th><% } %>
<% for (int i = 0; arrField != null && i < arrField.Length; i++) { GantteCol c = i < arrCols.Count ? arrCols[i] : new GantteCol(); %><th style="width:<%= c.ColWidth %>"><%= HttpUtility.HtmlEncode(c.ColName == "" ? arrField[i] : c.ColName) %></th><% } %>
<% for (int i = 0; i < arrTimeField.Length; i++) { %><th><%= HttpUtility.HtmlEncode(i < timeName.Length ? timeName[i] : arrTimeField[i]) %></th><% } %></tr>
<% for (int n = 0; n < dtRows.Rows.Count; n++) { DataRow r = dtRows.Rows[n]; %><tr data-id="<%= Cell(r, NoteField) %>" data-g="<%= Cell(r, GroupField) %>"<%= ColorField == "" ? "" : " style=\"color:" + Cell(r, ColorField) + "\"" %>>
<% if (ShowNum) { %><td><%= n + 1 %></td><% } %>
<% for (int i = 0; arrField != null && i < arrField.Length; i++) { GantteCol c = i < arrCols.Count ? arrCols[i] : new GantteCol(); %><td style="text-align:<%= c.StyleAlign %>;vertical-align:<%= c.StyleVAlign %>"><%= Cell(r, arrField[i]) %></td><% } %>
<% foreach (string s in arrTimeField) { %><td><%= Cell(r, s, s != "") %></td><% } %></tr>
<% } %></table>
</div>
<script type="text/javascript">
    document.getElementById("<%= ClientID %>").gantte = {
        dbl: function (lPrimaryID, groupID) { <%= DblFunction %> },
        isDbl: function (lPrimaryID, groupID) { return <%= strIsDbl == "" ? "true" : strIsDbl %>; },
        menus: <%= GetMenus() %>
    };
</script>
