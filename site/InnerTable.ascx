<%@ Control Language="C#" Inherits="SolteTec.InnerTableControl" %>
<%@ Import Namespace="System.Data" %>
<script runat="server">
    // 内表：OnInit 取出的数据（ConniDataSql 表中 ConnkKey 列为主记录值的行）按 ConnjColumn 列显示；
    // 添加按钮（Location 为 top/bottom）以 RefreshByNode 取对接数据（ConnlUnitData，页面填好 $Y 值的）中符合 DataItemSql 的行，
    // 列为 ConnlColumn（缺省 ConnjColumn），类型 ConnlColumnType（datetime 按 ConnlColumnTimeStyle 格式，显示的行也是），连接节点 ConnlNode
    private string strConnlColumn = "", strColumnType = "", strTimeStyle = "", strItemSql = "", strConnlNode = "";
    public string ConnlColumn { get { return strConnlColumn; } set { strConnlColumn = value; } }
    public string ConnlColumnType { get { return strColumnType; } set { strColumnType = value; } }
    public string ConnlColumnTimeStyle { get { return strTimeStyle; } set { strTimeStyle = value; } }
    public string DataItemSql { get { return strItemSql; } set { strItemSql = value; } }
    public string ConnlNode { get { return strConnlNode; } set { strConnlNode = value; } }

    protected string GetConfig()
    {
        string strCols = strConnlColumn == "" ? ConnjColumn : strConnlColumn;
        int n = strCols.Split(',').Length;
        string[] arrTypes = (strColumnType + new string(',', n)).Split(',');
        string[] arrStyles = (strTimeStyle + new string(',', n)).Split(',');
        System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
        return js.Serialize(new object[] { Request.QueryString["f"], TableID, arrTypes, arrStyles, strCols, DataIdentity, strItemSql, strConnlNode, bShowNum, ConnlUnitData });
    }

    protected string Cell(object o, int j)
    {
        string[] arrTypes = (strColumnType + new string(',', j + 1)).Split(',');
        string[] arrStyles = (strTimeStyle + new string(',', j + 1)).Split(',');
        return arrTypes[j] == "datetime" && o != DBNull.Value ? NorviviaClassExt.Timer.getCNDateTime(Convert.ToDateTime(o), Convert.ToInt32(arrStyles[j])) : o.ToString();
    }

    protected string GetButton()
    {
        return "<input type=\"button\" value=\"添加\" onclick=\"$Y(this.parentNode.id).Add();\" />";
    }
</script>
<div id="<%= ClientID %>" class="ninnertable">
<% if (strTitle != "") { %><b><%= HttpUtility.HtmlEncode(strTitle) %></b><% } %>
<% if (strLocation == "top") { %><%= GetButton() %><% } %>
<table border="1" cellspacing="0" cellpadding="3"><thead><tr><% if (bShowNum) { %><th>序号</th><% } %>
<% foreach (InnerTableCol c in ArrCols) { %><th style="width:<%= c.ColWidth %>;text-align:<%= c.ColAlign %>"><%= HttpUtility.HtmlEncode(c.ColName) %></th><% } %>
</tr></thead><tbody>
<% for (int i = 0; DataSource != null && i < DataSource.Rows.Count; i++) { %><tr data-id="<%= HttpUtility.HtmlAttributeEncode(DataSource.Rows[i][DataIdentity].ToString()) %>"><% if (bShowNum) { %><td><%= i + 1 %></td><% } %>
<% for (int j = 0; j < connColumn.Length; j++) { %><td><%= HttpUtility.HtmlEncode(Cell(DataSource.Rows[i][connColumn[j]], j)) %></td><% } %></tr>
<% } %></tbody></table>
<% if (strLocation == "bottom") { %><%= GetButton() %><% } %>
</div>
<script type="text/javascript">
    // 内表的客户端对象（tbCtrlInfo 的 jsclass）：Add(筛选) 把对接数据中符合筛选（缺省 DataItemSql）的行加到表尾，Clear() 清空
    document.getElementById("<%= ClientID %>").cfg = <%= GetConfig() %>;
    function NorviviaInnerTableCtrl(o)
    {
        NorviviaCtrl.call(this, o);
        this.tbody = this.ctrl.getElementsByTagName("tbody")[0];
    }
    NorviviaInnerTableCtrl.prototype.addRow = function (arr)
    {
        var tr = this.tbody.insertRow(-1);
        if (this.ctrl.cfg[8])
            tr.insertCell(-1).textContent = this.tbody.rows.length;
        for (var i = 0; i < arr.length - 1; i++)
            tr.insertCell(-1).textContent = arr[i].replace(/#\$#\$/g, "'");
        tr.setAttribute("data-id", arr[arr.length - 1]);
    };
    NorviviaInnerTableCtrl.prototype.Add = function (strItem)
    {
        var c = this.ctrl.cfg;
        new Function(NorviviaInnerTableBase.RefreshByNode(c[2], c[3], c[4], c[5], c[9], strItem == null ? c[6] : strItem, c[7], [])).call(this);
    };
    NorviviaInnerTableCtrl.prototype.Clear = function ()
    {
        this.tbody.innerHTML = "";
    };
</script>
