/*
 * Carries a file through three hidden fields in a span: a state flag, the file id and the file
 * content. On save in edit mode, when the state field is 1, the content is uploaded and the new id
 * becomes the control's data. Edit and read-only modes build and fill the same controls.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using NorviviaClassExt;
using XmlUsing;

namespace FreeGrid
{
    public class NorviviaHiddenFile : NorviviaSingleDataControl
    {
        /// <summary>
        /// These are the positions of the hidden fields in the span's Controls. They follow the
        /// order of the AddHidden calls in CreateReadonlyWebCtrl, so the two must change together.
        /// </summary>
        private const int STATEPOS = 0;
        private const int IDPOS = 1;
        private const int CONTENTPOS = 2;

        public override string GetTag()
        {
            return "hiddenfile";
        }

        public override void DoDocumentReadySave(NorviviaDocument doc)
        {
            if (!Editable)
                return;

            HiddenField h = GetWebControl().Controls[STATEPOS] as HiddenField;

            // Any state other than 1 (it starts as 0) means there is no new content, so the stored
            // id is left as it is.
            if (h.Value != "1")
                return;

            int iFileID = NorviviaUpdown.UploadBinary(doc.GetDBAdapter(string.Empty), "inputfile", (GetWebControl().Controls[CONTENTPOS] as HiddenField).Value);
            // A non-positive id means no file was stored, and the data keeps its previous value.
            if (iFileID > 0)
            {
                SetData(iFileID);
                SetEditWebCtrlData(doc, iFileID);
            }
        }

        protected override object GetEditWebCtrlData()
        {
            return (GetWebControl().Controls[IDPOS] as HiddenField).Value;
        }


        protected override Control CreateEditWebCtrl(Page p)
        {
            return CreateReadonlyWebCtrl(p);
        }

        protected override Control CreateReadonlyWebCtrl(Page p)
        {
            HtmlGenericControl h = new HtmlGenericControl("span");
            h.AddHidden("0",ClientID + "_filestate");
            h.AddHidden("",ClientID + "_fileid");
            h.AddHidden("",ClientID + "_filecontent");

            return h;
        }

        protected override void SetEditWebCtrlData(NorviviaDocument doc, object o)
        {
            SetReadonlyWebCtrlData(doc, o);
        }

        protected override void SetReadonlyWebCtrlData(NorviviaDocument doc, object o)
        {
            (GetWebControl().Controls[IDPOS] as HiddenField).Value = o.ToStr();
        }
        
    }
}
