/*
 * Static helpers for configuration, department lookups, XML-to-DataSet conversion and user lists,
 * plus an Ajax method that checks whether a user exists. GetConfig and SetConfig default the root
 * to "Config" and delegate to ConfigHelper, while ddlConfig fills a drop-down from a Config.xml
 * node. GetArea follows each of a user's departments to its parent chain and maps it through
 * GetSplitArea. GetSystemUseUserList filters station-related users by a privilege bit and adds
 * number and name columns. GetRootDept returns a configured index unless a configured DLL supplies
 * one for the user.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Web;
using System.Web.UI.WebControls;
using DBAdapte;
using FreeGrid;
using Linger.Common;

/// <summary>
/// StaFunction 的摘要说明
/// </summary>
public class StaFunction
{
    private static Linger.Common.XmlHelper xmlhelper = new Linger.Common.XmlHelper("ProcInfoSql.xml");

    public static string GetConfig(string strNode)
    {
        return GetConfig(strNode, "Config");
    }
    /// <summary>
    /// 获取/config/下的配置文件
    /// </summary>
    /// <param name="strNode"></param>
    /// <returns></returns>
    public static string GetConfig(string strNode,string strRoot)
    {
        return  ConfigHelper.GetConfig(strRoot, strNode);
    }
    public static bool SetConfig(string strNode, string strValue)
    {
        return SetConfig(strNode, strValue, "Config");
    }
    public static bool SetConfig(string strNode, string strValue,string strRoot)
    {
        return ConfigHelper.SetConfig(strRoot, strNode, strValue);
    }
    public static void ddlConfig(DropDownList ddl, string strNode)
    {
        Linger.Common.XmlHelper xh = new Linger.Common.XmlHelper(AppDomain.CurrentDomain.BaseDirectory + "Config/Config.xml");
        XmlNode xmlnd = xh.GetXmlNode(strNode);
        foreach (XmlNode nd in xmlnd.ChildNodes)
        {
            // Every child needs a "value" attribute; the item's text and its title both come from
            // the inner text. A missing node or attribute throws a NullReferenceException.
            ListItem li = new ListItem(nd.InnerText, nd.Attributes["value"].Value);
            li.Attributes["title"] = nd.InnerText;
            ddl.Items.Add(li);
        }

    }
    /// <summary>
    /// 输入用户序号，返回大部门名称
    /// </summary>
    /// <param name="strUserID"></param>
    /// <returns></returns>
    public static string[] GetArea(string strUserID)
    {

        ArrayList arr = new ArrayList();


        Linger.Device.DeviceParamOperate po = NorviviaGrid.GetDeviceParamOperate();
        // Each lookup returns an object array: element 0 is a success flag and element 1 the
        // payload, here a string array of department ids, each parsed with int.Parse.
        object[] obj = po.GetDeptByUser(strUserID);
        if (Convert.ToBoolean(obj[0]))
        {
            string[] mem = obj[1] as string[];
            foreach (string dp in mem)
            {
                obj = po.GetParentDept(int.Parse(dp));
                if (Convert.ToBoolean(obj[0]))
                {
                    // A leading comma is added so the first id in the chain can match the ",id,"
                    // patterns.
                    string str = GetSplitArea("," + obj[1].ToString());
                    // Empty results and duplicates are dropped, and the order of first appearance
                    // is kept.
                    if (str != "" && !arr.Contains(str))
                        arr.Add(str);
                }

            }
        }

        // With no departments or a failed lookup, this is an empty array.
        String[] strarr = new String[arr.Count];
        for (int i = 0; i < strarr.Length; i++)
        {
            strarr[i] = arr[i].ToString();
        }
        return strarr;
    }
    public static string GetSplitArea(string strDept)
    {
        // Tests run in fixed order and the first match wins, so ",1,36,45," returns "24" although
        // ",45," is also present. The last test needs the string to start with ",23,". No match
        // returns "".
        if (strDept.IndexOf(",36,") != -1)
            return "24";
        else if (strDept.IndexOf(",45,") != -1)
            return "25";
        else if (strDept.IndexOf(",35,") != -1)
            return "26";
        else if (strDept.IndexOf(",42,") != -1)
            return "27";
        else if (strDept.IndexOf(",34,") != -1)
            return "28";
        else if (strDept.IndexOf(",47,") != -1)
            return "29";
        else if (strDept.StartsWith(",23,"))
            return "0";
        return "";
    }
    public static DataSet ConvertXMLToDataSet(string xmlData)
    {
        StringReader stream = null;
        XmlTextReader reader = null;
        try
        {
            DataSet xmlDS = new DataSet();
            stream = new StringReader(xmlData);
            // Load the XmlTextReader from the stream
            reader = new XmlTextReader(stream);
            // A null resolver stops the reader from fetching external DTDs or entities.
            reader.XmlResolver = null;
            xmlDS.ReadXml(reader);
            return xmlDS;
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            if (reader != null) reader.Close();
        }
    }
    public static DataTable GetAllUserTable()
    {
        // Columns are aliased to id, no and name; GetSystemUseUserList looks users up through
        // these names.
        return NorviviaGrid.GetUserDB().ExecuteDataSet("SELECT userid AS id, usernum AS [no], username AS name FROM dbUser").Tables[0];
    }

    public static DataTable GetSystemUseUserList(string strBit)
    {
        #region 参数控制
        
        UserPrivilege.UserCtrlClass Uc = NorviviaGrid.GetUserPrivilege();

        DataTable dtRet = new DataTable();
        DataTable dt=new DataTable();
        DataTable dtAllUser = GetAllUserTable();
        string strStaID = GetConfig("SelUserDept");
        Linger.Device.DeviceParamOperate po = NorviviaGrid.GetDeviceParamOperate();
        // The SelUserDept config value is placed inside IN (...), and the payload comes back as a
        // DataSet.
        object[] objArr=po.GetDataSet("dbStaUserRela where staid IN ({0}) order by userid", strStaID);

        if (Convert.ToBoolean(objArr[0]))
        {
            // An empty bit returns the relation table unfiltered and without the added usernum and
            // username columns.
            if (strBit.Length == 0)
            {
                return (objArr[1] as DataSet).Tables[0];
            }
            else
            {
                dt = (objArr[1] as DataSet).Tables[0];
                // Clone copies only the schema. A row is imported only if its user exists in
                // dbUser and GetBitIDPrivilege for that user's number and the bit is non-zero.
                dtRet = dt.Clone();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow[] drArr = dtAllUser.Select("id='" + dt.Rows[i]["userid"].ToString() + "'");
                    if (drArr.Length == 0)
                    {
                        continue;
                    }
                    if (Uc.GetBitIDPrivilege(int.Parse(drArr[0]["no"].ToString()), strBit) == 0)
                        continue;

                    dtRet.ImportRow(dt.Rows[i]);
                }

                // This second pass fills number and name from the user table, using empty strings
                // when the user is not found.
                dtRet.Columns.Add("usernum", typeof(String));
                dtRet.Columns.Add("username", typeof(String));
                for (int i = 0; i < dtRet.Rows.Count; i++)
                {
                    DataRow[] drArr = dtAllUser.Select("id='" + dtRet.Rows[i]["userid"].ToString() + "'");
                    if (drArr.Length == 0)
                    {
                        dtRet.Rows[i]["usernum"] = string.Empty;
                        dtRet.Rows[i]["username"] = string.Empty;
                    }
                    else
                    {
                        dtRet.Rows[i]["usernum"] = drArr[0]["no"];
                        dtRet.Rows[i]["username"] = drArr[0]["name"];
                    }
                }
                return dtRet;
            }

        }
        #endregion
        // A failed lookup returns a DataTable with no columns.
        return new DataTable();
    }
    [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.Read)]
    public string CheckUser(string strUser)
    {
        // The DB manager lives only for this check. A positive user number means the user exists,
        // and the answer is lowercase "true" or "false" for script callers.
        using (NorviviaGrid.CreateDBManager())
        {
            UserPrivilege.UserCtrlClass Uc = NorviviaGrid.GetUserPrivilege();
            bool bRet = (Uc.GetUserNumbyID(strUser) > 0);
            return bRet.ToString().ToLower();
        }

    }

    public static string GetRootDept(string userid)
    {
        // Without a RootDeptDLL value, the RootDeptIdx value is returned as is; otherwise the DLL
        // is invoked with the user id and its result replaces it.
        string deptidx = StaFunction.GetConfig("RootDeptIdx");
        string ndllpath = StaFunction.GetConfig("RootDeptDLL");
        if (!string.IsNullOrEmpty(ndllpath))
        {
            SolteTec.NorviviaDllUsing dllUsing = new SolteTec.NorviviaDllUsing();
            dllUsing.Parse(ndllpath);
            deptidx = dllUsing.Invoke(userid).ToString();
        }
        return deptidx;
    }
}
