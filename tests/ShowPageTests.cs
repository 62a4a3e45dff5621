/*
 * ShowPage paging and script registration are tested through NumberPage, whose list is the
 * integers 0..nCount-1. Each record is shown as a one-element array, and a locate argument matches
 * by equality. GetList results are serialized with Json.NET: success is [true,[count, pages, page,
 * rows]] and a CanSeeExcept gives [false, message]. WritePage inserts inside the current manager's
 * transaction, and AjaxWriteTests reopens the database to see which inserts were kept.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using AjaxPro;
using DBAdapte;
using Newtonsoft.Json;
using SolteTec;
using Xunit;

namespace Norvivia.Tests
{
    public class NumberPage : ShowPage
    {
        /// <summary>
        /// Number of records the list holds; with 0 the list is empty.
        /// </summary>
        public int nCount;

        protected override ICollection GetAllList(JavaScriptArray arrArgs)
        {
            ArrayList lst = new ArrayList();
            for (int i = 0; i < nCount; i++) lst.Add(i);
            return lst;
        }

        protected override object GetSingleItem(JavaScriptArray arrArgs) { return null; }

        protected override JavaScriptArray GetShowContent(object o) { return new JavaScriptArray { o }; }

        /// <summary>
        /// Locate compares the record with the argument by value, so locating 15 finds the record
        /// 15.
        /// </summary>
        protected override bool IsMeet(object oRecord, object oArg) { return oRecord.Equals(oArg); }
    }

    public class ShowPageTests
    {
        private static string List(int nCount, int nItems, int nIndex, object oLocate)
        {
            return JsonConvert.SerializeObject(new NumberPage { nCount = nCount }.GetList(new JavaScriptArray(), nItems, nIndex, oLocate));
        }

        [Fact]
        public void GetList_ReturnsThePageInTheEnvelope()
        {
            // 23 records at 10 per page make 3 pages; page 3 holds records 20–22.
            Assert.Equal("[true,[23,3,3,[[20],[21],[22]]]]", List(23, 10, 3, null));
        }

        [Fact]
        public void AjaxGetList_PagingRules()
        {
            // An empty list reports zero count, zero pages and page 0, with "" in place of rows.
            Assert.Equal("[true,[0,0,0,\"\"]]", List(0, 10, 1, null));
            // a page size of 0 or less: one page
            Assert.Equal("[true,[3,1,1,[[0],[1],[2]]]]", List(3, 0, 1, null));
            Assert.Equal("[true,[3,1,1,[[0],[1],[2]]]]", List(3, -1, 1, null));
            // out of range: the last page
            Assert.Equal("[true,[23,3,3,[[20],[21],[22]]]]", List(23, 10, 9, null));
            Assert.Equal("[true,[23,3,3,[[20],[21],[22]]]]", List(23, 10, 0, null));
            // locate: the page of the first matching record
            Assert.StartsWith("[true,[23,3,2,[[10],", List(23, 10, 1, 15));

            JavaScriptArray arr = ShowPage.AjaxGetList(new JavaScriptArray(), 10, 1, null,
                a => { throw new CanSeeExcept("没有数据"); }, o => null, (o, a) => false);
            // The thrown CanSeeExcept's message becomes the second element of a false envelope.
            Assert.Equal("[false,\"没有数据\"]", JsonConvert.SerializeObject(arr));
        }

        [Fact]
        public void RegisterClientScript_EmitsUpdateListOncePerPagerMode()
        {
            // Each case gives the pager mode, the page-number element id, the edit object name and
            // a fragment expected in the output.
            string[][] arrCases =
            {
                new[] { "0", "pageNo", "", "SP_UpdateList(tbl,1,3,arrData[3]);pageNo.innerHTML = SP_GetPageNoHTML(" },
                new[] { "1", "pageNo", "edit", "edit.UpdateList(1,arrData[3], nIndex);pageNo.innerHTML = SP_PageIndexsHTML(arrData[1], arrData[2] - 1,5," },
                new[] { "1", "", "edit", "edit.addPageNoRow(arrData[1],arrData[2] - 1,\"updateList_L\",\"edit.addNewRow()\");" },
                new[] { "2", "", "edit", "\"updateList_L\",);" }
            };
            foreach (string[] c in arrCases)
            {
                // Static ids keep the emitted element and variable names exactly as passed.
                NumberPage p = new NumberPage { ClientIDMode = ClientIDMode.Static };
                HtmlForm f = new HtmlForm { ID = "f" };
                p.Controls.Add(f);
                // A context whose Handler is the page lets script registration reach that page
                // during the call.
                HttpContext.Current = new HttpContext(new HttpRequest("x.aspx", "http://127.0.0.1/x.aspx", ""), new HttpResponse(TextWriter.Null)) { Handler = p };
                try
                {
                    p.RegisterClientScript(p, "L", "tbl", c[1], 1, 3, 3, c[2], int.Parse(c[0]));
                    // The second, identical registration checks that the script blocks and the
                    // AjaxPro proxy reference are emitted only once.
                    p.RegisterClientScript(p, "L", "tbl", c[1], 1, 3, 3, c[2], int.Parse(c[0]));
                    StringWriter sw = new StringWriter();
                    f.RenderControl(new HtmlTextWriter(sw));
                    string strHtml = sw.ToString();
                    Assert.Equal(1, Regex.Matches(strHtml, "function updateList_L").Count);
                    Assert.Equal(1, Regex.Matches(strHtml, "function GetBkData").Count);
                    Assert.Equal(1, Regex.Matches(strHtml, "src=\"/ajaxpro/Norvivia.Tests.NumberPage,Norvivia.Tests.ashx\"").Count);
                    Assert.Contains("GetBkData(Norvivia.Tests.NumberPage.GetList(arrArgs_L,nItemsPP_L,nIndex))", strHtml);
                    Assert.Contains(c[3], strHtml);
                }
                finally
                {
                    // Clears the shared current context so a later case or test does not see this
                    // page.
                    HttpContext.Current = null;
                }
            }
        }
    }
}

namespace Norvivia.Tests
{
    public class WritePage : NumberPage
    {
        // 在当前管理器的事务里写一行，值为负时随后出错
        protected override object DoInsertItem(JavaScriptArray arrData)
        {
            DBAdapter db = NorviviaGrid.GetDBAdapter("");
            db.BeginTransaction();
            // The insert runs before the value check, so a negative value has already written its
            // row when the exception is thrown.
            db.ExecuteCommand("INSERT INTO dbDept (pDeptIdx) VALUES ({0})", arrData[0]);
            if ((int)arrData[0] < 0) throw new CanSeeExcept("不能保存");
            return arrData[0];
        }
    }

    [Collection("Db")]
    public class AjaxWriteTests
    {
        [Fact]
        public void InsertItem_CommitsOnSuccessAndRollsBackOnError()
        {
            TestDb.Create();
            using (DBAdapterManager m = NorviviaGrid.CreateDBManager())
            {
                WritePage p = new WritePage();
                Assert.Equal("[true,7]", JsonConvert.SerializeObject(p.InsertItem(new JavaScriptArray { 7 })));
                // The failing call returns the message in a false envelope instead of throwing.
                Assert.Equal("[false,\"不能保存\"]", JsonConvert.SerializeObject(p.InsertItem(new JavaScriptArray { -1 })));
                m.CommitTransaction(); // 请求结束
            }
            using (NorviviaGrid.CreateDBManager())
            {
                // Only 7 remains after reopening: the successful insert was committed and the
                // failed one's row was discarded.
                Assert.Equal("7", NorviviaGrid.GetDBAdapter("").GetSingleValue("SELECT group_concat(pDeptIdx) FROM dbDept").ToString());
            }
        }
    }
}
