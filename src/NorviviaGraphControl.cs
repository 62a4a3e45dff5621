using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using FreeGrid;

/// <summary>
/// Graph
/// </summary>
public abstract class NorviviaGraphControl : NorviviaUserControl
{
    public ArrayList DefaultGraphView = new ArrayList();
	public NorviviaGraphControl()
	{}

    /// <summary>
    /// 从配置文件中获取显示"DefaultGraphList"
    /// </summary>
    /// <returns></returns>
    protected string GetDefaultGraphList()
    {
        // A missing or empty attribute falls back to the "defaultGraph" config value. "none" (in
        // either) turns the default graphs off.
        string strGraphList = Attributes["defaultgraphlist"];
        if (string.IsNullOrEmpty(strGraphList)) strGraphList = Common.GetConfig("defaultGraph");
        strGraphList = strGraphList.Trim().ToLower();
        if (strGraphList == "none") return "";
        else return strGraphList;
    }

    public override void DoShow()
    {
        string strCondition = GetDefaultGraphList();
        if (!string.IsNullOrEmpty(strCondition))
        {
            // Items are split on commas and trimmed, e.g. "pie, bar" adds "pie" and "bar".
            string[] arrGraph = strCondition.Split(',');
            foreach (string teStr in arrGraph)
                DefaultGraphView.Add(teStr.Trim());
        }
    }
}
