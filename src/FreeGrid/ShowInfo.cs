/*
 * Describes a navigation tree node as a KTree<ShowInfo> node. A node is either a fold, which
 * carries an ID, or a page, which carries a link URL and data. A node can be turned into a client
 * script call that adds it to the menu tree, and it can be written to and read from XML
 * attributes. It can also be tagged or untagged with a main-system module id prefix, rewritten to
 * go through a single-login URL, and searched for folds by path. Type is set only by the factory
 * methods and LoadDataFromXml, so a node made with the plain constructor is a page.
 */
using System;
using System.Xml;
using XmlUsing;

namespace FreeGrid
{
    /// <summary>
    /// 显示结点
    /// </summary>
    public class ShowInfo:KTree<ShowInfo>
    {
        public eNodeType Type
        {
           get
            {
                return _type;
            }
        }

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
            }
        }

        public string ParentID //返回父乡的ID方便树结构的建立
        {
            get
            {
                return _parent;
            }
            set
            {
                _parent = value;
            }
        }

        public string ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public string LinkURL
        {
            get
            {
                return _linkurl;
            }
            set
            {
                _linkurl = value;
            }
        }

        public string Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        protected eNodeType _type = eNodeType.ePage;
        protected string _text = string.Empty;
        protected string _parent = string.Empty;
        protected string _id = string.Empty;
        protected string _linkurl = string.Empty;
        protected string _data = string.Empty;

        public ShowInfo() 
        {
        }

        /// <summary>
        /// A fold's identity is its ID. Its link and data stay empty.
        /// </summary>
        public static ShowInfo CreateFoldInfo(string strNodeText,string strParentNode,string strFoldID)
        {
            ShowInfo info = new ShowInfo();
            info._type = eNodeType.eFold;
            info._text = strNodeText;
            info._parent = strParentNode;
            info._id = strFoldID;
            return info;
        }

        /// <summary>
        /// A page has no ID. Its Data string is the field that the main-system prefix methods
        /// change.
        /// </summary>
        public static ShowInfo CreatePageInfo(string strNodeText,string strParentNode,string strLinkURL,string strNodeData)
        {
            ShowInfo info = new ShowInfo();
            info._type = eNodeType.ePage;
            info._text = strNodeText;
            info._parent = strParentNode;
            info._linkurl = strLinkURL;
            info._data = strNodeData;
            return info;
        }        

        /// <summary>
        /// 在结点ID或数据中包含主系统信息
        /// </summary>
        /// <param name="nMainModuleID"></param>
        public void SetMainSystemModule(int nMainModuleID)
        {
            // Folds get the prefix on ID and pages on Data. For example, module 3 turns ID abc
            // into 3_abc.
            if (Type == eNodeType.eFold)
                ID = nMainModuleID.ToString() + "_" + ID;
            else
                Data = nMainModuleID.ToString() + "_" + Data;
        }

        /// <summary>
        /// Strips the prefix only when it equals nMainModuleID. With 3, the string 3_abc gives abc,
        /// while 4_abc and abc are returned unchanged.
        /// </summary>
        private static string ClearMainSystemInfo(string str, int nMainModuleID)
        {
            int nPos = str.IndexOf('_');
            if (nPos < 0)
                return str;

            if (str.Substring(0, nPos) == nMainModuleID.ToString())
                return str.Substring(nPos + 1);

            return str;
        
        }

        /// <summary>
        /// 从字符串中抽取主系统ID，在一次性编译主系统状态下使用，确认使用什么参数显示
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static int GetMainSystemModuleID(ref string str)
        {
            // Splits at the first underscore. For 3_abc it returns 3 and sets str to abc. Without
            // an underscore or a numeric prefix, it returns -1 and leaves str as it was.
            int nPos = str.IndexOf('_');
            if (nPos < 0)
                return -1;

            int nMainID = 0;
            if (int.TryParse(str.Substring(0, nPos), out nMainID))
            {
                str = str.Substring(nPos + 1);
                return nMainID;
            }
            else
                return -1;
        }

        public void SetToMainSystem(int nMainModuleID)
        {
           // This undoes SetMainSystemModule for the same module id, and leaves the value alone
           // when the prefix belongs to another module.
           if (Type == eNodeType.eFold)
            {
                ID = ClearMainSystemInfo(ID, nMainModuleID);
            }
            else
            {
                Data = ClearMainSystemInfo(Data, nMainModuleID);
            }
        }

        /// <summary>
        /// 返回javascript的表达
        /// </summary>
        /// <returns></returns>
        public string GetTreeText()
        {
            string strParentNode = string.Empty;
            // A node with no parent is added at the root by passing null. Otherwise its parent is
            // looked up on the client with tree.getNodeByData.
            if (string.IsNullOrEmpty(_parent))
            {
                strParentNode = "null";
            }
            else
            {
                strParentNode = "tree.getNodeByData('" + WebUsing.ClientHelper.GetClientScript(_parent) + "')";
            }

            if (_type == eNodeType.eFold)
                return string.Format("addMenuFolderItem('{0}',{1},'{2}');", WebUsing.ClientHelper.GetClientScript(_text), strParentNode, WebUsing.ClientHelper.GetClientScript(_id));
            else
                return string.Format("addMenuItem('{0}',{1},'{2}','{3}');",WebUsing.ClientHelper.GetClientScript(_text), strParentNode, WebUsing.ClientHelper.GetClientScript(_linkurl),WebUsing.ClientHelper.GetClientScript(_data));            
        }

        private static string Encode(string str)
        {
            // The ampersand is replaced first, so the entities added afterwards are not encoded a
            // second time.
            return str.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// f="1" marks a fold, and LoadDataFromXml switches on it. Every value is entity-encoded.
        /// </summary>
        protected override string GetDataXml()
        {
            // For a fold with Text A, no ParentID and ID 5, this yields f="1" t="A" p="" i="5".
            if (Type == eNodeType.eFold)
                return string.Format("f=\"1\" t=\"{0}\" p=\"{1}\" i=\"{2}\"", Encode(Text), Encode(ParentID), Encode(ID));
            else
                return string.Format("t=\"{0}\" p=\"{1}\" u=\"{2}\" d=\"{3}\"",
                    Encode(Text), Encode(ParentID), Encode( LinkURL), Encode(Data));
        }

        protected override ShowInfo GetEmptyObejct()
        {
            return new ShowInfo();
        }

        protected override void LoadDataFromXml(XmlNode nd)
        {
            string strFold = XMLHelper.GetAttribute(nd, "f");
            string strText = XMLHelper.GetAttribute(nd, "t");
            string strParent = XMLHelper.GetAttribute(nd, "p");

            // Any non-empty f marks a fold, not only 1.
            if (string.IsNullOrEmpty(strFold))
            {
                _type = eNodeType.ePage;
                _text = strText;
                _parent = strParent;                
                _linkurl = XMLHelper.GetAttribute(nd, "u");
                _data = XMLHelper.GetAttribute(nd, "d");
            }
            else
            {
                _type = eNodeType.eFold;
                _text = strText;
                _parent = strParent;                
                _id = XMLHelper.GetAttribute(nd, "i");
            }

            return;
        }

        /// <summary>
        /// 设置单点登录的路径，递归设置
        /// </summary>
        /// <param name="strSystemID"></param>
        public void SetSingleLogin(string strSystemID)
        {
            // With an empty strSystemID nothing is rewritten, because every node then takes the
            // recursion branch. For S=7, /a.aspx becomes /SingleConnect/C.aspx?S=7&U=/a.aspx. The
            // old URL is inserted without encoding, and a rewritten page's children are not
            // visited.
            if (this._type == eNodeType.ePage && !string.IsNullOrEmpty(strSystemID))
            {
                LinkURL = "/SingleConnect/C.aspx?S=" + strSystemID + "&U=" + LinkURL;
            }
            else
            {
                foreach (ShowInfo ci in this.Children)
                {
                    ci.SetSingleLogin(strSystemID);
                }
            }
        }

        private string GetPath()
        {
            // Builds the path from the root by node text, so B under A under root R gives /R/A/B.
            ShowInfo p = this.GetParent() as ShowInfo;
            string str = string.Empty;
            if (p != null)
                str = p.GetPath();

            return str + "/" + _text;
        }

        /// <summary>
        /// 寻找文件夹的给定路径
        /// </summary>
        /// <param name="path"></param>
        /// <param name="bMatch">true:路径完全匹配  false:仅匹配最后一层</param>
        /// <returns></returns>
        public ShowInfo FindFold(string path, bool bMatch)
        {
            // Pages are neither matched nor searched below. The search is depth-first and returns
            // the first match in child order.
            if (this._type == eNodeType.ePage)
                return null;

            if (bMatch)
            {
                // With bMatch, the path is compared with this node's own text only. FindFold("B",
                // true) finds a fold named B at any depth, while "/A/B" matches only a fold whose
                // text is exactly that.
                if (this._text == path)
                    return this;
            }
            else
            {
                // 末尾的整段路径相同（"B" 不匹配 "/A/XB"）
                if(this.GetPath().EndsWith("/" + path.TrimStart('/')))
                    return this;
            }

            foreach (ShowInfo ci in this.Children)
            {
                ShowInfo c= ci.FindFold(path, bMatch);
                if (c != null)
                    return c;
            }

            return null;
        
        }
    }
}
