/*
 * Multi-line text input edited through an HtmlTextArea. The value is written to Value and read
 * back from InnerText, with the same blank and decoding rules as the text base.
 */
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;


using XmlUsing;
using SolteTec;
using WebUsing;
using DBAdapte;

using NorviviaClassExt;
using System;
using Newtonsoft.Json;
namespace FreeGrid
{
    /// <summary>
    /// 多行文本框类
    /// </summary>
    public class NorviviaTextArea : NorviviaTextBase
    {


        public override string GetTag()
        {
            return "textarea";
        }

        protected override Control CreateEditWebCtrl(Page p)
        {
            p.RegisterFileScript("/conn/jsfile/TextHelper.js");

            HtmlTextArea hta = new HtmlTextArea();

            return hta;
        }


        protected override void SetEditWebCtrlData(NorviviaDocument doc, object o)
        {
            (GetWebControl() as HtmlTextArea).Value = GetDataText(o);
        }

        /// <summary>
        /// Blank text gives null only for decimal fields. Other text has each + turned into %2B
        /// before URL decoding, so a literal plus is kept.
        /// </summary>
        protected override object GetEditWebCtrlData()
        {
            string str = (GetWebControl() as HtmlTextArea).InnerText;
            if (string.IsNullOrEmpty(str.Trim()))
                if (this.strDefType == "decimal")
                    return null;
            return this.Document.GetPage().Server.UrlDecode(str.Replace("+", "%2B"));
        }
    }

}
