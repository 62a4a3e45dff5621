/*
 * Handles the login form post. A request without a userid field just shows the page. Otherwise the
 * credentials go to NorviviaWebUI.Login, where an empty reply counts as success.
 */
using System;

using FreeGrid;

/// <summary>
/// Default.aspx：登录页。提交用户名和口令（客户端取 md5）登录，显示返回的提示；
/// 成功时登记会话（LoginInfo.SetCurLoginInfo）并进入主页面
/// </summary>
public class LoginPage : PDPBasePage
{
    protected string strMsg = string.Empty;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        string strUser = Request.Form["userid"];
        if (strUser == null)
            return;
        strMsg = NorviviaWebUI.Login(this, strUser, Request.Form["userpwd"], string.Empty);
        if (!string.IsNullOrEmpty(strMsg))
            return;
        LoginInfo.SetCurLoginInfo(this, Session);
        // Passing false means Response.End is not called, so the rest of the page lifecycle still
        // runs.
        Response.Redirect("Main.aspx", false);
    }
}
