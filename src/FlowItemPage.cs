/*
 * Backs a flow item with a tbApprove row and lets the flow base class decide when it is shown,
 * created, updated or deleted. ShowItem renders each column as an input or textarea when the
 * node's privilege field list contains it, and as encoded read-only text otherwise. SaveFields
 * writes back only those listed columns from the posted form. After a successful flow action the
 * page redirects to itself, dropping the item id after a delete.
 */
using System;
using System.Data;
using System.Text;
using System.Web;
using DBAdapte;

/// <summary>
/// f.aspx：示例流程的项目页。业务记录在 tbApprove（itemid 即流程项目号）；
/// 节点权限字段中列出的列可以编辑，其余只读
/// </summary>
public class FlowItemPage : FlowMaster
{
    /// <summary>
    /// These are parallel arrays, and their order must match the SELECT column list in ShowItem
    /// because values are read by position.
    /// </summary>
    private static readonly string[] arrCol = { "title", "content" };
    private static readonly string[] arrColName = { "标题", "内容" };
    protected string strFields = "";

    protected override void InitPage(DBAdapter dba)
    {
        NorviviaWebUI.Include(this, "/conn/jsfile/FlowSubmit.js");
        base.InitPage(dba);
    }

    protected override void ShowItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        string[] arrValue = new string[arrCol.Length];
        using (IDataReader dr = dba.ExecuteReader("SELECT title,content FROM tbApprove WHERE itemid={0}", strItem))
        {
            if (dr.Read())
            {
                for (int i = 0; i < arrCol.Length; i++)
                    arrValue[i] = dr[i].ToString();
            }
        }
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < arrCol.Length; i++)
        {
            string strValue = HttpUtility.HtmlEncode(arrValue[i]);
            sb.Append("<p>" + arrColName[i] + "：");
            if (!lsPrivField.Contains(arrCol[i]))
                sb.Append(strValue);
            else if (i == 0)
                sb.AppendFormat("<input name=\"{0}\" value=\"{1}\" />", arrCol[i], strValue);
            else
                sb.AppendFormat("<br /><textarea name=\"{0}\" rows=\"6\" cols=\"60\">{1}</textarea>", arrCol[i], strValue);
            sb.Append("</p>");
        }
        strFields = sb.ToString();
    }

    protected override string CreateItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        // A blank row is inserted first so that its rowid can serve as the item id; the permitted
        // columns are then filled by update.
        string strId = dba.ExecuteInsertCommandGetID("INSERT INTO tbApprove DEFAULT VALUES").ToString();
        SaveFields(dba, strId);
        return strId;
    }

    protected override bool UpdateItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        SaveFields(dba, strItem);
        return true;
    }

    // 只写节点允许编辑的列
    private void SaveFields(DBAdapter dba, string strId)
    {
        foreach (string strCol in arrCol)
        {
            if (lsPrivField.Contains(strCol))
                dba.ExecuteCommand("UPDATE tbApprove SET " + strCol + "={0} WHERE itemid={1}", Request.Form[strCol], strId);
        }
    }

    protected override bool DeleteItem(DBAdapter dba, FlowServer.FlowServer fs)
    {
        base.DeleteItem(dba, fs);
        dba.ExecuteCommand("DELETE FROM tbApprove WHERE itemid={0}", strItem);
        return true;
    }

    // 成功后重新打开项目（删除后为新项目）；失败时页面显示 strErrMsg
    protected override void ShowFlowResult(int iFlowType, bool bOK)
    {
        if (bOK)
            Response.Redirect("f.aspx?flowid=" + HttpUtility.UrlEncode(strFlow)
                + (iFlowType == (int)FlowState.eDelete ? "" : "&itemid=" + strItem), false);
    }
}
