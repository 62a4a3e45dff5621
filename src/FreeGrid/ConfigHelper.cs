/*
 * Reads and writes single configuration values stored as child elements of an XML file's root
 * element, with one file per section. A shared lock makes each read, and each read-modify-save,
 * run alone within the process.
 */
using System;
using System.IO;
using System.Xml;

namespace FreeGrid
{
    /// <summary>
    /// 配置项读写。一个 section 是站点 Config/ 下的一个文件（Config 即 Config/Config.xml），
    /// 配置项是根结点 ROOT 下的同名结点，值为其文本；没有的配置项返回空串。
    /// </summary>
    public static class ConfigHelper
    {
        private const string DEFAULT_SECTION = "Config";
        private static readonly object objLock = new object();

        public static string GetConfig(string strNode)
        {
            return GetConfig(DEFAULT_SECTION, strNode);
        }

        public static string GetConfig(string strSection, string strNode)
        {
            lock (objLock)
            {
                XmlNode nd = Load(strSection).DocumentElement.SelectSingleNode(strNode);
                return nd == null ? "" : nd.InnerText;
            }
        }

        public static bool SetConfig(string strNode, string strValue)
        {
            return SetConfig(DEFAULT_SECTION, strNode, strValue);
        }

        public static bool SetConfig(string strSection, string strNode, string strValue)
        {
            try
            {
                lock (objLock)
                {
                    XmlDocument xd = Load(strSection);
                    XmlNode nd = xd.DocumentElement.SelectSingleNode(strNode);
                    // strNode serves both as an XPath query and as a new element name; a missing
                    // node is appended at the end of the root element.
                    if (nd == null) nd = xd.DocumentElement.AppendChild(xd.CreateElement(strNode));
                    nd.InnerText = strValue;
                    xd.Save(GetFile(strSection));
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in the block, including a failed save, is logged and reported as
                // false. GetConfig has no such catch and lets errors through.
                SolteTec.ExceptHelper.Log(ex);
                return false;
            }
        }

        private static string GetFile(string strSection)
        {
            // Example: section "Config" maps to Config/Config.xml under the application base
            // directory.
            return AppDomain.CurrentDomain.BaseDirectory + "Config/" + strSection + ".xml";
        }

        private static XmlDocument Load(string strSection)
        {
            XmlDocument xd = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            xd.XmlResolver = null;
            string strFile = GetFile(strSection);
            // A missing file acts as an empty ROOT document, so reads return "" and the first
            // SetConfig writes the file.
            if (File.Exists(strFile))
                xd.Load(strFile);
            else
                xd.AppendChild(xd.CreateElement("ROOT"));
            return xd;
        }
    }
}
