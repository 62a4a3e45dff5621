/*
 * Shared reading and writing for text inputs, plus a prompt feature. When the control is editable
 * and has a prompt attribute, its background image comes from /tb.aspx with the encoded prompt
 * text. After the document loads, that image is applied only when the control has no value.
 */
using System.Data;
using System.Collections.Generic;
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
    /// 文本输入类单元
    /// </summary>
    public abstract class NorviviaTextBase : NorviviaSingleDataControl
    {

        protected override void SetEditWebCtrlData(NorviviaDocument doc, object o)
        {
            (GetWebControl() as ITextControl).Text = GetDataText(o);
        }
        /// <summary>
        /// Blank or whitespace text returns null only for decimal fields; anything else is
        /// URL-decoded. Each + becomes %2B first so it survives decoding. Example: "a+b%20c"
        /// becomes "a%2Bb%20c" and then "a+b c".
        /// </summary>
        protected override object GetEditWebCtrlData()
        {
            string str = (GetWebControl() as ITextControl).Text;
            if (string.IsNullOrEmpty(str.Trim()))
                if (this.strDefType == "decimal")
                    return null;


            return this.Document.GetPage().Server.UrlDecode(str.Replace("+", "%2B"));
        }

        /// <summary>
        /// Appends to an existing handler instead of replacing it.
        /// </summary>
        private static void AddValue(Dictionary<string, string> dict, string key, string value)
        {
            if (dict.ContainsKey(key))
                dict[key] += value;
            else
                dict[key] = value;
        }

        protected override Control CreateWebSelf(Page p)
        {
            Control c = base.CreateWebSelf(p);

            if (this.Editable)
            {

                string txt = this.DictSelfAttr.GetValue("prompt", "");

                if (!string.IsNullOrEmpty(txt))
                {

                    // The prompt is URL-encoded into the query. The value is also kept as _bkImg
                    // so DoDocumentLoadFinish can apply it again.
                    this.dictAttribute["_bkImg"] = "url('/tb.aspx?s=" + p.Server.UrlEncode(txt) + "&w={0}')";
                    dictStyle["background-image"] = dictAttribute["_bkImg"];
                    dictStyle["background-repeat"] = "no-repeat";

                    // ResetBkImage is added after any onpropertychange script that is already
                    // there.
                    AddValue(dictEvent, "onpropertychange", "Norvivia.Web.Text.ResetBkImage();");
                }
            }
            return c;
        }

        /// <summary>
        /// Runs after the whole document has loaded. The image is set only when both the data and
        /// the value attribute are empty. It reads _bkImg, which CreateWebSelf stores only for
        /// editable controls with a prompt.
        /// </summary>
        public override void DoDocumentLoadFinish(NorviviaDocument doc)
        {
            base.DoDocumentLoadFinish(doc);

            CssStyleCollection css = this.GetControlStyle(GetWebControl());

            if (css == null)
                return;

            if (this.GetData().ToStr("").Length == 0)
                if (this.dictAttribute.GetValue("value", "").Length == 0)
                {

                    string txt = this.DictSelfAttr.GetValue("prompt", "");

                    if (!string.IsNullOrEmpty(txt))
                    {
                        css["background-image"] = dictAttribute["_bkImg"];
                    }
                }

        }
    }
}
