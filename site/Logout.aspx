<%@ Page Language="C#" %>
<%
    // 注销：令牌登录状态、会话，并使令牌 cookie 过期
    NorviviaWebUI.Logout();
    Session["userid"] = null; // 退出登录的审计行已由上一行写，下一行只清会话
    NorviviaWebUI.Logout(this, Session);
    Response.Cookies.Set(new HttpCookie("norvivia_jwt", "") { Expires = DateTime.Now.AddDays(-1) });
    Response.Redirect("Default.aspx");
%>
