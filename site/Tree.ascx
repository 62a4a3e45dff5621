<%@ Control Language="C#" Inherits="NorviviaTreeControl" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="System.Collections.Generic" %>
<script runat="server">
    // 树（dtree）：文件夹取自第一数据源，fpc 为上级值的列，frc 为上级所指的列（缺省为值列）；项目取自第二数据源，
    // rela 为所属文件夹值的列；gc 分组列的值（有 gf 分组函数时换算后）在文件夹下再分一层。客户端见 TreeOperation.js
    // ll 懒加载：只出顶层，文件夹不展开、标 data-l，第一次展开时由 NorviviaWebUI.GetLazyScript 按本控件（存于会话）取下层
    private List<string> lstFolders = new List<string>();

    public override void DoDocumentReadyLoad(FreeGrid.NorviviaDocument doc)
    {
        _fdt.Document = doc;
        _sdt.Document = doc;
    }

    private static DataTable GetTable(TreeSource src)
    {
        if (src.DataType == TreeSource.dataType.DataTable)
            return src.DataSource;
        return src.TblName == "" && src.SQL == "" ? null : src.GetDataTable();
    }

    private static string Col(DataRow dr, string strCol)
    {
        return strCol == "" ? "" : dr[strCol].ToString();
    }

    private string Node(DataRow dr, TreeSource src, bool bFolder, bool bGroup, string strName, string strImg, string strSub)
    {
        bool bLazy = bFolder && !bGroup && _lazyLoad;
        string strHtml = "<li data-v=\"" + HttpUtility.HtmlAttributeEncode(dr == null ? "" : Col(dr, src.ValueCol)) + "\""
            + (bFolder ? " data-f=\"1\"" : "") + (bGroup ? " data-g=\"1\"" : "") + (bLazy ? " data-l=\"1\"" : "") + ">";
        if (bFolder)
            strHtml += "<b>" + (_autoExpand && !bLazy ? "-" : "+") + "</b>";
        if (ShowCheckBox && (!bFolder || _canSelFolder && !bGroup))
            strHtml += "<input type=\"checkbox\" />";
        if (strImg != "")
            strHtml += "<img src=\"" + HttpUtility.HtmlAttributeEncode(strImg) + "\" />";
        string strColor = dr == null ? "" : Col(dr, src.ColorCol);
        strHtml += "<a tabindex=\"0\"" + (strColor == "" ? "" : " style=\"color:" + HttpUtility.HtmlAttributeEncode(strColor) + "\"") + ">"
            + HttpUtility.HtmlEncode(strName) + "</a>";
        if (bFolder)
            strHtml += "<ul" + (_autoExpand && !bLazy ? "" : " style=\"display:none\"") + ">" + strSub + "</ul>";
        return strHtml + "</li>";
    }

    // strParent 为 null 时取顶层：上级值不是任何文件夹的
    private string Folders(string strParent)
    {
        string strHtml = "";
        string strRefCol = _fdt.SelfRelaCol == "" ? _fdt.ValueCol : _fdt.SelfRelaCol;
        foreach (DataRow dr in FatherTable.Rows)
        {
            string strUp = Col(dr, _fdt.SelfRela);
            if (strParent == null ? lstFolders.Contains(strUp) : strUp != strParent)
                continue;
            strHtml += Node(dr, _fdt, true, false, Col(dr, _fdt.NameCol), Col(dr, _fdt.ImageCol),
                _lazyLoad ? "" : Folders(Col(dr, strRefCol)) + Items(Col(dr, _fdt.ValueCol)));
        }
        return strHtml;
    }

    private string Items(string strFolder)
    {
        if (SonTable == null)
            return "";
        List<string> lstGroups = new List<string>();
        Dictionary<string, string> dictGroups = new Dictionary<string, string>();
        foreach (DataRow dr in SonTable.Rows)
        {
            string strRela = Col(dr, _rela);
            if (strFolder == null ? lstFolders.Contains(strRela) && _rela != "" : strRela != strFolder || _rela == "")
                continue;
            string strGroup = _groupCol == "" ? "" : (GroupFuncs != null ? GroupFuncs(dr[_groupCol]) : dr[_groupCol].ToString());
            if (!dictGroups.ContainsKey(strGroup))
            {
                lstGroups.Add(strGroup);
                dictGroups[strGroup] = "";
            }
            dictGroups[strGroup] += Node(dr, _sdt, false, false, Col(dr, _sdt.NameCol), Col(dr, _sdt.ImageCol), "");
        }
        string strHtml = "";
        foreach (string strGroup in lstGroups)
            strHtml += _groupCol == "" ? dictGroups[strGroup] : Node(null, _sdt, true, true, strGroup, _groupIcon, dictGroups[strGroup]);
        return strHtml;
    }

    protected string GetTreeHtml()
    {
        FatherTable = GetTable(_fdt);
        SonTable = GetTable(_sdt);
        string strHtml = "";
        if (FatherTable != null)
        {
            string strRefCol = _fdt.SelfRelaCol == "" ? _fdt.ValueCol : _fdt.SelfRelaCol;
            foreach (DataRow dr in FatherTable.Rows)
                lstFolders.Add(Col(dr, strRefCol));
            strHtml = Folders(null);
        }
        strHtml += Items(null);
        // showtop：只展开顶层文件夹
        if (_showTopFold != "")
            strHtml = System.Text.RegularExpressions.Regex.Replace(Node(null, _fdt, true, true, _showTopFold, "", strHtml), "^(<li[^>]*><b>)\\+(.*?<ul) style=\"display:none\"", "$1-$2");
        if (_lazyLoad)
            Session[ClientID + "Tree"] = this;
        return "<ul>" + strHtml + "</ul>";
    }
</script>
<style type="text/css">
    .ntree ul { list-style: none; margin: 0; padding-left: 16px; }
    .ntree b { display: inline-block; width: 12px; cursor: pointer; font-weight: normal; }
    .ntree a { cursor: pointer; padding: 0 2px; }
    .ntree a.on { background: #cde; }
    .ntree li.sel > a { font-weight: bold; }
</style>
<div id="<%= ClientID %>" class="ntree" data-cmd="<%= _clickMode %>" data-csm="<%= CanSelectMult ? "1" : "" %>" data-csf="<%= _canSelFolder ? "1" : "" %>"
    data-fou="<%= HttpUtility.HtmlAttributeEncode(_folderUrl) %>" data-fiu="<%= HttpUtility.HtmlAttributeEncode(_fileUrl) %>"
    data-frm="<%= HttpUtility.HtmlAttributeEncode(_frameId) %>" data-dn="<%= HttpUtility.HtmlAttributeEncode(defaultnode) %>" data-scb="<%= ShowCheckBox ? "1" : "" %>"><%= GetTreeHtml() %></div>
<script type="text/javascript">document.getElementById("<%= ClientID %>").initTree = function () { <%= strEvent %> };</script>
