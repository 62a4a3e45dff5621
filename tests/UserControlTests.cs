/*
 * Tests the user-control classes mostly without the full site. NewRequest gives a bare HttpContext
 * so code that reads HttpContext.Current works, and database tests first call TestDb.Create and
 * use adapters only inside the using block of CreateDBManager. The tests check TreeSource queries,
 * the InnerTable AJAX row script and the session check in front of it, lazy tree loading and
 * InnerTable add through a started site, attribute text decoding in the Search and Gantt controls,
 * and how the graph control picks its default list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Xunit;
using DBAdapte;
using FreeGrid;
using Newtonsoft.Json.Linq;

namespace Norvivia.Tests
{
    [Collection("Db")]
    public class UserControlTests
    {
        /// <summary>
        /// The .appPath and .appVPath domain values are set before the context is built, so the
        /// runtime treats the test base directory as the application mounted at "/".
        /// </summary>
        private static void NewRequest()
        {
            TestSite.Init();
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("p.aspx", "", new StringWriter()));
        }

        // "key:value|key:value"
        private static Dictionary<string, string> Dict(string s)
        {
            return s.Split('|').ToDictionary(kv => kv.Substring(0, kv.IndexOf(':')), kv => kv.Substring(kv.IndexOf(':') + 1));
        }

        private static string Names(DataTable dt)
        {
            // Names are joined in the order the rows come back, so the asserts also check row
            // order.
            return string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r["deptname"]));
        }

        [Fact]
        public void TreeSource_GetDataTable_FromTableSqlAndParent()
        {
            TestDb.Create();
            NewRequest();
            using (NorviviaGrid.CreateDBManager())
            {
                NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO dbDept (deptidx,pDeptIdx,deptname) VALUES (2,1,'分部'),(3,1,'三部')");
                TreeSource src = new TreeSource("dbDept", "deptname", "deptidx");
                // With no parent arguments the whole table is read: the seeded root department
                // plus the two new rows.
                Assert.Equal("总部,分部,三部", Names(src.GetDataTable()));
                // Filtering by pDeptIdx = 1 leaves out the root, whose parent is not 1.
                Assert.Equal("分部,三部", Names(src.GetDataTable("pDeptIdx", "1")));
                // The Condition is applied together with the parent filter, so department 2 drops
                // out.
                src.Condition = "deptidx<>2";
                Assert.Equal("三部", Names(src.GetDataTable("pDeptIdx", "1")));

                // SQL (through GetSQLStatement) and a condition naming a request-init value, parsed for the document
                NorviviaDocument doc = new NorviviaDocument("doc");
                doc.SetRequestInit("p", "1");
                // The SQL is a derived table aliased d, used where a table name would be. $Y('p')
                // in the condition takes the document's request-init value 1, which gives the same
                // two children as the parent filter above.
                src = new TreeSource { SQL = "(select deptidx,deptname,pDeptIdx from dbDept) d", Condition = "pDeptIdx=$Y('p')", Document = doc };
                Assert.Equal("分部,三部", Names(src.GetDataTable()));

                // An unknown connection node makes GetDataTable throw an Exception with exactly
                // this message text.
                src.Node = "NoSuchNode";
                Assert.Equal("连接数据库失败", Assert.Throws<Exception>(() => src.GetDataTable()).Message);
            }
        }

        [Fact]
        public void InnerTable_AjaxRows_ArgsQuotesAndIdentity()
        {
            TestDb.Create();
            TestWeb.Open(new TestWeb.Client(), "p.aspx");
            using (NorviviaGrid.CreateDBManager())
                NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO tbLoginInfo (logintime,loginip,loginid,errorcount) VALUES "
                    + "('2024-05-06 07:08:09','1.2.3.4','o''k',0),('2024-05-07 07:08:09','1.2.3.4','b',1),('2024-05-08 07:08:09','5.6.7.8','c',0)");
            NorviviaInnerTableBase it = new NorviviaInnerTableBase();
            // only the SQL that a page of the session gave
            Assert.ThrowsAny<Exception>(() => it.RefreshByNode(new[] { "text" }, new[] { "0" }, "userid", "", "select * from dbUser", "", "", new string[0]));
            // Each statement is marked as allowed with a session key "InnerTableSql:" plus the SQL
            // text; the first call above has no such key and throws.
            foreach (string s in new[] { "select * from tbLoginInfo where loginip={0}", "select * from tbLoginInfo", "select 'a\\' x, 'i''d' id" })
                HttpContext.Current.Session["InnerTableSql:" + s] = true;
            Assert.Equal("var arrNewContent=new Array();arrNewContent.push('a\\\\');arrNewContent.push('i\\u0027d');this.addRow(arrNewContent);",
                it.RefreshByNode(new[] { "text" }, new[] { "0" }, "x", "id", "select 'a\\' x, 'i''d' id", "", "", new string[0]));
            string[] arrTypes = { "datetime", "text" }, arrStyles = { "1", "0" };
            string strRows = "var arrNewContent=new Array();arrNewContent.push('2024年05月06日');arrNewContent.push('o#$#$k');arrNewContent.push('1');this.addRow(arrNewContent);";
            // {0} is filled with the address argument, and errorcount=0 then drops the second row,
            // leaving row 1 only.
            Assert.Equal(strRows, it.RefreshByNode(arrTypes, arrStyles, "logintime,loginid", "id", "select * from tbLoginInfo where loginip={0}", "errorcount=0", "", new[] { "1.2.3.4" }));
            // by connection info (name,ip,type,catalog,schema): the default database; an unknown identity column gives ''
            Assert.Equal(strRows.Replace("push('1')", "push('')"),
                it.RefreshByInfo(arrTypes, arrStyles, "logintime,loginid", "nosuch", "select * from tbLoginInfo", "loginid like 'o%'", "main,127.0.0.1,sqlite,cat,sch", new string[0]));
        }

        // a fresh database with strSql run on it
        private static string Exec(string strSql)
        {
            // The menu is kept because the site started on this database must serve p.aspx pages.
            string strDb = TestDb.Create(true);
            NewRequest();
            using (NorviviaGrid.CreateDBManager())
                NorviviaGrid.GetDBAdapter("").ExecuteCommand(strSql);
            return strDb;
        }

        [Fact]
        public void Tree_LazyLoad_ShowsTopClosedAndGetLazyScriptAnswersSubDepartmentsAndUsers()
        {
            // Department 3 sits under 2, so the lazy answer for 2 contains a folder that is itself
            // lazy; the usertype 2 user is left out.
            using (StartedSite site = new StartedSite(Exec("INSERT INTO dbDept (deptidx,pDeptIdx,deptname) VALUES (2,1,'分部'),(3,2,'小组');"
                + "INSERT INTO dbUser (usernum,userid,username,usertype,deptidx) VALUES (3,'t3','测试员',1,2),(4,'t4','停用者',2,2)")))
            {
                site.Send("/Default.aspx", null);
                FlowPageTests.Browser b = new FlowPageTests.Browser(site, "admin", "Admin@123");
                // Only the top department is rendered, closed with '+' and followed by an empty
                // hidden list for the children that are fetched later.
                Assert.Contains("<ul><li data-v=\"\" data-f=\"1\" data-g=\"1\"><b>-</b><a tabindex=\"0\">全部</a><ul><li data-v=\"1\" data-f=\"1\" data-l=\"1\"><b>+</b>"
                    + "<input type=\"checkbox\" /><a tabindex=\"0\">总部</a><ul style=\"display:none\"></ul></li></ul></li></ul>", b.Open("/p.aspx?f=treelazy"));
                // GetLazyScript with "tree,2" returns the sub-department as lazy with no url and
                // the usertype 1 user as a leaf whose url carries its usernum.
                Assert.Equal("[{\"nodekey\":\"3\",\"allowrepeat\":true,\"name\":\"小组\",\"icon\":\"\",\"lazy\":true,\"url\":\"\"},"
                    + "{\"nodekey\":\"3\",\"allowrepeat\":true,\"name\":\"测试员\",\"icon\":\"\",\"lazy\":false,\"url\":\"/p.aspx?f=user&usernum=3\"}]",
                    b.Open("/ajaxpro/NorviviaWebUI,Norvivia.ashx", "[\"tree,2\"]", "GetLazyScript"));
            }
        }

        [Fact]
        public void InnerTable_AddRunsTheRenderedSqlWithTheControlValue()
        {
            using (StartedSite site = new StartedSite(Exec("INSERT INTO tbLoginInfo (logintime,loginip,loginid,errorcount) VALUES "
                + "('2024-05-07 07:08:09','2.2.2.2','user2',1),('2024-05-08 07:08:09','3.3.3.3','admin',1)")))
            {
                site.Send("/Default.aspx", null);
                FlowPageTests.Browser b = new FlowPageTests.Browser(site, "admin", "Admin@123");
                string strHtml = b.Open("/p.aspx?f=innertable&userid=admin");
                // Only the second inserted row belongs to admin: it is shown as row number 1 with
                // data-id 2, with minutes in the time.
                Assert.Contains("<tr data-id=\"2\"><td>1</td><td>2024年05月08日 07时08分</td>", strHtml);
                // 添加：页面 cfg 里填好 $Y('userid') 的 SQL 交给 RefreshByNode，如 InnerTable.ascx 的 Add
                JArray c = JArray.Parse(System.Text.RegularExpressions.Regex.Match(strHtml, "\\.cfg = (.*);").Groups[1].Value);
                Assert.Equal("select * from tbLoginInfo where loginid='admin'", (string)c[9]);
                // The AJAX call sends cfg items 2 to 5, the filled SQL from item 9, items 6 and 7,
                // and an empty argument list, in the parameter order of RefreshByNode as called in
                // InnerTable_AjaxRows_ArgsQuotesAndIdentity; the answer comes back as a JSON
                // string.
                Assert.Equal("\"var arrNewContent=new Array();arrNewContent.push('2024年05月08日 07时08分');arrNewContent.push('3.3.3.3');arrNewContent.push('admin');"
                    + "arrNewContent.push('1');arrNewContent.push('2');this.addRow(arrNewContent);\"",
                    b.Open("/ajaxpro/NorviviaInnerTableBase,Norvivia.ashx", new JArray(c[2], c[3], c[4], c[5], c[9], c[6], c[7], new JArray()).ToString(), "RefreshByNode"));
            }
        }

        /// <summary>
        /// Concrete subclass with no data, so only the base class's attribute and config handling
        /// runs.
        /// </summary>
        private class Graph : NorviviaGraphControl
        {
            public override void SetData(object o)
            {
            }

            public override object GetData()
            {
                return null;
            }
        }

        [Fact]
        public void SearchAndGantte_AttributeValuesWithLessThanAndAmpersand()
        {
            NewRequest();
            foreach (NorviviaAscxControl c in new NorviviaAscxControl[] { new NorviviaSearch(), new NorviviaGantteGraph() })
            {
                // The XML parser already turns a&lt;b&amp;c into a<b&c; the assert checks that
                // this text reaches ConniDataSql of the web control unchanged.
                c.Parse(new System.Xml.XmlDocument { InnerXml = "<x><sa><ConniDataSql>a&lt;b&amp;c</ConniDataSql></sa></x>" }.DocumentElement);
                System.Web.UI.Control w = c is NorviviaSearch ? (System.Web.UI.Control)new SearchControl() : new SolteTec.GantteGraphControl();
                // The non-public webCtrl field is set by reflection so that DoLoad writes into
                // this plain control, without a page creating one.
                typeof(NorviviaControl).GetField("webCtrl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(c, w);
                c.DoLoad(null);
                Assert.Equal("a<b&c", w.GetType().GetProperty("ConniDataSql").GetValue(w));
            }
        }

        [Fact]
        public void GraphControl_DefaultGraphList_FromAttributeConfigOrNone()
        {
            NewRequest();
            Func<string, object[]> show = strAttr =>
            {
                Graph g = new Graph();
                g.Attributes["defaultgraphlist"] = strAttr;
                g.DoShow();
                return g.DefaultGraphView.ToArray();
            };
            // Names are trimmed and lower-cased: " Pie, Bar" gives pie and bar.
            Assert.Equal(new object[] { "pie", "bar" }, show(" Pie, Bar"));
            Assert.Empty(show("NONE"));
            // With no attribute the defaultGraph config value is used, trimmed and lower-cased;
            // the finally block sets it to empty so that later tests find no default.
            Common.SetConfig("defaultGraph", " Line ");
            try
            {
                Assert.Equal(new object[] { "line" }, show(null));
            }
            finally
            {
                Common.SetConfig("defaultGraph", "");
            }
        }
    }
}
