/*
 * Loads one XML file when constructed and reads nodes from it by XPath relative to the root
 * element.
 */
using System;
using System.IO;
using System.Xml;

namespace Linger.Common
{
    /// <summary>
    /// 读 XML 配置文件。只给文件名时在站点 Config/ 下找。
    /// </summary>
    public class XmlHelper
    {
        private XmlDocument xd = new XmlDocument();

        public XmlHelper(string strFile)
        {
            if (!Path.IsPathRooted(strFile))
                strFile = AppDomain.CurrentDomain.BaseDirectory + "Config/" + strFile;
            // With no resolver, Load does not fetch external resources that the file refers to.
            xd.XmlResolver = null;
            xd.Load(strFile);
        }

        public XmlNode GetXmlNode(string strName)
        {
            return xd.DocumentElement.SelectSingleNode(strName);
        }

        public string GetNodeValue(XmlNode nd)
        {
            return nd.InnerText;
        }

        public string GetSqlString(string strName)
        {
            // The named node must exist, since SelectSingleNode gives null when it does not.
            return GetXmlNode(strName).InnerText;
        }
    }
}
