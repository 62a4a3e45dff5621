<%@ Page Language="C#" Inherits="LoginPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>登录</title></head>
<body>
<form id="form1" runat="server" onsubmit="this.userpwd.value = md5(document.getElementById('pwd').value);">
<p>用户名 <input name="userid" /></p>
<p>口令 <input type="password" id="pwd" /><input type="hidden" name="userpwd" /></p>
<p><input type="submit" value="登录" /></p>
<p id="msg"><%= HttpUtility.HtmlEncode(strMsg) %></p>
</form>
</body>
</html>
