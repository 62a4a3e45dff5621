<%@ Page Language="C#" %>
<script runat="server">
    // GetFile.aspx?id=文件号；arg=attachment; 时以附件下载。下载成功时响应在 Download 中结束
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!NorviviaWebUI.PreLogin(this) || !NorviviaWebUI.CheckLogin(this))
            return;
        NorviviaUpdown.Download(NorviviaGrid.GetDBAdapter(""), this, Request.QueryString["id"], Request.QueryString["arg"]);
    }
</script>
文件不存在
