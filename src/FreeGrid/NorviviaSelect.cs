/*
 * Renders either a drop-down, whose options come from a NorviviaSelectData built from an options
 * child element, or a read-only span holding a hidden value and its display text. AttachData
 * rebuilds dictItems from the data source on each render, and GetDataContent and GetDataText look
 * values up in it. On postback the value is read from the request under the select's name, which
 * is the ClientID. When the data source depends on other controls, GetShowScript emits client
 * script that refreshes the options whenever one of them changes.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml;

using NorviviaClassExt;
using XmlUsing;
using WebUsing;

namespace FreeGrid
{
    /// <summary>
    /// 继承YshSingleDataControl
    /// </summary>
    public class NorviviaSelect : NorviviaSingleDataControl
    {
        /// <summary>
        /// Maps each option value to its text. RefreshItems fills it, and both rendering and
        /// display-text lookup read it.
        /// </summary>
        protected Dictionary<string, string> dictItems= new Dictionary<string, string>();
        internal NorviviaSelectData data=new NorviviaSelectData();

        /// <summary>
        /// Options are parsed only when the first child element is named options. Otherwise (or for
        /// an unknown type) data stays the empty NorviviaSelectData, and the select has no items.
        /// </summary>
        protected override void ParseData(XmlNode nd)
        {
            base.ParseData(nd);

            if (nd.ChildNodes.Count > 0 ) 
                if(nd.ChildNodes[0].Name == "options")
                ParseOptions(nd.ChildNodes[0]);            
        }

        private void ParseOptions(XmlNode nd)
        {
            String strType = XMLHelper.GetAttribute(nd, "type");
            // If CreateData returns null for an unknown type, the previous data is kept rather
            // than cleared.
            data = NorviviaSelectData.CreateData(strType) ?? data;
            if (data != null)
                data.ParseXml(nd);           
        }

        public override string GetTag()
        {
            return "select";
        }

        public override object GetData()
        {
            object o = base.GetData();
           
            if (o == null)
                return null;
            
            // An empty string is reported as null, so an empty option counts as no value.
            if(string.IsNullOrEmpty(o.ToString()))
                return null;
            
            return o;
        }

        public override object GetDataContent()
        {
            object d = GetData();

            string strValue = d.ToStr();

            // Items are loaded here only when nothing has filled dictItems yet, for example before
            // AttachData has run.
            if (dictItems.Count==0)
                RefreshItems(Document);

            if (dictItems.ContainsKey(strValue))
                return new string[] { strValue, dictItems[strValue] };
            else
                return new string[] { strValue, string.Empty };   
        }

        private void RefreshItems(NorviviaDocument doc)
        {
            dictItems = new Dictionary<string, string>(data.GetItems(doc));

            // With addempty on, the emptyvalue key maps to emptystr. A source item with the same
            // key is overwritten.
            if (IsCfgTrue(dictSelfAttr.GetValue<string, string>("addempty","")))
                    dictItems[dictSelfAttr.GetValue<string, string>("emptyvalue", "")]
                        = dictSelfAttr.GetValue<string, string>("emptystr", "");
        }

        protected override void AttachData(NorviviaDocument doc)
        {
            RefreshItems(doc);


            if (Editable)
            {
                HtmlGenericControl sel = GetWebControl() as HtmlGenericControl;
                // The default value is used for selection only when the data is null or DBNull.
                string strValue = (oData == null || (oData == DBNull.Value)) ? oDefault.ToStr() : oData.ToStr();

                foreach (KeyValuePair<string, string> p in dictItems)
                {

                    HtmlGenericControl opt = new HtmlGenericControl("option");
                    opt.Attributes["value"] = p.Key;
                    opt.Attributes["title"] = p.Value;

                    if (p.Key == strValue)
                        opt.Attributes["selected"] = "selected";

                    opt.InnerText = p.Value;

                    // The entry whose key equals emptyvalue is inserted first, wherever it falls
                    // in the dictionary.
                    if (p.Key == dictSelfAttr.GetValue<string, string>("emptyvalue", ""))
                        sel.Controls.AddAt(0, opt);
                    else
                        sel.Controls.Add(opt);                        
                }
            }
            else
            {
                HtmlGenericControl span = GetWebControl() as HtmlGenericControl;
                span.Controls.Clear();

                span.AddHidden(oData.ToStr());
                span.AddText(GetDataText(oData));
            }             
        }

        protected override void SetEditWebCtrlData(NorviviaDocument doc, object o)
        {
            string strValue = o.ToStr();

            HtmlGenericControl sel = GetWebControl() as HtmlGenericControl;
            sel.Attributes["value"] = strValue;
        }

        protected override object GetEditWebCtrlData()
        {
            // The posted value is found under the select's name attribute, which CreateEditWebCtrl
            // sets to ClientID.
            return Document.GetPage().Request[ClientID];
        }

        protected override string GetDataText(object o)
        {
            return dictItems.GetValue<string, string>(o.ToStr(), string.Empty);
        }

        protected override Control CreateEditWebCtrl(Page p)
        {
            ClientHelper.RegisterFileScript(p, "/conn/jsfile/SelectHelper.js");

            HtmlGenericControl sel=new HtmlGenericControl("select");
            sel.Attributes["name"] = ClientID;
            return sel;
        }

        protected override Control CreateReadonlyWebCtrl(Page p)
        {
            HtmlGenericControl span = new HtmlGenericControl("span");
            return span;
        }

        protected override string GetInnerDataJson()
        {
            return data.ToOther<NorviviaSelectData, string>(string.Empty, data.GetJson);
        }

        public override string GetShowScript()
        {
            string strCode = "";

            List<NorviviaControl> lstRelates = data.GetRelateControl(Document);
            if (lstRelates.Count > 0)
            {
                // NorviviaGrid is registered with AjaxPro only when at least one related control
                // exists.
                AjaxPro.Utility.RegisterTypeForAjax(typeof(NorviviaGrid));

                foreach (NorviviaControl ctrl in lstRelates)
                {
                    // Each related control is added to this select on the client, and a change on
                    // it calls UpdateOption on this select.
                    strCode += "$Y(\"" + ClientID + "\").AddRelate($Y(\"" + ctrl.ClientID + "\"));"
                        + "$Y(\"" + ctrl.ClientID + "\").AttachEvent(\"onchange\",function() { $Y(\"" + ClientID + "\").UpdateOption(); });";
                }
            }

            return base.GetShowScript() + strCode;
        }
      
    }
}
