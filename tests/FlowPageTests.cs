/*
 * Tests the workflow page f.aspx, the flow lists and the batch pass against a running site,
 * through two logged-in HTTP sessions: a as admin and b as user2. FlowSite, a class fixture,
 * creates the database and starts the site once, so every test in the class shares one database
 * and items from other tests remain. Assertions therefore key on the item id each test creates, or
 * on counts read back from the database. Browser keeps cookies, the last page's HTML and final
 * path, and resubmits that page's form with chosen fields overridden. Value and Flow read state
 * back through NorviviaGrid and FlowServer inside a DB manager scope.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace Norvivia.Tests
{
    /// <summary>
    /// The site on a fresh database, for the flow page tests
    /// </summary>
    public class FlowSite : IDisposable
    {
        public readonly StartedSite Site;

        /// <summary>
        /// The started site runs on the database TestDb.Create(true) returns, and /Default.aspx is
        /// requested once before any Browser logs in.
        /// </summary>
        public FlowSite()
        {
            TestSite.Init();
            Site = new StartedSite(TestDb.Create(true));
            Site.Send("/Default.aspx", null);
        }

        /// <summary>
        /// Stops the site after the class's last test.
        /// </summary>
        public void Dispose()
        {
            Site.Dispose();
        }
    }

    /// <summary>
    /// f.aspx (FlowItemPage : FlowMaster) over the example flow approve, as the seeded users: admin (user 1,
    /// start node) and user2 (user 2, check node). A browser session: cookies, and a form posted with the
    /// page's inputs as they stand plus the fields its scripts set.
    /// </summary>
    [Collection("Db")]
    public class FlowPageTests : IClassFixture<FlowSite>
    {
        /// <summary>
        /// Each Open replaces Html and Path with the latest response, and Submit posts back to that
        /// Path.
        /// </summary>
        internal class Browser
        {
            /// <summary>
            /// The cookie container carries the login session from one request to the next.
            /// </summary>
            private readonly CookieContainer jar = new CookieContainer();
            private readonly string strUrl;
            public string Html = "", Path = "";

            /// <summary>
            /// Login posts the /Default.aspx form with the password's MD5 as 32 lowercase hex
            /// characters instead of the password itself.
            /// </summary>
            public Browser(StartedSite site, string strUser, string strPwd)
            {
                strUrl = site.Url;
                Open("/Default.aspx");
                string strMd5 = string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(strPwd)).Select(b => b.ToString("x2")));
                Submit("userid=" + strUser, "userpwd=" + strMd5);
            }

            public string Open(string strPath, string strBody = null, string strAjaxMethod = null)
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strUrl + strPath);
                req.CookieContainer = jar;
                // With an AjaxPro method name, the body is a JSON argument array, still sent as a
                // POST.
                if (strAjaxMethod != null) req.Headers["X-AjaxPro-Method"] = strAjaxMethod;
                if (strBody != null)
                {
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded";
                    byte[] arr = Encoding.UTF8.GetBytes(strBody);
                    using (Stream s = req.GetRequestStream()) s.Write(arr, 0, arr.Length);
                }
                HttpWebResponse res;
                // Error statuses throw WebException, and its response is used instead, so an error
                // page's body and URL land in Html and Path like any other.
                try { res = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) { res = (HttpWebResponse)ex.Response; }
                using (res)
                {
                    // ResponseUri is the URL after any redirects were followed, so after a save
                    // Path is the item's page, such as /f.aspx?flowid=approve&itemid=5.
                    Path = res.ResponseUri.PathAndQuery;
                    Html = new StreamReader(res.GetResponseStream()).ReadToEnd();
                }
                return Html;
            }

            // posts the page's inputs (checked ones for radios, not the buttons), then "name=value" over them
            public string Submit(params string[] arrSet)
            {
                // ParseQueryString("") gives an empty collection whose ToString joins url-encoded
                // name=value pairs with '&', the form body that Open posts.
                System.Collections.Specialized.NameValueCollection nv = HttpUtility.ParseQueryString("");
                // Matches each input tag whole, or a textarea whose name is word characters,
                // taking its text up to the next '<' as the value.
                foreach (Match m in Regex.Matches(Html, "<input[^>]*>|<textarea name=\"(\\w+)\"[^>]*>([^<]*)<"))
                {
                    string s = m.Value, strName = Attr(s, "name"), strType = Attr(s, "type");
                    // Textareas go in by their captured name and decoded text. Inputs need a name,
                    // submit buttons are skipped, and radios count only when the tag contains
                    // "checked". A repeated name keeps the last value.
                    if (m.Groups[1].Success)
                        nv[m.Groups[1].Value] = HttpUtility.HtmlDecode(m.Groups[2].Value);
                    else if (strName != "" && strType != "submit" && (strType != "radio" || s.Contains("checked")))
                        nv[strName] = HttpUtility.HtmlDecode(Attr(s, "value"));
                }
                // Overrides are split at their first '=', so "flow_data=" sets an empty value; a
                // name not on the page is added.
                foreach (string s in arrSet)
                    nv[s.Substring(0, s.IndexOf('='))] = s.Substring(s.IndexOf('=') + 1);
                return Open(Path, nv.ToString());
            }

            private static string Attr(string strTag, string strName)
            {
                // The attribute must follow a space and is read up to the first quote of either
                // kind, and a missing attribute gives "". For '<input name="title" value="" />',
                // "name" gives title.
                return Regex.Match(strTag, " " + strName + "=[\"']([^\"']*)").Groups[1].Value;
            }

            public string Item
            {
                // After a save or pass, the redirect puts itemid= in the final URL; "" when it is
                // absent.
                get { return Regex.Match(Path, "itemid=(\\d+)").Groups[1].Value; }
            }

            public string Error
            {
                // Tests read "" here, when no errmsg element or text is present, as success.
                get { return Regex.Match(Html, "id=\"errmsg\"[^>]*>([^<]*)<").Groups[1].Value; }
            }
        }

        /// <summary>
        /// xUnit makes a new instance per test, so both users log in again for each test.
        /// </summary>
        private readonly Browser a, b;

        public FlowPageTests(FlowSite site)
        {
            a = new Browser(site.Site, "admin", "Admin@123");
            b = new Browser(site.Site, "user2", "User2@123");
        }

        // 用户1 新建项目（提交时送到审核）
        private string Create(string strTitle, bool bPass)
        {
            a.Open("/f.aspx?flowid=approve");
            a.Submit("flow_type=" + (bPass ? "3" : "2"), "title=" + strTitle, "content=c", "flow_data=check");
            return a.Item;
        }

        /// <summary>
        /// Each read opens its own DB manager scope; null comes back as "" and numbers as their
        /// text, so a count of 0 gives "0".
        /// </summary>
        private static string Value(string strSql, params object[] args)
        {
            using (NorviviaGrid.CreateDBManager())
                return "" + NorviviaGrid.GetDBAdapter("").GetSingleValue(strSql, args);
        }

        /// <summary>
        /// Runs f on the FlowServer of flow approve inside a DB manager scope that is disposed once
        /// f returns.
        /// </summary>
        private static T Flow<T>(Func<FlowServer.FlowServer, T> f)
        {
            using (NorviviaGrid.CreateDBManager())
                return f(FlowUsing.GetFlowServer("approve"));
        }

        /// <summary>
        /// The nodes the item stays at, comma-joined: "check" while it waits at the check node, and
        /// "" once voided.
        /// </summary>
        private static string Stay(string strItem)
        {
            return Flow(fs => string.Join(",", fs.GetStayNodesForItem(strItem, "approve").ToArray()));
        }

        [Fact]
        public void Show_NewExistingFinishedAndNoFlow()
        {
            // 新项目：开始节点的职责、可编辑的列、保存与提交
            a.Open("/f.aspx?flowid=approve");
            Assert.Contains("<p id=\"nodealert\">填写申请，提交审核。</p>", a.Html);
            Assert.Contains("<input name=\"title\" value=\"\" />", a.Html);
            Assert.Contains("onclick=\"return FlowSubmit(2)\"", a.Html);
            Assert.Contains("name=\"flow_next\" value=\"check\"", a.Html);
            Assert.Contains("src=\"/conn/jsfile/FlowSubmit.js\"", a.Html);
            // 没有创建权的用户
            b.Open("/f.aspx?flowid=approve");
            Assert.DoesNotContain("btnDefault", b.Html);

            string strItem = Create("t1", true);
            b.Open("/f.aspx?flowid=approve&itemid=" + strItem);
            Assert.Contains("审核申请", b.Html);
            Assert.Contains("<p>标题：t1</p>", b.Html);
            // The kick-back button carries the workflow path, flow id, current node and item id.
            Assert.Contains("FlowSubmit(5,['/WorkFlow/','approve','check','" + strItem + "'])", b.Html);
            // Passing to end archives the item, and afterwards no default action button is
            // rendered.
            b.Submit("flow_type=3", "flow_data=end");
            b.Open("/f.aspx?flowid=approve&itemid=" + strItem);
            Assert.Contains("<p id=\"nodealert\">已归档。</p>", b.Html);
            Assert.DoesNotContain("btnDefault", b.Html);

            // Without flowid, the page reports that there is no flow information.
            Assert.Contains("没有流程信息", a.Open("/f.aspx"));
        }

        [Fact]
        public void SaveAndPass_OnlyTheNodeFieldsAndTheNextUserGetsIt()
        {
            // With bPass false the item is only saved and stays at start with admin; each later
            // Submit reposts the item page as it stands with the listed fields changed.
            string strItem = Create("t1", false);
            Assert.Equal("/f.aspx?flowid=approve&itemid=" + strItem, a.Path);
            Assert.Equal("t1|c", Value("SELECT title||'|'||content FROM tbApprove WHERE itemid={0}", strItem));
            a.Submit("flow_type=2", "title=t2");
            Assert.Equal("t2", Value("SELECT title FROM tbApprove WHERE itemid={0}", strItem));
            // The history holds one row for the create and one for the later save.
            Assert.Equal("创建,保存", Value("SELECT group_concat(opt) FROM tbItemHis WHERE itemid={0}", strItem));

            a.Submit("flow_type=3", "title=t3", "flow_data=check");
            Assert.Equal("check", Stay(strItem));
            // GetCurrentItems for node check and user 2 lists the item, so it is now waiting for
            // user2.
            Assert.Contains(strItem, Flow(fs => fs.GetCurrentItems("approve", "check", "2")));
            // 审核节点不能改标题
            b.Open("/f.aspx?flowid=approve&itemid=" + strItem);
            b.Submit("flow_type=3", "title=x", "flow_data=end");
            Assert.Equal("t3", Value("SELECT title FROM tbApprove WHERE itemid={0}", strItem));
            // The pass still goes through: the item is finished while the title keeps t3.
            Assert.True(Flow(fs => fs.IsItemFinish(strItem, "approve")));
        }

        [Fact]
        public void KickBack_ToTheChosenNodeWithTheReason()
        {
            string strItem = Create("t1", true);
            b.Open("/f.aspx?flowid=approve&itemid=" + strItem);
            // flow_type 5 with kicktype 0 sends the item back to the node named in flow_kicknode.
            // The item page then shows the kick-back and its reason in the history, and offers the
            // next-node choice again.
            b.Submit("flow_type=5", "flow_kicktype=0", "flow_kicknode=start", "flow_kickreason=no budget");
            Assert.Equal("start", Stay(strItem));
            a.Open("/f.aspx?flowid=approve&itemid=" + strItem);
            Assert.Contains("<td>打回</td>", a.Html);
            Assert.Contains("<td>no budget</td>", a.Html);
            Assert.Contains("name=\"flow_next\"", a.Html);
        }

        [Fact]
        public void Void_StopsTheItem()
        {
            string strItem = Create("t1", true);
            b.Open("/f.aspx?flowid=approve&itemid=" + strItem);
            // flow_type 6 voids the item with a reason: it is marked invalid, stays at no node,
            // and the page shows no action button.
            b.Submit("flow_type=6", "flow_invalidreason=dup");
            Assert.True(Flow(fs => fs.IsItemInvalid(strItem, "approve")));
            Assert.Equal("", Stay(strItem));
            Assert.DoesNotContain("btnDefault", b.Open("/f.aspx?flowid=approve&itemid=" + strItem));
        }

        [Fact]
        public void Delete_TheItemAndItsRecord()
        {
            string strItem = Create("t1", false);
            // flow_type 4 on a saved item deletes it and redirects to the new-item page; the data
            // row and its history are both removed.
            a.Submit("flow_type=4");
            Assert.Equal("/f.aspx?flowid=approve", a.Path);
            Assert.Equal("0|0", Value("SELECT (SELECT count(*) FROM tbApprove WHERE itemid={0})||'|'||(SELECT count(*) FROM tbItemHis WHERE itemid={0})", strItem));
        }

        [Fact]
        public void GetBack_BeforeTheNextUserActs()
        {
            string strItem = Create("t1", true);
            // Right after passing, the submitter's page offers FlowSubmit(7), and using it before
            // user2 acts returns the item to start and off user2's check list.
            Assert.Contains("FlowSubmit(7)", a.Html);
            a.Submit("flow_type=7");
            Assert.Equal("start", Stay(strItem));
            Assert.Empty(Flow(fs => fs.GetCurrentItems("approve", "check", "2")).Where(s => s == strItem));
        }

        [Fact]
        public void LostRightOrFailedPass_MessageAndNothingChanges()
        {
            string strItem = Create("t1", false);
            string strPage = a.Html;
            a.Submit("flow_type=3", "flow_data=check");
            // 已提交的页面再次提交
            a.Html = strPage;
            a.Submit("flow_type=3", "title=t2", "flow_data=check");
            Assert.Equal("有人已经处理或权限已经改变，您不能从此节点保存或提交！", a.Error);
            Assert.Equal("t1|创建,提交", Value("SELECT title||'|'||(SELECT group_concat(opt) FROM tbItemHis WHERE itemid={0}) FROM tbApprove WHERE itemid={0}", strItem));

            // 提交失败（没有下一节点）：已写的标题回滚
            strItem = Create("t1", false);
            a.Submit("flow_type=3", "title=t2", "flow_data=");
            Assert.Equal("请选择下一节点！", a.Error);
            Assert.Equal("t1", Value("SELECT title FROM tbApprove WHERE itemid={0}", strItem));
        }

        [Fact]
        public void DataManagerBit_SavesAndDeletesWithoutTheItemRight()
        {
            // At the start node user2 has no item right: no action button, and a forced save
            // naming the item and node fails. With FlowDataManageBit_approve set to 9 and group
            // bit 9 granted to user 2, the same user can save and delete.
            string strItem = Create("t1", false);
            b.Open("/f.aspx?flowid=approve&itemid=" + strItem);
            Assert.DoesNotContain("btnDefault", b.Html);
            b.Submit("flow_type=2", "save_itemid=" + strItem, "save_nodeid=check");
            Assert.StartsWith("有人已经处理或权限已经改变", b.Error);
            using (new TestConfig("FlowDataManageBit_approve", "9"))
            {
                Value("INSERT INTO tbUserGroupBit (usernum,bitValue,programNum) VALUES (2,9,0)");
                b.Open("/f.aspx?flowid=approve&itemid=" + strItem);
                b.Submit("flow_type=2");
                Assert.Equal("", b.Error);
                Assert.Equal("/f.aspx?flowid=approve&itemid=" + strItem, b.Path);
                b.Submit("flow_type=4");
                Assert.Equal("0", Value("SELECT count(*) FROM tbApprove WHERE itemid={0}", strItem));
                // A nodeid ending in an apostrophe is written back into a single-quoted attribute
                // with the apostrophe as &#39;.
                Assert.Contains("value='check&#39;'>", b.Open("/f.aspx?flowid=approve&itemid=" + strItem + "&nodeid=check'"));
            }
        }

        [Fact]
        public void FlowLists_MenuEntriesOpenTheFlowListAtTheirStateFilter()
        {
            // 菜单的节点项、处理项、查找项（状态项 state，参数 check）：转到流程列表，预选状态过滤；行由页面脚本的 Ajax 调用取
            string strItem = Create("列表", true);
            foreach (string[] s in new[] { new[] { "/fil.aspx?flowid=approve&nodeid=check", "mynode" },
                new[] { "/p.aspx?f=flowlist&flowid=approve", "my" }, new[] { "/fis.aspx?flowid=approve&sx=state&slx=check&slc=check", "state" } })
            {
                // The "my" entry passes an empty arg, while the node and state entries pass check.
                // For example, "/p.aspx?f=flowlist&flowid=approve" must land on
                // "/ListShow.aspx?x=approvelist&flowid=approve&state=my&arg=".
                string strArg = s[1] == "my" ? "" : "check";
                b.Open(s[0]);
                Assert.Equal("/ListShow.aspx?x=approvelist&flowid=approve&state=" + s[1] + "&arg=" + strArg, b.Path);
                Assert.Contains("el('state').value = '" + s[1] + "';", b.Html);
                string strState = "[{\"type\":\"flowid\",\"arg\":\"approve\"},{\"type\":\"" + s[1] + "\",\"arg\":\"" + strArg + "\"}]";
                // The rows come from the AjaxPro call GetAllListObject on list approvelist with
                // the flow id and state filter; the item's row links to its f.aspx page in
                // OperatingCol1.
                Assert.Contains("\"OperatingCol1\":\"处理,f.aspx?flowid=approve&itemid=" + strItem + ",\"",
                    b.Open("/ajaxpro/ListShowPage,Norvivia.ashx", "[\"approvelist\",[],[]," + strState + ",\"\",\"\",\"true\"]", "GetAllListObject"));
            }
        }

        [Fact]
        public void Archived_CountedAndListedAtTheEndNode()
        {
            string strItem = Create("归档", true);
            b.Open("/f.aspx?flowid=approve&itemid=" + strItem);
            b.Submit("flow_type=3", "flow_data=end");
            // The expected count is read from the database as distinct items with a flowstate 3
            // history row, because other tests in the class may have archived items too.
            string strCount = Value("SELECT count(DISTINCT itemid) FROM tbItemHis WHERE flowstate=3");
            Assert.Contains("addMenuItem('归档(" + strCount + ")'", b.Open("/Main.aspx?m=5"));
            string strState = "[{\"type\":\"flowid\",\"arg\":\"approve\"},{\"type\":\"mynode\",\"arg\":\"end\"}]";
            Assert.Contains("f.aspx?flowid=approve&itemid=" + strItem + ",\"",
                b.Open("/ajaxpro/ListShowPage,Norvivia.ashx", "[\"approvelist\",[],[]," + strState + ",\"\",\"\",\"true\"]", "GetAllListObject"));
        }

        [Fact]
        public void BatchPass_ItemsAtANodeByOneAjaxCall()
        {
            string strItem1 = Create("b1", false), strItem2 = Create("b2", false);
            string strBody = "[\"approve\",\"start\",[\"" + strItem1 + "\",\"" + strItem2 + "\"],\"check\"]";
            // ItemsBatchPass moves both items from start to check in one call and answers true.
            // Repeating the call finds them no longer at start and returns the refusal message.
            Assert.Equal("true", a.Open("/ajaxpro/FlowUsing,Norvivia.ashx", strBody, "ItemsBatchPass"));
            Assert.Equal("check,check", Stay(strItem1) + "," + Stay(strItem2));
            Assert.Equal("有人已经处理或权限已经改变，您不能从此节点提交！", a.Open("/ajaxpro/FlowUsing,Norvivia.ashx", strBody, "ItemsBatchPass"));
        }

        [Fact]
        public void Master_NodeAlertAndFlagsFromTheNodeFields()
        {
            using (new TestConfig("WorkFlowPath", "/"))
            {
                // 开始节点的新项目：节点的标志（Opinion,Export,SeeAccess）；没有权限的用户：只有默认的 SeeHis
                Assert.Contains("<p id=\"flags\">开始|True|False|True|False|False|True</p>", a.Open("/FlowFlags.aspx?flowid=flags"));
                Assert.Contains("<p id=\"flags\">|False|False|False|False|True|False</p>", b.Open("/FlowFlags.aspx?flowid=flags"));
            }
        }
    }
}
