<%@ Page Language="C#" Inherits="TemplatePage" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title></title>
<!-- 在 PDPBasePage 注册公共脚本之前 -->
<script src="/conn/jsfile/jquery.min.js"></script><script src="/conn/jsfile/pdp.core.js"></script></head>
<body><form id="form1" runat="server"></form></body>
</html>
