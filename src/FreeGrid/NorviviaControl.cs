/*
 * Base for template-driven page controls. A tag registry creates controls by element name, and
 * Parse reads a template XML element into attributes, styles, events, data and child controls.
 * CreateWeb turns that tree depth-first into ASP.NET controls, and GetJSON describes each control
 * to client script. Children share the parent's Document, which supplies the ClientID prefix, the
 * design flag and the context for event scripts. The lifecycle methods are empty hooks for
 * subclasses, and Find, DoSomething and GetControlById walk the tree in pre-order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;

using NorviviaClassExt;

namespace FreeGrid
{
    /// <summary>
    /// 控件的保存方式
    /// </summary>
    public enum SaveType
    {
        stSingle,       // 单值，随绑定的列保存
        stNone,         // 不保存
        MultReocrd,     // 多条记录，控件自己保存
        Select
    }

    /// <summary>
    /// 模板控件的基类：解析模板节点，创建网页控件，输出客户端描述
    /// </summary>
    public abstract class NorviviaControl
    {
        #region 注册表
        /// <summary>
        /// Process-wide tag table; every access takes a lock on the dictionary itself.
        /// </summary>
        private static Dictionary<string, GetFunc<NorviviaControl>> dictFactory = new Dictionary<string, GetFunc<NorviviaControl>>();

        /// <summary>
        /// 标签对应的创建函数，重复注册时覆盖
        /// </summary>
        public static void Register(string tag, GetFunc<NorviviaControl> f)
        {
            lock (dictFactory)
                dictFactory[tag] = f;
        }

        /// <summary>
        /// 按程序集里的类名创建，类在创建时才查找
        /// </summary>
        public static void Register(string tag, Assembly asm, string className)
        {
            // The type is looked up on every Create, and GetType with throwOnError set raises an
            // error when the class is missing. The class needs a parameterless constructor and
            // must derive from NorviviaControl, or the cast fails.
            Register(tag, () => (NorviviaControl)Activator.CreateInstance(asm.GetType(className, true)));
        }

        internal static NorviviaControl Create(string tag)
        {
            GetFunc<NorviviaControl> f;
            lock (dictFactory)
                dictFactory.TryGetValue(tag, out f);
            if (f == null)
                throw new Exception("未注册的控件：" + tag);
            // The factory runs outside the lock, so a slow constructor does not hold up other
            // lookups.
            return f();
        }

        /// <summary>
        /// "1"或"true"（不分大小写）为真
        /// </summary>
        public static bool IsCfgTrue(string value)
        {
            // Examples: "1", "True" and "TRUE" are true, while "yes", "0", "" and null are false.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        /// <summary>
        /// Attributes, styles and events are written onto the web control. Self attributes are
        /// never written by this class and are only exposed through DictSelfAttr.
        /// </summary>
        protected Dictionary<string, string> dictAttribute = new Dictionary<string, string>();
        protected Dictionary<string, string> dictSelfAttr = new Dictionary<string, string>();
        protected Dictionary<string, string> dictStyle = new Dictionary<string, string>();
        protected Dictionary<string, string> dictEvent = new Dictionary<string, string>();

        private List<NorviviaControl> lstChildren = new List<NorviviaControl>();
        private Control webCtrl = null;

        public string Id { get; private set; } = "";
        public string Name { get; private set; } = "";
        public string Description { get; private set; } = "";
        public NorviviaDocument Document { get; set; }
        public NorviviaControl Parent { get; set; }
        public bool Editable { get; set; } = true;

        public List<NorviviaControl> Children
        {
            get { return lstChildren; }
        }

        public Dictionary<string, string> DictSelfAttr
        {
            get { return dictSelfAttr; }
        }

        /// <summary>
        /// 客户端的键和提交的表单项名：文档ID加模板id
        /// </summary>
        public string ClientID
        {
            get
            {
                // Example: document ID "d1" and Id "name" give "d1_name". Without a document, or
                // with an empty document ID, the bare Id is used.
                if (Document == null || string.IsNullOrEmpty(Document.ID))
                    return Id;
                return Document.ID + "_" + Id;
            }
        }

        protected bool IsDesignState
        {
            get { return Document != null && Document.IsDesign; }
        }

        public abstract string GetTag();

        #region 解析
        public virtual void Parse(XmlNode nd)
        {
            ParseBaseInfo(nd);
            // Only element children count. A "c" element holds child controls, and every other
            // element goes to ParseSubInfo.
            foreach (XmlNode node in nd.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                    continue;
                if (node.Name == "c")
                    ParseChildren(node);
                else
                    ParseSubInfo(node.Name, node);
            }
        }

        protected virtual void ParseBaseInfo(XmlNode nd)
        {
            Id = XmlUsing.XMLHelper.GetAttribute(nd, "id");
            Name = XmlUsing.XMLHelper.GetAttribute(nd, "name");
            Description = XmlUsing.XMLHelper.GetAttribute(nd, "desc");
        }

        /// <summary>
        /// a属性、sa自身属性、s样式、e事件、d数据；其它节点不理会
        /// </summary>
        protected void ParseSubInfo(string name, XmlNode node)
        {
            switch (name)
            {
                case "a":
                    ReadItems(node, dictAttribute);
                    break;
                case "sa":
                    ReadItems(node, dictSelfAttr);
                    break;
                case "s":
                    ReadItems(node, dictStyle);
                    break;
                case "e":
                    ReadItems(node, dictEvent);
                    break;
                // The data element goes to ParseData, which is empty here for subclasses to
                // override.
                case "d":
                    ParseData(node);
                    break;
            }
        }

        private static void ReadItems(XmlNode node, Dictionary<string, string> dict)
        {
            foreach (XmlNode n in node.ChildNodes)
            {
                // A repeated item name overwrites the earlier value, so the last one wins.
                if (n.NodeType == XmlNodeType.Element)
                    dict[n.Name] = n.InnerText;
            }
        }

        private void ParseChildren(XmlNode node)
        {
            foreach (XmlNode n in node.ChildNodes)
            {
                if (n.NodeType != XmlNodeType.Element)
                    continue;
                // An unregistered element name throws from Create and stops the whole parse.
                NorviviaControl c = Create(n.Name);
                // Document and Parent are set before c.Parse, so the child's own ParseChildren
                // passes the same Document further down.
                c.Document = Document;
                c.Parent = this;
                Children.Add(c);
                c.Parse(n);
            }
        }

        protected virtual void ParseData(XmlNode nd)
        {
        }
        #endregion

        #region 网页控件
        /// <summary>
        /// 深度优先：自身控件、属性、样式、事件、数据，然后子控件，最后CreateWebEnd
        /// </summary>
        internal Control CreateWeb(Page p)
        {
            webCtrl = CreateWebSelf(p);
            if (webCtrl != null)
            {
                // 没有自定ID的网页控件以ClientID为ID，提交的名称和DOM id因此固定
                if (webCtrl.ID == null && Id != "")
                    webCtrl.ID = ClientID;
                AttachAttributes(webCtrl);
                AttachSytles(webCtrl);
                AttachEvents(webCtrl);
            }
            // AttachData runs even when no web control was created, and it runs before the
            // children are built.
            AttachData(Document);
            // Each child builds its whole subtree before being added. A null child control, or a
            // parent without a web control, is skipped by AddWebChild.
            foreach (NorviviaControl c in Children)
                AddWebChild(c.CreateWeb(p));
            // CreateWebEnd runs only after all children are in place.
            CreateWebEnd();
            return webCtrl;
        }

        public Control GetWebControl()
        {
            return webCtrl;
        }

        protected abstract Control CreateWebSelf(Page p);

        protected virtual void CreateWebEnd()
        {
        }

        protected virtual void AddWebChild(Control cChild)
        {
            if (cChild != null && webCtrl != null)
                webCtrl.Controls.Add(cChild);
        }

        protected virtual void AttachAttributes(Control c)
        {
            IAttributeAccessor a = c as IAttributeAccessor;
            if (a == null)
                return;
            foreach (KeyValuePair<string, string> kv in dictAttribute)
            {
                // 以下划线开头的是内部值，不输出
                if (!kv.Key.StartsWith("_"))
                    a.SetAttribute(kv.Key, kv.Value);
            }
        }

        protected virtual void AttachSytles(Control c)
        {
            // Only WebControl and HtmlControl expose a style collection; other controls get no
            // styles.
            CssStyleCollection css = GetControlStyle(c);
            if (css == null)
                return;
            foreach (KeyValuePair<string, string> kv in dictStyle)
                css[kv.Key] = kv.Value;
        }

        protected virtual void AttachEvents(Control c)
        {
            IAttributeAccessor a = c as IAttributeAccessor;
            if (a == null)
                return;
            // Event text is run through NorviviaScriptParser with this control's Document before
            // it is written as an attribute.
            foreach (KeyValuePair<string, string> kv in dictEvent)
                a.SetAttribute(kv.Key, NorviviaScriptParser.Parse(Document, kv.Value));
        }

        protected virtual void AttachData(NorviviaDocument doc)
        {
        }

        /// <summary>
        /// 把本控件的属性、样式和事件加到另外生成的元素上
        /// </summary>
        public void AttachAppendSomthing(Control c)
        {
            // Uses the same rules as CreateWeb, including skipping attribute keys that start with
            // an underscore, and leaves this control's own web control unchanged.
            AttachAttributes(c);
            AttachSytles(c);
            AttachEvents(c);
        }

        protected CssStyleCollection GetControlStyle(Control c)
        {
            WebControl w = c as WebControl;
            if (w != null)
                return w.Style;
            HtmlControl h = c as HtmlControl;
            if (h != null)
                return h.Style;
            return null;
        }
        #endregion

        #region 数据和生命周期
        public virtual void SetData(object o)
        {
        }

        public virtual SaveType GetSaveType()
        {
            return SaveType.stSingle;
        }

        public virtual void DoLoad(NorviviaDocument doc)
        {
        }

        public virtual void DoDocumentReadyLoad(NorviviaDocument doc)
        {
        }

        public virtual void DoDocumentLoadFinish(NorviviaDocument doc)
        {
        }

        public virtual void DoDocumentReadySave(NorviviaDocument doc)
        {
        }

        public virtual void DoSave(NorviviaDocument doc)
        {
        }
        #endregion

        #region 客户端输出
        internal static string Quote(string s)
        {
            // The true flag adds the surrounding double quotes, and null becomes "".
            return HttpUtility.JavaScriptStringEncode(s ?? "", true);
        }

        /// <summary>
        /// 客户端对象的描述：{tag,id,dom[,data][,其它]}
        /// </summary>
        public virtual string GetJSON(bool bDesign)
        {
            Dictionary<string, string> dictMap = new Dictionary<string, string>();
            // Keys are left unquoted and values are already encoded. Example: tag "text", ClientID
            // "d1_a", DOM id "d1_a" and no data give {tag:"text",id:"d1_a",dom:"d1_a"}.
            dictMap["tag"] = Quote(GetTag());
            dictMap["id"] = Quote(ClientID);
            dictMap["dom"] = Quote(GetDomCtrlScript());
            string strData = GetInnerDataJson();
            // Inner data is wrapped in braces and included only when it is non-empty.
            if (!string.IsNullOrEmpty(strData))
                dictMap["data"] = "{" + strData + "}";
            // Runs last, so a subclass can add keys or replace the standard ones.
            GetExtraJsonMap(dictMap);
            return "{" + string.Join(",", dictMap.Select(kv => kv.Key + ":" + kv.Value)) + "}";
        }

        protected virtual string GetInnerDataJson()
        {
            return "";
        }

        protected virtual void GetExtraJsonMap(Dictionary<string, string> dictMap)
        {
        }

        public virtual string GetShowScript()
        {
            return "";
        }

        /// <summary>
        /// 客户端事件绑定的DOM元素id
        /// </summary>
        public virtual string GetDomCtrlScript()
        {
            // Empty until CreateWeb has built the web control.
            return webCtrl == null ? "" : webCtrl.ClientID;
        }
        #endregion

        #region 查找
        /// <summary>
        /// 深度优先，含自身，返回第一个满足条件的控件
        /// </summary>
        public NorviviaControl Find(GetFunc1<NorviviaControl, bool> f)
        {
            // Pre-order: the control itself is tested before its children, and the first match
            // ends the walk.
            if (f(this))
                return this;
            foreach (NorviviaControl c in Children)
            {
                NorviviaControl r = c.Find(f);
                if (r != null)
                    return r;
            }
            return null;
        }

        /// <summary>
        /// 对自身和所有下级中满足条件的控件执行a
        /// </summary>
        public void DoSomething(DoFunc1<NorviviaControl> a, GetFunc1<NorviviaControl, bool> f)
        {
            // Unlike Find, the walk continues after a match, so every matching control in the
            // subtree receives a.
            if (f(this))
                a(this);
            foreach (NorviviaControl c in Children)
                c.DoSomething(a, f);
        }

        public NorviviaControl GetControlById(string id)
        {
            // If ids repeat, the first control in pre-order wins.
            return Find(c => c.Id == id);
        }

        public NorviviaDBColumn GetValueSource()
        {
            NorviviaDataUnit u = this as NorviviaDataUnit;
            // Only data units have a bound column; other controls give null.
            return u == null ? null : u.DBColumn;
        }
        #endregion
    }
}
