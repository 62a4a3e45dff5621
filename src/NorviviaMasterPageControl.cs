/*
 * Expands a master page template in place of this control in the control tree. Parse pulls this
 * node's <a> attributes, <c> item contents and tag id/name/desc out of the raw XML with regular
 * expressions. It then loads <base>/conn/gridxml/<xmlName>.master.xml and fills its {{name}}
 * placeholders and yshmasterpageitem slots. The filled XML is parsed as a separate
 * NorviviaDocument, and that document's top-level controls are moved under this control, with
 * their Document reset to the host's. The master page creates no web control of its own, so
 * AddWebChild attaches children to the nearest ancestor that has one. In design state only the
 * base parse runs.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using NorviviaClassExt;
using System.Xml;
using System.Text.RegularExpressions;
using System.Web;
using FreeGrid;

/// <summary>
///     母版页
/// </summary>
public class NorviviaMasterPage : NorviviaControl
{
    /// <summary>
    /// Name/value pairs from the &lt;a&gt; block other than xmlName; Replace applies them in this
    /// order.
    /// </summary>
    private List<string[]> Attrs = new List<string[]>();                    //属性KEY VALUE
    /// <summary>
    /// Inner XML of each yshmasterpageitem's &lt;c&gt; block, matched by position to the template's
    /// slots.
    /// </summary>
    private List<string> Ctrls = new List<string>();                        //控件数据XML 
    /// <summary>
    /// Holds id, name and desc from the opening yshmasterpage tag; a non-empty id becomes the ID of
    /// the template document.
    /// </summary>
    private MasterPage MstPg = new MasterPage();                            //母版页实例
    private string XmlName { get; set; }                                    //模板名称

    protected override void ParseBaseInfo(XmlNode nd)
    {
        base.ParseBaseInfo(nd);
    }

    public override void Parse(XmlNode nd)
    {
        if (IsDesignState)
        {
            base.Parse(nd);
            return;
        }

        ParseBaseInfo(nd);

        foreach (XmlNode node in nd.ChildNodes)
        {
            // <c> children are skipped here because Set extracts slot content from the raw XML
            // instead.
            if (node.Name.ToLower() == "c") { continue; }
            ParseSubInfo(node.Name, node);
        }

        // Set must run first, because it fills XmlName, Attrs and Ctrls, which the path and
        // Replace depend on.
        Set(nd.OuterXml);
        NorviviaDocument d = new NorviviaDocument(string.IsNullOrEmpty(MstPg.Id) ? Document.ID : MstPg.Id);
        XmlDocument xmlDocument = new XmlDocument();
        string xmlPath = string.Format(@"{0}/conn/gridxml/{1}.master.xml", AppDomain.CurrentDomain.BaseDirectory, XmlName);
        xmlDocument.Load(xmlPath);
        d.LoadFile(Replace(xmlDocument.InnerXml), false, false, null);
        NorviviaControl ctrl = d.GetMainControl();

        // Each child is reparented and its whole subtree is pointed at the host document, so the
        // controls act as if they were declared in the host page.
        foreach (NorviviaControl c in ctrl.Children)
        {
            c.Parent = this;
            Children.Add(c);
            c.Document = Document;
            c.DoSomething(cc => cc.Document = Document, cc => true);
        }

        // Script gathered while parsing the template is appended to the host document's script.
        this.Document.ScriptBlock += d.ScriptBlock;
    }

    protected override System.Web.UI.Control CreateWebSelf(Page p) { return null; }            //母版页不创建容器

    protected override void AddWebChild(Control cChild)
    {
        //找到不是母版页的父类
        Control p = null;
        // Walks up from Parent, skipping ancestors whose GetWebControl is null, such as other
        // master pages; if no ancestor has a web control, the child is not added.
        for (NorviviaControl cAncestor = Parent; p == null && cAncestor != null; p = cAncestor.GetWebControl(), cAncestor = cAncestor.Parent)
        { } if (p == null) { return; }
        p.Controls.Add(cChild);
    }

    public override string GetTag() { return "yshmasterpage"; }

    public override string GetDomCtrlScript() { return ""; }

    /// <summary>
    ///     设置数据
    /// </summary>
    /// <param name="xml">xml</param>
    private void Set(string xml)
    {
        // The lazy patterns do not cross newlines, and only the first <a>…</a> is used. Each value
        // is taken from inside a CDATA section, so an attribute without CDATA gets an empty value.
        string aattr = Regex.Match(xml, @"<a>.*?</a>").ToString().Replace("<a>", "").Replace("</a>", "");
        MatchCollection matchcollectionAttr = Regex.Matches(aattr, @"<.*?>.*?</.*?>");
        for (int x = 0; x < matchcollectionAttr.Count; x++)
        {
            string attr = matchcollectionAttr[x].ToString();
            string attrname = Regex.Match(attr, @"<.*?>").ToString().Replace("<", "").Replace(">", "");
            string attrvalue = Regex.Match(attr, @"CDATA\[.*?\]\]>").ToString().Replace("CDATA[", "").Replace("]]>", "");
            if (attrname.Equals("xmlName")) { XmlName = attrvalue; }
            else
            { Attrs.Add(new string[] { attrname, attrvalue }); }
        }

        // The greedy pattern spans from the first <c> to the last </c>; Substring(3, len-7) strips
        // the three-character <c> and the four-character </c>.
        string citems = Regex.Match(xml, @"<c>.*</c>").ToString();
        if (citems.Length > 0) { citems = citems.Substring(3, citems.Length - 7); }
        MatchCollection matchcollectionItems = Regex.Matches(citems, @"<yshmasterpageitem .*?>.*?</yshmasterpageitem>");
        for (int i = 0; i < matchcollectionItems.Count; i++)
        {
            string item = Regex.Match(matchcollectionItems[i].ToString(), @"<c>.*</c>").ToString();
            if (item.Length > 0) { item = item.Substring(3, item.Length - 7); }
            Ctrls.Add(item);
        }

        string mp = Regex.Match(xml, @"<yshmasterpage .*?>").ToString();
        string id = Regex.Match(mp, @"id="".*?""").ToString();
        // The offsets strip the name, the equals sign and the quotes: id="m1" has length 7, and
        // Substring(4, 2) gives m1.
        if (id.Length > 0) { id = id.Substring(4, id.Length - 5); }
        string name = Regex.Match(mp, @"name="".*?""").ToString();
        if (name.Length > 0) { name = name.Substring(6, name.Length - 7); }
        string desc = Regex.Match(mp, @"desc="".*?""").ToString();
        if (desc.Length > 0) { desc = desc.Substring(6, desc.Length - 7); }

        MstPg.Set(id, name, desc);
    }

    /// <summary>
    ///     替换值
    /// </summary>
    /// <param name="xml">原XML</param>
    /// <returns>替换后的XML</returns>
    private string Replace(string xml)
    {
        string ret = xml;
        for (int x = 0; x < Attrs.Count; x++)
        {
            string newvalue = GetValue(Attrs[x][1]);
            // A placeholder is {{name followed by anything up to }}. Any $ in the value is doubled
            // so Regex.Replace inserts it literally.
            ret = Regex.Replace(ret, @"{{" + Attrs[x][0] + ".*?}}", newvalue.Replace("$", "$$"));
        }

        if (Ctrls.Count == 0)               //如果没有替换项 删除掉yshmasterpageitem节点
        {
            ret = Regex.Replace(ret, @"<yshmasterpageitem .*?</yshmasterpageitem>", "");
        }
        else
        {
            // Slots are filled by position up to the shorter count, and any leftover slots or
            // items stay as they are. String.Replace swaps every identical copy of a slot's text.
            MatchCollection mc = Regex.Matches(ret, @"<yshmasterpageitem .*?</yshmasterpageitem>");
            for (int x = 0; x < Ctrls.Count && x < mc.Count; x++)
            {
                ret = ret.Replace(mc[x].ToString(), Ctrls[x]);
            }
        }
        return ret;
    }

    /// <summary>
    ///     获取控件或者组件或者属性的值
    /// </summary>
    /// <param name="str">类型@控件或组件或属性名称</param>
    /// <returns>string</returns>
    private string GetValue(string str)
    {
        // A value without @ is used literally. For type@name, the part before the first @ picks
        // the getter and the next part is its argument, and anything after a second @ is ignored.
        // If the getter throws, the argument itself is returned; a null result gives an empty
        // string.
        if (!str.Contains("@")) { return str; }

        string[] arrStr = str.Split('@');
        string name = arrStr[0];
        string arg = arrStr[1];
        try
        {
            var res = NorviviaValueGetter.GetData(Document, name, arg);
            if (res == null) return "";
            return res.ToString();
        }
        catch (Exception) { return arg; }
    }

    /// <summary>
    ///     母版页实例类
    /// </summary>
    private class MasterPage
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Desc { get; set; }

        public MasterPage()
        {
            Set("", "", "");
        }

        public MasterPage(string id, string name, string desc)
        {
            Set(id, name, desc);
        }

        public void Set(string id, string name, string desc)
        {
            Id = id;
            Name = name;
            Desc = desc;
        }
    }
}
