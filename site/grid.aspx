<%@ Page Language="C#" Inherits="FreeGrid.PDPBasePage" %>
<script runat="server">
    // 表格编辑（FullEditPage）：f 为 conn/gridxml 下的模板（默认 modulegrid），最后一行为控件行，地址参数为请求初始值
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!NorviviaWebUI.PreLogin(this) || !NorviviaWebUI.CheckLogin(this))
            return;
        FullEditPage.LoadList(typeof(NorviviaGrid), "grid", Request.QueryString["f"] ?? "modulegrid", form1, 1, 10, true, true, null, true);
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>表格</title>
<script src="/conn/jsfile/ShowPage.js"></script><script src="/conn/jsfile/EditPage.js"></script><script src="/conn/jsfile/NorviviaEditPage.js"></script></head>
<body><form id="form1" runat="server"></form></body>
</html>
