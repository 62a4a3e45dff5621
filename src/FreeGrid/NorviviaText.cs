/*
 * A text box that can carry an options source from its first options child node. When a source is
 * present, its item texts are put into an optionlist attribute as the box is created, its JSON is
 * written for the client, and the show script calls BindShowOptions on the client-side control.
 */
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;

using System.Xml;

using XmlUsing;
using SolteTec;
using WebUsing;
using DBAdapte;

using NorviviaClassExt;
using Newtonsoft.Json;

namespace FreeGrid
{
    /// <summary>
    /// 带有选项的文本框
    /// </summary>
    public class NorviviaText : NorviviaTextBase
    {
        internal NorviviaSelectData data = null;

        protected override void ParseData(XmlNode nd)
        {
            base.ParseData(nd);
            if (nd.ChildNodes.Count > 0 && nd.ChildNodes[0].Name == "options")
                this.ParseOptions(nd.ChildNodes[0]);
        }

        private void ParseOptions(XmlNode nd)
        {
            string strType = XMLHelper.GetAttribute(nd, "type");
            this.data = NorviviaSelectData.CreateData(strType);

            if (this.data != null)
                this.data.ParseXml(nd);
        }

        public override string GetTag()
        {
            return "text";
        }

        protected override Control CreateEditWebCtrl(Page p)
        {
            // The helper script is registered for every edit box of this class, with or without
            // options.
            p.RegisterFileScript("/conn/jsfile/TextHelper.js");

            TextBox tb = new TextBox();
            if (this.data != null)
            {
                Dictionary<string, string> dictTemp = this.data.GetItems(this.Document);
                // Only the texts go into optionlist, not the keys, joined with commas. GetItems
                // runs again each time an edit control is created.
                string strValue = dictTemp.LinkArray<KeyValuePair<string, string>>(",", kv => kv.Value);
                tb.Attributes["optionlist"] = strValue;
            }
            return tb;
        }

        protected override string GetInnerDataJson()
        {
            if (this.data != null)
                return this.data.ToOther(string.Empty, this.data.GetJson);
            return string.Empty;
        }

        /// <summary>
        /// Without options there is no show script. The client id is written raw inside double
        /// quotes.
        /// </summary>
        public override string GetShowScript()
        {
            if (this.data == null)
                return string.Empty;
            else
            {
                string strCode = "$Y(\"" + this.ClientID + "\")";

                return strCode + ".BindShowOptions();";
            }
        }


    }
}
