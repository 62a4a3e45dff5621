<%@ Page Language="C#" Inherits="ShowPage" %>
<%@ Import Namespace="AjaxPro" %>
<script runat="server">
    // Test-only list page: three rows "a", "b", "c".
    protected override System.Collections.ICollection GetAllList(JavaScriptArray arrArgs) { return new string[] { "a", "b", "c" }; }
    protected override object GetSingleItem(JavaScriptArray arrArgs) { return null; }
    protected override JavaScriptArray GetShowContent(object o) { return new JavaScriptArray { o }; }
    protected void Page_Load(object sender, EventArgs e) { RegisterClientScript(this, "L", "tbl", "pageNo", 1, 1, 3, "", 0); }
</script>
<html><body><form runat="server"><table id="tbl"></table><div id="pageNo"></div></form></body></html>
