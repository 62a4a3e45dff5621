/*
 * Exercises the two edit-page classes the way their Ajax handler invokes them. Call looks up a
 * public method by name, fills any arguments the test leaves off with defaults, invokes it on a
 * new instance and serializes the result with Json.NET, so expectations read as JSON such as
 * [true,"5"]. Seed rebuilds the database, sets up a request whose query holds pmoduleid=1 and
 * inserts four module rows. Order prints every row as name plus order index, sorted by parent and
 * then by index, so one string shows the ordering within each parent. The first argument names a
 * grid template, and arrParent passes the parent condition.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using AjaxPro;
using Newtonsoft.Json;
using Xunit;

namespace Norvivia.Tests
{
    /// <summary>
    /// ListEditPage and FullEditPage as the Ajax handler calls them (a new page object per call, missing
    /// trailing arguments as defaults) over the site's module templates and a fresh database.
    /// </summary>
    [Collection("Db")]
    public class ListPageTests
    {
        private static void NewRequest()
        {
            // The three-argument SimpleWorkerRequest takes its physical and virtual application
            // paths from the AppDomain, so both are set before it is built.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // The query pmoduleid=1 is what the pages' request init reads; Insert takes the new
            // row's parent from it.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("x.aspx", "pmoduleid=1", new StringWriter()));
        }

        /// <summary>
        /// GetMethod by name alone requires the method not to be overloaded. Arguments fill the
        /// parameters in order, and every parameter past them gets a default.
        /// </summary>
        private static string Call(Type t, string strMethod, params object[] args)
        {
            MethodInfo mi = t.GetMethod(strMethod);
            ParameterInfo[] ps = mi.GetParameters();
            object[] arr = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                arr[i] = i < args.Length ? args[i] : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
            // A new page object for each call, so nothing but the database carries over between
            // calls.
            return JsonConvert.SerializeObject(mi.Invoke(Activator.CreateInstance(t), arr));
        }

        /// <summary>
        /// Builds an AjaxPro array from the given items, the form in which the client sends lists.
        /// </summary>
        private static JavaScriptArray A(params object[] items)
        {
            JavaScriptArray a = new JavaScriptArray();
            a.AddRange(items);
            return a;
        }

        private static JavaScriptObject O(params string[] kv)
        {
            JavaScriptObject o = new JavaScriptObject();
            // kv alternates keys and values: O("id","pmoduleid","value","1") gives
            // {id:"pmoduleid", value:"1"}. An odd count throws on the missing value.
            for (int i = 0; i < kv.Length; i += 2) o[kv[i]] = kv[i + 1];
            return o;
        }

        /// <summary>
        /// The parent condition passed with most calls: rows whose pmoduleid is 1.
        /// </summary>
        private static readonly JavaScriptArray arrParent = A(O("id", "pmoduleid", "value", "1"));

        /// <summary>
        /// A1 B2 C3 under module 1 (ids 1-3), X1 under module 2 (id 4)
        /// </summary>
        private static void Seed()
        {
            TestDb.Create();
            NewRequest();
            // In the fresh table, ids 1 to 4 follow insertion order, and the tests refer to rows
            // by these ids.
            NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO tbModuleInfo (modulename,moduletype,pmoduleid,moduleidx) VALUES ('A',1,1,1),('B',2,1,2),('C',3,1,3),('X',2,2,1)");
        }

        private static string Order()
        {
            // Joins each row's name and moduleidx, parent by parent in index order. The seed reads
            // "A1 B2 C3 X1", where X's 1 is its index under parent 2.
            return NorviviaGrid.GetDBAdapter("").GetSingleValue("SELECT group_concat(modulename||moduleidx,' ') FROM (SELECT * FROM tbModuleInfo ORDER BY pmoduleid,moduleidx)").ToString();
        }

        [Theory]
        [InlineData(typeof(ListEditPage))]
        [InlineData(typeof(FullEditPage))]
        public void InsertInsertToUpdate_KeepTheOrderColumn(Type t)
        {
            Seed();
            // a new row: the parent from the request init, the next order number
            Assert.Equal("[true,\"5\"]", Call(t, "Insert", "modulegrid", arrParent, A("D", "2", "p")));
            Assert.Equal("A1 B2 C3 D4 X1", Order());
            // The values array holds no parent, so pmoduleid 1 comes from the request-init
            // condition.
            Assert.Equal("1|p", NorviviaGrid.GetDBAdapter("").GetSingleValue("SELECT pmoduleid||'|'||modulepriv FROM tbModuleInfo WHERE moduleid=5").ToString());
            // before B, after C
            Assert.Equal("[true,\"6\"]", Call(t, "InsertTo", "modulegrid", arrParent, A("E", "2", ""), 2, true));
            // F goes after C (index 4 by now) and takes 5, pushing D from 4 to 6; X under parent 2
            // is untouched.
            Assert.Equal("[true,\"7\"]", Call(t, "InsertTo", "modulegrid", arrParent, A("F", "2", ""), 3, false));
            Assert.Equal("A1 E2 B3 C4 F5 D6 X1", Order());
            // Update rewrites the name, type and priv of row 6 but leaves its order index at 2.
            Assert.Equal("[true,true]", Call(t, "Update", "modulegrid", arrParent, 6, A("E2", "1", "q")));
            Assert.Equal("E2|1|q|2", NorviviaGrid.GetDBAdapter("").GetSingleValue("SELECT modulename||'|'||moduletype||'|'||modulepriv||'|'||moduleidx FROM tbModuleInfo WHERE moduleid=6").ToString());
        }

        [Theory]
        [InlineData(typeof(ListEditPage))]
        [InlineData(typeof(FullEditPage))]
        public void MoveSetIndexDelete_ShiftTheOrderWithinTheParent(Type t)
        {
            Seed();
            // true moves row 3 (C) one place up, swapping indexes with B.
            Call(t, "Move", "modulegrid", arrParent, 3, true);
            Assert.Equal("A1 C2 B3 X1", Order());
            Call(t, "Move", "modulegrid", arrParent, 1, true);   // the first row stays
            Call(t, "Move", "modulegrid", arrParent, 2, false);  // the last row stays
            Assert.Equal("A1 C2 B3 X1", Order());
            // false moves row 1 (A) one place down, past C.
            Call(t, "Move", "modulegrid", arrParent, 1, false);
            Assert.Equal("C1 A2 B3 X1", Order());
            // Row 2 (B) is placed before row 3 (C, index 1): B takes index 1 and the rows it
            // passes shift down, giving B1 C2 A3.
            Assert.Equal("[true,true]", Call(t, "SetIndex", "modulegrid", arrParent, 2, 3, true));
            Assert.Equal("B1 C2 A3 X1", Order());
            // false places row 1 (A) after row 2 (B): A goes from 3 to 2 and C from 2 to 3.
            Call(t, "SetIndex", "modulegrid", arrParent, 1, 2, false);
            Assert.Equal("B1 A2 C3 X1", Order());
            // later rows move up
            Assert.Equal("[true,true]", Call(t, "Delete", "modulegrid", arrParent, 1, null));
            Assert.Equal("B1 C2 X1", Order());
        }

        [Theory]
        [InlineData(typeof(ListEditPage))]
        [InlineData(typeof(FullEditPage))]
        public void BatchMoveAndBatchDelete(Type t)
        {
            Seed();
            // Rows 2 and 3 move up together, so A drops from 1 to 3.
            Assert.Equal("[true,true]", Call(t, "BatchMove", "modulelist", arrParent, A(2, 3), true));
            Assert.Equal("B1 C2 A3 X1", Order());
            // false moves the same two rows back down, restoring the seed order.
            Call(t, "BatchMove", "modulelist", arrParent, A(2, 3), false);
            Assert.Equal("A1 B2 C3 X1", Order());
            // Deleting rows 1 and 3 leaves B, renumbered to index 1.
            Assert.Equal("[true,true]", Call(t, "BatchDelete", "modulelist", arrParent, A(1, 3)));
            Assert.Equal("B1 X1", Order());
        }

        [Theory]
        [InlineData(typeof(ListEditPage), "排序列无效！")]
        [InlineData(typeof(FullEditPage), "排序字段无效！")]
        public void GetListAndGetItem_PageSortFilter(Type t, string strBadSort)
        {
            Seed();
            // select columns: ListEditPage gives the value, FullEditPage [value,text]
            Func<string, string, string> fType = (v, s) => t == typeof(ListEditPage) ? "\"" + v + "\"" : "[\"" + v + "\",\"" + s + "\"]";
            // with an order column the rows come in its order, sorts are not used
            Assert.Equal("[true,[3,2,2,[[\"C\"," + fType("3", "流程") + ",\"\",\"3\"]]]]",
                Call(t, "GetList", A("modulegrid", arrParent, A(O("c", "modulename", "s", "1"))), 2, 2));
            // GetItem by moduleid returns the single row's cells; an id with no row makes the
            // first value false.
            Assert.Equal("[true,[\"A\"," + fType("1", "模块") + ",\"\",\"1\"]]", Call(t, "GetItem", A("modulegrid", A(O("id", "moduleid", "value", "1")))));
            Assert.StartsWith("[false,", Call(t, "GetItem", A("modulegrid", A(O("id", "moduleid", "value", "99")))));
            // without one, by the sort column
            Assert.Contains("[\"C\",", Call(t, "GetList", A("modulesort", arrParent, A(O("c", "modulename", "s", "1"))), 1, 1));
            // Without the s key the sort is ascending and A comes first; with s set to 1 in the
            // line before, C came first.
            Assert.Contains("[\"A\",", Call(t, "GetList", A("modulesort", arrParent, A(O("c", "modulename"))), 1, 1));
            // A sort column containing anything beyond a column name is refused, each page with
            // its own message.
            Assert.Equal("[false,\"" + strBadSort + "\"]", Call(t, "GetList", A("modulesort", arrParent, A(O("c", "modulename;drop table x"))), 1, 1));
            // request init operators on where columns
            string[] arrOper = { "g", "2", "ge", "3", "l", "1", "le", "2", "n", "3", "", "1" };
            // Pairs of oper and expected total when moduleid is compared with 2 over ids 1 to 4: g
            // gives 3,4 (2), ge 3, l 1, le 2, n 3, and the empty oper matches only 2 (1).
            for (int i = 0; i < arrOper.Length; i += 2)
            {
                JavaScriptArray arrInit = A(O("id", "moduleid", "value", "2", "oper", arrOper[i]));
                // Only the leading total is checked; the null third element passes no sort.
                Assert.StartsWith("[true,[" + arrOper[i + 1] + ",", Call(t, "GetList", A("modulesort", arrInit, null), 0, 1));
            }
        }

        [Theory]
        [InlineData(typeof(ListEditPage), "[true,[2,1,1,[[\"甲\",\"101\"],[\"丙\",\"103\"]]]]")]
        [InlineData(typeof(FullEditPage), "[true,[2,1,1,[[\"101\",\"甲\",\"101\"],[\"103\",\"丙\",\"103\"]]]]")]
        public void GetList_OneToManyRelation(Type t, string strExpect)
        {
            Seed();
            // The test writes its own template, joining dbUser to tbUserPrivGroup on usernum.
            // groupid filters on privgroupID, and the username column is marked enc='1'.
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "conn/gridxml/t_userrole.xml", @"<n><data><tb name='dbUser'><w id='uid' col='usernum'/></tb>
<tb name='tbUserPrivGroup'><w id='usernum' col='usernum'/><w id='groupid' col='privgroupID'/></tb>
<rel db0='' src0='dbUser' col0='usernum' db1='' src1='tbUserPrivGroup' col1='usernum'/></data>
<div id='m'><c><table id='t'><c><tr><c><td/><td/><td/></c></tr><tr><c><td><c><label id='lblNum'><d col='usernum'/></label></c></td>
<td><c><text id='txtName'><d col='username' enc='1'/></text></c></td><td/></c></tr></c></table></c></div></n>");
            // Names 101 and 103 are stored through Encryption.Encrypt and are expected back in
            // plain text; 102 belongs to group 8 and is filtered out.
            NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO dbUser (usernum,username) VALUES (101,{0}),(102,'乙'),(103,{1});INSERT INTO tbUserPrivGroup VALUES (101,7),(103,7),(102,8)",
                SolteTec.Encryption.Encrypt("甲"), SolteTec.Encryption.Encrypt("丙"));
            Assert.Equal(strExpect, Call(t, "GetList", A("t_userrole", A(O("id", "groupid", "value", "7")), null), 10, 1));
            // A group with no members gives zero counts and an empty string in place of the rows.
            Assert.Equal("[true,[0,0,0,\"\"]]", Call(t, "GetList", A("t_userrole", A(O("id", "groupid", "value", "9")), null), 10, 1));
        }

        [Fact]
        public void ListEditPage_GetListCtrlReadsTheGivenSource()
        {
            Seed();
            // The source SQL aliases its columns to the template's control ids; only B and X have
            // moduletype 2.
            string strSql = "SELECT '' AS lblSel, modulename AS txtName, moduletype AS selType, modulearg AS txtArg, moduleid FROM tbModuleInfo WHERE moduletype=2";
            // GetListCtrl reads the rows from this SQL instead of the template's data. Two rows
            // match, and the txtName sort with s 1 and the paging arguments leave only B in the
            // page.
            Assert.Equal("[true,[2,2,2,[[\"\",\"B\",\"2\",\"\",\"2\"]]]]", Call(typeof(ListEditPage), "GetListCtrl", A("modulelist", null, A(O("c", "txtName", "s", "1"))), "", strSql, 1, 2));
        }

        [Fact]
        public void FullEditPage_RefusesTemplatesOutsideGridxml_BaseWritesNeedATemplate()
        {
            Seed();
            // A template path that climbs out of gridxml is refused with the invalid-template
            // message.
            Assert.Equal("[false,\"模板文件无效！\"]", Call(typeof(FullEditPage), "GetList", A("../../Web", null, null), 1, 1));
            // ShowPage's InsertItem/UpdateItem/DeleteItem name no template: the pages have no document for them
            foreach (Type t in new[] { typeof(ListEditPage), typeof(FullEditPage) })
            {
                Assert.StartsWith("[false,", Call(t, "InsertItem", A("D", "2", "")));
                Assert.StartsWith("[false,", Call(t, "UpdateItem", 1, A("D", "2", "")));
                Assert.StartsWith("[false,", Call(t, "DeleteItem", 1, null));
            }
            // None of the refused base writes changed a row.
            Assert.Equal("A1 B2 C3 X1", Order());
        }

        [Fact]
        public void LoadList_EmitsTheClientObjects()
        {
            Seed();
            // The asserted fragments are the script and markup LoadList adds to the form,
            // including arguments built from the request's pmoduleid.
            string strList = Render(f => ListEditPage.LoadList(typeof(NorviviaGrid), "list", "modulelist", f, 10, true, true, null, false));
            Assert.Contains("var listEditObj = CreateEditPage('listEditObj','doclist_tblList',5 - 1,5,arrArgs_list);listEditObj.pageCount=10;listEditObj.disabled=true;doclist_tblList.rows[2 - 1].style.display='none';", strList);
            Assert.Contains("arrArgs_list[0] = 'modulelist';arrArgs_list[1]=[{ id : \"pmoduleid\",value : \"1\"}];", strList);
            Assert.Contains("<td onclick=\"SortlistByCol(&quot;modulename&quot;)\">", strList);
            // The list page sets no modify mode; only the grid call below sets nModifyMode.
            Assert.DoesNotContain("nModifyMode", strList);
            Assert.Contains("src=\"/ajaxpro/ListEditPage,Norvivia.ashx\"", strList);

            // The grid's client arguments carry the template, the parent condition and an empty
            // third list.
            string strGrid = Render(f => FullEditPage.LoadList(typeof(NorviviaGrid), "grid", "modulegrid", f, 1, 5, true, true, null, true));
            Assert.Contains("gridEditObj = CreateFullEditPage('gridEditObj','docgrid_tblGrid',4,1,['modulegrid',[{ id : \"pmoduleid\",value : \"1\"}],[]]);gridEditObj.pageCount=5;gridEditObj.nModifyMode=4;gridEditObj.Refresh(1);", strGrid);
            Assert.Contains("onclick=\"FullEditPageObj.getObjByCtrl(Norvivia.Web.getParent(this,&quot;TABLE&quot;)).SortByCol(&quot;moduletype&quot;)\"", strGrid);
            Assert.Contains("src=\"/ajaxpro/FullEditPage,Norvivia.ashx\"", strGrid);
        }

        /// <summary>
        /// Processes a bare Page against the current context and sets it as the context's Handler
        /// before fLoad runs, so code reading the current handler sees it. Only the form's markup
        /// is rendered and returned.
        /// </summary>
        private static string Render(Action<HtmlForm> fLoad)
        {
            Page p = new Page();
            p.ProcessRequest(HttpContext.Current);
            HtmlForm f = new HtmlForm { ID = "f" };
            p.Controls.Add(f);
            HttpContext.Current.Handler = p;
            fLoad(f);
            StringWriter sw = new StringWriter();
            f.RenderControl(new HtmlTextWriter(sw));
            return sw.ToString();
        }
    }
}
