/*
 * Handles a file attachment field. In edit mode it shows a FileUpload plus a span with the current
 * file's hidden id, its name, a download link and a client-side delete link. In read-only mode it
 * shows only the name and link, or a nofile message. On save, a newly uploaded file's id replaces
 * the data. Otherwise the hidden id from the span is taken, so clearing it through the delete link
 * stores null. Setting save="0" in the XML turns the save step off.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;

using NorviviaClassExt;
using XmlUsing;

namespace FreeGrid
{
    /// <summary>
    /// 继承YshTextBase
    /// </summary>
    public class NorviviaUploadFile : NorviviaTextBase
    {
        private bool bSave = true;

        public override string GetTag()
        {
            return "uploadfile";
        }

        //获得控件在Client端在DOM中的ID，方便绑定事件到控件
        public override string GetDomCtrlScript()
        {
            // Controls[0] is the FileUpload, which SetEditWebCtrlData adds first.
            return GetWebControl().Controls[0].ClientID;
        }

        protected override void ParseData(XmlNode nd)
        {
            base.ParseData(nd);
            bSave = XMLHelper.GetAttribute(nd, "save") != "0";
        }

        public override void DoDocumentReadySave(NorviviaDocument doc)
        {
            if (!bSave)
                return;

            if (Editable)
            {                
                FileUpload fu = GetWebControl().Controls[0] as FileUpload;
                int nFiletype = 0;
                // An absent or non-numeric filetype leaves nFiletype at 0.
                int.TryParse(dictSelfAttr.GetValue<string, string>("filetype", "0"), out nFiletype);
                int iFileID = NorviviaUpdown.Upload(doc.GetDBAdapter(string.Empty), fu, nFiletype);
                if (iFileID > 0)
                {
                    SetData(iFileID);
                }
                else
                {
                    // Controls[2] is expected to be the span added by SetFileLink, whose first
                    // child holds the file id.
                    if (GetWebControl().Controls.Count > 2)
                    {
                        HiddenField h = GetWebControl().Controls[2].Controls[0] as HiddenField;

                        string str = h.Value;
                        // An empty hidden id, as left by the delete link, is stored as null.
                        SetData(string.IsNullOrEmpty(str) ? null : str); 
                    }
                }                
            }
        }       

        protected override void SetEditWebCtrlData(NorviviaDocument doc,object o)
        {
            Control c = GetWebControl();

            FileUpload f = new FileUpload();
            f.ID = ClientID + "_file";

            //编辑状态下，相当于自身有一组控件
            AttachAttributes(f);
            AttachSytles(f);
            AttachEvents(f);
            c.Controls.Add(f);

            // Each branch adds exactly one element, so the SetFileLink span stays at index 2 for
            // DoDocumentReadySave. A hidden span is added when there is no file, and the linksep
            // text (default <BR>) when there is one.
            string strData = GetDataText(o);
            if (string.IsNullOrEmpty(strData))
            {
                c.AddHTML("<span style=\"display:none\"></span>");
            }
            else
            {
                c.AddHTML(dictSelfAttr.GetValue<string,string>("linksep","<BR>"));
            }

            SetFileLink(doc, strData, true);
        }

        /// <summary>
        /// Returns the stored data, because the posted file and hidden id are read in
        /// DoDocumentReadySave instead.
        /// </summary>
        protected override object GetEditWebCtrlData()
        {
            return oData;
        }

        protected override void SetReadonlyWebCtrlData(NorviviaDocument doc,object o)
        {
            string strData = GetDataText(o);
            if (string.IsNullOrEmpty(strData))
            {
                GetWebControl().AddText(dictSelfAttr.GetValue<string, string>("nofile", "没有附件"));
            }
            else
                SetFileLink(doc, strData, false);
        }

        //在span中建立下载链接
        private void SetFileLink(NorviviaDocument doc,string strFile,bool bCanDel)
        {
            HtmlGenericControl span = new HtmlGenericControl("span");
            // hidelink hides the whole span, including the hidden id field inside it.
            if (IsCfgTrue(dictSelfAttr.GetValue<string, string>("hidelink", "")))
                span.Style["display"] = "none";

            // The hidden id is the span's first child. The delete link's script clears children[0]
            // and then hides the span.
            span.AddHidden(strFile, ClientID + "_fileid");
                        
            if (string.IsNullOrEmpty(strFile))
            {
            }
            else
            {
                span.AddText(NorviviaUpdown.GetFileName(doc.GetDBAdapter(string.Empty), strFile));
                span.AddHTML("<span style=\"width:10px\"></span>");
                HyperLink l= span.AddLink(string.Empty, "/GetFile.aspx?arg=attachment;&id=" + strFile,string.Empty);
                l.AddImage("~/Images/download.gif");                
                l.AddText("下载");

                if (bCanDel)
                {
                    span.AddHTML("<span style=\"width:10px\"></span><a href=# onclick=\"this.parentElement.children[0].value = '';this.parentElement.style.display='none';\">删除</a>");
                }
            }

            GetWebControl().Controls.Add(span);
        }      

        protected override Control CreateEditWebCtrl(Page p)
        {
            return new PlaceHolder();
        }

        protected override Control CreateReadonlyWebCtrl(Page p)
        {
            return new PlaceHolder();
        }

       

    }
}
