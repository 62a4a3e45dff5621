/*
 * Search control loaded from ~/Search.ascx. Each of its own attributes is run through
 * NorviviaScriptParser.Parse, XML-escaped with SecurityElement.Escape and wrapped in a <search>
 * block for the control's LoadFromXml. As in the inner table, an empty TableID falls back to the
 * control's Id.
 */
using System.Xml;
using System.Web.UI;
using NorviviaClassExt;
using System.Web.UI.WebControls;
using FreeGrid;

/// <summary>
///     预检索组件模型
/// </summary>
public class NorviviaSearch : NorviviaAscxControl
{
    public NorviviaSearch()
        : base("search", "~/Search.ascx")
    { }

    private SearchControl GetSearchControl()
    {
        return GetWebControl() as SearchControl;
    }

    public override void Parse(XmlNode nd)
    {
        ParseBaseInfo(nd);
        base.Parse(nd);

        if (dictAttribute.ContainsKey("TableID") && dictAttribute["TableID"] == "")
            dictAttribute["TableID"] = Id;
    }

    public override void DoLoad(FreeGrid.NorviviaDocument doc)
    {
        SearchControl c = GetSearchControl();
        string strContent = "<search>";
        foreach (var one in dictSelfAttr)
            strContent += "<" + one.Key + ">" + System.Security.SecurityElement.Escape(FreeGrid.NorviviaScriptParser.Parse(Document, one.Value)) + "</" + one.Key + ">";
        strContent += "</search>";
        c.LoadFromXml(strContent);
    }
}
