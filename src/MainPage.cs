/*
 * Builds the main frame page after the login checks. One pass over the menu rows gives the top
 * menu HTML and the folder ids below the chosen module. Those ids, with the user's privilege
 * helper, produce the tree script and the first page for the right frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

using DBAdapte;
using FreeGrid;

/// <summary>
/// Main.aspx：主页面。上方为 LoadMenu 的顶层菜单，左侧为模块 m（空为全部）的模块树，
/// 页面在右侧框架 main 中打开
/// </summary>
public class MainPage : PDPBasePage
{
    protected string strUserName = string.Empty;
    protected string strMenu = string.Empty;
    protected string strTree = string.Empty;
    protected string strFirstUrl = "about:blank";

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (!NorviviaWebUI.PreLogin(this) || !NorviviaWebUI.CheckLogin(this))
            return;
        NorviviaWebUI.ShowWaiting(this, Form);
        NorviviaJWT.UserInfo user = NorviviaWebUI.GetUserInfo();
        strUserName = user.UserName;
        string strRoot = Request.QueryString["m"] ?? string.Empty;

        // 顶层菜单；模块 m 之下的目录（按先父后子的次序）供模块树展开
        StringBuilder sb = new StringBuilder();
        HashSet<string> setUnder = new HashSet<string>() { strRoot };
        List<string> lstFold = new List<string>();
        foreach (List<string> lstRow in NorviviaWebUI.LoadMenu())
        {
            // Menu row positions used here: 0 id, 1 text, 2 kind, 4 url, 5 parent id. An empty
            // parent marks a top-level row.
            if (lstRow[5] == string.Empty)
            {
                // Kind "2" is a link opened in the main frame. Other top-level rows reload this
                // page rooted at that module.
                string strUrl = lstRow[2] == "2" ? lstRow[4] : "Main.aspx?m=" + lstRow[0];
                sb.AppendFormat("<a href=\"{0}\"{1}>{2}</a> ", HttpUtility.HtmlAttributeEncode(strUrl),
                    lstRow[2] == "2" ? " target=\"main\"" : "", HttpUtility.HtmlEncode(lstRow[1]));
            }
            // setUnder gains every row whose parent is already in it, so it holds the root and all
            // its descendants. With m empty, "" is in the set, so every top-level row and
            // everything below it qualifies. Only kind "1" rows are passed to the tree as folders.
            if (!setUnder.Contains(lstRow[5]))
                continue;
            setUnder.Add(lstRow[0]);
            if (lstRow[2] == "1")
                lstFold.Add(lstRow[0]);
        }
        strMenu = sb.ToString();

        DBAdapter db = NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty);
        NorviviaPrivHelper helper = new NorviviaPrivHelper(user.UserNum, Common.CHECK_VERSION);
        strTree = NorviviaModule.GetTreeScript(db, helper, strRoot, user.UserNum, lstFold.ToArray());
        NorviviaModule.ShowNodeInfo n = NorviviaModule.GetFirstPageNode(db, helper, user.UserNum.ToString(), strRoot);
        // The right frame stays about:blank when there is no first page node.
        if (n != null)
            strFirstUrl = n._linkurl;
        this.RegisterPageUrlScript();
    }
}
