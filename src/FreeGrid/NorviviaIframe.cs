/*
 * Renders the iframe tag as a server-side iframe that takes no part in saving. When defaultempty
 * is set, its src is blanked. Otherwise the src is extended with query arguments taken from
 * urlarg.
 */
using System;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using NorviviaClassExt;
using XmlUsing;

namespace FreeGrid
{
    /// <summary>
    /// 继承YshControl
    /// </summary>
    public class NorviviaIframe : NorviviaControl
    {
        public override string GetTag()
        {
            return "iframe";
        }

        public override SaveType GetSaveType()
        {
            return SaveType.stNone;
        }

        protected override Control CreateWebSelf(Page p)
        {
            HtmlGenericControl i = new HtmlGenericControl("iframe");
            return i;
        }

        protected override void AttachAttributes(Control c)
        {
            base.AttachAttributes(c);

            if (NorviviaControl.IsCfgTrue(dictSelfAttr.GetValue<string, string>("defaultempty", "")))
            {
                (c as HtmlGenericControl).Attributes["src"] = "";
            }
            else
            {
                if (!dictAttribute.ContainsKey("src"))
                    return;

                if (!dictSelfAttr.ContainsKey("urlarg"))
                    return;

                // urlarg holds names and values in turn. For example, a,1,b,x y with src page.aspx
                // gives page.aspx?abc=1&a=1&b=x+y. Names are not encoded, and the loop bound skips
                // a final unpaired name.
                string[] args = dictSelfAttr["urlarg"].Split(new char[] { ',' });
                if (args.Length < 2)
                    return;

                string strUrl = dictAttribute["src"];
                // When src has no ?, abc=1 is added first so that every argument can be appended
                // with &.
                if (strUrl.IndexOf('?') < 0)
                    strUrl += "?abc=1";

                for (int i = 0; i < (args.Length - 1); i += 2)
                {
                    strUrl += "&" + args[i] + "=" + HttpContext.Current.Server.UrlEncode(args[i + 1]);
                }

                (c as HtmlGenericControl).Attributes["src"] = strUrl;
            }
        }
    }
}
