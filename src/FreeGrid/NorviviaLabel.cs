/*
 * Displays the data as a Label in both edit and read-only modes. A text attribute, when set,
 * becomes the data at the moment the label is created.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using NorviviaClassExt;
using XmlUsing;

namespace FreeGrid
{
    /// <summary>
    /// 继承YshSingleDataControl
    /// </summary>
    public class NorviviaLabel : NorviviaSingleDataControl
    {
        public override string GetTag()
        {
            return "label";
        }

        protected override Control CreateEditWebCtrl(Page p)
        {
            return CreateReadonlyWebCtrl(p);
        }

        protected override Control CreateReadonlyWebCtrl(Page p)
        {
            if (dictSelfAttr.ContainsKey("text"))
                SetData(dictSelfAttr["text"]);

            Label l = new Label();
            return l;
        }

        /// <summary>
        /// Once the label exists, its text is returned, so the value matches what was shown. Before
        /// that the raw data is returned.
        /// </summary>
        public override object GetData()
        {
            Label label = GetWebControl() as Label;
            if (label == null)
                return oData;
            else
                return label.Text;
        }

        protected override void SetEditWebCtrlData(NorviviaDocument doc, object o)
        {
            SetReadonlyWebCtrlData(doc, o);
        }
       

    }
}
