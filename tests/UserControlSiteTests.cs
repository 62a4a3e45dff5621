using System;
using System.Text.RegularExpressions;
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
            strDb = TestDb.Create(true);
            Site = new StartedSite(strDb);
            Site.Send("/Default.aspx", null);
            Admin = new FlowPageTests.Browser(Site, "admin", "Admin@123");
            Exec("DELETE FROM tbLoginInfo; DELETE FROM sqlite_sequence WHERE name='tbLoginInfo'"); // the pages need a login; its row is no test row
        }

        public void Exec(string strSql)
        {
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
            Site.Dispose();
        }
    }

    /// <summary>
    /// The user-control views on their templates' pages, and the inner table's Ajax calls as its proxy sends them
    /// </summary>
    [Collection("Db")]
    public class UserControlSiteTests : IClassFixture<UserControlSite>
    {
        private readonly UserControlSite fixture;
        private readonly StartedSite site;

        public UserControlSiteTests(UserControlSite f)
        {
            fixture = f;
            site = f.Site;
        }

        private string Ajax(string strUrl, string strMethod, string strArgs)
        {
            return site.Send(strUrl, strArgs, "X-AjaxPro-Method: " + strMethod, "Content-Type: application/json; charset=utf-8");
        }

        [Fact]
        public void Tree_ShowsFoldersItemsGroupsAndHandlers()
        {
            fixture.Exec("INSERT INTO dbDept (deptidx,pDeptIdx,deptname) VALUES (2,1,'分部');"
                + "INSERT INTO dbUser (usernum,userid,username,usertype,deptidx) VALUES (3,'t3','测试员',1,2),(4,'t4','停用者',2,2)");
            string strHtml = fixture.Admin.Open("/p.aspx?f=tree");
            Assert.Contains("<script src=\"/conn/jsfile/TreeOperation.js\"", strHtml);
            Assert.Contains("<div id=\"tree\" class=\"ntree\" data-cmd=\"1\" data-csm=\"\" data-csf=\"\"", strHtml);
            // folders by pDeptIdx, then the folder's items grouped by GetNameGroup; the condition leaves out the dormant user
            Assert.Contains("<ul><li data-v=\"1\" data-f=\"1\"><b>-</b><a tabindex=\"0\">总部</a><ul><li data-v=\"2\" data-f=\"1\"><b>-</b><a tabindex=\"0\">分部</a>"
                + "<ul><li data-v=\"\" data-f=\"1\" data-g=\"1\"><b>-</b><a tabindex=\"0\">测试</a><ul><li data-v=\"3\"><input type=\"checkbox\" /><a tabindex=\"0\">测试员</a></li></ul></li></ul></li>"
                + "<li data-v=\"\" data-f=\"1\" data-g=\"1\"><b>-</b><a tabindex=\"0\">其他</a><ul><li data-v=\"1\"><input type=\"checkbox\" /><a tabindex=\"0\">管理员</a></li>", strHtml);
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
            string strHtml = fixture.Admin.Open("/p.aspx?f=tabbar&deptidx=1");
            Assert.Contains("<div id=\"doc_tabUser\" class=\"ntabbar rev\">\n<span data-v=\"\">全部</span><span data-v=\"admin\">管理员</span><span data-v=\"user2\">用户二</span>", strHtml);
            Assert.Contains(".tabFuncs = ['return value!=this.value;', '$Y(\\\"doc_frmTab\\\").ctrl.src=value?\\'/p.aspx?f=innertable&userid=\\'"
                + "+encodeURIComponent(value):\\'/p.aspx?f=search\\';', true];", strHtml);
            Assert.Contains("{tag:\"tabbar\",id:\"doc_tabUser\",dom:\"doc_tabUser\",data:{", strHtml);
        }

        [Fact]
        public void InnerTable_RowsOfTheMainRecordAndAjaxRows()
        {
            fixture.Exec("INSERT INTO tbLoginInfo (logintime,loginip,loginid,errorcount) VALUES ('2024-05-06 07:08:09','1.1.1.1','admin',0),"
                + "('2024-05-07 07:08:09','2.2.2.2','user2',1),('2024-05-08 07:08:09','3.3.3.3','admin',1)");
            string strHtml = fixture.Admin.Open("/p.aspx?f=innertable&userid=admin");
            Assert.Contains("<span id=\"doc_lblUser\">管理员</span>", strHtml);
            Assert.Contains("<th>序号</th><th style=\"width:160px;text-align:center\">时间</th>", strHtml);
            Assert.Matches("<tr data-id=\"1\"><td>1</td><td>[^<]*</td><td>1.1.1.1</td><td>admin</td><td>0</td></tr>\r?\n<tr data-id=\"3\"><td>2</td>", strHtml);
            Assert.DoesNotContain("2.2.2.2", strHtml);
            Assert.Contains("</table>\n<input type=\"button\" value=\"添加\"", strHtml);
            Assert.Contains(".cfg = [\"innertable\",\"itLogin\",[\"datetime\",\"text\",\"text\",\"text\"", strHtml);

            string strProxy = Regex.Match(strHtml, "src=\"(/ajaxpro/NorviviaInnerTableBase,[^\"]+)\"").Groups[1].Value;
            Assert.Equal("\"select * from tbLoginInfo where loginid='$Y('userid')'\"", Ajax(strProxy, "GetSql", "[\"innertable\",\"itLogin\"]"));
            string strRows = Ajax(strProxy, "RefreshByNode", "[[\"datetime\",\"text\"],[\"2\",\"0\"],\"logintime,loginid\",\"id\",\"select * from tbLoginInfo\",\"errorcount=1\",\"\",[]]");
            Assert.Equal("\"var arrNewContent=new Array();arrNewContent.push('2024年05月07日 07时08分');arrNewContent.push('user2');arrNewContent.push('2');this.addRow(arrNewContent);"
                + "var arrNewContent=new Array();arrNewContent.push('2024年05月08日 07时08分');arrNewContent.push('admin');arrNewContent.push('3');this.addRow(arrNewContent);\"", strRows);
        }

        [Fact]
        public void Gantte_StandInShowsRowsAndTimeFields()
        {
            fixture.Exec("INSERT INTO tbItemHis (flowid,itemid,nodeid,usernum,opttime,opt) VALUES ('f','1','start',1,'2024-01-01 00:00:00','提交'),"
                + "('f','1','check',2,'2024-01-03 00:00:00','提交'),('f','2','start',2,'2024-01-02 00:00:00','提交')");
            string strHtml = fixture.Admin.Open("/p.aspx?f=gantte");
            Assert.Contains("<script src=\"/conn/jsfile/Gantte.js\"", strHtml);
            Assert.Contains("<th style=\"width:60px\">项目</th><th style=\"width:80px\">节点</th><th style=\"width:60px\">操作</th><th>开始</th><th>结束</th>", strHtml);
            Assert.Contains("<tr data-id=\"1\" data-g=\"1\">", strHtml);
            Assert.Contains(">start</td><td style=\"text-align:center;vertical-align:middle\">提交</td><td>2024-01-01 00:00</td><td>2024-01-03 00:00</td></tr>", strHtml);
            Assert.Contains("dbl: function (lPrimaryID, groupID) { alert('记录 '+lPrimaryID) },", strHtml);
            Assert.Contains("menus: [{name:\"操作人\",show:function(lPrimaryID,groupID){return groupID!='';},run:function(lPrimaryID,groupID){window.open('/p.aspx?f=user&usernum='+groupID)}}]", strHtml);
        }
    }
}
