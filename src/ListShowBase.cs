/*
 * Loads a paged report from the XML file named by XmlFile and lets subclasses fill it. GetReport
 * hands two callbacks to the report loader. The first applies the caller's report and condition
 * initializers. The second counts the rows of the report's content source into Rows, then runs
 * FillFullContent and the per-field fill.
 */
using System.Collections.Generic;
using System.Web;
using DBAdapte;
using FreeReportEx;

public class ListShowBase
{
    protected DBAdapterManager m = null;
    protected string strXml = string.Empty;
    /// <summary>
    /// Row count of the content source, set by the fill callback; it stays 0 until that callback
    /// runs or when no source is found.
    /// </summary>
    int nContentRows = 0;
    public ListShowBase(DBAdapterManager dm)
    {
        m = dm;
    }
    public string XmlFile
    {
        get { return strXml; }
        set { strXml = value; }
    }
    public FreeReportBuilderEx GetReport(InitConditionFunc fInit)
    {
        return GetReport(fInit, null);
    }
    public FreeReportBuilderEx GetReport(InitConditionFunc fInitCondition, FreeReportUsing.InitReportFunc fInitReport)
    {
        return FreeReportUsing.LoadPageReport(HttpContext.Current.Server, m,
            delegate(IFRDoc doc, FreeReportBuilderEx fb)
            {
                // The report initializer runs before the condition initializer, which gets the
                // adapter for an empty name.
                if (fInitReport != null)
                    fInitReport(doc, fb);
                if (fInitCondition != null)
                    fInitCondition(m.GetDBAdapter(string.Empty), doc);
            }
            ,
            delegate(DBAdapterManager m, IFRDoc doc, FreeReportBuilderEx fb)
            {
                // Inside this callback, m is the delegate's parameter, not the field. The source
                // named content is preferred, with main as the fallback, and its data is read as a
                // list of rows to count them.
                FRSource fs = doc.GetObject("source", "content") as FRSource;
                if (fs == null)
                    fs = doc.GetObject("source", "main") as FRSource;
                if(fs != null)
                    nContentRows = ((List<List<object>>)fs.GetReportSource(m, doc as FRDoc).GetData().Data).Count;
                FillFullContent(m, doc, fb);
                FillFieldContent(m, doc, fb);
            }
            , "base", strXml);
    }


    public int Rows
    {
        get
        {
            return nContentRows;
        }
    }
    protected virtual void SetConditionContent(DBAdapter db, IFRDoc doc)
    {
    }
    protected virtual void FillFullContent(DBAdapterManager m, IFRDoc doc, FreeReportBuilderEx fb)
    {
    }
    void FillFieldContent(DBAdapterManager m, IFRDoc doc, FreeReportBuilderEx fb)
    {
        // Fields are filled only when the report has id values, and the same id list is passed to
        // every field's handler.
        List<string> lstItem = fb.GetContent("id");
        if (lstItem.Count == 0)
            return;
        foreach (FRField f in doc.GetObjectList("field"))
        {
            AddFieldContent(doc, fb, f, lstItem);
        }
    }
    /// <summary>
    /// Only fields whose source is dll and whose column text is set get content. The column text is
    /// parsed into a call target and invoked with the empty-name adapter and the id list. The list
    /// it returns is stored under the field ID.
    /// </summary>
    protected virtual void AddFieldContent(IFRDoc doc, FreeReportBuilderEx fb, FRField f, List<string> lstItem)
    {
        if(f.GetSource(doc) == "dll")
        {
            string strData = f.GetColumn(doc);
            if(!string.IsNullOrEmpty(strData))
            {
                SolteTec.NorviviaDllUsing du = new SolteTec.NorviviaDllUsing();
                du.Parse(strData);
                fb.AddContent(f.ID,du.Invoke(new object[]{m.GetDBAdapter(""), lstItem}) as List<string>);
            }
        }
        
    }
}
