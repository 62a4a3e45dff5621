/// <summary>
/// 模块权限判断：modulepriv 为空时人人可见；否则是以逗号分隔的权限位值(tbprivbits.bitValue)，
/// 用户持有其中任一位即可（直接授予或经角色）
/// </summary>
public class NorviviaPrivHelper
{
    private FlowServer.UserDB userDB = new FlowServer.UserDB(NorviviaGrid.GetUserDB());
    private string strUserNum;

    public NorviviaPrivHelper(int nUserNum, bool bCheckVersion)
    {
        strUserNum = nUserNum.ToString();
    }

    public bool Judge(string strPriv)
    {
        if (string.IsNullOrWhiteSpace(strPriv)) return true;
        // Each comma-separated bit is trimmed and checked in turn, and the first one the user
        // holds returns true. For example, "4, 8" passes if the user holds bit 4 or bit 8.
        foreach (string strBit in strPriv.Split(','))
        {
            if (userDB.IsHasBitPriv(strUserNum, strBit.Trim())) return true;
        }
        return false;
    }
}
