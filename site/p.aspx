<%@ Page Language="C#" Inherits="TemplatePage" %>
<script runat="server">
    // 公共脚本（PDPBasePage 加入之前在此注册，须在模板的脚本之前）
    void Page_PreInit(object sender, EventArgs e)
    {
        WebUsing.ClientHelper.RegisterFileScript(this, "/conn/jsfile/jquery.min.js");
        WebUsing.ClientHelper.RegisterFileScript(this, "/conn/jsfile/jquery/jquery-ui-1.10.3.custom.js");
        WebUsing.ClientHelper.RegisterCssFile(this, "/conn/cssfile/custom-theme/jquery-ui-1.10.4.custom.css");
        WebUsing.ClientHelper.RegisterFileScript(this, "/conn/jsfile/pdp.core.js");
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title></title></head>
<body><form id="form1" runat="server"></form></body>
</html>
