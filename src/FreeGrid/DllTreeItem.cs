/*
 * Carries one tree node's values (text, key, icon, extra class, and folder, selectable and lazy
 * flags) as plain settable properties with no behaviour.
 */
using System.Web;


using System.Web.UI;
using System.Web.UI.HtmlControls;

using AjaxPro;

using NorviviaClassExt;
using WebUsing;

namespace FreeGrid
{
/// <summary>
/// 树展开的一个值
/// </summary>
public class DllTreeItem
{
    public string Text { get; set; }
    public string Key { get; set; }
    public  bool   IsFolder { get; set; }
    public  bool   IsCanSelect { get; set; }
    public  bool   IsLazy { get; set; }
    public  string AddClass { get; set; }
    public  string Icon { get; set; }
}
}
