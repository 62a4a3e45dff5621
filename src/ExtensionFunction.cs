/*
 * Extension methods on DBAdapter that ignore the adapter they are called on and pass any non-null
 * audit log to the adapter named "ConnMain" from the current DB manager.
 */
using AjaxPro;
using DBAdapte;
using System.Web;
using System.Web.UI;
using System.Data.OleDb;
using SolteTec;

public static class ExtensionFunction
{
    public static void ExSaveAuditLog(this DBAdapter db, AuditLog alog)
    {
        if (alog == null) return;
        NorviviaGrid.GetCurrDBManager().GetDBAdapter("ConnMain").SaveAuditLog(alog);
    }

    public static void ExAddAuditLog(this DBAdapter db, AuditLog alog)
    {
        if (alog == null) return;
        NorviviaGrid.GetCurrDBManager().GetDBAdapter("ConnMain").AddAuditLog(alog);
    }
}
