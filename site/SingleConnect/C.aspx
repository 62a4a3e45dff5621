<%@ Page Language="C#" Inherits="FreeGrid.PDPBasePage" %>
<script runat="server">
    // 进入子系统：S 为子系统（类型 5 的模块，modulearg 为其站点）的系统ID，U 为其页面（查询串中 U= 之后的全部）；
    // 子系统的 PreLogin 按 flag（本系统名，须在其 EmbedSystem 中）、userid 和 token（本系统所签，5 分钟）登录同一用户
    void Page_Load(object sender, EventArgs e)
    {
        if (!NorviviaWebUI.PreLogin(this) || !NorviviaWebUI.CheckLogin(this))
            return;
        NorviviaJWT.UserInfo user = NorviviaWebUI.GetUserInfo();
        NorviviaPrivHelper helper = new NorviviaPrivHelper(user.UserNum, Common.CHECK_VERSION);
        string strUrl = Request.Url.Query;
        strUrl = strUrl.Substring(strUrl.IndexOf("U=") + 2).TrimStart('/');
        foreach (NorviviaModule.ModuleInfo m in NorviviaModule.GetAllModuleInfo(NorviviaGrid.GetCurrDBManager().GetDBAdapter(string.Empty)))
        {
            if (m._type != NorviviaModule.eModuleType.ePDP || !helper.Judge(m._priv))
                continue;
            SolteTec.WebServiceObject ws = new SolteTec.WebServiceObject();
            ws.OpenWeb(m._arg);
            if ((string)ws.Invoke("SystemModule", "GetSystemID") != Request.QueryString["S"])
                continue;
            strUrl = m._arg.TrimEnd('/') + "/" + strUrl + (strUrl.Contains("?") ? "&" : "?");
            Response.Redirect(strUrl + "flag=" + HttpUtility.UrlEncode(Common.GetConfig("SubSystemName")) + "&userid=" + HttpUtility.UrlEncode(user.UserID) + "&token=" + NorviviaJWT.JwtHelper.CreateToken(user, 300, true));
        }
        Response.Redirect("~/ErrorPage.aspx");
    }
</script>
