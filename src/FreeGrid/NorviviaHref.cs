/*
 * Renders the href tag as a HyperLink whose text comes from the text attribute. The href is
 * resolved through NorviviaScriptParser only once the document has finished loading, and is then
 * written both back into the attributes and onto the link. Links that are not editable get a
 * disabled attribute, which the onclick guard added in AttachEvents checks.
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
    public class NorviviaHref : NorviviaControl
    {
        public override string GetTag()
        {
            return "href";
        }

        protected override Control CreateWebSelf(Page p)
        {
            HyperLink h = new HyperLink();
            h.Text = dictSelfAttr.GetValue<string, string>("text", "");

            if (!Editable)
                h.Attributes["disabled"] = "disabled";

            return h;
        }

        /// <summary>
        /// Puts a guard in front of any existing onclick (or alone) so a disabled link neither runs
        /// the script nor navigates.
        /// </summary>
        protected override void AttachEvents(Control c)
        {
            base.AttachEvents(c);

            HyperLink h = c as HyperLink;
            if (h == null)
                return;

            string strClick = h.Attributes["onclick"];

            // The guard is put in front, so an existing onclick of f() becomes the guard followed
            // by f().
            h.Attributes["onclick"] = "if (this.hasAttribute('disabled')) return false;" + strClick;
        }

        public override void DoDocumentLoadFinish(NorviviaDocument doc)
        {
            string href = NorviviaScriptParser.ParseValue(doc, dictAttribute.GetValue<string, string>("href", "#"));
            dictAttribute["href"] = href;
            (GetWebControl() as HyperLink).Attributes["href"] = href;
        }
      
    }
}
