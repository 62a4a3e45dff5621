/*
 * Maps the div tag to a plain server-side div element with no content or behaviour of its own.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace FreeGrid
{
    /// <summary>
    /// 继承YshControl
    /// </summary>
    public class NorviviaDiv : NorviviaControl
    {
        public override string GetTag()
        {
            return "div";
        }

        protected override Control CreateWebSelf(Page p)
        {
            return new HtmlGenericControl("div");
        }
    }
}
