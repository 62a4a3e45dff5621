/*
 * Web service that returns the subsystem name from configuration and a user's module display
 * information as an XML string, looked up either by user number or by user ID. Both information
 * methods catch every exception and return an empty string.
 */
using System.Web;
using System.Web.Services;
using Linger.Common;
using FreeGrid;
using UserPrivilege;

/// <summary>
/// SystemModule 的摘要说明
/// </summary>
[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class SystemModule : System.Web.Services.WebService
{

    public SystemModule()
    {
    }
    [WebMethod]
    public string GetSystemID()
    {
        return Common.GetConfig("SubSystemName");
    }

    [WebMethod(EnableSession = true)]
    public string GetAllShowInfoXml(int nUserNum,string path)
    {
        try
        {
            // Session "invokeuser" holds the user number only while ModuleHelper.GetAllShowInfo
            // runs. When that call throws, the catch returns without resetting it.
            Session["invokeuser"] = nUserNum;
            string strRet = FreeGrid.ModuleHelper.GetAllShowInfo(nUserNum, path);
            Session["invokeuser"] = null;
           return strRet;
        }
        catch
        {
            return string.Empty;
        }
    }

    [WebMethod(EnableSession = true)]
    public string GetAllShowInfoXmlById(string strUserId,string path)
    {
        try
        {
            // The number is resolved within a DB manager scope, and the inner call also runs
            // inside it; whatever GetUserNumbyID returns is passed on unchanged.
            using (NorviviaGrid.CreateDBManager())
            {
                UserCtrlClass Uc = NorviviaGrid.GetUserPrivilege();
                int nUserNum = Uc.GetUserNumbyID(strUserId);
                return GetAllShowInfoXml(nUserNum,path);
            }
        }
        catch
        {
            return string.Empty;
        }
    }
}
