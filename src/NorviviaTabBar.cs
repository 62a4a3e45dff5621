/*
 * Tab bar control loaded from ~/TabBar.ascx whose tabs come from an <options> data source.
 * ParseData builds that source from the node's first child when it is named options. AttachData
 * later asks the source for key/value items, adds them as list items, and copies the click
 * handlers and the autoselect and reverseimg flags onto the web control before the base attach
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Web.UI;
using NorviviaClassExt;
using FreeGrid;
using System.Web.UI.WebControls;

public class NorviviaTabBar : NorviviaAscxControl
{
    internal NorviviaSelectData data = null;
    protected Dictionary<String, String> dictItems = new Dictionary<string, string>();

	public NorviviaTabBar()
        :base( "tabbar", "~/TabBar.ascx" )
	{}

    protected override void ParseData(System.Xml.XmlNode nd)
    {
        base.ParseData(nd);
        // Only the first child is checked; an options node in any other position is ignored.
        if (nd.ChildNodes.Count > 0 && nd.ChildNodes[0].Name == "options")
            ParseOptions(nd.ChildNodes[0]);
    }

    private void ParseOptions(XmlNode nd)
    {
        string strType = XmlUsing.XMLHelper.GetAttribute(nd, "type");
        // An unrecognised type leaves data null, which gives no tabs and an empty inner JSON.
        data = NorviviaSelectData.CreateData(strType);
        if (data != null)
            data.ParseXml(nd);
    }

    public override string GetTag()
    {
        return "tabbar";
    }

    private NorviviaTabBarControl GetInnerControl()
    {
        return GetWebControl() as NorviviaTabBarControl;
    }

    protected override void AttachData(NorviviaDocument doc)
    {
        dictItems = data == null ? new Dictionary<string, string>() : data.GetItems(doc);
        NorviviaTabBarControl control = GetInnerControl();
        foreach (KeyValuePair<string, string> kv in dictItems)
        {
            // An item with an empty key is inserted at the front, so when several exist the last
            // one ends up first.
            if (kv.Key == "")
                control.Items.Insert(0, new ListItem(kv.Value, kv.Key));
            else
                control.Items.Add(new ListItem(kv.Value, kv.Key));
        }

        control.ID = this.ClientID;
        if (dictEvent.ContainsKey("onclick"))
            control.ClickFunc = NorviviaScriptParser.Parse(doc, dictEvent["onclick"]);
        if (dictEvent.ContainsKey("beforeclick"))
            control.BeforeClickFunc = NorviviaScriptParser.Parse(doc, dictEvent["beforeclick"]);

        // A flag is true only for a case-insensitive "true"; an absent key leaves the control's
        // default.
        if (dictSelfAttr.ContainsKey("autoselect"))
            control.AutoSelect = dictSelfAttr["autoselect"].ToLower() == "true";

        if (dictSelfAttr.ContainsKey("reverseimg"))
            control.ReverseImg = dictSelfAttr["reverseimg"].ToLower() == "true";

        base.AttachData(doc);
    }

    protected override string GetInnerDataJson()
    {
        if (this.data == null) return "";
        return this.data.GetJson();
    }
}
