/*
 * Holds the settings for a tab bar user control: a list of tab items, a click function and a
 * before-click function stored with their quotes escaped, a border string, and auto-select and
 * reverse-image flags. The data exchange overrides carry nothing in or out.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using FreeGrid;

public class NorviviaTabBarControl : NorviviaUserControl
{
    protected string clickFunc = "";
    protected string beforeClickFunc = "";
    protected string strBorder = "";
    protected bool bAutoSelect = true;
    protected bool bReverseImg = false;
    /// <summary>
    /// Items returns this same list, so callers add tabs by changing it in place; there is no
    /// setter to replace the list.
    /// </summary>
    protected List<ListItem> Item = new List<ListItem>();

    public List<System.Web.UI.WebControls.ListItem> Items
    {
        get
        {
            return Item;
        }
    }
    public string ClickFunc
    {
        get
        {
            return clickFunc;
        }
        set
        {
            // Single quotes are escaped before double quotes, so a value like a('x') is stored as
            // a(\'x\'). Null is taken as empty.
            clickFunc = (value ?? "").Replace("'", "\\'").Replace("\"", "\\\"");
        }
    }
    public string BeforeClickFunc
    {
        get
        {
            return beforeClickFunc;
        }
        set
        {
            // Escaped the same way as ClickFunc, so the getter returns the escaped text rather
            // than the value that was set.
            beforeClickFunc = (value ?? "").Replace("'", "\\'").Replace("\"", "\\\"");
        }
    }
    public string Border
    {
        get
        {
            return strBorder;
        }
        set
        {
            // Unlike the two click functions, the border value is stored as given, including null.
            strBorder = value;
        }
    }
    public bool AutoSelect
    {
        get
        {
            return bAutoSelect;
        }
        set
        {
            bAutoSelect = value;
        }
    }
    public bool ReverseImg
    {
        get
        {
            return bReverseImg;
        }
        set
        {
            bReverseImg = value;
        }
    }

    public override void SetData(object o)
    {
    }
    /// <summary>
    /// Returns null, and SetData ignores its argument.
    /// </summary>
    public override object GetData()
    {
        return null;
    }
}
