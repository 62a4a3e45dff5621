/*
 * Static helpers for reading and writing configuration entries through the shared configuration
 * helper. They also fill drop-down lists and look up item texts from Config/Config.xml under the
 * application base directory. GetConfigEx layers a fallback over plain lookups, and both XML
 * helpers expect ListItem-style children that carry a value attribute.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;

public class Common
{
    public static bool CHECK_VERSION
    {
        // True only when the CHECKVERSION entry is exactly the text 1.
        get { return GetConfig("CHECKVERSION") == "1"; }
    }

    /// <summary>
    /// 附件/照片根路径
    /// </summary>
    public static string CellPath
    {
        get { return Linger.Web.Pager.WebPath + "/conn/cllfile/"; }
    }

    /// <summary>
    /// 读串节点
    /// </summary>
    /// <param name="strNode"></param>
    /// <returns></returns>
    public static string GetConfig(string strNode)
    {
        return FreeGrid.ConfigHelper.GetConfig(strNode);
    }

    public static string GetConfigEx(string strNodeBase, string strNodeExt)
    {
        // Tries the most specific key first and falls back step by step: for base Logo and
        // extension admin it reads Logo_admin, then Logo_default, then Logo, returning the first
        // non-empty value.
        string strNode = FreeGrid.ConfigHelper.GetConfig(strNodeBase + "_" + strNodeExt);
        if (!string.IsNullOrEmpty(strNode)) return strNode;

        strNode = FreeGrid.ConfigHelper.GetConfig(strNodeBase + "_default");
        if (!string.IsNullOrEmpty(strNode)) return strNode;
        
        return FreeGrid.ConfigHelper.GetConfig(strNodeBase);
    }

    public static string GetConfig(string strSection, string strNode)
    {
        return FreeGrid.ConfigHelper.GetConfig(strSection, strNode);
    }

    public static bool SetConfig(string strNode, string strValue)
    {
        return FreeGrid.ConfigHelper.SetConfig(strNode, strValue);
    }

    public static bool SetConfig(string strSection, string strNode, string strValue)
    {
        return FreeGrid.ConfigHelper.SetConfig(strSection, strNode, strValue);
    }

    public static void ddlConfig(DropDownList ddl, string strNode)
    {
        // Every child of the node becomes a list item, using its inner text as display text and
        // tooltip and its value attribute as the item value.
        Linger.Common.XmlHelper xmlHelper = new Linger.Common.XmlHelper(AppDomain.CurrentDomain.BaseDirectory + "Config/Config.xml");
        XmlNode xNode = xmlHelper.GetXmlNode(strNode);
        foreach (XmlNode node in xNode.ChildNodes)
        {
            ListItem item = new ListItem(node.InnerText, node.Attributes["value"].Value);
            item.Attributes["title"] = node.InnerText;
            ddl.Items.Add(item);
        }
    }

    public static string GetConfigText(string strNode, string strValue)
    {
        Linger.Common.XmlHelper xmlHelper = new Linger.Common.XmlHelper(AppDomain.CurrentDomain.BaseDirectory + "Config/Config.xml");
        XmlNode xNode = xmlHelper.GetXmlNode(strNode);
        // Matches the ListItem child whose value attribute equals strValue; an empty string is
        // returned when none matches.
        XmlNode node = xNode.SelectSingleNode("ListItem[@value='" + strValue + "']");
        if (node != null) return node.InnerText;

        return "";
    }
}
