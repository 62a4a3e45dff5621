using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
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
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext ctx = new HttpContext(new SimpleWorkerRequest("p.aspx", "f=module&moduleid=3", new StringWriter()));
            HttpContext.Current = ctx;
            Page p = new Page();
            p.ProcessRequest(ctx);
            ctx.Handler = p;
            NorviviaGrid.GetDBAdapter("").ExecuteCommand("INSERT INTO tbModuleInfo (modulename,moduletype,moduleidx) VALUES ('甲',1,2),('丙',1,1),('页',2,3)");

            NorviviaDocument doc = new NorviviaDocument("my_doc");
            PlaceHolder ph = new PlaceHolder();
            NorviviaGrid.LoadForDisplay(typeof(NorviviaGrid), ph, "module", doc, null, null, null);
            StringWriter sw = new StringWriter();
            ph.RenderControl(new HtmlTextWriter(sw));
            Assert.Contains("<option value=\"2\" title=\"丙\">", sw.ToString());
            NorviviaControl sel = doc.GetMainControl().GetControlById("selParent");
            Assert.Contains("data:{type:\"xmlsql\",options:{ db:\"\",sql :\"ModuleParents\"}}", sel.GetJSON(false));
            Assert.Contains("$Y(\"my_doc_selParent\").AddRelate($Y(\"my_doc_selType\"));", sel.GetShowScript());

            // the spec as the client sends it back; the related value keyed by its ClientID, ordered as the SQL orders
            JavaScriptObject options = new JavaScriptObject { { "db", "" }, { "sql", "ModuleParents" } };
            Assert.Equal("2:丙,1:甲", Items(NorviviaGrid.GetSelectItems("xmlsql", options, new JavaScriptObject { { "my_doc_selType", "2" } })));
            Assert.Equal("", Items(NorviviaGrid.GetSelectItems("xmlsql", options, new JavaScriptObject { { "my_doc_selType", "5" } })));
            Assert.Equal("2:丙,1:甲", Items(NorviviaGrid.GetSelectItems("xmlsql", options, new JavaScriptObject { { "my_doc_selType", "" } })));
        }

        private static string Items(System.Collections.Generic.List<string[]> lst)
        {
            return string.Join(",", lst.ConvertAll(a => a[0] + ":" + a[1]));
        }
    }
}
