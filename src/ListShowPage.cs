/*
 * Serves the list page of a named report. After the login checks it either sends the Excel
 * download or builds the condition inputs and the table header from the report XML. It then
 * registers the page so the browser can fetch rows through GetAllListObject. The x query value
 * names both the .xml and the .xls file under conn/xmlfile.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using AjaxPro;
using FreeReportEx;
using SolteTec;

/// <summary>
/// ListShow.aspx?x=报表名[&amp;flowid=流程[&amp;state=状态过滤&amp;arg=参数]]：conn/xmlfile 下报表的条件列表，行由 Ajax 方法 GetAllListObject 取；
/// excel=1 时用同名 .xls 模板下载整个报表
/// </summary>
public class ListShowPage : FreeGrid.PDPBasePage
{
    protected string strCondHtml = string.Empty;
    protected string strHeadHtml = string.Empty;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Both checks must return true, or the page builds nothing.
        if (!NorviviaWebUI.PreLogin(this) || !NorviviaWebUI.CheckLogin(this))
            return;
        string strXml = Request.QueryString["x"];
        if (Request.QueryString["excel"] == "1")
        {
            // Returns right after the download, so no HTML is built.
            FreeReportUsing.DownloadExcel(this, Server.MapPath("~/conn/xmlfile/" + strXml + ".xls"), strXml + ".xls", "attachment;", null, null, "base", strXml);
            return;
        }

        using (FRDoc doc = new FRDoc())
        {
            // base.xml is loaded first and the report file second, into the same document. Either
            // one failing throws with the file's name.
            foreach (string str in new string[] { "base", strXml })
            {
                if (!doc.LoadFile(Server.MapPath("~/conn/xmlfile/" + str + ".xml"))) throw new Exception(string.Format("文件{0}不存在或者格式不正确！", str));
            }
            // No initializers are passed, so the inputs show the content defaults from the XML.
            strCondHtml = new FRHelper().GetConditionHTML(m.GetDBAdapter(""), doc, new InitConditionFunc[] { });
            StringBuilder sb = new StringBuilder();
            foreach (FRField f in doc.GetObjectList("field"))
                sb.AppendFormat("<th data-id=\"{0}\">{1}</th>", f.ID, HttpUtility.HtmlEncode(f.Descrptn));
            strHeadHtml = sb.ToString();
        }
        AjaxPro.Utility.RegisterTypeForAjax(typeof(ListShowPage));
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public static List<MyAjaxObject> GetAllListObject(string strXml, JavaScriptArray arrCondition, JavaScriptArray arrPage, JavaScriptArray arrState, string strExtraSQL, string strDB, string IsUserHTML)
    {
        // Ajax calls do not pass through OnLoad, so the login is checked again here without a
        // page. A failed check returns null.
        if (!NorviviaWebUI.CheckLogin(null))
            return null;
        return ListShowHelper.GetAllListObject(strXml, arrCondition, arrPage, arrState, strExtraSQL, strDB, IsUserHTML);
    }
}
