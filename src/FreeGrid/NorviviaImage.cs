/*
 * Shows the control's data as an image, using the same Image control in edit and read-only modes.
 * AttachData falls back to the default when the data is null or DBNull. With type=file, a numeric
 * value is turned into a GetFile.aspx URL.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;

using NorviviaClassExt;
using XmlUsing;

namespace FreeGrid
{
    /// <summary>
    /// 继承YshSingleDataControl
    /// </summary>
    public class NorviviaImage : NorviviaSingleDataControl
    {
        public override string GetTag()
        {
            return "image";
        }

        protected override Control CreateEditWebCtrl(Page p)
        {
            return CreateReadonlyWebCtrl(p);
        }

        protected override Control CreateReadonlyWebCtrl(Page p)
        {
            Image img = new Image();
            return img;
        }

        protected override void AttachData(NorviviaDocument doc)
        {
            object o = (oData == null || (oData == DBNull.Value)) ? oDefault : oData;

            string strData = o == null ? string.Empty : o.ToString();
            if (dictSelfAttr.GetValue<string, string>("type", "") == "file")
            {
                int fileid = 0;
                // For example, 42 becomes /GetFile.aspx?id=42. A non-numeric value is used as a
                // URL unchanged.
                if (int.TryParse(strData, out fileid))
                    strData = "/GetFile.aspx?id=" + strData;
            }
            // An empty value leaves the image as it was built, with no URL set.
            if (!string.IsNullOrEmpty(strData))
            {
                Image img = GetWebControl() as Image;
                img.Attributes.Remove("src");
                img.ImageUrl= strData;
            }
        }
    }
}
