/*
 * Renders grid pages through NorviviaGrid.LoadForDisplay into a PlaceHolder and checks the HTML,
 * the control JSON and the show script they emit. NorviviaGrid.GetSelectItems is then called
 * directly with option specs shaped like those the client sends back. The first test checks a
 * select whose item list depends on another select's value. The second writes a throwaway template
 * with edge-case controls: no options, an unknown options type, raw SQL with quotes and a newline,
 * and a checkbox.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using AjaxPro;
using FreeGrid;
using Xunit;

namespace Norvivia.Tests
{
    /// <summary>
    /// The option reload of a select whose SQL refers to another control: the page (module.xml through
    /// NorviviaGrid.LoadForDisplay) gives the client its option spec and relation, and the Ajax method
    /// that the client's UpdateOption calls returns the items for the related control's new value.
    /// </summary>
    [Collection("Db")]
    public class SelectReloadTests
    {
        [Fact]
        public void RelatedSelect_ReloadsItemsForTheRelatedValue()
        {
            TestDb.Create();
            EngineTests.NewRequest("f=module&moduleid=3");
            // Seeds three modules, two of type 1 and one of type 2, so the related select's SQL
            // has rows to filter.
            NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO tbModuleInfo (modulename,moduletype,moduleidx) VALUES ('甲',1,2),('丙',1,1),('页',2,3)");

            NorviviaDocument doc = new NorviviaDocument("my_doc");
            Assert.Contains("<option value=\"2\" title=\"丙\">", Render(doc, "module", null));
            NorviviaControl sel = doc.GetMainControl().GetControlById("selParent");
            Assert.Contains("data:{type:\"xmlsql\",options:{ db:\"\",sql :\"ModuleParents\"}}", sel.GetJSON(false));
            // This registration is what makes the client send selType's value, keyed by its
            // ClientID, when selParent reloads.
            Assert.Contains("$Y(\"my_doc_selParent\").AddRelate($Y(\"my_doc_selType\"));", sel.GetShowScript());

            // the spec as the client sends it back; the related value keyed by its ClientID, ordered as the SQL orders
            JavaScriptObject options = new JavaScriptObject { { "db", "" }, { "sql", "ModuleParents" } };
            // The value "2" and an empty value yield the same list, while "5" yields no items.
            Assert.Equal("2:丙,1:甲", Items(NorviviaGrid.GetSelectItems("xmlsql", options, new JavaScriptObject { { "my_doc_selType", "2" } })));
            Assert.Equal("", Items(NorviviaGrid.GetSelectItems("xmlsql", options, new JavaScriptObject { { "my_doc_selType", "5" } })));
            Assert.Equal("2:丙,1:甲", Items(NorviviaGrid.GetSelectItems("xmlsql", options, new JavaScriptObject { { "my_doc_selType", "" } })));
        }

        [Fact]
        public void TemplateControls_SelectWithoutOptionsQuotedSqlLowerCaseCheck()
        {
            TestDb.Create();
            // The SQL of selSql spans two lines and uses double-quoted aliases and a single-quoted
            // literal, to exercise escaping in the emitted JSON.
            File.WriteAllText(TestSite.Base + "conn/gridxml/t_ctrls.xml", @"<n><div id='m'><c>
<select id='selNone'/><select id='selBad'><d><options type='bogus'/></d></select>
<select id='selSql'><d><options type='sql'>select 1 as ""k"",
'x' as ""v""</options></d></select><checkbox id='chk'/></c></div></n>");
            EngineTests.NewRequest("f=t_ctrls");
            NorviviaDocument doc = new NorviviaDocument("doc");
            // The init callback sets the checkbox's data to "true" before rendering, which should
            // render it checked.
            string strHtml = Render(doc, "t_ctrls", d => d.GetMainControl().GetControlById("chk").SetData("true"));
            Assert.Contains("<select id=\"doc_selNone\" name=\"doc_selNone\"></select><select id=\"doc_selBad\" name=\"doc_selBad\"></select>", strHtml);
            Assert.Contains("<option value=\"1\" title=\"x\">x</option>", strHtml);
            Assert.Contains("options:{ db:\"\",sql :\"select 1 as \\\"k\\\",\\n\\u0027x\\u0027 as \\\"v\\\"\"}", doc.GetMainControl().GetControlById("selSql").GetJSON(false));
            Assert.Contains("name=\"doc_chk\" checked=\"checked\"", strHtml);
            // An unknown options type yields an empty item list.
            Assert.Equal("", Items(NorviviaGrid.GetSelectItems("bogus", new JavaScriptObject(), new JavaScriptObject())));
        }

        /// <summary>
        /// Loads the named grid file into a fresh PlaceHolder for the document, runs the optional
        /// init callback, and renders the result to a string.
        /// </summary>
        private static string Render(NorviviaDocument doc, string strFile, NorviviaClassExt.DoFunc1<NorviviaDocument> fInit)
        {
            PlaceHolder ph = new PlaceHolder();
            NorviviaGrid.LoadForDisplay(typeof(NorviviaGrid), ph, strFile, doc, null, null, fInit);
            StringWriter sw = new StringWriter();
            ph.RenderControl(new HtmlTextWriter(sw));
            return sw.ToString();
        }

        /// <summary>
        /// Formats each item as "value:text" from its first two entries, comma-joined.
        /// </summary>
        private static string Items(System.Collections.Generic.List<string[]> lst)
        {
            return string.Join(",", lst.ConvertAll(a => a[0] + ":" + a[1]));
        }
    }
}
