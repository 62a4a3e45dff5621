/*
 * Redirects a flow's menu link to the ListShow.aspx list page, using the node's list file when it
 * has one and the flow's otherwise. A nodeid in the query selects the mynode state with that node
 * as the argument; without one, sx and slx pass through as the state and argument.
 */
using System;
using System.Web;

/// <summary>
/// 菜单里流程的列表入口：转到流程列表报表（节点的 listfile，没有时流程的）的条件列表 ListShow.aspx，预选流程状态过滤。
/// fil.aspx?flowid=&amp;nodeid=：停在该节点、我能处理的项目（mynode）；
/// fis.aspx?flowid=&amp;sx=状态项&amp;slx=状态参数&amp;slc=：流程查找，sx/slx 为预选的状态过滤和它的参数（slc 两处调用都与 slx 同值）；
/// p.aspx?f=flowlist&amp;flowid=：待我处理的项目（my，由 TemplatePage 转来）
/// </summary>
public class FlowListPage : System.Web.UI.Page
{
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The redirect is skipped when either check fails, and CheckLogin is not reached if
        // PreLogin fails.
        if (!NorviviaWebUI.PreLogin(this) || !NorviviaWebUI.CheckLogin(this))
            return;
        string strFlow = Request.QueryString["flowid"];
        string strNode = Request.QueryString["nodeid"];
        if (strNode != null)
            Response.Redirect(GetListUrl(strFlow, strNode, "mynode", strNode));
        else
            Response.Redirect(GetListUrl(strFlow, null, Request.QueryString["sx"], Request.QueryString["slx"]));
    }

    public static string GetListUrl(string strFlow, string strNode, string strState, string strArg)
    {
        FlowServer.Flow flow = FlowUsing.GetFlowServer(strFlow).GetFlow(strFlow);
        // An unknown node id makes FindNode return null, and reading ListFile then throws
        // NullReferenceException.
        string strList = strNode == null ? "" : ((FlowServer.GeneralNode)flow.FindNode(strNode)).ListFile;
        if (string.IsNullOrEmpty(strList)) strList = flow.ListFile;
        // Each value is URL-encoded; a null state or argument ends up as an empty query value.
        return string.Format("/ListShow.aspx?x={0}&flowid={1}&state={2}&arg={3}", HttpUtility.UrlEncode(strList),
            HttpUtility.UrlEncode(strFlow), HttpUtility.UrlEncode(strState), HttpUtility.UrlEncode(strArg));
    }
}
