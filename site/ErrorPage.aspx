<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>错误</title></head>
<body>
<p><%= Request.QueryString["e"] == "3" ? "越权访问：您没有访问该页面的权限，或者没有登录。" : "系统错误。" %></p>
<p><a href="Default.aspx" target="_top">重新登录</a></p>
</body>
</html>
