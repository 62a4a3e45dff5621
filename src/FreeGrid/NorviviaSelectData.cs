/*
 * Option sources for list-like controls. A factory picks an implementation from an options node's
 * type attribute, and ParseXml reads that node. At render time GetItems produces value-to-text
 * pairs, GetJson describes the source for the client, and GetRelateControl returns what
 * NorviviaScriptParser.ParseRelate finds in the source text. Sources are an inline list, a section
 * of Config\Config.xml, a SQL query run through the document's adapter, and a method invoked
 * through NorviviaDllUsing.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Xml;
using System.Web.UI.WebControls;


using XmlUsing;
using SolteTec;
using AjaxPro;
using DBAdapte;
using WebUsing;

using NorviviaClassExt;
using Newtonsoft.Json;

namespace FreeGrid
{
    public class NorviviaSelectData
    {

        /// <summary>
        /// An unknown or null type gives null, and callers such as ParseOptions check for it before
        /// calling ParseXml.
        /// </summary>
        public static NorviviaSelectData CreateData(string strType)
        {
            NorviviaSelectData data = null;
            switch (strType)
            {
                case "list":
                    data = new NorviviaListSelectData();
                    break;
                case "dll":
                    data = new NorviviaDllSelectData();
                    break;
                case "xml":
                    data = new NorviviaXmlSelectData();
                    break;
                case "sql":
                // Both "sql" and "xmlsql" are handled by the same class, which passes the text
                // through NorviviaGrid.GetSQLStatement.
                case "xmlsql":
                    data = new NorviviaXmlSQLSelectData();
                    break;
                default:
                    break;
            }
            return data;
        }

        /// <summary>
        /// The base defaults are no parsing, no items, empty JSON and no related controls, so a
        /// subclass overrides only what its source needs.
        /// </summary>
        public virtual void ParseXml(XmlNode nd)
        {

        }
        public virtual Dictionary<string, string> GetItems(NorviviaDocument doc)
        {
            return new Dictionary<string, string>();
        }

        public virtual string GetJson()
        {
            return "";
        }

        public virtual List<NorviviaControl> GetRelateControl(NorviviaDocument doc)
        {
            return new List<NorviviaControl>();
        }
    }

    public class NorviviaSQLSelectData : NorviviaSelectData
    {

        public override void ParseXml(XmlNode nd)
        {
            // db picks the adapter in GetItems. The SQL text is kept raw here, and its
            // placeholders are resolved by ParseSQL on each GetItems call.
            this.strDB = XMLHelper.GetAttribute(nd, "db");
            this.strSQL = XMLHelper.GetValue(nd);
        }

        /// <summary>
        /// Hook for subclasses to rewrite the query; this class returns it unchanged.
        /// </summary>
        protected virtual string GetSelectSQL(string strSelectSQL)
        {
            return strSelectSQL;
        }


        protected string strDB = "";
        protected string strSQL = "";

        public override Dictionary<string, string> GetItems(NorviviaDocument doc)
        {

            Dictionary<string, string> ais = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(this.strSQL))
            {
                string sql = this.strSQL;
                // Only the segment after the first #@# is run. Example: "A#@#select id,name from
                // t" runs "select id,name from t".
                if (sql.Contains("#@#"))//分离出来获取列的部分
                    sql = sql.Split(new string[] { @"#@#" }, StringSplitOptions.None)[1];
                sql = GetSelectSQL(sql);
                DBAdapter da = doc.GetDBAdapter(this.strDB);
                sql = NorviviaScriptParser.ParseSQL(da, doc, sql);

                // Column 0 becomes the key and column 1 the text, both through ToString, so the
                // query must return at least two columns.
                using (IDataReader reader = da.ExecuteReader(sql))
                    ais = reader.ReadDictionary<string, string>(
                    () => { return reader[0].ToString(); },
                    () => { return reader[1].ToString(); }
                    );
            }
            return ais;
        }

        public override string GetJson()
        {
            // The db and sql values are written as JavaScript strings.
            string strReturn = "type:\"sql\",options:{ db:" + NorviviaControl.Quote(this.strDB) + ",sql :" + NorviviaControl.Quote(this.strSQL) + "}";
            return strReturn;
        }
        /// <summary>
        /// Scans the whole SQL text, including any part before #@#.
        /// </summary>
        public override List<NorviviaControl> GetRelateControl(NorviviaDocument doc)
        {
            return NorviviaScriptParser.ParseRelate(doc, this.strSQL);
        }


    }

    public class NorviviaXmlSQLSelectData : NorviviaSQLSelectData
    {
        /// <summary>
        /// The query is rewritten by NorviviaGrid.GetSQLStatement before adapter parsing, and
        /// GetJson tags the source as xmlsql instead of sql.
        /// </summary>
        protected override string GetSelectSQL(string strSelectSQL)
        {
            return NorviviaGrid.GetSQLStatement(strSelectSQL);
        }
        public override string GetJson()
        {
            string strReturn = "type:\"xmlsql\",options:{ db:" + NorviviaControl.Quote(this.strDB) + ",sql :" + NorviviaControl.Quote(this.strSQL) + "}";
            return strReturn;
        }
        public override List<NorviviaControl> GetRelateControl(NorviviaDocument doc)
        {
            // Unlike the base class, related controls come from the part before the first #@#, or
            // from the whole text when there is no marker, after the same GetSQLStatement rewrite.
            return NorviviaScriptParser.ParseRelate(doc, this.GetSelectSQL(this.strSQL.Split(new string[] { "#@#" }, StringSplitOptions.None)[0]));
        }
    }

    public class NorviviaXmlSelectData : NorviviaSelectData
    {
        protected string strNode = "";

        public override void ParseXml(XmlNode nd)
        {
            this.strNode = XMLHelper.GetAttribute(nd, "xml");
        }

        /// <summary>
        /// Loads Config\Config.xml under the application base directory on every call. Each child
        /// of ROOT/&lt;xml attribute&gt; maps its value attribute to its inner text, and a repeated
        /// value keeps the last child's text.
        /// </summary>
        public override Dictionary<string, string> GetItems(NorviviaDocument doc)
        {
            Dictionary<string, string> ais = new Dictionary<string, string>();
            XmlDocument xd = new XmlDocument();
            // With a null resolver the load does not fetch external resources that the file refers
            // to.
            xd.XmlResolver = null;
            xd.Load(AppDomain.CurrentDomain.BaseDirectory + "Config\\Config.xml");

            XmlNode nd = xd.SelectSingleNode("ROOT/" + this.strNode);

            foreach (XmlNode n in nd.ChildNodes)
            {
                ais[XMLHelper.GetAttribute(n, "value")] = n.InnerText;
            }

            return ais;
        }

        public override string GetJson()
        {
            string strReturn = "type:\"xml\",options:{ type:\"xml\",xml :\"" + this.strNode + "\"}";
            return strReturn;
        }
    }

    public class NorviviaListSelectData : NorviviaSelectData
    {
        protected Dictionary<string, string> dictItems = new Dictionary<string, string>();
        /// <summary>
        /// Each child's key attribute maps to its inner text, and a repeated key keeps the last
        /// text. GetItems hands out this same dictionary rather than a copy, so a caller that
        /// changes it changes the source.
        /// </summary>
        public override void ParseXml(XmlNode nd)
        {
            foreach (XmlNode n in nd.ChildNodes)
            {
                this.dictItems[XMLHelper.GetAttribute(n, "key")] = n.InnerText;
            }
        }

        public override Dictionary<string, string> GetItems(NorviviaDocument doc)
        {
            return this.dictItems;
        }

        public override string GetJson()
        {
            string strReturn = "type:\"list\",options:{";

            // Each pair is written as "key":"value", and the pairs are joined by LinkArray with a
            // comma separator.
            strReturn += this.dictItems.LinkArray<KeyValuePair<string, string>>(",", kv => "\"" + kv.Key + "\":\"" + kv.Value + "\"");

            return strReturn + "}";
        }
    }

    public class NorviviaDllSelectData : NorviviaSelectData
    {
        private string strFullMethod = string.Empty;

        public override void ParseXml(XmlNode nd)
        {
            this.strFullMethod = XMLHelper.GetAttribute(nd, "m");
        }

        /// <summary>
        /// NorviviaDllUsing parses the m attribute into a method and an argument, and ParseValue
        /// resolves the argument against the document before the call. A null result gives no
        /// items, and a plain dictionary is returned as it is.
        /// </summary>
        public override Dictionary<string, string> GetItems(NorviviaDocument doc)
        {
            NorviviaDllUsing ddu = new NorviviaDllUsing();
            ddu.Parse(this.strFullMethod);
            ddu.strArg = NorviviaScriptParser.ParseValue(doc, ddu.strArg);


            object o = ddu.Invoke(doc);
            if (o == null)
                return new Dictionary<string, string>();
            Dictionary<string, string>[] d = o as Dictionary<string, string>[];
            // When an array of dictionaries is returned, the second element is used; a shorter
            // array or any other return type gives no items.
            if (d != null && d.Length > 1)
                return d[1];
            return (o as Dictionary<string, string>) ?? new Dictionary<string, string>();
        }

        public override string GetJson()
        {
            return "type:\"dll\",options:{ m :\"" + this.strFullMethod + "\"}";

        }

        public override List<NorviviaControl> GetRelateControl(NorviviaDocument doc)
        {
            return NorviviaScriptParser.ParseRelate(doc, this.strFullMethod);
        }
    }




}
