/*
 * Builds a tab widget from a tree whose root has a header list as its first child and a content
 * area as its second; the nth header li pairs with the nth content div by position. A li may carry
 * an options source, and its items become extra header and content panels added in the root's
 * DoLoad. Panels are marked with tabType values li-temp, li-create, div-temp and div-create. A
 * title control renders a clickable div that calls TabEvent.change.
 */
using System.Data;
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
using System;

namespace FreeGrid
{
    public class NorviviaTab : NorviviaControl
    {

        public override string GetTag()
        {
            return "tab";
        }

        protected override Control CreateWebSelf(Page p)
        {
            Panel wc = new Panel();
            wc.ID = this.ClientID;

            return wc;
        }

        protected override void CreateWebEnd()
        {
            base.CreateWebEnd();
        }

        /// <summary>
        /// For each item of each li it inserts a header panel with id tab id + li index + "_" + key
        /// into the ul panel, and a content panel with id content div id + "_" + key into the
        /// content panel. Both use the position index + plus, and plus grows by one per item.
        /// Example: li 0 with items a and b inserts at 1 and 2, then li 1's first item at 1 + 3 =
        /// 4. Every li needs a content div at the same index.
        /// </summary>
        public override void DoLoad(NorviviaDocument doc)
        {
            base.DoLoad(doc);
            // The order of the children is required: the ul comes first and the content second.
            NorviviaTabUL ylx = this.Children[0] as NorviviaTabUL;
            NorviviaTabContent yc = this.Children[1] as NorviviaTabContent;

            int index = 0;

            int plus = 1;

            foreach (NorviviaTabLI li in ylx.Children)
            {
                foreach (var item in li.dictItems)
                {
                    Panel tabDiv = new Panel();
                    tabDiv.ID = this.Id + index + "_" + item.Key;
                    tabDiv.Attributes.Add("tabType", "li-create");

                    Label lbl = new Label();
                    lbl.Text = item.Value;
                    lbl.Attributes.Add("onclick", "TabEvent.binding(this);");

                    tabDiv.Controls.Add(lbl);
                    li.AttachAppendSomthing(tabDiv);
                    ylx.GetWebControl().Controls.AddAt(index + plus, tabDiv);

                    //创建div
                    NorviviaTabContentDIv ycDiv = yc.Children[index] as NorviviaTabContentDIv;

                    Panel itemDiv = new Panel();
                    // Item panel IDs combine the content div's id and the item key, as the headers
                    // above combine the li's index and the key, so equal keys in two lis do not clash.
                    itemDiv.ID = ycDiv.Id + "_" + item.Key;
                    itemDiv.Attributes.Add("tid", item.Key);
                    itemDiv.Attributes.Add("tabType", "div-create");
                    itemDiv.Attributes.Add("div-temp-id", ycDiv.Id);

                    yc.GetWebControl().Controls.AddAt(index + plus, itemDiv);
                    plus += 1;

                }

                index++;
            }

        }
    }

    public class NorviviaTabUL : NorviviaControl
    {
        public override string GetTag()
        {
            return "tab-ul";
        }
        protected override Control CreateWebSelf(Page p)
        {
            Panel wc = new Panel();
            wc.ID = this.ClientID;
            return wc;
        }

    }

    public class NorviviaTabLI : NorviviaSingleDataControl, ICloneable
    {
        internal NorviviaSelectData data = null;


        public override string GetTag()
        {
            return "tab-li";
        }
        protected override Control CreateWebSelf(Page p)
        {
            // The ID is not set here; AttachData assigns ClientID.
            Panel wc = new Panel();

            return wc;
        }
        /// <summary>
        /// Only a first child named options is read, so an options node in any later position is
        /// ignored.
        /// </summary>
        protected override void ParseData(XmlNode nd)
        {
            base.ParseData(nd);
            if (nd.ChildNodes.Count > 0 && nd.ChildNodes[0].Name == "options")
                this.ParseOptions(nd.ChildNodes[0]);
        }

        /// <summary>
        /// The source's items are copied, so adding the empty entry never alters a list source's
        /// own dictionary. With addempty true, emptyvalue maps to emptystr (both default to ""),
        /// replacing any item with that key. A li with any items is marked li-temp, and its label
        /// still shows Description.
        /// </summary>
        protected override void AttachData(NorviviaDocument doc)
        {
            Panel wc = this.GetWebControl() as Panel;
            wc.ID = this.ClientID;

            if (data != null)
            {
                this.dictItems = new Dictionary<string, string>(this.data.GetItems(doc));
                if (IsCfgTrue(this.DictSelfAttr.GetValue("addempty", "")))
                {
                    this.dictItems[this.DictSelfAttr.GetValue("emptyvalue", "")] = this.DictSelfAttr.GetValue("emptystr", "");
                }
                if (this.dictItems.Count > 0)
                {
                    wc.Attributes.Add("tabType", "li-temp");
                }

            }
            Label lb = new Label();
            lb.Text = this.Description;
            lb.Attributes.Add("onclick", "TabEvent.binding(this);");

            wc.Controls.Add(lb);

            base.AttachData(doc);
        }




        private void ParseOptions(XmlNode nd)
        {
            string strType = XMLHelper.GetAttribute(nd, "type");
            this.data = NorviviaSelectData.CreateData(strType);

            if (this.data != null)
                this.data.ParseXml(nd);
        }

        /// <summary>
        /// Empty text is returned as null, the same as a missing value.
        /// </summary>
        public override object GetData()
        {
            object o = base.GetData();

            if (o == null)
                return null;
            if (string.IsNullOrEmpty(o.ToString()))
                return null;

            return o;
        }

        protected override string GetInnerDataJson()
        {
            if (this.data == null)
                return "";
            return this.data.GetJson();
        }
        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares dictItems and data with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Filled in AttachData and read by NorviviaTab.DoLoad and NorviviaTabContentDIv to add and
        /// mark panels.
        /// </summary>
        public Dictionary<string, string> dictItems = new Dictionary<string, string>();
    }
    public class NorviviaTabContent : NorviviaControl
    {
        public override string GetTag()
        {
            return "tab-content";
        }

        protected override Control CreateWebSelf(Page p)
        {
            Panel wc = new Panel();
            wc.ID = this.Id;
            return wc;
        }


    }


    public class NorviviaTabContentDIv : NorviviaControl, ICloneable
    {
        public override string GetTag()
        {
            return "tab-content-div";
        }
        /// <summary>
        /// Finds its own position among the content divs by Id, then takes the li at the same
        /// position in the ul, and marks itself div-temp when that li has items. The tab root must
        /// be its grandparent. If no Id matches, index ends at the number of divs.
        /// </summary>
        protected override Control CreateWebSelf(Page p)
        {
            NorviviaTabUL ylx = this.Parent.Parent.Children[0] as NorviviaTabUL;
            NorviviaTabContent yc = this.Parent.Parent.Children[1] as NorviviaTabContent;

            int index = 0;
            foreach (NorviviaTabContentDIv ycd in yc.Children)
            {
                if (ycd.Id == this.Id)
                {
                    break;
                }
                index++;
            }

            NorviviaTabLI li = ylx.Children[index] as NorviviaTabLI;

            Panel wc = new Panel();
            wc.ID = this.Id;
            if (li.dictItems.Count>0)
            {
                wc.Attributes.Add("tabType", "div-temp");
            }
            return wc;
        }
        public object Clone()
        {
            return this.MemberwiseClone();
        }

    }


    public class NorviviaTabTitleControl : WebControl
    {
        public String Text
        {
            get;
            set;
        }
        public String TabId
        {
            get;
            set;
        }

        /// <summary>
        /// The div id prefix is UniqueID with every occurrence of ID removed, and TabId is then
        /// appended. Example: UniqueID "x$t1" with ID "t1" gives "x$", so the click calls
        /// TabEvent.change with the quoted "x$" + TabId. Every entry in Attributes is copied onto
        /// the div.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            string div_Id = this.UniqueID.Replace(this.ID, string.Empty);

            foreach (string attrName in this.Attributes.Keys)
            {
                writer.AddAttribute(attrName, this.Attributes[attrName]);
            }
            writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "TabEvent.change(" + NorviviaControl.Quote(div_Id + TabId) + ");");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.Write(Text);
            writer.RenderEndTag();
        }
    }

}
