/*
 * Drives the template engine through simulated requests. NewRequest sets HttpContext.Current with
 * a Page as its handler, Show loads a conn/gridxml template into a NorviviaDocument through
 * LoadForDisplay and renders it, and Browse runs a whole TemplatePage in a form for a logged-in
 * client, optionally posting back fields scraped from an earlier response. Tests then change web
 * controls and call Save, then check the database, or write t_*.xml templates into the grid folder
 * to test one feature. The class is in the "Db" collection because every test rebuilds the shared
 * database.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using Xunit;
using DBAdapte;
using FreeGrid;
using SolteTec;

namespace Norvivia.Tests
{
    /// <summary>
    /// The template engine as p.aspx drives it (NorviviaGrid.LoadForDisplay into a page of a request),
    /// over the site's templates in conn/gridxml and a fresh database.
    /// </summary>
    [Collection("Db")]
    public class EngineTests
    {
        /// <summary>
        /// Tests write their t_*.xml templates here; the files are not removed and are overwritten
        /// on the next run.
        /// </summary>
        private static readonly string strGrid = TestSite.Base + "conn/gridxml/";

        internal static Page NewRequest(string strQuery)
        {
            // These AppDomain slots give ASP.NET the physical and virtual application paths, so a
            // SimpleWorkerRequest can run outside a hosted site with the test folder as the root.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // The request targets p.aspx with strQuery as its query string; its output goes to a
            // StringWriter that is never read.
            HttpContext ctx = new HttpContext(new SimpleWorkerRequest("p.aspx", strQuery, new StringWriter()));
            HttpContext.Current = ctx;
            Page p = new Page();
            // The empty page's lifecycle runs first. Only after that does it become the context's
            // handler, which is what code reading HttpContext.Current.Handler (such as
            // Utility.RegisterTypeForAjax) casts to Page.
            p.ProcessRequest(ctx);
            ctx.Handler = p;
            return p;
        }

        /// <summary>
        /// Loads conn/gridxml/strFile.xml for the request and returns the rendered controls
        /// </summary>
        private static string Show(string strFile, string strQuery, out NorviviaDocument doc, out Page p)
        {
            p = NewRequest(strQuery);
            doc = new NorviviaDocument("doc");
            PlaceHolder ph = new PlaceHolder();
            // The last argument can be a callback that changes the loaded document before it is
            // rendered, as the time test does; here all the optional arguments are null.
            NorviviaGrid.LoadForDisplay(typeof(NorviviaGrid), ph, strFile, doc, null, null, null);
            StringWriter sw = new StringWriter();
            ph.RenderControl(new HtmlTextWriter(sw));
            return sw.ToString();
        }

        // p.aspx: TemplatePage in a form, as site/p.aspx
        private class TemplateForm : TemplatePage
        {
            protected override void FrameworkInitialize()
            {
                base.FrameworkInitialize();
                // Gives the page the server form that site/p.aspx has, which ASP.NET controls that
                // post back need in order to render.
                Controls.Add(new HtmlForm());
            }
        }

        // p.aspx as the logged-in browser c opens it, or posts back strHtml's inputs and selected options
        private static string Browse(TestWeb.Client c, string strQuery, string strHtml = null)
        {
            string strForm = null;
            if (strHtml != null)
            {
                // ParseQueryString("") returns an HttpValueCollection, whose ToString URL-encodes
                // the pairs into a form body.
                NameValueCollection nv = HttpUtility.ParseQueryString("");
                // A match is either an input (groups 1 and 2) or a select and its selected option
                // (groups 3 and 4). The unused pair is empty, so the concatenation gives name and
                // value either way; the lazy option run stops at the first selected option.
                foreach (Match m in Regex.Matches(strHtml, "<input[^>]* name=\"([^\"]+)\"[^>]* value=\"([^\"]*)\"|<select[^>]* name=\"([^\"]+)\">(?:<option[^>]*>[^<]*</option>)*?<option value=\"([^\"]*)\"[^>]*selected"))
                    nv[m.Groups[1].Value + m.Groups[3].Value] = HttpUtility.HtmlDecode(m.Groups[2].Value + m.Groups[4].Value);
                strForm = nv.ToString();
            }
            HttpContext ctx = TestWeb.Open(c, "p.aspx", strQuery, strForm, "Referer: http://127.0.0.1/Main.aspx");
            ctx.ApplicationInstance = new HttpApplication();
            ctx.Handler = new TemplateForm();
            // A fresh HttpApplication and a TemplateForm handle the request; Flush returns what
            // the client received.
            ctx.Handler.ProcessRequest(ctx);
            return TestWeb.Flush(c);
        }

        private static TestWeb.Client Admin()
        {
            // Logs in inside its own DB manager scope, so the client holds a logged-in session
            // before any page request.
            TestWeb.Client c = new TestWeb.Client { IP = "127.0.0.1" };
            using (NorviviaGrid.CreateDBManager())
                LoginTests.Login(c, "admin", LoginTests.AdminPwd);
            return c;
        }

        private static T Web<T>(NorviviaDocument doc, string strId) where T : Control
        {
            // Returns the ASP.NET control the engine created for a template id, so a test can set
            // Text or Checked as a post would before calling Save.
            return (T)doc.GetMainControl().GetControlById(strId).GetWebControl();
        }

        private static object Value(string strSql)
        {
            return NorviviaGrid.GetDBAdapter("").GetSingleValue(strSql);
        }

        [Fact]
        public void TemplateForm_ShowsTheRecordSavesPostedValuesAndInsertsNewRecords()
        {
            TestDb.Create();
            NewRequest("");
            DBAdapter da = NorviviaGrid.GetDBAdapter("");
            // Row 1 is a top-level module and row 2 is a page under it with index 7, so the form
            // has a parent to show.
            da.ExecuteCommand("INSERT INTO tbModuleInfo (modulename,moduletype) VALUES ('系统',1)");
            da.ExecuteCommand("INSERT INTO tbModuleInfo (modulename,moduletype,modulearg,img,pmoduleid,moduleidx) VALUES ('用户',2,'/p.aspx?f=user','/i.gif',1,7)");

            NorviviaDocument doc;
            Page p;
            // Because the query carries __EVENTTARGET, the page treats the request as a postback
            // and reads the doc_ fields as posted values; they are what Save writes below.
            string strHtml = Show("module", "__EVENTTARGET=&f=module&moduleid=2&doc_selType=4&doc_selParent=", out doc, out p);
            Assert.Contains("<span id=\"doc_lblId\">2</span>", strHtml);
            Assert.Contains("value=\"用户\" name=\"doc_txtName\"", strHtml);
            Assert.Contains("optionlist=\"系统管理,流程管理,报表\"", strHtml);
            Assert.Contains("<option value=\"2\" title=\"页面\" selected=\"selected\">", strHtml);
            Assert.Contains("<option value=\"1\" title=\"系统\" selected=\"selected\">", strHtml);
            Assert.Contains("<option value=\"\" title=\"（顶层）\">（顶层）</option>", strHtml);
            Assert.Contains(">/p.aspx?f=user</textarea>", strHtml);
            Assert.Contains("value=\"7\"", strHtml);
            Assert.Contains("<img id=\"doc_imgIcon\" src=\"/i.gif\" />", strHtml);
            Assert.Contains("href=\"/p.aspx?f=module&amp;pmoduleid=2\"", strHtml);
            Assert.Contains("<span onclick=\"TabEvent.binding(this);\">图标</span>", strHtml);
            StringWriter sw = new StringWriter();
            // Renders a tab title on its own to check that its click switches to tab d1.
            new NorviviaTabTitleControl { ID = "t", TabId = "d1" }.RenderControl(new HtmlTextWriter(sw));
            Assert.Contains("TabEvent.change(&quot;d1&quot;);", sw.ToString());
            Assert.Contains("onclick=\"$Y(&quot;doc_ifrView&quot;).ctrl.src=$Y(&quot;doc_txtArg&quot;).ctrl.value;return false;\"", strHtml);
            Assert.Contains("<iframe id=\"doc_ifrView\" src=\"\"", strHtml);

            // the post: text boxes from the form, selects by their ClientID
            Web<TextBox>(doc, "txtName").Text = "用户管理";
            Web<HiddenField>(doc, "hidIdx").Value = "9";
            // Besides the edited name and index, Save stores the posted type 4 and empty parent,
            // and the image stays unchanged.
            doc.Save();
            Assert.Equal("用户管理|4||9|/i.gif", Value("SELECT modulename||'|'||moduletype||'|'||ifnull(pmoduleid,'')||'|'||moduleidx||'|'||img FROM tbModuleInfo WHERE moduleid=2"));

            // a new child: the parent comes from the request, the key is written back, linkurl is filled
            strHtml = Show("module", "__EVENTTARGET=&f=module&pmoduleid=1&doc_selType=2&doc_selParent=1&linkurl=/p.aspx%3ff%3dmodule%26moduleid%3d%7bmoduleid%7d", out doc, out p);
            // Without moduleid but with pmoduleid=1 the form is for a new child; the encoded
            // linkurl decodes to /p.aspx?f=module&moduleid={moduleid}.
            Assert.Contains("<option value=\"1\" title=\"系统\" selected=\"selected\">", strHtml);
            Web<TextBox>(doc, "txtName").Text = "新模块";
            doc.Save();
            // Save writes the new key 3 back into the request init values, and GetRedirectUrl
            // fills {moduleid} in linkurl with it.
            Assert.Equal("3", doc.GetRequestInit()["moduleid"]);
            Assert.Equal("新模块|1", Value("SELECT modulename||'|'||pmoduleid FROM tbModuleInfo WHERE moduleid=3"));
            Assert.Equal("/p.aspx?f=module&moduleid=3", NorviviaGridEx.GetRedirectUrl(p, doc));

            // only local linkurl targets are kept
            foreach (string strLink in new[] { "http://evil.example/x", "//evil.example/x", "/\\evil.example" })
            {
                // An absolute URL, a protocol-relative URL and a slash-backslash form must each
                // give the record's own URL instead of the target.
                Show("module", "f=module&moduleid=3&linkurl=" + HttpUtility.UrlEncode(strLink), out doc, out p);
                Assert.StartsWith("/p.aspx?f=module&moduleid=3", NorviviaGridEx.GetRedirectUrl(p, doc));
            }
        }

        [Fact]
        public void MasterPage_FillsPlaceholdersAndSlots_CheckboxBindsAndSaves()
        {
            TestDb.Create();
            NorviviaDocument doc;
            Page p;
            // selLevel 2 and selToConfig 1 come in as posted values and end up as
            // LOGTYPEEXCEPTLEVEL and ISTOCONFIG after the save.
            string strHtml = Show("logtype", "__EVENTTARGET=&f=logtype&doc_selLevel=2&doc_selToConfig=1", out doc, out p);
            Assert.Contains("<h3>审计日志类型</h3>", strHtml);
            // The master page places the template's description field before its save button.
            Assert.True(strHtml.IndexOf("name=\"doc_txtDesc\"") < strHtml.IndexOf("name=\"doc_btnSave\""));
            Assert.Contains("onclick=\"var __thischecked__=this.checked;$Y(&quot;doc_rowConfig&quot;).ctrl.style.display=(__thischecked__?&#39;&#39;:&#39;none&#39;)", strHtml);

            Web<TextBox>(doc, "txtDesc").Text = "登录";
            Web<CheckBox>(doc, "chkAudit").Checked = true;
            doc.Save();
            Assert.Equal("登录|2|1|1", Value("SELECT LOGTYPEDESC||'|'||LOGTYPEEXCEPTLEVEL||'|'||ISAUDIT||'|'||ISTOCONFIG FROM tbuserauditlogtype WHERE LOGTYPEID=1"));

            strHtml = Show("logtype", "f=logtype&typeid=1", out doc, out p);
            Assert.Contains("checked=\"checked\"", strHtml);
            // GetShowScript writes in the current checked value, showing doc_rowConfig and hiding
            // doc_rowNoConfig.
            Assert.Equal("$Y(\"doc_rowConfig\").ctrl.style.display=(true?'':'none');$Y(\"doc_rowNoConfig\").ctrl.style.display=(true?'none':'');",
                doc.GetMainControl().GetControlById("chkAudit").GetShowScript());
            Web<CheckBox>(doc, "chkAudit").Checked = false;
            doc.Save();
            Assert.Equal(0L, Value("SELECT ISAUDIT FROM tbuserauditlogtype WHERE LOGTYPEID=1"));

            // with no web controls (the list pages' Ajax saves) a checkbox keeps the value it is given
            doc = new NorviviaDocument(null);
            // This document has no name and no web controls. Its columns are generated and its key
            // is set by hand, then every control is made read-only, so Save(false) stores the
            // value given by SetData.
            doc.LoadFile(strGrid + "logtype.xml", false, false);
            doc.GenerateColumns(doc.GetMainControl());
            doc.SetRequestInit("typeid", 1);
            doc.GetMainControl().DoSomething(c => c.Editable = false, c => true);
            doc.GetMainControl().GetControlById("chkAudit").SetData(true);
            doc.Save(false);
            Assert.Equal(1L, Value("SELECT ISAUDIT FROM tbuserauditlogtype WHERE LOGTYPEID=1"));

            // a master page given no items drops its slots
            File.WriteAllText(strGrid + "t_master.xml", "<norvivia><div id='m'><c><yshmasterpage id=\"mp\" name=\"form\" desc=\"\"><a><xmlName><![CDATA[form]]></xmlName><title><![CDATA[空]]></title></a></yshmasterpage></c></div></norvivia>");
            // The master page's title becomes the h3 heading.
            strHtml = Show("t_master", "f=t_master", out doc, out p);
            Assert.Contains("<h3>空</h3>", strHtml);
            Assert.Single(doc.GetMainControl().Find(c => c.GetTag() == "table").Children);
            File.WriteAllText(strGrid + "t_master.xml", "<n><div id='m'><c><yshmasterpage id='mp'><a><xmlName><![CDATA[form]]></xmlName></a><c><yshmasterpageitem id='a'></yshmasterpageitem><yshmasterpageitem id='b'></yshmasterpageitem></c></yshmasterpage></c></div></n>");
            // A master page with two empty item slots only has to load and render without
            // throwing.
            Show("t_master", "f=t_master", out doc, out p);
        }

        [Fact]
        public void TemplatePage_UnchangedResaveKeepsDependentSelect()
        {
            TestDb.Create(true);
            // selParent's options come from SQL that reads selType through $Y('selType'), so the
            // parent list depends on the type.
            File.WriteAllText(strGrid + "t_dep.xml", "<n><data><tb name='tbModuleInfo'><w id='moduleid' col='moduleid'/></tb></data><div id='m'><c>"
                + "<select id='selType'><d col='moduletype'><options type='list'><x key='1'>模块</x><x key='2'>页面</x></options></d></select>"
                + "<select id='selParent'><d col='pmoduleid'><options type='sql'>select moduleid, modulename from tbModuleInfo where moduletype=$Y('selType')-1</options></d></select></c></div></n>");
            TestWeb.Client c = Admin();
            // The inner Browse renders record 3 and the outer one posts its fields back unchanged;
            // type and parent must still read 2 and 1 afterwards.
            Browse(c, "f=t_dep&moduleid=3", Browse(c, "f=t_dep&moduleid=3"));
            using (NorviviaGrid.CreateDBManager())
                Assert.Equal("2|1", Value("SELECT moduletype||'|'||pmoduleid FROM tbModuleInfo WHERE moduleid=3"));
        }

        [Fact]
        public void TemplatePage_MasterTitleShowsRequestInitValue()
        {
            TestDb.Create();
            File.WriteAllText(strGrid + "t_init.xml", "<n><data><tb name='tbuserauditlogtype'><w id='typeid' col='LOGTYPEID'/></tb></data><div id='m'><c>"
                + "<yshmasterpage id='mp' name='form' desc=''><a><xmlName><![CDATA[form]]></xmlName><title><![CDATA[init@typeid]]></title></a></yshmasterpage></c></div></n>");
            // The title init@typeid renders the request's typeid value, 7.
            Assert.Contains("<h3>7</h3>", Browse(Admin(), "f=t_init&typeid=7"));
        }

        [Fact]
        public void ControlCatalog_RegistersTbCtrlInfoRowsAndBindsClientClasses()
        {
            TestDb.Create();
            Page p = NewRequest("");
            // The rows cover an .ascx control, a class from the Norvivia assembly, and a tag from
            // Other.dll whose client class is named null.
            NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO tbCtrlInfo VALUES ('search',NULL,'~/Search.ascx','检索','NorviviaSearchJs'),"
                + "('tbar','Norvivia','NorviviaTabBar','页签','NorviviaTabBarJs'),('skipped','Other.dll','X','','null')");
            NorviviaGridEx.RegisterAllLib(true);

            NorviviaDocument doc = new NorviviaDocument("d");
            doc.LoadFile("<n><div id='m'><c><search id='s'/><tbar id='t'/><yshmasterpage id='mp'/></c></div></n>", true, false);
            List<NorviviaControl> lst = doc.GetMainControl().Children;
            Assert.Equal("search", lst[0].GetTag());
            Assert.IsType<NorviviaAscxControl>(lst[0]);
            Assert.IsType<NorviviaTabBar>(lst[1]);
            Assert.IsType<NorviviaMasterPage>(lst[2]);
            // skipped gets no control class, so loading it throws with the tag in the message; its
            // client class block is still registered below.
            Assert.Equal("未注册的控件：skipped", Assert.Throws<Exception>(() => doc.LoadFile("<n><skipped/></n>", false, false)).Message);

            NorviviaGridEx.RegisterClientClass(p);
            foreach (string strTag in new[] { "search", "tbar", "skipped", "yshmasterpage" })
                Assert.True(p.ClientScript.IsClientScriptBlockRegistered(p.GetType(), "ctrl_" + strTag));
        }

        /// <summary>
        /// Called by the dll option source through its m attribute: it returns two dictionaries,
        /// and the second one, holding the two parsed arguments, is expected to become the items.
        /// </summary>
        public static Dictionary<string, string>[] OptionItems(NorviviaDocument doc, string[] arrArg)
        {
            return new[] { new Dictionary<string, string>(), new Dictionary<string, string> { { arrArg[0], arrArg[1] } } };
        }

        [Fact]
        public void OptionSources_CreateDataForEachType()
        {
            TestDb.Create();
            NewRequest("");
            // Module ids become 1 甲 (type 1, index 2), 2 乙 (type 2) and 3 丙 (type 1, index 1).
            NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO tbModuleInfo (modulename,moduletype,moduleidx) VALUES ('甲',1,2),('乙',2,1),('丙',1,1)");
            NorviviaDocument doc = new NorviviaDocument("d");
            doc.LoadFile("<n><div id='m'><c><text id='txtType'/><label id='lbl'/></c></div></n>", false, false);
            // txtType holds 1 and is made read-only before the option sources read it through $Y.
            doc.GetMainControl().GetControlById("txtType").SetData("1");
            doc.GetMainControl().GetControlById("txtType").Editable = false;

            Func<string, NorviviaSelectData> fParse = strXml =>
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(strXml);
                NorviviaSelectData data = NorviviaSelectData.CreateData(xd.DocumentElement.GetAttribute("type"));
                data.ParseXml(xd.DocumentElement);
                return data;
            };
            // An unknown type gives null rather than throwing.
            Assert.Null(NorviviaSelectData.CreateData("none"));
            Assert.Equal("是,否", string.Join(",", fParse("<options type='xml' xml='YesNo'/>").GetItems(doc).Values));
            // A repeated key keeps its last text, so a becomes 3 while keeping its place before b.
            Assert.Equal("a:3,b:2", string.Join(",", ToPairs(fParse("<options type='list'><x key='a'>1</x><x key='b'>2</x><x key='a'>3</x></options>").GetItems(doc))));
            // The type-1 modules come back as 丙 before 甲, the reverse of their ids.
            Assert.Equal("丙,甲", string.Join(",", fParse("<options type='xmlsql'>ModuleFolders</options>").GetItems(doc).Values));

            // A#@#B: B gives the items (with the control's value as an SQL literal), A names the related controls
            NorviviaSelectData sql = fParse("<options type='sql'>select 1 from tbModuleInfo where moduleid=$Y('lbl')#@#select moduleid, modulename from tbModuleInfo where moduletype=$Y('txtType') order by moduleid</options>");
            // The part after #@# runs with $Y('txtType') as 1, selecting modules 1 and 3.
            Assert.Equal("1:甲,3:丙", string.Join(",", ToPairs(sql.GetItems(doc))));
            Assert.Equal("lbl", string.Join(",", sql.GetRelateControl(doc).ConvertAll(c => c.Id)));
            Assert.Equal("type:\"xmlsql\",options:{ db:\"\",sql :\"select 1 from tbModuleInfo where moduleid=$Y(\\u0027lbl\\u0027)#@#select moduleid, modulename from tbModuleInfo where moduletype=$Y(\\u0027txtType\\u0027) order by moduleid\"}", sql.GetJson());

            // a dll method returning an array of dictionaries gives its second one; its arguments are value-parsed
            NorviviaSelectData dll = fParse("<options type='dll' m=\"Norvivia.Tests/Norvivia.Tests.EngineTests/OptionItems($Y('txtType'),one)\"/>");
            // $Y('txtType') becomes 1 and "one" stays literal, giving the pair 1:one.
            Assert.Equal("1:one", string.Join(",", ToPairs(dll.GetItems(doc))));
            Assert.Equal("txtType", dll.GetRelateControl(doc)[0].Id);
        }

        private static IEnumerable<string> ToPairs(Dictionary<string, string> dict)
        {
            foreach (KeyValuePair<string, string> kv in dict)
                yield return kv.Key + ":" + kv.Value;
        }

        [Fact]
        public void TimeCtrl_ValueRulesAndDisplayStyles()
        {
            TestDb.Create();
            // Traced from the asserts below: y,m,1,d,2 gives 1 January of this year plus one month
            // and two days, and d,h,3 on tmAbs gives that day's midnight plus three hours.
            File.WriteAllText(strGrid + "t_time.xml", @"<n><div id='m'><c>
<time id='tmOffset'><a><value>y,m,1,d,2</value></a></time>
<time id='tmAbs'><a><value>2024-05-06 07:08:09</value></a></time>
<time id='tmRef'><a><value>d,h,3</value></a><sa><ref>tmAbs</ref></sa></time>
<time id='tmServer'><sa><fromserver>1</fromserver><disstyle>111110</disstyle></sa></time>
<time id='tmLocal'><a><value>2024-05-06 07:08:09</value></a><sa><dtstyle>1</dtstyle><disstyle>111111</disstyle></sa></time>
</c></div></n>");
            NorviviaDocument doc;
            Page p;
            // tmAbs's value is also sent in the query, in the doc_ form.
            string strHtml = Show("t_time", "f=t_time&doc_tmAbs=2024-05-06%2007:08:09", out doc, out p);
            Func<string, object> fData = strId => ((NorviviaDataUnit)doc.GetMainControl().GetControlById(strId)).GetData();

            DateTime dtYear = new DateTime(DateTime.Now.Year, 1, 1);
            Assert.Contains("show_picker_datetime('doc_tmOffset', '" + dtYear.AddMonths(1).AddDays(2).ToString("yyyy-MM-dd") + " 00:00:00', '0', '111000', false)", strHtml);
            // 2024-05-06 07:08:09 cut to its day, plus 3 hours, gives 03:00.
            Assert.Equal(new DateTime(2024, 5, 6, 3, 0, 0), fData("tmRef"));
            // tmServer takes the current time, checked within five seconds.
            Assert.True(Math.Abs(((DateTime)fData("tmServer") - DateTime.Now).TotalSeconds) < 5);
            Assert.Contains("<span id=\"doc_tmServer\">", strHtml);

            // read-only display of stored times: the default 111000 shows the date, dtstyle 1 the local form
            NewRequest("f=t_time");
            PlaceHolder ph = new PlaceHolder();
            // The callback runs before rendering: every control becomes read-only, and every
            // control except tmOffset gets the same stored time.
            NorviviaGrid.LoadForDisplay(null, ph, "t_time", new NorviviaDocument("r"), null, null, d =>
            {
                d.GetMainControl().DoSomething(c => c.Editable = false, c => true);
                d.GetMainControl().DoSomething(c => c.SetData(new DateTime(2024, 5, 6, 7, 8, 9)), c => c.Id != "tmOffset");
            });
            StringWriter sw = new StringWriter();
            ph.RenderControl(new HtmlTextWriter(sw));
            Assert.Contains("value=\"2024-05-06 07:08:09\">2024-05-06</span>", sw.ToString());
            Assert.Contains("<span id=\"r_tmServer\">2024-05-06 07:08</span>", sw.ToString());
            Assert.Contains(">2024年05月06日 07时08分09秒</span>", sw.ToString());
            // tmOffset keeps its rule text as value and shows nothing.
            Assert.Contains("<span id=\"r_tmOffset\" value=\"y,m,1,d,2\"></span>", sw.ToString());
        }
    }
}
