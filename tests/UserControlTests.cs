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
            return string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r["deptname"]));
        }

        [Fact]
        public void DynaTree_LoadXmlToControl_MapsEveryKey()
        {
            NewRequest();
            NorviviaDynaTree tree = new NorviviaDynaTree { Document = new NorviviaDocument("doc") };
            NorviviaTreeControl t = new NorviviaTreeControl { ID = "old" };
            tree.LoadXmlToControl(Dict("ftb:dbDept|fsql:q|fnc:deptname|fvc:deptidx|fimg:img|fpc:pDeptIdx|frc:deptidx|fcd:deptidx>0|ftp:datatable|"
                + "fcr:color|fnd:ConnMain|fip:|fdb:main|fpv:|fuid:sa|fpwd:|stb:dbUser|ssql:s|snc:username|svc:usernum|simg:i2|"
                + "scd:usertype=1|scr:c2|rela:deptidx|id:|cmd:|ae:True|st:|dn:7|scb:true|csm:true|csf:|edit:true|ll:true|"
                + "search:true|fou:/f?i=|fiu:/u?i=|frm:frm|gc:username|gf:GetNameGroup|gi:g.gif|showtop:全部|unknown:x|"
                + "onclick:alert(node.name%2B1)|onselect:f(\\\"x\\\")|addf:add('a')|addpf:p(\"b\")"), t);

            TreeSource f = t.FSource, s = t.SSource;
            Assert.Equal("dbDept|q|deptname|deptidx|img|pDeptIdx|deptidx|deptidx>0|DataTable|color|ConnMain",
                string.Join("|", f.TblName, f.SQL, f.NameCol, f.ValueCol, f.ImageCol, f.SelfRela, f.SelfRelaCol, f.Condition, f.DataType, f.ColorCol, f.Node));
            // empty ip, user and password keep the connection's values; an empty provider is default(DBType)
            Assert.Equal("<conn><ip>127.0.0.1</ip><db>main</db><pv>SQL</pv><uid>sa</uid><pwd>abc</pwd></conn>", f.Conn.GetString());
            Assert.Equal("dbUser|s|username|usernum|i2|usertype=1|c2", string.Join("|", s.TblName, s.SQL, s.NameCol, s.ValueCol, s.ImageCol, s.Condition, s.ColorCol));
            Assert.Equal("deptidx|old|1|True|1|True|True|True|True|True|True|/f?i=|/u?i=|frm|username|g.gif|全部",
                string.Join("|", t.RelaColName, t.ID, t.ClickMode, t.AutoExpand, t.Style, t.ShowCheckBox, t.CanSelectMult, t.CanSelFolder, t.NeedModify,
                    t.LazyLoad, t.NeedSearch, t.FolderUrl, t.FileUrl, t.FrameId, t.GroupCol, t.GroupIcon, t.ShowTopFold));
            Assert.Equal("测试|其他|GetNameGroup", t.GroupFuncs("测试用户") + "|" + t.GroupFuncs(3) + "|" + t.funcName);
            Assert.Equal("this.onclick.add(function(node){alert(node.name+1)});this.onselect.add(function(node){f(\"x\")});", t.strEvent);
            Assert.Equal("add(\\'a\\')|p(\"b\")", t.AddFunction + "|" + t.AddPFunction);

            // not loading: handlers are passed as quoted text, double quotes escaped too; an unknown group method adds no function
            tree._bLoad = false;
            NorviviaTreeControl t2 = new NorviviaTreeControl();
            tree.LoadXmlToControl(Dict("onclick:a('x')|addf:p(\"b\")|gf:NoSuch|csf:FALSE|cmd:2"), t2);
            Assert.Equal("this.onclick.add('a(\\'x\\')');|p(\\\"b\\\")|NoSuch|True|False|2",
                string.Join("|", t2.strEvent, t2.AddFunction, t2.funcName, t2.GroupFuncs == null, t2.CanSelFolder, t2.ClickMode));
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
                Assert.Equal("总部,分部,三部", Names(src.GetDataTable()));
                Assert.Equal("分部,三部", Names(src.GetDataTable("pDeptIdx", "1")));
                src.Condition = "deptidx<>2";
                Assert.Equal("三部", Names(src.GetDataTable("pDeptIdx", "1")));

                // SQL (through GetSQLStatement) and a condition naming a request-init value, parsed for the document
                NorviviaDocument doc = new NorviviaDocument("doc");
                doc.SetRequestInit("p", "1");
                src = new TreeSource { SQL = "(select deptidx,deptname,pDeptIdx from dbDept) d", Condition = "pDeptIdx=$Y('p')", Document = doc };
                Assert.Equal("分部,三部", Names(src.GetDataTable()));

                src.Node = "NoSuchNode";
                Assert.Equal("连接数据库失败", Assert.Throws<Exception>(() => src.GetDataTable()).Message);
            }
        }

        [Fact]
        public void InnerTable_AjaxRows_ArgsQuotesAndIdentity()
        {
            TestDb.Create();
            NewRequest();
            using (NorviviaGrid.CreateDBManager())
                NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO tbLoginInfo (logintime,loginip,loginid,errorcount) VALUES "
                    + "('2024-05-06 07:08:09','1.2.3.4','o''k',0),('2024-05-07 07:08:09','1.2.3.4','b',1),('2024-05-08 07:08:09','5.6.7.8','c',0)");
            NorviviaInnerTableBase it = new NorviviaInnerTableBase();
            string[] arrTypes = { "datetime", "text" }, arrStyles = { "1", "0" };
            string strRows = "var arrNewContent=new Array();arrNewContent.push('2024年05月06日');arrNewContent.push('o#$#$k');arrNewContent.push('1');this.addRow(arrNewContent);";
            Assert.Equal(strRows, it.RefreshByNode(arrTypes, arrStyles, "logintime,loginid", "id", "select * from tbLoginInfo where loginip={0}", "errorcount=0", "", new[] { "1.2.3.4" }));
            // by connection info (name,ip,type,catalog,schema): the default database; an unknown identity column gives ''
            Assert.Equal(strRows.Replace("push('1')", "push('')"),
                it.RefreshByInfo(arrTypes, arrStyles, "logintime,loginid", "nosuch", "select * from tbLoginInfo", "loginid like 'o%'", "main,127.0.0.1,sqlite,cat,sch", new string[0]));
        }

        // a fresh database with strSql run on it
        private static string Exec(string strSql)
        {
            string strDb = TestDb.Create(true);
            NewRequest();
            using (NorviviaGrid.CreateDBManager())
                NorviviaGrid.GetDBAdapter("").ExecuteCommand(strSql);
            return strDb;
        }

        [Fact]
        public void Tree_LazyLoad_ShowsTopClosedAndGetLazyScriptAnswersSubDepartmentsAndUsers()
        {
            using (StartedSite site = new StartedSite(Exec("INSERT INTO dbDept (deptidx,pDeptIdx,deptname) VALUES (2,1,'分部'),(3,2,'小组');"
                + "INSERT INTO dbUser (usernum,userid,username,usertype,deptidx) VALUES (3,'t3','测试员',1,2),(4,'t4','停用者',2,2)")))
            {
                site.Send("/Default.aspx", null);
                FlowPageTests.Browser b = new FlowPageTests.Browser(site, "admin", "Admin@123");
                Assert.Contains("<ul><li data-v=\"\" data-f=\"1\" data-g=\"1\"><b>-</b><a tabindex=\"0\">全部</a><ul><li data-v=\"1\" data-f=\"1\" data-l=\"1\"><b>+</b>"
                    + "<input type=\"checkbox\" /><a tabindex=\"0\">总部</a><ul style=\"display:none\"></ul></li></ul></li></ul>", b.Open("/p.aspx?f=treelazy"));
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
                Assert.Contains("<tr data-id=\"2\"><td>1</td><td>2024年05月08日 07时08分</td>", strHtml);
                // 添加：页面 cfg 里填好 $Y('userid') 的 SQL 交给 RefreshByNode，如 InnerTable.ascx 的 Add
                JArray c = JArray.Parse(System.Text.RegularExpressions.Regex.Match(strHtml, "\\.cfg = (.*);").Groups[1].Value);
                Assert.Equal("select * from tbLoginInfo where loginid='admin'", (string)c[9]);
                Assert.Equal("\"var arrNewContent=new Array();arrNewContent.push('2024年05月08日 07时08分');arrNewContent.push('3.3.3.3');arrNewContent.push('admin');"
                    + "arrNewContent.push('1');arrNewContent.push('2');this.addRow(arrNewContent);\"",
                    b.Open("/ajaxpro/NorviviaInnerTableBase,Norvivia.ashx", new JArray(c[2], c[3], c[4], c[5], c[9], c[6], c[7], new JArray()).ToString(), "RefreshByNode"));
            }
        }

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
            Assert.Equal(new object[] { "pie", "bar" }, show(" Pie, Bar"));
            Assert.Empty(show("NONE"));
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
