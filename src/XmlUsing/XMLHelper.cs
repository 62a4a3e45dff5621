/*
 * Small XmlNode accessors. GetValue returns the joined text of the node and all its descendants.
 */
using System.Xml;

namespace XmlUsing
{
    public static class XMLHelper
    {
        /// <summary>
        /// 属性值，没有该属性时返回空串
        /// </summary>
        public static string GetAttribute(XmlNode nd, string strName)
        {
            XmlAttribute attr = nd.Attributes[strName];
            return attr == null ? "" : attr.Value;
        }

        public static string GetValue(XmlNode nd)
        {
            return nd.InnerText;
        }
    }
}
