/*
 * Maps the button tag to an ASP.NET Button whose caption comes from the value attribute when one
 * is present, and which is disabled unless the control is editable.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using NorviviaClassExt;
using XmlUsing;

namespace FreeGrid
{
    /// <summary>
    /// 继承YshControl
    /// </summary>
    public class NorviviaButton : NorviviaControl
    {
        public override string GetTag()
        {
            return "button";
        }

        protected override Control CreateWebSelf(Page p)
        {
            Button b = new Button();
            if (dictAttribute.ContainsKey("value"))
                b.Text = dictAttribute["value"];

            b.Enabled = Editable;

            return b;
        }       

    }
}
