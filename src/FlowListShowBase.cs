/*
 * Extends the list display with workflow data. The constructor looks up a flow server and one flow
 * from the same id. AddFieldContent then fills report columns for each item. A field whose source
 * is dll is filled by calling a configured static method: the (server, flow, items) form when
 * HasMethod finds a three-parameter method, otherwise a database adapter plus the items. Two fixed
 * field ids get an operation link and a flow state for each item.
 */
using System;
using System.Collections.Generic;
using FreeReportEx;

using FlowServer;
using DBAdapte;
using System.Reflection;
using SolteTec;

public class FlowListShowBase : ListShowBase
{
    protected FlowServer.FlowServer fs = null;
    protected FlowServer.Flow flow = null;

    public FlowListShowBase(DBAdapterManager dm, string strFlowId) : base(dm)
    {
        // One id picks both the server and the flow on it; GetOperateUrl and AddFieldContent rely
        // on both fields.
        fs = FlowUsing.GetFlowServer(strFlowId);
        flow = fs.GetFlow(strFlowId);
    }

    public FlowServer.FlowServer FS
    {
        get { return fs; }
    }

    public Flow Flow
    {
        get { return flow; }
    }

    protected override void AddFieldContent(IFRDoc doc, FreeReportBuilderEx fb, FRField f, List<string> lstItem)
    {
        if (f.GetSource(doc) == "dll")
        {
            string s = f.GetColumn(doc);
            if (!string.IsNullOrEmpty(s))
            {
                SolteTec.NorviviaDllUsing dll = new SolteTec.NorviviaDllUsing();
                dll.Parse(s);

                // Looks for a public static method with exactly three parameters. Any lookup
                // failure counts as no match, so the call falls back to the two-argument form with
                // the default adapter.
                if (HasMethod(dll, 3))
                    fb.AddContent(f.ID, dll.Invoke(fs, this.flow, lstItem) as List<string>);
                else
                    fb.AddContent(f.ID, dll.Invoke(m.GetDBAdapter(""), lstItem) as List<string>);
            }
        }

        if (f.ID == "OperatingCol1")
        {
            List<string> lget = new List<string>();
            foreach (string s in lstItem)
            {
                // Each entry is a comma-separated triple: a fixed label, the URL from the
                // overridable GetOperateUrl, and an empty last part.
                lget.Add("处理," + GetOperateUrl(s) + ",");
            }
            fb.AddContent(f.ID, lget);
        }

        if (f.ID == "itemstate")
        {
            List<string> lget = new List<string>();
            foreach (string s in lstItem)
            {
                lget.Add(FlowHelper.GetFlowState(fs, this.flow, s,true));
            }
            fb.AddContent(f.ID, lget);
        }
    }


    protected virtual string GetOperateUrl(string strItem)
    {
        // Example: flow id F1 and item 42 give f.aspx?flowid=F1&itemid=42; the item id is appended
        // unchanged.
        return "f.aspx?flowid=" + flow.ID + "&itemid=" + strItem;
    }

    /// <summary>
    /// 判断这个dll是否有这个方法
    /// </summary>
    /// <param name="dll"></param>
    /// <param name="nArgs"></param>
    /// <returns></returns>
    private bool HasMethod(NorviviaDllUsing dll, int nArgs)
    {
        try
        {
            Type t = null;
            // A name without .dll is treated as an assembly name for Type.GetType. Otherwise the
            // path is mapped against the current web request and loaded from disk, which needs
            // HttpContext.Current.
            if (!dll.strDLL.ToLower().EndsWith(".dll"))
            {
                t = Type.GetType(dll.strClass + "," + dll.strDLL);
            }
            else
            {
                Assembly assembly = Assembly.LoadFrom(System.Web.HttpContext.Current.Server.MapPath(dll.strDLL));
                t = assembly.GetType(dll.strClass, true, false);
            }
            MethodInfo[] ms = t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
            foreach (MethodInfo info in ms)
            {
                if (info.Name == dll.strMethod)
                {
                    // Only the name and parameter count are compared, not parameter types, so any
                    // three-parameter overload matches.
                    if (info.GetParameters().Length == nArgs)
                        return true;
                }
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

}
