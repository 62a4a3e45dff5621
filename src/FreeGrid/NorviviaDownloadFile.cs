/*
 * Shows the stored files, held as comma-separated ids in the control's data, each as a file name
 * plus a download link. In edit mode each file also gets a delete link. The edit and read-only
 * data paths both go through SetLink, which appends to the PlaceHolder made by CreateWebSelf.
 */
using System;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using NorviviaClassExt;
using XmlUsing;

namespace FreeGrid
{
    /// <summary>
    /// 继承YshSingleDataControl
    /// </summary>
    public class NorviviaDownloadFile : NorviviaSingleDataControl
    {
        public override string GetTag()
        {
            return "downloadfile";
        }

        protected override Control CreateWebSelf(Page p)
        {
            PlaceHolder h = new PlaceHolder();
            return h;
        }

        protected override void SetEditWebCtrlData(NorviviaDocument doc, object o)
        {
            SetLink(doc,o,true);
        }

        protected override void SetReadonlyWebCtrlData(NorviviaDocument doc, object o)
        {
            SetLink(doc,o, false);
        }

        private void SetLink(NorviviaDocument doc,object o,bool bCanDel)
        {
            string strData = GetDataText(o);
            // With no data, the nofile attribute's text, or a default message, is shown instead of
            // links.
            if (string.IsNullOrEmpty(strData))
            {
                GetWebControl().AddText(dictSelfAttr.GetValue<string, string>("nofile", "没有附件"));
            }
            else
            {
                // Each comma-separated piece is treated as a file id, so 12,15 yields two spans.
                // Empty pieces, such as one after a trailing comma, are kept.
                string[] sf = strData.Split(new Char[] { ',' });
                bool bFirst=true;

                Control c = GetWebControl();

                foreach (string f in sf)
                {
                    HtmlGenericControl span = new HtmlGenericControl("span");

                    // Spacer spans go between entries but not before the first one.
                    if (!bFirst)
                    {
                        span.AddHTML("<span width=5px></span>");
                    }
                    bFirst = false;

                    span.AddText(NorviviaUpdown.GetFileName(Document.GetDBAdapter(string.Empty), f));
                    
                    span.AddHTML("<span width=5px></span>");
                    // The id is added to the download URL as it stands, with no encoding.
                    span.AddLink("下载", "/GetFile.aspx?id=" + f, string.Empty);

                    if (bCanDel)
                    {
                        span.AddHTML("<span width=5px></span>");
                        string onclick = "if (NorviviaDownloadFile";
                        span.AddLink("删除", "#",onclick);
                    }

                    c.Controls.Add(span);
                }                
            }
        }
    }
}
