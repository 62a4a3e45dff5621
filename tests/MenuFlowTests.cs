/*
 * Drives the menu, flow and page layers against a freshly built test database, and asserts on the
 * strings they produce. The first test seeds extra module rows and one flow item, then logs in as
 * different users. It checks the menu rows, tree scripts, first-page links and ShowInfo XML built
 * from the module table. The second test moves five items through the approve flow, then checks
 * node counts, states, department lookups and the Ajax helpers under a logged-in session. The
 * third drives a PDPBasePage subclass through input screening, the session token check, a failing
 * transaction and its script helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using AjaxPro;
using DBAdapte;
using FlowServer;
using FreeGrid;
using Newtonsoft.Json;
using Xunit;

namespace Norvivia.Tests
{
    // menus over the seeded menu, SystemModule, flow helpers over the example flow, the page base and script helpers
    [Collection("Db")]
    public class MenuFlowTests
    {
        /// <summary>
        /// Target of module row 20, whose modulename names this class and method. Its single
        /// caption and argument show up in the tree script, where the 7 is formatted into the {0}
        /// of that row's modulearg, giving '/p.aspx?f=user&amp;usernum=7'.
        /// </summary>
        public static List<KeyValuePair<string, object[]>> PageList(DBAdapter db, object o)
        {
            return new List<KeyValuePair<string, object[]>> { new KeyValuePair<string, object[]>("甲(2)", new object[] { 7 }) };
        }

        /// <summary>
        /// Logs the user in through Default.aspx, flushes that response, then opens Main.aspx on
        /// the same client, so later calls that read the current session act for this user; the
        /// client is returned for tests that render more pages.
        /// </summary>
        private static TestWeb.Client LoggedIn(string strUser)
        {
            TestWeb.Client c = new TestWeb.Client();
            NorviviaWebUI.Login(TestWeb.Run(new Page(), c, "Default.aspx"), strUser, "", "", false);
            TestWeb.Flush(c);
            TestWeb.Open(c, "Main.aspx");
            return c;
        }

        [Fact]
        public void Menus_LoadMenuTreeScriptsFirstPagesAndShowInfoXml()
        {
            TestDb.Create(true);
            using (NorviviaGrid.CreateDBManager())
            {
                DBAdapter db = NorviviaGrid.GetDBAdapter("");
                // Clearing ids 7 to 19 leaves the three inserted rows as the only extras under
                // folder 5. Row 20 points at PageList, row 21 at a method that does not resolve,
                // and row 22 names parent 99 and appears in none of the trees asserted below.
                LoginTests.Exec("DELETE FROM tbModuleInfo WHERE moduleid BETWEEN 7 AND 19");
                LoginTests.Exec("INSERT INTO tbModuleInfo (moduleid,modulename,moduletype,modulearg,pmoduleid,moduleidx) VALUES (20,'Norvivia.Tests/Norvivia.Tests.MenuFlowTests/PageList',4,'/p.aspx?f=user&usernum={0}',5,2),"
                    + "(21,'Norvivia.Tests/Nope/X',4,'',5,3),(22,'孤',2,'/x',99,1)");
                // This one item at the start node is why the start node reads 申请(1) in the admin
                // tree.
                FlowUsing.GetFlowServer("approve").ItemCreate(new FlowDealInfo("1", "A1", "approve", "start", ""));
                // Joins columns 0, 1, 2 and 5 of each menu row, so '6,审批,3,5' is row 6 with 5 in
                // its sixth column and top folders end in an empty value.
                Func<IEnumerable<List<string>>, string> fRows = rows => string.Join(";", rows.Select(r => r[0] + "," + r[1] + "," + r[2] + "," + r[5]));
                // user2 sees only folder 5 and its children, while admin also gets folder 1 with
                // modules 2 to 4 ahead of it.
                LoggedIn("user2");
                Assert.StartsWith("5,流程,1,;6,审批,3,5;20,", fRows(NorviviaWebUI.LoadMenu()));
                LoggedIn("admin");
                Assert.StartsWith("1,系统管理,1,;2,模块,2,1;3,用户,2,1;4,日志类型,2,1;5,流程,1,;6,", fRows(NorviviaWebUI.LoadMenu()));

                // Folders 1 and 5 are requested; the script adds both folders first, then the
                // items. Flow entries come from the approve flow: create, one list per node with
                // its item count, and search. Row 20's caption follows, then a 模块错误 entry with an
                // empty link for row 21, whose method cannot be found.
                string strTree = NorviviaModule.GetTreeScript(db, new NorviviaPrivHelper(1, false), "", 1, new[] { "1", "5" });
                Assert.Equal("addMenuFolderItem('系统管理',null,'1','');addMenuFolderItem('流程',null,'5','');addMenuItem('模块',tree.getNodeByData('1'),'/p.aspx?f=module','2');"
                    + "addMenuItem('用户',tree.getNodeByData('1'),'/p.aspx?f=user','3');addMenuItem('日志类型',tree.getNodeByData('1'),'/p.aspx?f=logtype','4');"
                    + "addMenuItem('创建审批',tree.getNodeByData('5'),'/f.aspx?flowid=approve','createitem_approve');"
                    + "addMenuItem('申请(1)',tree.getNodeByData('5'),'/fil.aspx?flowid=approve&nodeid=start','node_approvestart');"
                    + "addMenuItem('归档(0)',tree.getNodeByData('5'),'/fil.aspx?flowid=approve&nodeid=end','node_approveend');"
                    + "addMenuItem('审批查找',tree.getNodeByData('5'),'fis.aspx?flowid=approve&sx=&slx=&slc=','search_approve');"
                    + "addMenuItem('甲(2)',tree.getNodeByData('5'),'/p.aspx?f=user&usernum=7','pl_20_甲');addMenuItem('模块错误',tree.getNodeByData('5'),'','pl_21_error');", strTree);
                // With FlowNodeDetail set to 0, ModuleHelper's script holds a processing entry
                // linking to the flowlist page of the flow.
                using (new TestConfig("FlowNodeDetail", "0"))
                    Assert.Contains("addMenuItem('审批处理',tree.getNodeByData('5'),'/p.aspx?f=flowlist&flowid=approve','dealitem_approve');",
                        ModuleHelper.GetTreeScript(db, new NorviviaPrivHelper(1, false), 1, new[] { "5" }));
                // User 1 lands on the module page and user 2 on the check node list of the approve
                // flow.
                Assert.Equal("/p.aspx?f=module", NorviviaModule.GetFirstPageNode(1, false)._linkurl);
                Assert.Equal("/fil.aspx?flowid=approve&nodeid=check", NorviviaModule.GetFirstPageNode(2, false)._linkurl);
                // Both helpers nest the flat module list into a tree whose top level holds only
                // folders 1 and 5, so row 22 does not surface as a root.
                Assert.Equal(new[] { 1, 5 }, NorviviaModule.CombineModuleTree(NorviviaModule.GetAllModuleInfo(db)).lstSub.Select(m => m._id));
                Assert.Equal(new[] { 1, 5 }, ModuleHelper.CombineModuleTree(ModuleHelper.GetAllModuleInfo(db)).Children.Select(m => m.ID));

                // the web service answers the tree (by number or id, whole or one folder) as ShowInfo XML
                SystemModule sm = new SystemModule();
                Assert.Equal("PDP", sm.GetSystemID());
                // The whole tree for user number 1 from the root: the system folder has 3 children
                // and the flow folder has 5.
                List<ShowInfo> lst = ModuleHelper.GetShowInfoFromXml(sm.GetAllShowInfoXml(1, "/"));
                Assert.Equal("系统管理:3,流程:5", string.Join(",", lst.Select(s => s.Text + ":" + s.Children.Count)));
                // A lookup by user id and folder name returns just that folder's children for
                // user2. Its first link is the check node list, matching user 2's first page
                // above.
                lst = ModuleHelper.GetShowInfoFromXml(sm.GetAllShowInfoXmlById("user2", "流程"));
                Assert.Equal("审核(0),归档(0),审批查找,甲(2)", string.Join(",", lst.Select(s => s.Text)));
                Assert.Equal("/fil.aspx?flowid=approve&nodeid=check", lst[0].LinkURL);
            }
        }

        [Fact]
        public void FlowHelpersAndAjax_OverTheExampleFlow()
        {
            // After the setup steps A1 and A5 sit at check, A2 is at end, A3 is invalidated at
            // check and A4 is still at start.
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                FlowServer.FlowServer fs = FlowUsing.GetFlowServer("approve");
                Action<string, string, string, string> fPass = (u, i, n, to) => fs.ItemPassNext(new FlowDealInfo(u, i, "approve", n, ""), to);
                foreach (string s in new[] { "A1", "A2", "A3", "A4", "A5" }) fs.ItemCreate(new FlowDealInfo("1", s, "approve", "start", ""));
                foreach (string s in new[] { "A1", "A2", "A3", "A5" }) fPass("1", s, "start", "check");
                fPass("2", "A2", "check", "end");
                fs.ItemInvalid(new FlowDealInfo("2", "A3", "approve", "check", ""), "否");
                // A second department under department 1 gives GetParentDept a case that is not
                // the root.
                LoginTests.Exec("INSERT INTO dbDept (deptidx,pDeptIdx,deptname) VALUES (2,1,'二部')");

                // User 2's nodes with counts: check holds A1 and A5, since A3 was invalidated, and
                // end holds A2.
                Assert.Equal("check,审核,2;end,归档,1", string.Join(";", FlowHelper.GetUserNode("approve", "2", fs).Select(n => n.nodeid + "," + n.nodename + "," + n.nodeitems)));
                Assert.Equal(new[] { true, false }, new[] { "1", "2" }.Select(u => FlowHelper.HasWritePriv(fs, u, "approve")));
                // Each entry's key is the prefix plus the node id, and its value is a quoted
                // caption with the count. Only check appears for user 2 here.
                Assert.Equal("n_check='审核(2)'", string.Join(";", FlowHelper.GetNodeCount("approve", "2", "n", fs).Select(kv => kv.Key + "=" + kv.Value)));
                // Both 'Invaild' and an empty node id map to the invalidated caption.
                Assert.Equal(new[] { "审核", "已作废", "已作废" }, new[] { "check", "Invaild", "" }.Select(n => FlowHelper.GetNodeName("approve", n)));
                Flow flow = fs.GetFlow("approve");
                // With the last argument true, an item that was never created reports 未流转; with
                // false, the next line shows it yields an empty string.
                Assert.Equal(new[] { "审核", "已归档", "已作废", "未流转", "申请" }, new[] { "A1", "A2", "A3", "A9", "A4" }.Select(i => FlowHelper.GetFlowState(fs, flow, i, true)));
                Assert.Equal("", FlowHelper.GetFlowState(fs, flow, "A9", false));
                // Admin is in department 1, and the new department 2 has parent 1. Department 1
                // itself gives an empty parent.
                Assert.Equal("1|总部|1|", FlowHelper.GetDept("admin") + "|" + FlowHelper.GetDeptName("admin") + "|" + FlowHelper.GetParentDept(2) + "|" + FlowHelper.GetParentDept(1));

                // the Ajax methods act for the session's user
                TestWeb.Client c = LoggedIn("user2");
                // Element 0 holds the hidden item id field and element 1 the submit script for A1
                // at check.
                JavaScriptArray arr = FlowUsing.GetItemFlowHtml("A1", "approve", "check", new JavaScriptArray());
                Assert.Contains("name=\"flow_itemid\" value=\"A1\"", (string)arr[0]);
                Assert.Contains("return FlowSubmit(3);", (string)arr[1]);
                // A1 and A5 both sit at check and give two entries. The pair with A4, which is
                // still at start, gives an empty result.
                Assert.Equal(2, FlowUsing.GetItemsFlowHtml(new[] { "A1", "A5" }, "approve", "check").Count);
                Assert.Empty(FlowUsing.GetItemsFlowHtml(new[] { "A1", "A4" }, "approve", "check"));
                Assert.Equal(new[] { "2" }, FlowUsing.GetHasPrivItems(null, new List<string> { "approve" }));

                // The grid document supplies the flow id through a request value and the user
                // through the txtUserId control, which GetUserNodesBar reads by those names.
                NorviviaDocument doc = new NorviviaDocument("doc");
                doc.LoadFile(AppDomain.CurrentDomain.BaseDirectory + "conn/gridxml/user.xml", false, false);
                doc.SetRequestInit("flowid", "approve");
                ((NorviviaDataUnit)doc.GetMainControl().GetControlById("txtUserId")).SetData("2");
                LoginTests.Exec("INSERT INTO tbUserGroupBit (usernum,bitValue,programNum) VALUES (2,152,0)");
                // NeedOverSQL_approve returns A3, so after the check and end entries the bar gains
                // a [NeedOver] entry keyed by that item with count 1.
                using (new TestConfig("NeedOverSQL_approve", "SELECT 'A3'"))
                    Assert.Equal("approve,check,approvelist,2=审核(2);approve,end,approvelist,2=归档(1);approve,[NeedOver],approvelist,A3=终结(1)",
                        string.Join(";", FlowUsing.GetUserNodesBar(doc, "flowid", "txtUserId").Select(kv => kv.Key + "=" + kv.Value)));

                // Passing A1 and A5 to end succeeds and both then read as archived. Repeating it
                // for A1, which is no longer at check, throws.
                Assert.True(FlowUsing.ItemsBatchPass("approve", "check", new[] { "A1", "A5" }, "end"));
                Assert.Equal(new[] { "已归档", "已归档" }, new[] { "A1", "A5" }.Select(i => FlowHelper.GetFlowState(fs, flow, i, true)));
                Assert.ThrowsAny<Exception>(() => FlowUsing.ItemsBatchPass("approve", "check", new[] { "A1" }, "end"));
            }
        }

        /// <summary>
        /// A small page over PDPBasePage whose strMode picks what OnLoad does after the base load:
        /// issue a token, check a posted token, open a transaction and throw, or redirect with a
        /// message.
        /// </summary>
        private class TestPage : PDPBasePage
        {
            public string strMode = "";

            protected override void OnInit(EventArgs e)
            {
                // The form is added before the base init so that Form is set when Html() renders
                // it.
                Controls.Add(new HtmlForm());
                base.OnInit(e);
            }

            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                if (strMode == "get") GetAutiCSRF();
                if (strMode == "post") CheckAutiCSRF();
                // The delete runs inside the opened transaction, and the exception message carries
                // its row count.
                if (strMode == "fail") m.GetDBAdapter("").BeginTransaction();
                if (strMode == "fail") throw new Exception(m.GetDBAdapter("").ExecuteCommand("DELETE FROM tbUserAuditLog") + "");
                if (strMode == "jump") RedirectToUrl("已保存", "javascript:history.back()");
            }

            /// <summary>
            /// Renders only the form, not the whole page, into a string.
            /// </summary>
            public string Html()
            {
                StringWriter sw = new StringWriter();
                Form.RenderControl(new HtmlTextWriter(sw));
                return sw.ToString();
            }
        }

        [Fact]
        public void PageBase_ScreeningCsrfJumpAndScriptHelpers()
        {
            TestDb.Create();
            // The shared CommonSql.xml is overwritten with one rule and restored in finally, so
            // other tests see the original file.
            string strCommon = AppDomain.CurrentDomain.BaseDirectory + "Config/CommonSql.xml", strOld = File.ReadAllText(strCommon);
            try
            {
                // drop\s+table is the only configured pattern, yet eval(1) in the query is still
                // rejected.
                File.WriteAllText(strCommon, "<ROOT><CheckInput><All><p>drop\\s+table</p></All></CheckInput></ROOT>");
                TestWeb.Client c = new TestWeb.Client();
                TestWeb.Run(new TestPage(), c, "t.aspx", "q=eval(1)");
                Assert.StartsWith("非法的数据请求！<", TestWeb.Flush(c));
                // The body is URL-decoded before matching: 'drop++table' becomes two spaces and
                // matches \s+, as the logged text shows.
                TestWeb.Run(new TestPage(), c, "t.aspx", "", "x=drop++table+t");
                Assert.StartsWith("非法的数据请求！<", TestWeb.Flush(c));
                // Each rejection writes one audit row: the bracketed 非法的数据请求 tag followed by the
                // offending value.
                using (NorviviaGrid.CreateDBManager())
                    Assert.Equal(new[] { "【非法的数据请求】eval(1)", "【非法的数据请求】drop  table t" }, LoginTests.Rows("SELECT logcontent FROM tbUserAuditLog ORDER BY logid"));
                // a failed page commits nothing
                Assert.ThrowsAny<Exception>(() => TestWeb.Run(new TestPage { strMode = "fail" }, c, "t.aspx"));
                using (NorviviaGrid.CreateDBManager())
                    Assert.Equal(2, LoginTests.Rows("SELECT logid FROM tbUserAuditLog").Count);
            }
            finally
            {
                File.WriteAllText(strCommon, strOld);
            }

            // a token is issued into the session and accepted once
            TestWeb.Client d = new TestWeb.Client();
            TestWeb.Run(new TestPage { strMode = "get" }, d, "t.aspx");
            // After get mode, the session's token dictionary holds exactly one value.
            string strToken = ((Dictionary<string, string>)d.Items["RequestToken"]).Values.Single();
            TestWeb.Run(new TestPage { strMode = "post" }, d, "t.aspx", "", "_RequestVerificationToken=" + strToken);
            Assert.StartsWith("<", TestWeb.Flush(d));
            TestWeb.Run(new TestPage { strMode = "post" }, d, "t.aspx", "", "_RequestVerificationToken=" + strToken);
            Assert.StartsWith("非法的数据请求！<", TestWeb.Flush(d));
            // an upload's fields or an ignored page in the query skip no check
            TestWeb.Run(new TestPage { strMode = "post" }, d, "t.aspx", "", "Filename=a&Upload=b");
            Assert.StartsWith("非法的数据请求！<", TestWeb.Flush(d));
            using (new TestConfig("IgnorePages", "a.aspx"))
                TestWeb.Run(new TestPage { strMode = "post" }, d, "t.aspx", "x=a.aspx");
            Assert.StartsWith("非法的数据请求！<", TestWeb.Flush(d));

            // the page's script helpers
            using (new TestConfig("SketchScheme", "1"))
            {
                TestPage p = TestWeb.Run(new TestPage { strMode = "jump" }, d, "Main.aspx", "a='");
                NorviviaWebUI.IncludeCss(p, "/conn/cssfile/a.css");
                NorviviaWebUI.RegisterGraphSketch(p);
                p.RegisterPageUrlScript();
                NorviviaWebUI.ShowWaiting(p, p.Form);
                string strHtml = p.Html();
                // The rendered form must carry the core script, the css link, the sketch flag from
                // SketchScheme, the escaped url, the back link, the redirect that alerts and then
                // clicks, and the end-of-wait call.
                foreach (string s in new[] { "<script src=\"/conn/jsfile/pdp.core.js\"", "href=\"/conn/cssfile/a.css\"", "m_GraphConfig.IsNeedViewScheme = true;",
                    "url: 'http://127.0.0.1/Main.aspx?a=\\u0027'", "onclick=\"history.back()\"", "alert(\"已保存\");document.getElementById(\"aJumpTo\").click();", "finishWait();" })
                    Assert.Contains(s, strHtml);
                // The waiting div is written to the response output rather than into the form, so
                // it is checked in the flushed text.
                Assert.Contains("<div id=\"divWaitForBusy\">", TestWeb.Flush(d));
            }
        }
    }
}
