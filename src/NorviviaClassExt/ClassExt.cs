/*
 * Shared delegates and extension helpers: null-tolerant conversions and lookups, shortcuts that
 * add literal, link, image and hidden controls to an ASP.NET control, a loop from data reader to
 * dictionary, and XElement helpers.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;

namespace NorviviaClassExt
{
    public delegate T GetFunc<T>();
    public delegate R GetFunc1<T, R>(T arg);
    public delegate void DoFunc1<T>(T arg);

    /// <summary>
    /// 常用扩展方法
    /// </summary>
    public static class ClassExt
    {
        public static TV GetValue<TK, TV>(this Dictionary<TK, TV> dict, TK key, TV def)
        {
            TV val;
            // A missing key returns def instead of throwing.
            return dict.TryGetValue(key, out val) ? val : def;
        }

        public static string ToStr(this object o)
        {
            return o == null ? "" : o.ToString();
        }

        public static string ToStr(this object o, string strDef)
        {
            return o == null ? strDef : o.ToString();
        }

        public static R ToOther<T, R>(this T o, R def, GetFunc<R> f)
        {
            // f runs only when o is non-null, so it may use o freely. Otherwise def is returned.
            return o == null ? def : f();
        }

        public static string Link(this IEnumerable<string> lst, string strSep)
        {
            return SolteTec.StringHelper.LinkArray(lst, strSep);
        }

        /// <summary>
        /// 控件id转为客户端对象的脚本表达
        /// </summary>
        public static string Encode(this string strId)
        {
            // "txtName" becomes $Y("txtName"), with the id inserted as is.
            return "$Y(\"" + strId + "\")";
        }

        public static void AddText(this Control c, string strText)
        {
            // The text is HTML-encoded, unlike AddHTML, which adds its markup raw.
            c.Controls.Add(new LiteralControl(System.Web.HttpUtility.HtmlEncode(strText)));
        }

        public static void AddHTML(this Control c, string strHtml)
        {
            c.Controls.Add(new LiteralControl(strHtml));
        }

        public static HyperLink AddLink(this Control c, string strText, string strUrl, string strOnClick)
        {
            HyperLink l = new HyperLink();
            l.Text = strText;
            l.NavigateUrl = strUrl;
            // The onclick attribute is set only when a handler is given.
            if (!string.IsNullOrEmpty(strOnClick)) l.Attributes["onclick"] = strOnClick;
            c.Controls.Add(l);
            return l;
        }

        public static void AddImage(this Control c, string strUrl)
        {
            Image img = new Image();
            img.ImageUrl = strUrl;
            c.Controls.Add(img);
        }

        public static void AddHidden(this Control c, string strValue)
        {
            HiddenField h = new HiddenField();
            h.Value = strValue;
            c.Controls.Add(h);
        }

        public static void AddHidden(this Control c, string strValue, string strId)
        {
            HiddenField h = new HiddenField();
            h.Value = strValue;
            h.ID = strId;
            c.Controls.Add(h);
        }

        public static Dictionary<TK, TV> ReadDictionary<TK, TV>(this IDataReader reader, GetFunc<TK> fKey, GetFunc<TV> fVal)
        {
            Dictionary<TK, TV> dict = new Dictionary<TK, TV>();
            while (reader.Read())
            {
                // fKey and fVal run once per row after Read, so they read the reader's current
                // row. A repeated key overwrites the earlier value, and the reader is consumed to
                // the end.
                dict[fKey()] = fVal();
            }
            return dict;
        }

        public static List<XElement> GetAllElements(this XElement e)
        {
            // Returns all descendants in document order, not only direct children.
            return e.Descendants().ToList();
        }

        public static string GetAttribute(this XElement e, string strName)
        {
            XAttribute a = e.Attribute(strName);
            // A missing attribute and an empty one both give "".
            return a == null ? "" : a.Value;
        }
    }
}
