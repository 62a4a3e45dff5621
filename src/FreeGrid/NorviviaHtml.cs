/*
 * Outputs the html attribute's text as raw markup through a Localize control. The attribute and
 * style steps are overridden to do nothing.
 */
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;

using NorviviaClassExt;

namespace FreeGrid
{
    /// <summary>
    /// 继承YshControl
    /// </summary>
    public class NorviviaHtml : NorviviaControl
    {
        public override string GetTag()
        {
            return "html";
        }

        protected override Control CreateWebSelf(Page p)
        {
            Localize l = new Localize();
            l.Text = dictAttribute.GetValue<string, string>("html", "");
            return l;
        }

        protected override void AttachAttributes(Control c)
        {            
        }

        protected override void AttachSytles(Control c)
        {
        }

        /// <summary>
        /// Only design mode gets the base JSON. Otherwise this control contributes an empty string.
        /// </summary>
        public override string GetJSON(bool bDesign)
        {
            if (bDesign)
                return base.GetJSON(true);
            else
                return string.Empty;
        }

    }
}
