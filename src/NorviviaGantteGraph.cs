/*
 * Declares a Gantt chart control for the "gantte" tag. Its attributes are passed to
 * GantteGraphControl as one XML document, built in DoLoad.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

using FreeGrid;
using SolteTec;

public class NorviviaGantteGraph : NorviviaAscxControl
{
    public NorviviaGantteGraph()
        : base("gantte", "~/UserControl/GantteGraph.ascx")
	{}

	private GantteGraphControl GetInnerControl()
	{
		return GetWebControl() as GantteGraphControl;
	}

	public override void Parse(XmlNode nd)
	{
		// ParseBaseInfo runs before base.Parse; afterwards an empty GantteID is replaced with Id.
		ParseBaseInfo(nd);
		base.Parse(nd);
		if (dictSelfAttr.ContainsKey("GantteID") && dictSelfAttr["GantteID"] == "")
		{            
			dictSelfAttr["GantteID"] = Id;
		}
	}

	protected override Control CreateWebSelf(Page p)
	{
        NorviviaWebUI.Include(p, "/conn/jsfile/Gantte.js");
		return base.CreateWebSelf(p);
	}

	public override void DoLoad(NorviviaDocument doc)
	{
        GantteGraphControl g = GetInnerControl();
        string strxml = "<gantte>";
        foreach (KeyValuePair<string, string> kvp in dictSelfAttr)
        {
            // Each attribute becomes an element named by its key, with the parsed value
            // XML-escaped. For example, "A&B" gives "<title>A&amp;B</title>" if the parser leaves
            // it unchanged. Keys are not escaped, so they must be valid element names.
            strxml += "<" + kvp.Key + ">" + System.Security.SecurityElement.Escape(NorviviaScriptParser.Parse(Document, kvp.Value)) + "</" + kvp.Key + ">";
        }
        strxml += "</gantte>";
        g.LoadFromXml(strxml);
	}

	protected override void GetExtraJsonMap(Dictionary<string, string> dictMap)
	{
	}
}
