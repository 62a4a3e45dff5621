/*
 * Tests for the list and report engine, run over one seeded "approve" flow. CreateItems drives
 * FlowServer to leave four items in known states. Then the "approvelist" list is queried through
 * ListShowHelper.GetAllListObject with condition, state, extra-SQL and ordering arrays built by
 * the small helpers, and the results are checked. Reports are loaded and exported through
 * FreeReportUsing, and the exported .xls is read back with NPOI. Each test recreates the database
 * and opens a manager. It then calls NewRequest before any engine call, because that sets
 * HttpContext.Current, the session's "usernum" and the shared strXmlDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using AjaxPro;
using DBAdapte;
using FlowServer;
using FreeReportEx;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace Norvivia.Tests
{
    /// <summary>
    /// The report engine through FreeReportUsing and ListShowHelper, over conn/xmlfile and items of the example flow approve
    /// </summary>
    [Collection("Db")]
    public class ReportTests
    {
        /// <summary>
        /// Absolute path of conn/xmlfile/ under the test base directory. It is assigned only inside
        /// NewRequest, so a test must call NewRequest before reading it.
        /// </summary>
        private static string strXmlDir;

        /// <summary>
        /// Builds a fake ListShow.aspx request with an in-process, writable session, stores the
        /// user number under "usernum", and installs it as HttpContext.Current so engine code
        /// reading the current context sees that user.
        /// </summary>
        private static HttpContext NewRequest(int nUser)
        {
            TestSite.Init();
            strXmlDir = AppDomain.CurrentDomain.BaseDirectory + "conn/xmlfile/";
            // The short SimpleWorkerRequest constructor takes the application's physical and
            // virtual path from these AppDomain values, so they must be set before the request is
            // created.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext ctx = new HttpContext(new SimpleWorkerRequest("ListShow.aspx", "", new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 10, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            ctx.Session["usernum"] = nUser;
            HttpContext.Current = ctx;
            return ctx;
        }

        /// <summary>
        /// Every flow action in these tests targets the "approve" flow from the loopback address;
        /// only the acting user, the item and the node vary.
        /// </summary>
        private static FlowDealInfo Info(string strUser, string strItem, string strNode)
        {
            return new FlowDealInfo(strUser, strItem, "approve", strNode, "127.0.0.1");
        }

        // 1 归档，2 作废，3 在审核，4 在申请（用户二建，时间 2020 年）
        private static void CreateItems()
        {
            FlowServer.FlowServer fs = FlowUsing.GetFlowServer("approve");
            foreach (string s in new[] { "1", "2", "3", "4" })
            {
                // Item 4 is created by user "2" and the other three by user "1". Items 1–3 are
                // then passed from start to check, while item 4 stays at start.
                fs.ItemCreate(Info(s == "4" ? "2" : "1", s, "start"));
                if (s != "4") fs.ItemPassNext(Info("1", s, "start"), "check");
            }
            // User 2 acts on both remaining transitions, so the later "deal" state filters for
            // user 2 find items 1 and 2.
            fs.ItemPassNext(Info("2", "1", "check"), "end");
            fs.ItemInvalid(Info("2", "2", "check"), "重复");
            // Item 4's history is backdated to 2020 while the others keep the time they were
            // created. The date-range and time-order assertions depend on this split.
            fs.GetChartDB().ExecuteCommand("UPDATE tbItemHis SET opttime='2020-01-01 10:00:00' WHERE itemid='4'");
        }

        private static JavaScriptArray Arr(params object[] arr)
        {
            JavaScriptArray a = new JavaScriptArray();
            a.AddRange(arr);
            return a;
        }

        private static JavaScriptObject Obj(string k0, object v0, string k1, object v1)
        {
            JavaScriptObject o = new JavaScriptObject();
            o[k0] = v0;
            o[k1] = v1;
            return o;
        }

        /// <summary>
        /// Produces the one-condition shape [{id, value:[…]}]; several values become one array,
        /// e.g. a start and an end date.
        /// </summary>
        private static JavaScriptArray Cond(string strId, params string[] arrValue)
        {
            return Arr(Obj("id", strId, "value", Arr(arrValue)));
        }

        /// <summary>
        /// The flowid entry always comes first and names the single flow, which is what turns the
        /// result into a flow list carrying itemstate and OperatingCol1.
        /// </summary>
        private static JavaScriptArray State(string strType, string strArg)
        {
            return Arr(Obj("type", "flowid", "arg", "approve"), Obj("type", strType, "arg", strArg));
        }

        /// <summary>
        /// The page array is passed through unchanged; the ordering tests put an "order" condition
        /// in it and pass "true" as the last argument.
        /// </summary>
        private static List<SolteTec.MyAjaxObject> Rows(JavaScriptArray arrCond, JavaScriptArray arrState, string strExtra = "", JavaScriptArray arrPage = null, string strUserHtml = "false")
        {
            return ListShowHelper.GetAllListObject("approvelist", arrCond, arrPage, arrState, strExtra, "", strUserHtml);
        }

        // 行的项目号，按出现次序
        private static string Ids(List<SolteTec.MyAjaxObject> lst)
        {
            return string.Join(",", lst.Select(o => o["id"]));
        }

        /// <summary>
        /// Sorts the ids ordinally so the assertion ignores the list's own ordering, e.g. the union
        /// row sorts after the digits as "1,2,3,4,x".
        /// </summary>
        private static string Sorted(JavaScriptArray arrCond, JavaScriptArray arrState, string strExtra = "")
        {
            return string.Join(",", Rows(arrCond, arrState, strExtra).Select(o => o["id"]).OrderBy(s => s));
        }

        [Fact]
        public void ConditionList_FiltersByConditionsExtraSqlOrderAndFlowState()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                // The session user is 2, which the "my" and "deal" state filters below compare
                // against.
                NewRequest(2);
                CreateItems();

                // With no conditions and no state, all four items come back in id order. lst[3] is
                // item 4 with its backdated time, and there is no itemstate column because no flow
                // was named.
                List<SolteTec.MyAjaxObject> lst = Rows(null, null);
                Assert.Equal("1,2,3,4", Ids(lst));
                Assert.Equal("管理员", lst[0]["creator"]);
                Assert.Equal("2020-01-01 10:00:00", lst[3]["time"]);
                Assert.False(lst[0].ContainsKey("itemstate"));

                // 搜索：每个词 LIKE，列间 OR；列表 IN；日期区间；空值与 -2 不算条件
                Assert.Equal("4", Sorted(Cond("who", HttpUtility.UrlEncode("用户 二")), null));
                // Searching "who" also matches the user id, so "user2" finds the item created by
                // that user.
                Assert.Equal("4", Sorted(Cond("who", "user2"), null));
                // Each creator name contains only one of the two words, so the expected result is
                // empty.
                Assert.Equal("", Sorted(Cond("who", "用户 管理"), null));
                Assert.Equal("4", Sorted(Cond("user", "2"), null));
                Assert.Equal("1,2,3", Sorted(Cond("time", "2021-01-01", ""), null));
                Assert.Equal("4", Sorted(Cond("time", "", "2020-12-31"), null));
                Assert.Equal("1,2,3,4", Sorted(Cond("who", "-2"), null));
                // The list value "2,x'" still yields item 4 alone; the extra token matches
                // nothing.
                Assert.Equal("4", Sorted(Cond("user", "2,x'"), null));
                Assert.Equal("", Sorted(Cond("customSql", "NULL"), null));
                Assert.ThrowsAny<Exception>(() => Rows(Cond("customSql", "h.itemid <> '1'"), null));

                // 附加 SQL：一般的 AND (…)，含 order/union 的原样接上
                Assert.Equal("1,2", Sorted(null, null, "h.itemid IN ('1','2')"));
                Assert.Equal("4,3,2,1", Ids(Rows(null, null, " ORDER BY h.itemid DESC")));
                // The union's three literals line up with the list's id, time and creator columns,
                // so the extra row surfaces with id "x".
                Assert.Equal("1,2,3,4,x", Sorted(null, null, " UNION SELECT 'x', '2020-01-01 00:00:00', 'u'"));

                // 用户排序：字段 id 换成列
                Assert.Equal("4,3,2,1", Ids(Rows(null, null, "", Cond("order", "id desc"), "true")));
                // Ordering by the "time" field puts the 2020 item first, then items 1–3.
                Assert.Equal("4,1,2,3", Ids(Rows(null, null, "", Cond("order", "time"), "true")));
                // "itemid" is not one of the list's field ids, so the ordering is rejected.
                Assert.ThrowsAny<Exception>(() => Rows(null, null, "", Cond("order", "itemid"), "true"));

                // 流程状态：单个流程时为流程列表（itemstate、OperatingCol1）
                lst = Rows(null, State("state", "check"));
                // Item 1 is archived and item 2 invalidated, so item 3 is the only item still at
                // the check node.
                Assert.Equal("3", Ids(lst));
                Assert.Equal("审核", lst[0]["itemstate"]);
                // The operation column holds label, link and a trailing empty part, separated by
                // commas.
                Assert.Equal("处理,f.aspx?flowid=approve&itemid=3,", lst[0]["OperatingCol1"]);
                // For session user 2, "my" with an empty argument gives item 3, which waits at
                // check. With "1" it gives item 4, which that user created and which is still at
                // start.
                Assert.Equal("3", Sorted(null, State("my", "")));
                Assert.Equal("4", Sorted(null, State("my", "1")));
                Assert.Equal("3", Sorted(null, State("mynode", "check")));
                Assert.Equal("", Sorted(null, State("mynode", "start")));
                lst = Rows(null, State("end", ""));
                Assert.Equal("1", Ids(lst));
                Assert.Equal("已归档", lst[0]["itemstate"]);
                Assert.Equal("已作废", Rows(null, State("Invalid", ""))[0]["itemstate"]);
                // Item 2 was invalidated at run time, so a date window in 2000 excludes it.
                Assert.Equal("", Sorted(null, State("Invalid", "2000-01-01,2000-12-31")));
                // User 2 passed item 1 and invalidated item 2. Adding "作废" to the argument narrows
                // the result to the invalidated item.
                Assert.Equal("1,2", Sorted(null, State("deal", "1")));
                Assert.Equal("2", Sorted(null, State("deal", "1,作废")));
                // The condition selects the admin-created items 1–3 and the state selects items at
                // check or start (3 and 4); only item 3 satisfies both.
                Assert.Equal("3", Sorted(Cond("who", "管理"), State("state", "check,start")));

                // 状态过滤没有项目时没有行
                Assert.Empty(Rows(null, State("state", "nosuchnode")));
            }
        }

        /// <summary>
        /// string.Format fills {0} with an encrypted password and turns {{n}} and {{0}} into the
        /// literal {n} and {0}. &amp;lt; is the XML escape of &lt;. Field "limit" reads condition n
        /// itself, and "flow" names a source the report does not define.
        /// </summary>
        private const string strTestReport = @"<report>
  <source name=""main"">SELECT userid, '{0}' AS pwd FROM dbUser WHERE usernum &lt;= {{n}} ORDER BY usernum</source>
  <source name=""two"" orderby=""v desc"">SELECT 1 AS v UNION SELECT 2</source>
  <condition name=""n"">1</condition>
  <field id=""uid"" source=""main"" column=""userid"" />
  <field id=""pwd"" source=""main"" desc=""口令_加密"" />
  <field id=""v"" source=""two"" filter=""[{{0}}]"" />
  <field id=""limit"" source=""n"" column=""0"" />
  <field id=""flow"" source=""flow"" />
</report>";

        [Fact]
        public void LoadReport_JoinsFilesGroupsFieldsBySourceAndDecrypts()
        {
            TestDb.Create();
            using (DBAdapterManager m = NorviviaGrid.CreateDBManager())
            {
                HttpContext ctx = NewRequest(1);
                // The encrypted value is embedded in the SQL text, so the "pwd" field only reads
                // back as "密" if the engine decrypts fields marked as encrypted.
                File.WriteAllText(strXmlDir + "t_rep.xml", string.Format(strTestReport, SolteTec.Encryption.Encrypt("密")));
                IFRDoc docDone = null;
                // "base" and "t_rep" are report file names under conn/xmlfile. The first callback
                // raises condition n to 2, so "main" returns both users. The second captures the
                // finished document so the test can confirm it ran.
                FreeReportBuilderEx fb = FreeReportUsing.LoadPageReport(ctx.Server, m,
                    (doc, fb0) => ((FRCondition)doc.GetObject("condition", "n")).SetConditionContent(2),
                    (m0, doc, fb0) => docDone = doc, "base", "t_rep");
                Dictionary<string, object> dic = fb.GetAllFieldValues().ToDictionary(kv => kv.Key, kv => kv.Value);
                Assert.Equal(new List<string> { "admin", "user2" }, dic["uid"]);
                Assert.Equal(new List<string> { "\"密\"", "\"密\"" }, dic["pwd"]);
                // Source "two" is ordered "v desc", so 2 comes before 1, and the field's filter
                // wraps each value as "[2]" and "[1]".
                Assert.Equal(new List<string> { "[2]", "[1]" }, dic["v"]);
                Assert.Equal(2, dic["limit"]);
                Assert.False(dic.ContainsKey("flow"));
                Assert.NotNull(docDone);

                Exception ex = Assert.ThrowsAny<Exception>(() => FreeReportUsing.LoadPageReport(ctx.Server, m, null, null, "base", "nosuch"));
                // The error message embeds the mapped physical path of the missing file.
                Assert.Equal("文件" + ctx.Server.MapPath("~/conn/xmlfile/nosuch.xml") + "不存在或者格式不正确！", ex.Message);

                // 条件初始化在前，输入初始化在后
                FreeReportUsing.InitReportFunc fSet2 = (doc, fb0) => ((FRCondition)doc.GetObject("condition", "n")).SetConditionContent(2);
                FreeReportUsing.InitReportFunc fSet1 = (doc, fb0) => ((FRCondition)doc.GetObject("condition", "n")).SetConditionContent(1);
                // fSet2 sets n to 2 and fSet1 later sets it back to 1. Only "admin" returns, which
                // shows the second list ran last.
                fb = FreeReportUsing.LoadReport(new FRHelper(), m, new List<FreeReportUsing.InitReportFunc> { fSet2 }, new List<FreeReportUsing.InitReportFunc> { fSet1 }, null, strXmlDir + "t_rep.xml");
                Assert.Equal(new List<string> { "admin" }, fb.GetContent("uid"));

                // 旧接口：同一引擎，不解密
                fb = OldFreeReportUsing.LoadReport(m.GetDBAdapter(""), null, null, strXmlDir + "base.xml", strXmlDir + "t_rep.xml");
                Assert.Equal(new List<string> { "admin" }, fb.GetContent("uid"));
                Assert.NotEqual("\"密\"", fb.GetContent("pwd")[0]);
            }
        }

        [Fact]
        public void ExportExcel_FillsTheShippedTemplate()
        {
            TestDb.Create();
            string strOut = Path.GetTempFileName();
            using (DBAdapterManager m = NorviviaGrid.CreateDBManager())
            {
                HttpContext ctx = NewRequest(1);
                CreateItems();
                // The shipped approvelist.xls is used as the template and the result is written to
                // a temp file; both callbacks are null.
                FreeReportUsing.ExportExcel(ctx.Server, m, strXmlDir + "approvelist.xls", strOut, null, null, "base", "approvelist");
            }
            HSSFWorkbook wb;
            using (FileStream fs = File.OpenRead(strOut))
            {
                wb = new HSSFWorkbook(fs);
            }
            ISheet sheet = wb.GetSheetAt(0);
            // Row 1 holds the column headers, and data starts at row 2: items 1 to 4 fill rows
            // 2–5, so row 6 must not exist.
            Assert.Equal("申请人", sheet.GetRow(1).GetCell(1).StringCellValue);
            Assert.Equal("1", sheet.GetRow(2).GetCell(0).StringCellValue);
            Assert.Equal("管理员", sheet.GetRow(2).GetCell(1).StringCellValue);
            Assert.Equal("4", sheet.GetRow(5).GetCell(0).StringCellValue);
            Assert.Equal("2020-01-01 10:00:00", sheet.GetRow(5).GetCell(2).StringCellValue);
            Assert.Null(sheet.GetRow(6));
        }

        [Fact]
        public void ExportExcel_NullCellIsEmpty()
        {
            TestDb.Create();
            string strOut = Path.GetTempFileName();
            using (DBAdapterManager m = NorviviaGrid.CreateDBManager())
            {
                HttpContext ctx = NewRequest(1);
                CreateItems();
                // User 2 created item 4, so its creator cell (row 5, column 1) is the one expected
                // to come out as an empty string.
                m.GetDBAdapter("").ExecuteCommand("UPDATE dbUser SET username=NULL WHERE usernum=2");
                FreeReportUsing.ExportExcel(ctx.Server, m, strXmlDir + "approvelist.xls", strOut, null, null, "base", "approvelist");
            }
            using (FileStream fs = File.OpenRead(strOut))
            {
                Assert.Equal("", new HSSFWorkbook(fs).GetSheetAt(0).GetRow(5).GetCell(1).StringCellValue);
            }
        }
    }
}
