/*
 * Shows and saves a grid template only for logged-in users, split across the page life cycle.
 * OnInit checks the login and loads the template named by f into the document. OnLoad issues the
 * anti-forgery token on first view. On postback it checks that token before saving and
 * redirecting.
 */
using System;
using System.Web.UI;

using FreeGrid;

/// <summary>
/// p.aspx：装入 conn/gridxml 下 f 参数指定的模板，显示请求初始值（地址参数）指定的记录，
/// 提交时保存并跳转到 NorviviaGridEx.GetRedirectUrl；须先登录，提交须带页面给出的 _RequestVerificationToken
/// </summary>
public class TemplatePage : PDPBasePage
{
    private NorviviaDocument doc = new NorviviaDocument("doc");
    private bool bLogin = false;

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        bLogin = NorviviaWebUI.PreLogin(this) && NorviviaWebUI.CheckLogin(this);
        if (!bLogin)
            return;
        // 待处理的流程项目：会话用户的、流程的列表报表，模板表达不了（见 FlowListPage）
        if (Request.QueryString["f"] == "flowlist")
            Response.Redirect(FlowListPage.GetListUrl(Request.QueryString["flowid"], null, "my", ""));
        NorviviaGrid.LoadForDisplay(typeof(NorviviaGrid), Form, Request.QueryString["f"], doc, null, null, null);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (!bLogin)
            return;
        if (!IsPostBack)
        {
            GetAutiCSRF();
            return;
        }
        CheckAutiCSRF();
        doc.Save();
        // Redirect with false does not end the thread. CompleteRequest then skips the rest of the
        // pipeline, so nothing more is written after the redirect.
        Response.Redirect(NorviviaGridEx.GetRedirectUrl(this, doc), false);
        Context.ApplicationInstance.CompleteRequest();
    }
}
