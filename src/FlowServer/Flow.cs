/*
 * Loads a flow definition from an XML file and exposes its nodes as thin wrappers that read
 * attributes and child elements from the XML on each access. Load builds one GeneralNode per node
 * child of the root, in document order, and FindNode and GetNodes search that list by id and type.
 * Only element references are kept, so every property value comes straight from the loaded
 * document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace FlowServer
{
    /// <summary>
    /// 流程定义：WorkFlowPath 目录下的 [flowid].xml（格式见 site/WorkFlow/README.md）
    /// </summary>
    public class Flow
    {
        private string strID = "";
        private XmlElement xml = null;
        internal List<GeneralNode> lstNode = new List<GeneralNode>();

        public string ID
        {
            get { return strID; }
        }

        public string ListFile
        {
            // XmlElement.GetAttribute returns an empty string when the attribute is absent, and
            // callers treat that as meaning there is no list file.
            get { return xml.GetAttribute("listfile"); }
        }

        public Node FindNode(string strNode)
        {
            // Returns the first node with the id, or null; the declared type is Node, though Load
            // only adds GeneralNode entries.
            return lstNode.Find(n => n.ID == strNode);
        }

        internal List<string> GetNodes(string strType)
        {
            List<string> lst = new List<string>();
            foreach (GeneralNode n in lstNode)
            {
                if (n.Type == strType)
                    lst.Add(n.ID);
            }
            return lst;
        }

        /// <summary>
        /// 读流程文件，文件不存在或已损坏返回null
        /// </summary>
        internal static Flow Load(string strPath, string strFlow)
        {
            // Leading ~, / and backslash are trimmed so that a site-relative path like ~/WorkFlow
            // combines under the base directory instead of replacing it; a null path becomes empty
            // through the concatenation.
            string strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ("" + strPath).TrimStart('~', '/', '\\'), strFlow + ".xml");
            // An empty flow id or a missing file gives null rather than an exception.
            if (string.IsNullOrEmpty(strFlow) || !File.Exists(strFile))
                return null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(strFile);
                Flow flow = new Flow();
                flow.strID = strFlow;
                flow.xml = doc.DocumentElement;
                foreach (XmlElement e in flow.xml.SelectNodes("node"))
                    flow.lstNode.Add(new GeneralNode(e));
                return flow;
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// 流程节点
    /// </summary>
    public class Node
    {
        internal XmlElement xml;

        internal Node(XmlElement e)
        {
            xml = e;
        }

        internal string ID
        {
            get { return xml.GetAttribute("id"); }
        }

        public string Name
        {
            get { return xml.GetAttribute("name"); }
        }

        // start / general / end
        internal string Type
        {
            get { return xml.GetAttribute("type"); }
        }

        internal string[] GetList(string strAttr)
        {
            // The comma list is split with empty entries dropped: "a,,b," gives a and b, and a
            // missing attribute gives an empty array.
            return xml.GetAttribute(strAttr).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// 可办理的节点：处理人、权限字段、列表文件、删除/打回/作废/取回权和去向
    /// </summary>
    public class GeneralNode : Node
    {
        internal GeneralNode(XmlElement e) : base(e)
        {
        }

        public string ListFile
        {
            get { return xml.GetAttribute("listfile"); }
        }

        internal bool Can(string strRight)
        {
            // A right is on only when the attribute is exactly "1"; a missing attribute or any
            // other value means off.
            return xml.GetAttribute(strRight) == "1";
        }

        internal List<string> GetNext()
        {
            List<string> lst = new List<string>();
            // Next nodes come in document order, and that order decides which choice is
            // preselected in the submit controls.
            foreach (XmlElement e in xml.SelectNodes("next"))
                lst.Add(e.GetAttribute("node"));
            return lst;
        }

        internal string GetInfo(string strKey)
        {
            XmlNode x = xml.SelectSingleNode(strKey);
            // A child element with that name wins and its trimmed text is returned; otherwise the
            // attribute of the same name is returned, or an empty string.
            return x == null ? xml.GetAttribute(strKey) : x.InnerText.Trim();
        }
    }
}
