/*
 * Starts the site once per test class on a database that keeps the seeded menu, logs a Browser in
 * as admin, and offers Exec to run SQL directly on that database file. The tests render
 * user-control pages through p.aspx with different f values and look for fragments of the returned
 * HTML. All tests of the class share one database, so rows inserted by one test remain for the
 * next. The Db collection keeps them apart from other tests that rewrite bin/ConnCfg.xml.
 */
using System;
using Mono.Data.Sqlite;
using Xunit;

namespace Norvivia.Tests
{
    /// <summary>
    /// The site on a fresh database, with SQL run on that database
    /// </summary>
    public class UserControlSite : IDisposable
    {
        public readonly StartedSite Site;
        internal readonly FlowPageTests.Browser Admin;
        private readonly string strDb;

        public UserControlSite()
        {
            TestSite.Init();
            // true keeps the seeded tbModuleInfo rows, which TestDb.Create otherwise deletes.
            strDb = TestDb.Create(true);
            Site = new StartedSite(strDb);
            Site.Send("/Default.aspx", null);
            Admin = new FlowPageTests.Browser(Site, "admin", "Admin@123");
            // Resetting sqlite_sequence as well makes later tbLoginInfo ids start again at 1,
            // which the data-id values checked in InnerTable_RowsOfTheMainRecord rely on.
            Exec("DELETE FROM tbLoginInfo; DELETE FROM sqlite_sequence WHERE name='tbLoginInfo'"); // the pages need a login; its row is no test row
        }

        public void Exec(string strSql)
        {
            // Each call opens its own connection to the file and closes it afterwards, so the site
            // reads the rows on its next request.
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + strDb + ";Version=3"))
            {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = strSql;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            // Only the site is disposed; the database file stays in App_Data.
            Site.Dispose();
        }
    }

    /// <summary>
    /// The user-control views on their templates' pages
    /// </summary>
    [Collection("Db")]
    public class UserControlSiteTests : IClassFixture<UserControlSite>
    {
        private readonly UserControlSite fixture;

        public UserControlSiteTests(UserControlSite f)
        {
            fixture = f;
        }

        [Fact]
        public void Tree_ShowsFoldersItemsGroupsAndHandlers()
        {
            // Adds department 2 under department 1, with one user of usertype 1 and one of
            // usertype 2; only the first is expected in the tree.
            fixture.Exec("INSERT INTO dbDept (deptidx,pDeptIdx,deptname) VALUES (2,1,'分部');"
                + "INSERT INTO dbUser (usernum,userid,username,usertype,deptidx) VALUES (3,'t3','测试员',1,2),(4,'t4','停用者',2,2)");
            string strHtml = fixture.Admin.Open("/p.aspx?f=tree");
            Assert.Contains("<script src=\"/conn/jsfile/TreeOperation.js\"", strHtml);
            Assert.Contains("<div id=\"tree\" class=\"ntree\" data-cmd=\"1\" data-csm=\"\" data-csf=\"\"", strHtml);
            // folders by pDeptIdx, then the folder's items grouped by GetNameGroup; the condition leaves out the dormant user
            Assert.Contains("<ul><li data-v=\"1\" data-f=\"1\"><b>-</b><a tabindex=\"0\">总部</a><ul><li data-v=\"2\" data-f=\"1\"><b>-</b><a tabindex=\"0\">分部</a>"
                + "<ul><li data-v=\"\" data-f=\"1\" data-g=\"1\"><b>-</b><a tabindex=\"0\">测试</a><ul><li data-v=\"3\"><input type=\"checkbox\" /><a tabindex=\"0\">测试员</a></li></ul></li></ul></li>"
                + "<li data-v=\"\" data-f=\"1\" data-g=\"1\"><b>-</b><a tabindex=\"0\">其他</a><ul><li data-v=\"1\"><input type=\"checkbox\" /><a tabindex=\"0\">管理员</a></li>", strHtml);
            // The usertype 2 user must not appear anywhere on the page.
            Assert.DoesNotContain("停用者", strHtml);
            Assert.Contains("document.getElementById(\"tree\").initTree = function () { this.onselect.add(function(node){$Y(\"doc_lblSel\").ctrl.innerHTML='已选：'+node.name}); };", strHtml);
        }

        [Fact]
        public void Search_ShowsConditionsAndRunsItsOnclick()
        {
            string strHtml = fixture.Admin.Open("/p.aspx?f=search");
            Assert.Contains("<label>登录名</label> <input type=\"text\" id=\"sLoginId\" name=\"sLoginId\" />", strHtml);
            Assert.Contains("<label>用户</label> <select id=\"sUser\" name=\"sUser\"><option value=\"\"></option><option value=\"admin\">管理员</option>", strHtml);
            Assert.Contains("<select id=\"sFail\" name=\"sFail\"><option value=\"\"></option><option value=\"0\">成功</option><option value=\"1\">失败</option></select>", strHtml);
            Assert.Contains("show_picker_datetime(\"sTime\",\"\",\"\",\"111000\",false);", strHtml);
            Assert.Contains("<input type=\"button\" value=\"查询\" onclick=\"SearchLogin()\" />", strHtml);
        }

        [Fact]
        public void TabBar_EmptyKeyFirstWithParsedHandlers()
        {
            // deptidx=1 picks the department whose users become tabs.
            string strHtml = fixture.Admin.Open("/p.aspx?f=tabbar&deptidx=1");
            // The empty-keyed tab comes before the user tabs, which carry their userid as data-v.
            Assert.Contains("<div id=\"doc_tabUser\" class=\"ntabbar rev\">\n<span data-v=\"\">全部</span><span data-v=\"admin\">管理员</span><span data-v=\"user2\">用户二</span>", strHtml);
            // The handler strings are escaped twice over here: once as JavaScript inside the array
            // literal and once more for this C# literal.
            Assert.Contains(".tabFuncs = ['return value!=this.value;', '$Y(\\\"doc_frmTab\\\").ctrl.src=value?\\'/p.aspx?f=innertable&userid=\\'"
                + "+encodeURIComponent(value):\\'/p.aspx?f=search\\';', true];", strHtml);
            Assert.Contains("{tag:\"tabbar\",id:\"doc_tabUser\",dom:\"doc_tabUser\",data:{", strHtml);
        }

        [Fact]
        public void InnerTable_RowsOfTheMainRecord()
        {
            // After the fixture's sequence reset these rows get ids 1, 2 and 3; only 1 and 3
            // belong to admin, so the user2 row must not be shown.
            fixture.Exec("INSERT INTO tbLoginInfo (logintime,loginip,loginid,errorcount) VALUES ('2024-05-06 07:08:09','1.1.1.1','admin',0),"
                + "('2024-05-07 07:08:09','2.2.2.2','user2',1),('2024-05-08 07:08:09','3.3.3.3','admin',1)");
            string strHtml = fixture.Admin.Open("/p.aspx?f=innertable&userid=admin");
            Assert.Contains("<span id=\"doc_lblUser\">管理员</span>", strHtml);
            Assert.Contains("<th>序号</th><th style=\"width:160px;text-align:center\">时间</th>", strHtml);
            // The first cell numbers the shown rows 1, 2 while data-id keeps the row id (1, then
            // 3). The time cell is matched loosely, and the line break may be "\r\n" or "\n".
            Assert.Matches("<tr data-id=\"1\"><td>1</td><td>[^<]*</td><td>1.1.1.1</td><td>admin</td><td>0</td></tr>\r?\n<tr data-id=\"3\"><td>2</td>", strHtml);
            Assert.DoesNotContain("2.2.2.2", strHtml);
            Assert.Contains("</table>\n<input type=\"button\" value=\"添加\"", strHtml);
            // The page script carries the table configuration as a JSON-style array: kind, control
            // id, then the column types.
            Assert.Contains(".cfg = [\"innertable\",\"itLogin\",[\"datetime\",\"text\",\"text\",\"text\"", strHtml);

        }
    }
}
