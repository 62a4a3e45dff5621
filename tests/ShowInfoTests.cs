/*
 * Tests ShowInfo menu trees, their XML round trip and the single-login link rewriting, then the
 * same behaviour through a running site. BuildTree makes a fold A (id f1) holding fold B (id f2),
 * which holds page P. P's link contains &, < and >, so escaping is exercised. The site test logs
 * in with a cookie jar, then reads the rewritten menu link and follows SingleConnect/C.aspx
 * without auto-redirect to inspect its Location header. The last test stores a module name full of
 * quotes and markup and checks that it survives the XML and the menu script.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using FreeGrid;
using Xunit;

namespace Norvivia.Tests
{
    [Collection("Db")]
    public class ShowInfoTests
    {
        private static ShowInfo BuildTree()
        {
            // The second argument is the parent's id and the third the node's own id, so B is
            // linked under f1 and P under f2.
            ShowInfo root = ShowInfo.CreateFoldInfo("A", "", "f1");
            ShowInfo fold = ShowInfo.CreateFoldInfo("B", "f1", "f2");
            root.AddChild(fold);
            fold.AddChild(ShowInfo.CreatePageInfo("P", "f2", "p.aspx?x=1&y=<2>", "d1"));
            return root;
        }

        [Fact]
        public void Tree_WritesXmlAndLoadsItBack()
        {
            XmlDocument xd = new XmlDocument();
            // The tree is written to XML and loaded into a fresh instance, so every later
            // assertion checks the round-tripped copy.
            xd.LoadXml(BuildTree().GetXml());
            ShowInfo root = new ShowInfo();
            root.LoadXml(xd.DocumentElement);

            Assert.Equal(eNodeType.eFold, root.Type);
            Assert.Equal("f1", root.ID);
            // A path starting with "/" is matched by node text from the root; with true, the bare
            // name "B" finds the same node.
            ShowInfo fold = root.FindFold("/A/B", false);
            Assert.Same(root.Children[0], fold);
            Assert.Same(fold, root.FindFold("B", true));
            Assert.Null(root.FindFold("/A/C", false));

            ShowInfo page = fold.Children[0];
            Assert.Equal(eNodeType.ePage, page.Type);
            Assert.Equal("p.aspx?x=1&y=<2>", page.LinkURL);
            Assert.Equal("d1", page.Data);
            Assert.Equal("addMenuFolderItem('A',null,'f1');", root.GetTreeText());
            Assert.Equal("addMenuItem('P',tree.getNodeByData('f2'),'p.aspx?x=1&y=\\u003c2\\u003e','d1');", page.GetTreeText());
        }

        [Fact]
        public void SetSingleLogin_PrefixesPagesOnly()
        {
            ShowInfo root = BuildTree();
            // Only the page's link is checked. It is prefixed with the C.aspx entry and the system
            // name, and the original URL is appended unencoded.
            root.SetSingleLogin("S1");
            ShowInfo page = root.Children[0].Children[0];
            Assert.Equal("/SingleConnect/C.aspx?S=S1&U=p.aspx?x=1&y=<2>", page.LinkURL);

            root = BuildTree();
            root.SetSingleLogin("");
            Assert.Equal("p.aspx?x=1&y=<2>", root.Children[0].Children[0].LinkURL);
        }

        [Fact]
        public void SubSystemEntry_OpensItsPageThroughCAsTheSameUser()
        {
            TestSite.Init();
            // The EmbedSystem setting "PDP" is the system name that appears in the rewritten links
            // and in the redirect's flag.
            using (new TestConfig("EmbedSystem", "PDP"))
            using (StartedSite site = new StartedSite(TestDb.Create(true)))
            {
                using (NorviviaGrid.CreateDBManager())
                    LoginTests.Exec("INSERT INTO tbModuleInfo (moduleid,modulename,moduletype,modulearg,pmoduleid,moduleidx) VALUES (30,'系统管理',5,'" + site.Url + "',NULL,3),(31,'主页',2,'/Main.aspx',1,20)");
                // The first Send waits until the site answers, so the raw requests below do not
                // hit a site that is still starting.
                site.Send("/Default.aspx", null);
                CookieContainer jar = new CookieContainer();
                Func<string, string, HttpWebResponse> fOpen = (strPath, strBody) =>
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(site.Url + strPath);
                    req.CookieContainer = jar;
                    // Redirects are not followed so the test can read the Location header; the
                    // cookie jar keeps the logged-in session across calls.
                    req.AllowAutoRedirect = false;
                    if (strBody != null)
                    {
                        req.Method = "POST";
                        req.ContentType = "application/x-www-form-urlencoded";
                        using (StreamWriter sw = new StreamWriter(req.GetRequestStream())) sw.Write(strBody);
                    }
                    return (HttpWebResponse)req.GetResponse();
                };
                fOpen("/Default.aspx", "userid=admin&userpwd=" + LoginTests.AdminPwd).Close();
                using (HttpWebResponse res = fOpen("/Main.aspx", null))
                    Assert.Contains("addMenuItem('主页',null,'/SingleConnect/C.aspx?S=PDP&U=/Main.aspx','PDP_30_31');", new StreamReader(res.GetResponseStream()).ReadToEnd());
                string strTo;
                using (HttpWebResponse res = fOpen("/SingleConnect/C.aspx?S=PDP&U=/Main.aspx", null))
                    strTo = res.Headers["Location"];
                // The redirect carries the system flag, the user id and a token in the query
                // string.
                Assert.StartsWith(site.Url + "/Main.aspx?flag=PDP&userid=admin&token=", strTo);
                // 子系统的页面（另一会话）登录为同一用户
                Assert.Contains("| 管理员 <a href=\"Logout.aspx\">", site.Send(strTo.Substring(site.Url.Length), null));
                // An unknown system name "X" sends the browser to the error page.
                using (HttpWebResponse res = fOpen("/SingleConnect/C.aspx?S=X&U=/Main.aspx", null))
                    Assert.EndsWith("/ErrorPage.aspx", res.Headers["Location"]);
            }
        }

        [Fact]
        public void ModuleName_RoundTripsThroughShowInfoXmlAndMenuScript()
        {
            TestDb.Create(true);
            TestWeb.Open(new TestWeb.Client(), "SystemModule.asmx");
            using (NorviviaGrid.CreateDBManager())
            {
                // The name contains an apostrophe (doubled for SQL), an ampersand, a tag and
                // double quotes, and the link contains quotes.
                LoginTests.Exec("INSERT INTO tbModuleInfo (moduleid,modulename,moduletype,modulearg,modulepriv,pmoduleid,moduleidx) VALUES (20,'M9 it''s & <b> \"x\"',2,'/p.aspx?a=\"1\"&b=2','1',1,20)");
                ShowInfo si = ModuleHelper.GetShowInfoFromXml(new SystemModule().GetAllShowInfoXml(1, "系统管理")).Last();
                Assert.Equal("M9 it's & <b> \"x\"|/p.aspx?a=\"1\"&b=2", si.Text + "|" + si.LinkURL);
                Assert.Contains("addMenuItem('M9 it\\u0027s & \\u003cb\\u003e \\\"x\\\"',tree.getNodeByData('1'),'/p.aspx?a=\\\"1\\\"&b=2','20');",
                    NorviviaModule.GetTreeScript(NorviviaGrid.GetDBAdapter(""), new NorviviaPrivHelper(1, false), "", 1, new[] { "1" }));
            }
        }
    }
}
