<%@ Page Language="C#" Inherits="FreeGrid.PDPBasePage" %>
<script runat="server">
    // 可编辑列表（ListEditPage）：f 为 conn/gridxml 下的模板（默认 modulelist），地址参数为请求初始值，如 pmoduleid
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!NorviviaWebUI.PreLogin(this) || !NorviviaWebUI.CheckLogin(this))
            return;
        ListEditPage.LoadList(typeof(NorviviaGrid), "list", Request.QueryString["f"] ?? "modulelist", form1, 10, true, true, null, true);
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>列表</title></head>
<body><form id="form1" runat="server"></form></body>
</html>
