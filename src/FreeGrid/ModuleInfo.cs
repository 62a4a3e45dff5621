/*
 * Represents one menu module and its sub-modules as a tree. The tree can be filled from a database
 * row, written out as nested XML, and read back from that XML. LoadFromReader fills only the
 * fields of a single node from fixed column names and leaves Children untouched, so the tree has
 * to be assembled by the caller. GetXml and LoadXml use the same short attribute names, so the
 * output of one is the input of the other. Both walk the children recursively.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using DBAdapte;
using XmlUsing;

namespace FreeGrid
{
    /// <summary>
    /// 菜单单元的信息对象
    /// </summary>
    public class ModuleInfo
    {
        public int ID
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

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public eModuleType Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }
        public string Priv
        {
            get
            {
                return _priv;
            }
            set
            {
                _priv = value;
            }
        }


        public string Argument
        {
            get
            {
                return _arg;
            }
            set
            {
                _arg = value;
            }
        }

        public string Image
        {
            get
            {
                return _img;
            }
            set
            {
                _img = value;
            }
        }

        public int Parent
        {
            get
            {
                return _pid;
            }
            set
            {
                _pid = value;
            }
        }

        public List<ModuleInfo> Children
        {
            get
            {
                return lstSub;
            }
            set
            {
                lstSub = value ?? new List<ModuleInfo>();
            }
        }

        public void LoadFromReader(IDataReader r)
        {
            // The second argument to GetIntFromDB is the fallback value: 0 for the id and the
            // parent, and 1 for the type.
            ID = DBHelper.GetIntFromDB(r["moduleid"], 0);
            // ToString on a DBNull column gives an empty string, so null text columns become empty
            // rather than null.
            Name = r["modulename"].ToString();
            // The stored integer is cast to eModuleType as it stands, with no range check.
            Type = (eModuleType)DBHelper.GetIntFromDB(r["moduletype"], 1);
            Argument = r["modulearg"].ToString();
            Image = r["img"].ToString();
            Priv = r["modulepriv"].ToString();
            Parent = DBHelper.GetIntFromDB(r["pmoduleid"], 0);
        }

        /// <summary>
        /// Emits one m element per node with its children nested inside, in the order they appear
        /// in Children. Attribute values are escaped.
        /// </summary>
        public string GetXml()
        {
            // Type is written as its integer value so that LoadXml can int.Parse it back. ID and
            // Parent are integers and need no escaping.
            string str=string.Format("<m id=\"{0}\" t=\"{1}\" n=\"{2}\" a=\"{3}\" i=\"{4}\" pv=\"{5}\" p=\"{6}\">", ID, (int)Type, Esc(Name), Esc(Argument),Esc(Image), Esc(Priv), Parent);

            // A leaf closes at once. Otherwise each child's complete element, built recursively,
            // goes before the closing tag.
            if (lstSub.Count == 0)
                return str + "</m>";
            else
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(str);

                foreach (ModuleInfo m in lstSub)
                {                   
                    sb.Append(m.GetXml());
                }
                sb.Append("</m>");

                return sb.ToString();
            }
        }

        private static string Esc(string str)
        {
            // SecurityElement.Escape turns &, <, >, double quote and apostrophe into entities. A
            // null value comes back as null, which string.Format writes as nothing.
            return System.Security.SecurityElement.Escape(str);
        }

        /// <summary>
        /// Reads the attributes that GetXml writes. id, t and p go through int.Parse, so a missing
        /// or non-numeric value throws. The child nodes are loaded as a ModuleInfo each and replace
        /// the existing Children.
        /// </summary>
        public void LoadXml(XmlNode nd)
        {
            ID = int.Parse(XMLHelper.GetAttribute(nd, "id"));
            Type = (eModuleType)int.Parse(XMLHelper.GetAttribute(nd, "t"));
            Name = XMLHelper.GetAttribute(nd, "n");
            Argument = XMLHelper.GetAttribute(nd, "a");
            Image = XMLHelper.GetAttribute(nd, "i");
            Priv = XMLHelper.GetAttribute(nd, "pv");
            Parent = int.Parse(XMLHelper.GetAttribute(nd, "p"));
            // Children are replaced rather than appended to, so loading the same node twice does
            // not duplicate them.
            lstSub = new List<ModuleInfo>();

            // Each child is read under the same rules, so a child lacking id, t or p makes the
            // whole load throw.
            foreach (XmlNode cnd in nd.ChildNodes)
            {
                ModuleInfo c = new ModuleInfo();
                c.LoadXml(cnd);
                lstSub.Add(c);
            }
        }

        private int _id = 0;
        private string _name = string.Empty;
        /// <summary>
        /// With this default, a new ModuleInfo that is never loaded reports eModule.
        /// </summary>
        private eModuleType _type = eModuleType.eModule;
        private string _priv = string.Empty;
        private string _arg = string.Empty;
        private string _img = string.Empty;
        private int _pid = 0;

        /// <summary>
        /// Never null (Children keeps a list when given null), which lets GetXml test Count directly.
        /// </summary>
        private List<ModuleInfo> lstSub = new List<ModuleInfo>();
    }
}
