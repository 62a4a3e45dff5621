/*
 * Builds reports from one or more XML definition files. The files are loaded into one document,
 * and its field objects are grouped by source name. Each group then becomes builder content:
 * groups that name a source object become data content, groups that name a condition become
 * per-field condition content, and all other groups are skipped. The old class works with one
 * DBAdapter; the newer class takes a DBAdapterManager and decrypts marked fields. Page overloads
 * map short names to XML paths, and the Excel methods fill a template workbook from the builder's
 * field values, then save it or send it as a download.
 */
using DBAdapte;
using FreeReportEx;
using NPOI.HSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using SolteTec.Fill;

#region old
public class OldFreeReportUsing
{
    public static FreeReportBuilderEx LoadReport(DBAdapter db, InitConditionFunc fInit, LoadDoneFunc fDone, params string[] arrXml)
    {
        // Every file is loaded in turn. The first one that fails throws with its path, so no
        // builder is returned for a partial set of files.
        var d0 = new FRDoc();
        foreach (var item in arrXml)
            if (!d0.LoadFile(item)) throw new Exception(string.Format("文件{0}不存在或者格式不正确！", item));

        var fb = new FreeReportBuilderEx();
        // fInit runs after all files are loaded but before fields are read, so what it sets on the
        // document is in place for the grouping below.
        if (fInit != null)
            fInit(db, d0);

        // Example: fields A and B with source "s1" and C with source "c1" give {"s1":[A,B],
        // "c1":[C]}, so each source is added to the builder once with all its fields.
        var dic = new Dictionary<string, List<FRField>>();
        foreach (var x in d0.GetObjectList("field"))
        {
            string strSource = x.GetSource(d0);
            if (!dic.ContainsKey(strSource)) dic[strSource] = new List<FRField>();
            dic[strSource].Add(x);
        }

        // The document is disposed only after the loop and fDone have run, so the done callback
        // still sees it open.
        using (d0)
        {
            foreach (var kv in dic)
            {
                var f0 = d0.GetObject("source", kv.Key) as FRSource;
                // A key that names no source is looked up as a condition. Each field's column text
                // is parsed as an int, so column "2" calls GetConditionContent(2), and non-numeric
                // text makes int.Parse throw.
                if (f0 == null)
                {
                    var f1 = d0.GetObject("condition", kv.Key) as FRCondition;
                    // Keys that name neither a source nor a condition add nothing.
                    if (f1 == null) continue;
                    for (int i = 0; i < kv.Value.Count; i++)
                        fb.AddContent(kv.Value[i].ID, f1.GetConditionContent(int.Parse(kv.Value[i].GetColumn(d0))));
                    continue;
                }

                var lstField = new List<FreeFieldInfo>();
                foreach (var x in kv.Value)
                    lstField.Add(new FreeFieldInfo(x.ID, kv.Key, x.GetColumn(d0), null, x.GetFilter(d0)));

                // One AddContent call per source, carrying every field grouped under it and the
                // source's OrderBy.
                fb.AddContent(f0.GetReportSource(db, d0), lstField, f0.OrderBy);
            }
            if (fDone != null) fDone(db, d0, fb);
        }
        return fb;
    }

    /// <summary>
    /// Wraps the lists into one init callback with a fixed order: condition initializers, then
    /// GetConditionHTML on the document, then input initializers.
    /// </summary>
    public static FreeReportBuilderEx LoadReport(FRHelper h, DBAdapter db, List<InitConditionFunc> lstInitCondition, List<InitConditionFunc> lstInitInput, LoadDoneFunc fDone, params string[] arrXml)
    {
        return LoadReport(db, (db0, doc0) =>
        {
            if (lstInitCondition != null)
            {
                foreach (var x0 in lstInitCondition) x0(db0, doc0);
            }

            var strHtml = h.GetConditionHTML(db0, doc0, new InitConditionFunc[] { });

            if (lstInitInput != null)
            {
                foreach (var x0 in lstInitInput) x0(db0, doc0);
            }
        },
        fDone, arrXml);
    }


    public static FreeReportBuilderEx LoadPageReport(Page p, DBAdapter db, InitConditionFunc fInit, LoadDoneFunc fDone, params string[] arrXml)
    {
        return LoadPageReport(p.Server, db, fInit, fDone, arrXml);
    }

    /// <summary>
    /// Each short name maps to a file under the site folder, e.g. "sales" becomes
    /// MapPath("~/conn/xmlfile/sales.xml").
    /// </summary>
    public static FreeReportBuilderEx LoadPageReport(HttpServerUtility s, DBAdapter db, InitConditionFunc fInit, LoadDoneFunc fDone, params string[] arrXml)
    {
        var arrPath = new string[arrXml.Length];
        for (int i = 0; i < arrXml.Length; i++)
        {
            arrPath[i] = s.MapPath("~/conn/xmlfile/" + arrXml[i] + ".xml");
        }

        return LoadReport(db, fInit, fDone, arrPath);
    }

    /// <summary>
    /// Called once after all content is added, while the document is still open.
    /// </summary>
    public delegate void LoadDoneFunc(DBAdapter db, IFRDoc doc, FreeReportBuilderEx fb);
}
#endregion old

/// <summary>
/// Same load, group and fill flow as the old class, but sources receive a DBAdapterManager and the
/// init callback also receives the builder.
/// </summary>
public class FreeReportUsing
{
    public static FreeReportEx.FreeReportBuilderEx LoadReport(DBAdapterManager m, InitReportFunc fInit, LoadDoneFunc fDone, params string[] arrXml)
    {
        var d0 = new FreeReportEx.FRDoc();
        foreach (var item in arrXml)
            if (!d0.LoadFile(item)) throw new Exception(string.Format("文件{0}不存在或者格式不正确！", item));

        var fb = new FreeReportEx.FreeReportBuilderEx();
        if (fInit != null)
            fInit(d0,fb);

        var dic = new Dictionary<string, List<FreeReportEx.FRField>>();
        foreach (var x in d0.GetObjectList("field"))
        {
            string strSource = x.GetSource(d0);
            if (!dic.ContainsKey(strSource)) dic[strSource] = new List<FreeReportEx.FRField>();
            dic[strSource].Add(x);
        }

        using (d0)
        {
            foreach (var kv in dic)
            {
                var f0 = d0.GetObject("source", kv.Key) as FreeReportEx.FRSource;
                if (f0 == null)
                {
                    var f1 = d0.GetObject("condition", kv.Key) as FreeReportEx.FRCondition;
                    if (f1 == null) continue;
                    for (int i = 0; i < kv.Value.Count; i++)
                        fb.AddContent(kv.Value[i].ID, f1.GetConditionContent(int.Parse(kv.Value[i].GetColumn(d0))));
                    continue;
                }

                var lstField = new List<FreeReportEx.FreeFieldInfo>();
                foreach (var x in kv.Value)
                {
                    // A null display function is passed for unmarked fields, leaving the builder
                    // to choose how they are shown.
                    FreeReportEx.ReportShow.ShowFunc f000 = null;
                    // Fields whose Descrptn ends with "_加密" show their decrypted value wrapped in
                    // double quotes. A null value shows as two quote characters.
                    if(x.Descrptn.EndsWith("_加密"))
                        f000 = o =>
                     {
                         if (o == null) return "\"\"";
                         else return "\"" + SolteTec.Encryption.Decrypt(o.ToString()) + "\"";
                     };

                    lstField.Add(new FreeReportEx.FreeFieldInfo(x.ID, kv.Key, x.GetColumn(d0),f000, x.GetFilter(d0)));
                }

                // The source receives the manager instead of a single adapter.
                fb.AddContent(f0.GetReportSource(m, d0), lstField, f0.OrderBy);
            }
            if (fDone != null) fDone(m, d0, fb);
        }
        return fb;
    }


    public static FreeReportEx.FreeReportBuilderEx LoadReport(FreeReportEx.FRHelper h,DBAdapterManager m,List<InitReportFunc> lstInitCondition, List<InitReportFunc> lstInitInput, LoadDoneFunc fDone, params string[] arrXml)
    {
        // Same order as the old overload: condition initializers, then condition HTML, then input
        // initializers, all before fields are read.
        return LoadReport(m, (doc0,fb0) =>
        {
            if (lstInitCondition != null)
            {
                foreach (var x0 in lstInitCondition) x0(doc0,fb0);
            }

            var strHtml = h.GetConditionHTML(m.GetDBAdapter(string.Empty), doc0, new FreeReportEx.InitConditionFunc[] { });

            if (lstInitInput != null)
            {
                foreach (var x0 in lstInitInput) x0(doc0,fb0);
            }
        },
        fDone, arrXml);
    }

    public static FreeReportEx.FreeReportBuilderEx LoadPageReport(Page p, DBAdapterManager m, InitReportFunc fInit, LoadDoneFunc fDone, params string[] arrXml)
    {
        return LoadPageReport(p.Server, m, fInit, fDone, arrXml);
    }

    public static FreeReportEx.FreeReportBuilderEx LoadPageReport(HttpServerUtility s, DBAdapterManager m, InitReportFunc fInit, LoadDoneFunc fDone, params string[] arrXml)
    {
        var arrPath = new string[arrXml.Length];
        for (int i = 0; i < arrXml.Length; i++)
        {
            arrPath[i] = s.MapPath("~/conn/xmlfile/" + arrXml[i] + ".xml");
        }

        return LoadReport(m, fInit, fDone, arrPath);
    }

    public static HSSFWorkbook ExportExcel(HttpServerUtility s, DBAdapterManager m, string strTemplateExcel, InitReportFunc fInit, LoadDoneFunc fDone, params string[] arrXml)
    {
        // The export's own init runs inside LoadPageReport, before fields are grouped, so the
        // display functions are set before any content is added.
        var fb = LoadPageReport(s, m,
            delegate (FreeReportEx.IFRDoc doc0, FreeReportEx.FreeReportBuilderEx fb0) {
                // Text, number and special values are shown with plain ToString. Time values are
                // formatted as dates. A null value of any kind becomes an empty string.
                fb0.ShowSpecialFunc = fb0.ShowDoubleFunc = fb0.ShowStringFunc = o =>
                {
                    if (o == null) return string.Empty;
                    return o.ToString();
                };
                fb0.ShowTimeFunc = o =>
                {
                    if (o == null) return string.Empty;
                    else if (o.GetType() == typeof(DateTime)) return Time.Format.GetDateTimeStr((DateTime)o, false);
                    else return o.ToString();
                }; 
                

                // The caller's fInit runs after the defaults are set, so any display function it
                // assigns replaces them.
                if (fInit != null) fInit(doc0, fb0);
            },
            fDone,
            arrXml);

        // Every field ID and its value from the builder is copied into the Content that
        // ExcelFiller uses to fill the template.
        var d = new Content();
        var lst = fb.GetAllFieldValues();
        foreach (var kv in lst)
            d.Add(kv.Key, kv.Value);

        var wb = ExcelFiller.FillExcel(strTemplateExcel, d);
        return wb;
    }

    public static void ExportExcel(HttpServerUtility s, DBAdapterManager m, string strTemplateExcel,string strSaveExcel, InitReportFunc fInit, LoadDoneFunc fDone, params string[] arrXml)
    {
        var wb = ExportExcel(s, m, strTemplateExcel, fInit, fDone, arrXml);
        // File.Create overwrites an existing file at strSaveExcel; the stream is closed after the
        // workbook is written.
        using (var f0 = System.IO.File.Create(strSaveExcel))
        {
            wb.Write(f0);
        }
    }

    public static void DownloadExcel(Page p, DBAdapterManager m,string strTemplateExcel,string strDownloadFile,string strDownloadArg, InitReportFunc fInit, LoadDoneFunc fDone, params string[] arrXml)
    {
        var wb = ExportExcel(p.Server, m, strTemplateExcel, fInit, fDone, arrXml);
        // The workbook is written to memory, and the whole byte array is handed to the download
        // helper with the file name and argument.
        using (var wStream = new System.IO.MemoryStream())
        {
            wb.Write(wStream);
            NorviviaUpdown.DownloadBuffer(p, wStream.ToArray(), strDownloadFile,strDownloadArg);
        }
    }

    public static void DownloadExcel(Page p, string strTemplateExcel, string strDownloadFile, string strDownloadArg, InitReportFunc fInit, LoadDoneFunc fDone, params string[] arrXml)
    {
        // Uses the current DB manager from NorviviaGrid instead of one passed in by the caller.
        var m = NorviviaGrid.GetCurrDBManager();
        DownloadExcel(p,m, strTemplateExcel, strDownloadFile, strDownloadArg, fInit, fDone, arrXml);
    }

    /// <summary>
    /// Receives the loaded document and the builder before fields are grouped.
    /// </summary>
    public delegate void InitReportFunc(FreeReportEx.IFRDoc doc, FreeReportEx.FreeReportBuilderEx fb);
    public delegate void LoadDoneFunc(DBAdapterManager m, FreeReportEx.IFRDoc doc, FreeReportEx.FreeReportBuilderEx fb);
}
