/*
 * Tests the login, page guard, logout, password and cross-origin routines of NorviviaWebUI on
 * fresh databases, with TestWeb clients standing in for browsers. A client keeps its session items
 * and address across calls, TestWeb.Run or Open builds a request for a page, and Flush finishes it
 * and returns what it wrote. TestConfig blocks set configuration values for the code inside them,
 * while Exec and Rows write and read the database directly to set up rules and to check audit
 * rows. LoginSiteTests instead sends real HTTP requests to a started site from the UserControlSite
 * fixture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using Xunit;

namespace Norvivia.Tests
{
    // login, page guards and logout as the site's pages call them
    [Collection("Db")]
    public class LoginTests
    {
        /// <summary>
        /// Password values that the login calls accept for admin and user2 in the test database.
        /// </summary>
        internal const string AdminPwd = "0e7517141fb53f21ee439b355b5a1d0a", User2Pwd = "9da6aa796e617af6d1d2c946e93a4451";

        internal static void Exec(string strSql)
        {
            NorviviaGrid.GetDBAdapter("").ExecuteCommand(strSql);
        }

        /// <summary>
        /// Reads the first column of every row as text, in the query's order.
        /// </summary>
        internal static List<string> Rows(string strSql)
        {
            List<string> lst = new List<string>();
            using (IDataReader dr = NorviviaGrid.GetDBAdapter("").ExecuteReader(strSql))
                while (dr.Read()) lst.Add(dr[0].ToString());
            return lst;
        }

        // the login of Default.aspx from client c; returns the message
        internal static string Login(TestWeb.Client c, string strUser, string strPwd)
        {
            // A bare Page runs as a request to Default.aspx from client c, and the flush
            // afterwards keeps what the login wrote on c.
            Page p = TestWeb.Run(new Page(), c, "Default.aspx");
            string strMsg = NorviviaWebUI.Login(p, strUser, strPwd, "");
            TestWeb.Flush(c);
            return strMsg;
        }

        /// <summary>
        /// Login hook named in the LoginDLL setting of the second test: it refuses user2 with a
        /// message and lets any other user through by returning null.
        /// </summary>
        public static string LoginHook(Page p)
        {
            return p.Session["userid"].ToString() == "user2" ? "今天不许登录" : null;
        }

        /// <summary>
        /// Static, so it counts every logout hook call made in the process; only the second test
        /// reads it.
        /// </summary>
        public static int nLogoutHook = 0;

        public static void LogoutHook(HttpSessionState s)
        {
            nLogoutHook++;
        }

        [Fact]
        public void Login_AttemptsLockoutSuccessIpRulesAndAudit()
        {
            TestDb.Create();
            using (new TestConfig("CHECKVERSION", "1"))
            using (NorviviaGrid.CreateDBManager())
            {
                TestWeb.Client c = new TestWeb.Client();
                // With no tbIpConfig row, the default client's address is not allowed to log in.
                Assert.Equal("本台机器(10.0.0.1)不在允许登录的机器地址范围之内，请与管理员联系", Login(c, "admin", AdminPwd));
                // The type 1 row allows the address; the type 2 row adds a time rule that the test
                // expects to refuse login now.
                Exec("INSERT INTO tbIpConfig (IP,Mac,StartTime,EndTime,type) VALUES ('10.0.0.1','','','',1),('10.0.0.1','','0','24',2)");
                Assert.Equal("现在时段不允许本台机器(10.0.0.1)登录系统，请与管理员联系", Login(c, "admin", AdminPwd));
                // A per-user address rule for usernum 1 (admin) that differs from the client's
                // address refuses admin.
                Exec("DELETE FROM tbIpConfig WHERE type=2; INSERT INTO unify_priv_address (IP,ADDRESS,USERNUM) VALUES ('10.9.9.9','',1)");
                Assert.Equal("您的账户设置的访问ip与(10.0.0.1)不符，请与管理员联系", Login(c, "admin", AdminPwd));
                Exec("DELETE FROM unify_priv_address");

                // Failure counting: the first bad password leaves four chances, so four bad
                // passwords in all are refused with a count.
                Assert.Equal("用户名或密码错误，您还剩下4次机会！", Login(c, "user2", "bad"));
                for (int i = 0; i < 3; i++) Login(c, "user2", "bad");
                // The fifth failure gets the lockout message.
                Assert.Equal("您登录失败次数太多，请10分钟后再试！", Login(c, "user2", "bad"));
                // Once locked, even the right password gets the lockout message.
                Assert.Equal("您登录失败次数太多，请10分钟后再试！", Login(c, "user2", User2Pwd));

                // success: the session values and the token that the next request's CheckLogin reads
                Assert.Equal("", Login(c, "admin", AdminPwd));
                // The empty message means success, and the session keys hold the user, department
                // and client address.
                Assert.Equal("admin|1|管理员|1|总部|1|10.0.0.1", string.Join("|",
                    new[] { "userid", "usernum", "username", "deptid", "deptname", "userdeptid", "ip" }.Select(k => c.Items[k])));
                // A new request for Main.aspx from the same client must see the login.
                TestWeb.Open(c, "Main.aspx");
                Assert.Equal("管理员", NorviviaWebUI.GetUserInfo().UserName);
                Assert.True(NorviviaWebUI.CheckLogin(null));
                // The newest two login audit rows: admin's success above user2's last failure.
                Assert.Equal(new[] { "管理员:登录系统", "用户二:登录失败：您登录失败次数太多，请10分钟后再试！" },
                    Rows("SELECT logusername||':'||logcontent FROM tbUserAuditLog WHERE logtype='用户登录' ORDER BY logid DESC LIMIT 2"));
                // One failure row for each of the nine refused Login calls above.
                Assert.Equal(9, Rows("SELECT logid FROM tbUserAuditLog WHERE logcontent LIKE '登录失败%'").Count);
            }
        }

        [Fact]
        public void Login_OnlyOneSessionCapHookAndTheThreeLogouts()
        {
            TestDb.Create();
            TestRedis.Point();
            // LoginOnlyOne and SessionLimit 1 set the single-login and session-cap rules tested
            // below; the two DLL settings name the hooks above as assembly/type/method.
            using (new TestConfig("LoginOnlyOne", "1", "SessionLimit", "1", "LoginDLL", "Norvivia.Tests/Norvivia.Tests.LoginTests/LoginHook",
                "LogoutDLL", "Norvivia.Tests/Norvivia.Tests.LoginTests/LogoutHook"))
            using (NorviviaGrid.CreateDBManager())
            {
                // An empty-IP type 1 row lets both clients' addresses log in.
                Exec("INSERT INTO tbIpConfig (IP,type) VALUES ('',1)");
                TestWeb.Client a = new TestWeb.Client(), b = new TestWeb.Client { IP = "10.0.0.2" };
                Assert.Equal("", Login(a, "admin", AdminPwd));
                HttpContext.Current.Application.Remove("ss");
                LoginInfo.SetCurLoginInfo(null, HttpContext.Current.Session);
                foreach (object o in (System.Collections.IList)HttpContext.Current.Application["ss"])
                    LoginInfo.SetCurLoginInfo(null, HttpContext.Current.Session);
                // Client b is refused admin because admin is logged in from client a's address.
                Assert.Equal("您已经在 10.0.0.1 登录，请先退出！", Login(b, "admin", AdminPwd));
                // The session cap of 1 refuses user2 while a's session is still held.
                Assert.Equal("系统已达到用户上限，请稍后再使用", Login(b, "user2", User2Pwd));

                // the token form deletes the single-login key, the session form clears the session
                TestWeb.Open(a, "Logout.aspx");
                NorviviaWebUI.Logout();
                Assert.Null(LoginInfo.GetCurLoginInfoFromRedis("admin", "10.0.0.2"));
                Page p = TestWeb.Run(new Page(), a, "Logout.aspx");
                NorviviaWebUI.Logout(p, null);
                Assert.Equal(0, a.Items.Count);

                // The login hook refuses user2, and no session value is set.
                Assert.Equal("今天不许登录", Login(b, "user2", User2Pwd));
                Assert.Null(b.Items["userid"]);
                Assert.Equal("", Login(b, "admin", AdminPwd));
                // The context form ends b's session.
                NorviviaWebUI.Logout(HttpContext.Current);
                Assert.Equal(0, b.Items.Count);
                // Three logout calls ran and each wrote an audit row, yet the hook counter reads
                // 2.
                Assert.Equal(2, nLogoutHook);
                Assert.Equal(new[] { "退出登录", "退出登录", "退出登录" }, Rows("SELECT logcontent FROM tbUserAuditLog WHERE logcontent='退出登录'"));
            }
        }

        [Fact]
        public void PreLogin_HeaderAndFlagSignOn()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                TestWeb.Client c = new TestWeb.Client();
                using (new TestConfig("EmbedSystem", "sso,oa"))
                {
                    // A token for user2 from the JWT helper, appended to the query; without it the
                    // oa flag is refused.
                    string strToken = "&token=" + NorviviaJWT.JwtHelper.CreateToken(new NorviviaJWT.UserInfo { UserID = "user2", UserName = "无人" }, 9, true);
                    Assert.False(NorviviaWebUI.PreLogin(TestWeb.Run(new Page(), c, "Main.aspx", "flag=oa&userid=user2")));
                    Page p = TestWeb.Run(new Page(), c, "Main.aspx", "flag=oa&userid=user2" + strToken);
                    Assert.True(NorviviaWebUI.PreLogin(p));
                    Assert.Equal("user2", c.Items["userid"]);
                    Assert.True(NorviviaWebUI.CheckLogin(p));

                    // The sso flag names the user by name; no user named 无人 exists, so PreLogin
                    // writes an alert script that sends the browser back to Default.aspx.
                    p = TestWeb.Run(new Page(), c, "Main.aspx", "flag=sso&username=" + HttpUtility.UrlEncode("无人") + strToken);
                    Assert.False(NorviviaWebUI.PreLogin(p));
                    Assert.Contains("alert(\"用户[无人]不存在，请换用户登录！\");location.href=\"Default.aspx\";", TestWeb.Flush(c));
                }
                using (new TestConfig("EmbedSystem", "X-Embed-User", "EmbedUserType", "userid"))
                {
                    // With EmbedSystem set to a header name and EmbedUserType set to userid, the
                    // header's value is taken as the user id.
                    Assert.True(NorviviaWebUI.PreLogin(TestWeb.Run(new Page(), c, "Main.aspx", "", null, "X-Embed-User: admin")));
                    Assert.Equal("admin", c.Items["userid"]);
                }
            }
        }

        [Fact]
        public void CheckLoginAndAdmin_ViolationsGoToTheErrorPageWithAnAuditRow()
        {
            TestDb.Create();
            using (new TestConfig("CHECKVERSION", "1"))
            using (NorviviaGrid.CreateDBManager())
            {
                // A module whose argument matches Main.aspx?m=1 and whose priv is 1; the
                // assertions show admin holds it and user2 does not.
                Exec("INSERT INTO tbModuleInfo (modulename,moduletype,modulearg,modulepriv) VALUES ('系统主页',2,'/Main.aspx?m=1','1')");
                TestWeb.Client c = new TestWeb.Client(), d = new TestWeb.Client();
                // Without a login, CheckLogin refuses and redirects to the error page with e=3.
                Assert.False(NorviviaWebUI.CheckLogin(TestWeb.Run(new Page(), c, "Main.aspx")));
                Assert.Equal("/ErrorPage.aspx?e=3", HttpContext.Current.Response.RedirectLocation);

                // These logins pass an empty password and false as the last argument, and the
                // checks below treat both clients as logged in.
                NorviviaWebUI.Login(TestWeb.Run(new Page(), c, "Default.aspx"), "user2", "", "", false);
                TestWeb.Flush(c);
                NorviviaWebUI.Login(TestWeb.Run(new Page(), d, "Default.aspx"), "admin", "", "", false);
                TestWeb.Flush(d);
                Assert.False(NorviviaWebUI.CheckLogin(TestWeb.Run(new Page(), c, "Main.aspx", "m=1")));
                Assert.True(NorviviaWebUI.CheckLogin(TestWeb.Run(new Page(), d, "Main.aspx", "m=1")));
                Assert.True(NorviviaWebUI.CheckAdmin(TestWeb.Run(new Page(), d, "Main.aspx")));
                Assert.False(NorviviaWebUI.CheckAdmin(TestWeb.Run(new Page(), c, "Main.aspx")));
                Assert.Equal("/ErrorPage.aspx?e=3", HttpContext.Current.Response.RedirectLocation);
                // Three violation rows in order: the anonymous check with an empty user name,
                // user2 on the module page, and user2 on the admin check.
                Assert.Equal(new[] { ":地址：/Main.aspx", "用户二:地址：/Main.aspx?m=1", "用户二:地址：/Main.aspx" },
                    Rows("SELECT logusername||':'||logcontent FROM tbUserAuditLog WHERE logtype='越权访问' ORDER BY logid"));
            }
        }

        [Fact]
        public void DormantUser_GetsTheWrongUserMessage()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                // usertype 2 is the dormant state; its login fails with the same message as a
                // wrong password.
                Exec("UPDATE dbUser SET usertype=2 WHERE userid='user2'");
                Assert.Equal("用户名或密码错误，您还剩下4次机会！", Login(new TestWeb.Client { IP = "127.0.0.1" }, "user2", User2Pwd));
            }
        }

        [Fact]
        public void PasswordRules_OuttimeDaysAndStrength()
        {
            TestDb.Create();
            using (new TestConfig("PassLimitDays", "90", "NeedStrongPassword", "1"))
            using (NorviviaGrid.CreateDBManager())
            {
                // User 2's newest change is 10.5 days old, so 90 - 10.5 cut to whole days gives
                // 79. Users 1 and 3 are both expected to get 30.
                Exec("INSERT INTO dbUserPasswd (usernum,userpwd,changetime) VALUES (2,'a','" + DateTime.Now.AddDays(-60).ToString("yyyy-MM-dd HH:mm:ss")
                    + "'),(2,'b','" + DateTime.Now.AddDays(-10.5).ToString("yyyy-MM-dd HH:mm:ss") + "'),(1,'c','2000-01-01 00:00:00')");
                Assert.Equal(new[] { 30, 79, 30 }, new[] { 1, 2, 3 }.Select(NorviviaWebUI.GetPasswordOuttimeDays));
                // Codes for four passwords under the strong rule, with 0 meaning accepted.
                Assert.Equal(new[] { 1, 2, 3, 0 }, new[] { "aUSER2!x9", "Ab1!", "abcdefgh1", "Abcdefg1!" }.Select(s => NorviviaWebUI.CheckPasswordStrangth("user2", s)));
                Common.SetConfig("NeedStrongPassword", "0");
                // With the strong rule off, a password equal to the user id passes.
                Assert.Equal(0, NorviviaWebUI.CheckPasswordStrangth("user2", "user2"));
            }
        }

        [Fact]
        public void CrossOrigin_AllowedOriginGetsTheHeadersOthersAnAuditRow()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                // A type 3 row lists an allowed origin host; the origin's port does not stop the
                // match.
                Exec("INSERT INTO tbIpConfig (IP,type) VALUES ('good.example',3)");
                TestWeb.Client c = new TestWeb.Client();
                HttpContext ctx = TestWeb.Open(c, "GardetorLL.ashx", "", null, "Origin: http://good.example:8080", "Access-Control-Request-Headers: X-AjaxPro-Method");
                NorviviaWebUI.CheckAcrossOrigin(ctx.Request, ctx.Response);
                TestWeb.Flush(c);
                // The allowed origin is echoed back, together with the requested header and the
                // POST, OPTIONS method list.
                Assert.Equal("http://good.example:8080|X-AjaxPro-Method|POST, OPTIONS", string.Join("|",
                    new[] { "Access-Control-Allow-Origin", "Access-Control-Allow-Headers", "Access-Control-Allow-Methods" }.Select(k => TestWeb.Sent[k])));

                ctx = TestWeb.Open(c, "GardetorLL.ashx", "", null, "Origin: http://evil.example");
                NorviviaWebUI.CheckAcrossOrigin(ctx.Request, ctx.Response);
                TestWeb.Flush(c);
                Assert.False(TestWeb.Sent.ContainsKey("Access-Control-Allow-Origin"));
                // Both requests are audited: the allowed one as a cross-origin request, the other
                // as abnormal.
                Assert.Equal(new[] { "跨域请求:【请求来源】http://good.example:8080", "异常跨域请求:【请求来源】http://evil.example" },
                    Rows("SELECT logtype||':'||logcontent FROM tbUserAuditLog ORDER BY logid"));
            }
        }

        [Fact]
        public void BeginRequest_ChecksOnlyAForeignOrigin()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                HttpApplication app = new HttpApplication();
                new DBAdapte.DBManagerModule().Init(app);
                // BeginRequest handlers are kept in the application's non-public Events list under
                // a static key, so reflection fetches the handler the module registered in order
                // to call it directly.
                object key = typeof(HttpApplication).GetField("BeginRequestEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                EventHandler begin = (EventHandler)((EventHandlerList)typeof(HttpApplication).GetProperty("Events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app))[key];
                TestWeb.Client c = new TestWeb.Client();
                foreach (string strOrigin in new[] { "http://127.0.0.1", "http://other.example" })
                {
                    // The non-public context field is set so that the handler sees this request.
                    typeof(HttpApplication).GetField("context", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, TestWeb.Open(c, "Default.aspx", "", "x=1", "Origin: " + strOrigin));
                    begin(app, EventArgs.Empty);
                }
                Assert.Equal(new[] { "异常跨域请求:【请求来源】http://other.example" }, Rows("SELECT logtype||':'||logcontent FROM tbUserAuditLog ORDER BY logid"));
            }
        }

        [Fact]
        public void ScanUser_MarksActiveUsersWithoutRecentAuditRows()
        {
            TestDb.Create();
            using (NorviviaGrid.CreateDBManager())
            {
                // User 3 is active with no audit rows, and user 4 is already type 2.
                Exec("INSERT INTO dbUser (usernum,userid,usertype) VALUES (3,'u3',1),(4,'u4',2)");
                Exec("INSERT INTO tbUserAuditLog (logtime,logusernum,logtype) VALUES ('" + DateTime.Now.AddDays(-5).ToString("yyyy-MM-dd HH:mm:ss")
                    + "','1','用户登录'),('" + DateTime.Now.AddMonths(-4).ToString("yyyy-MM-dd HH:mm:ss") + "','2','用户登录')");
                // The argument 3 matches the logged scan setting of 3 months.
                Assert.True(NorviviaWebUI.ScanUser("3"));
                // User 1 logged in 5 days ago and stays active. Users 2 (last login 4 months ago)
                // and 3 (no rows) become type 2 with today's activetime, and user 4 is left as it
                // was.
                Assert.Equal(new[] { "1:", "2:" + DateTime.Now.ToString("yyyy-MM-dd"), "2:" + DateTime.Now.ToString("yyyy-MM-dd"), "2:" },
                    Rows("SELECT usertype||':'||substr(ifnull(activetime,''),1,10) FROM dbUser ORDER BY usernum"));
                Assert.Equal(1, Rows("SELECT logcontent FROM tbUserAuditLog WHERE logcontent='账号休眠扫描设置：3个月'").Count);
            }
        }
    }

    /// <summary>
    /// the guards of the started site (shipped config) as a browser meets them
    /// </summary>
    [Collection("Db")]
    public class LoginSiteTests : IClassFixture<UserControlSite>
    {
        private readonly UserControlSite fixture;

        public LoginSiteTests(UserControlSite f)
        {
            fixture = f;
        }

        /// <summary>
        /// Opens a DB manager around each query, since these tests run outside one.
        /// </summary>
        private static List<string> Rows(string strSql)
        {
            using (NorviviaGrid.CreateDBManager())
                return LoginTests.Rows(strSql);
        }

        [Fact]
        public void AnonymousPost_ChangesNoRowAndLandsOnTheErrorPage()
        {
            // An anonymous post to the user page lands on the error page.
            Assert.Contains("越权访问：", fixture.Site.Send("/p.aspx?f=user&usernum=2", "__VIEWSTATE=&doc_txtUserName=x&doc_selUserType=2"));
            // The posted name and type did not reach user 2's row.
            Assert.Equal("用户二|1", Rows("SELECT username||'|'||usertype FROM dbUser WHERE usernum=2").Single());
        }

        [Fact]
        public void PageRow_User2WithoutItsBitGoesToTheErrorPage_AdminOpensIt()
        {
            FlowPageTests.Browser b = new FlowPageTests.Browser(fixture.Site, "user2", "User2@123");
            b.Open("/p.aspx?f=logtype");
            // user2 lacks the page's bit: redirect plus a violation row naming the path.
            Assert.Equal("/ErrorPage.aspx?e=3", b.Path);
            Assert.Equal("用户二:地址：/p.aspx?f=logtype", Rows("SELECT logusername||':'||logcontent FROM tbUserAuditLog WHERE logtype='越权访问'").Last());
            fixture.Admin.Open("/p.aspx?f=logtype");
            Assert.Equal("/p.aspx?f=logtype", fixture.Admin.Path);
        }

        [Fact]
        public void PostBack_WithoutTheRenderedTokenRefused_TheBrowsersOwnSaves()
        {
            fixture.Admin.Open("/p.aspx?f=logtype");
            // An empty verification token is refused with the invalid-request message.
            Assert.Equal("非法的数据请求！", fixture.Admin.Submit("_RequestVerificationToken=", "doc_txtDesc=无令牌"));
            fixture.Admin.Open("/p.aspx?f=logtype");
            // Reopening the page gives the browser a fresh token, and with it the save goes
            // through.
            fixture.Admin.Submit("doc_txtDesc=有令牌");
            Assert.Equal(new[] { "有令牌" }, Rows("SELECT LOGTYPEDESC FROM tbuserauditlogtype"));
        }

        [Fact]
        public void LoginAndLogout_WriteOneAuditRowEach()
        {
            int n = Rows("SELECT logid FROM tbUserAuditLog").Count;
            new FlowPageTests.Browser(fixture.Site, "admin", "Admin@123").Open("/Logout.aspx");
            // The rows added after the n counted first: one login row, then one logout row.
            Assert.Equal(new[] { "用户登录:登录系统", "用户登录:退出登录" }, Rows("SELECT logtype||':'||logcontent FROM tbUserAuditLog").Skip(n));
        }

        [Fact]
        public void OriginHeader_GetsTheCrossOriginCheck()
        {
            fixture.Exec("INSERT INTO tbIpConfig (IP,type) VALUES ('good.example',3)");
            System.Net.WebClient wc = new System.Net.WebClient();
            wc.Headers.Add("Origin: http://good.example");
            wc.DownloadString(fixture.Site.Url + "/Default.aspx");
            // The allowed origin is echoed back by the running site, and the request is audited as
            // cross-origin.
            Assert.Equal("http://good.example", wc.ResponseHeaders["Access-Control-Allow-Origin"]);
            Assert.Equal("跨域请求", Rows("SELECT logtype FROM tbUserAuditLog").Last());
        }
    }
}
