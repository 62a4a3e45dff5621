/*
 * Renders whatever tag name it was given at construction as a plain server-side element of that
 * name, and reports the same name from GetTag.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace FreeGrid
{
    public class NorviviaGeneric : NorviviaControl
    {
        private string strTag = string.Empty;

        public NorviviaGeneric(string tag)
        {
            strTag = tag;
        }

        public override string GetTag()
        {
            return strTag;
        }

        protected override Control CreateWebSelf(Page p)
        {
            return new HtmlGenericControl(strTag);            
        }
       
    }
}
