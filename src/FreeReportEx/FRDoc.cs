/*
 * Holds report definitions read from one or more XML files whose root element is report. Source,
 * condition and field children are wrapped as objects and kept in lists per element name. A later
 * object with the same kind and name replaces the earlier one in place, so the order of first
 * definition is kept. GetObject and GetObjectList read the merged result, and IFRDoc is the view
 * passed to InitConditionFunc.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DBAdapte;

namespace FreeReportEx
{
    /// <summary>
    /// 条件初始化：装入报表后、取数前设置条件内容
    /// </summary>
    public delegate void InitConditionFunc(DBAdapter db, IFRDoc doc);

    public interface IFRDoc
    {
        object GetObject(string strKind, string strName);
        List<FRField> GetObjectList(string strKind);
    }

    /// <summary>
    /// 报表定义（conn/xmlfile/*.xml，格式见该目录 README.md）：数据源 source、条件 condition、字段 field。
    /// 多个文件装入同一文档，后装入的同名对象替换先前的
    /// </summary>
    public class FRDoc : IFRDoc, IDisposable
    {
        /// <summary>
        /// Keyed by element name (source, condition or field); each list is in first-definition
        /// order.
        /// </summary>
        private Dictionary<string, List<FRObject>> dicObj = new Dictionary<string, List<FRObject>>();

        public bool LoadFile(string strFile)
        {
            XmlDocument xd = new XmlDocument();
            try
            {
                // Any load failure, such as a missing file or malformed XML, returns false instead
                // of throwing.
                xd.Load(strFile);
            }
            catch (Exception)
            {
                return false;
            }
            // A wrong root also returns false, and objects from earlier files stay.
            if (xd.DocumentElement == null || xd.DocumentElement.Name != "report")
                return false;

            foreach (XmlNode nd in xd.DocumentElement.ChildNodes)
            {
                XmlElement e = nd as XmlElement;
                if (e == null) continue;
                FRObject o;
                if (e.Name == "source") o = new FRSource(e);
                else if (e.Name == "condition") o = new FRCondition(e);
                else if (e.Name == "field") o = new FRField(e);
                else continue;

                if (!dicObj.ContainsKey(e.Name)) dicObj[e.Name] = new List<FRObject>();
                List<FRObject> lst = dicObj[e.Name];
                int n = lst.FindIndex(x => x.Name == o.Name);
                // Replacing at the found index keeps the original position. Example: loading a and
                // b, then b again, leaves a followed by the new b.
                if (n >= 0) lst[n] = o;
                else lst.Add(o);
            }
            return true;
        }

        /// <summary>
        /// 没有时返回 null
        /// </summary>
        public object GetObject(string strKind, string strName)
        {
            List<FRObject> lst;
            if (!dicObj.TryGetValue(strKind, out lst)) return null;
            // An unknown name within a known kind also gives null.
            return lst.Find(x => x.Name == strName);
        }

        /// <summary>
        /// 某类对象中的字段（即 "field" 类），按定义次序
        /// </summary>
        public List<FRField> GetObjectList(string strKind)
        {
            // Only FRField instances are kept, so a kind holding sources or conditions yields an
            // empty list.
            return GetList<FRField>(strKind);
        }

        internal List<T> GetList<T>(string strKind) where T : FRObject
        {
            List<T> lst = new List<T>();
            List<FRObject> lstObj;
            if (dicObj.TryGetValue(strKind, out lstObj))
            {
                foreach (FRObject o in lstObj)
                {
                    // Objects of other types under the kind are skipped rather than cast.
                    if (o is T) lst.Add((T)o);
                }
            }
            return lst;
        }

        public void Dispose()
        {
            // After clearing, the document can load files again from empty.
            dicObj.Clear();
        }
    }

    public abstract class FRObject
    {
        protected XmlElement e;

        protected FRObject(XmlElement e)
        {
            this.e = e;
        }

        public string Name
        {
            // Fields are named by their id attribute and other objects by name; a missing
            // attribute gives an empty name.
            get { return e.GetAttribute(e.Name == "field" ? "id" : "name"); }
        }

        protected string Attr(string strName)
        {
            return e.GetAttribute(strName);
        }
    }

    /// <summary>
    /// 字段：source 为数据源名（column 为列名）、条件名（column 为内容序号）或 dll（column 为方法）
    /// </summary>
    public class FRField : FRObject
    {
        public FRField(XmlElement e) : base(e)
        {
        }

        public string ID
        {
            get { return Name; }
        }

        public string Descrptn
        {
            get { return Attr("desc"); }
        }

        public string GetSource(IFRDoc doc)
        {
            // Returned as written, or empty when the attribute is absent.
            return Attr("source");
        }

        /// <summary>
        /// 没有 column 时为字段 id
        /// </summary>
        public string GetColumn(IFRDoc doc)
        {
            string str = Attr("column");
            // Example: a field with id "amt" and no column reads column "amt", while
            // column="total" gives "total".
            return str == "" ? ID : str;
        }

        /// <summary>
        /// 显示格式（string.Format 格式串，如 {0:yyyy-MM-dd}），空为按类型显示
        /// </summary>
        public string GetFilter(IFRDoc doc)
        {
            return Attr("filter");
        }
    }
}
