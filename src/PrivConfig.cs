/// <summary>
/// Config node names for privilege and login-limit settings. Inheriting Common makes GetConfig
/// callable through this class.
/// </summary>
public class PrivConfig : Common
{
	public const string PRIV_ROOTDEPT = "RootDeptIdx";							// 管理员部门
	public const string PRIV_SYSTEMID = "SystemID";								// 进入系统后删除数据部分使用								nouse
	public const string PRIV_SHOW_UNDEVICEUSER= "ShowUnDevidedUser";			// 显示未分配设备用户						isshowusernon

	public const string PRIV_MANAGE_SYSTEM	= "SystemPriv";						// 日志管理权限								MANAGE_XT
	public const string PRIV_MANAGE_BASEDATA= "DataPriv";						// 基础数据管理权限							MANAGE_JC
	public const string PRIV_MANAGE_DEVICE	= "DevicePriv";						// 设备管理权限								MANAGE_SB
	public const string PRIV_MANAGE_USER	= "UserPriv";						// 用户管理权限								MANAGE_YH
	public const string PRIV_MANAGE_SUBSYSTEM="SubSystemPriv";					// 菜单管理权限								MANAGE_CD

	public const string PRIV_LIMIT_IPMAC	= "LoginIP";						// 允许登陆管理员IP限制
	public const string PRIV_LIMIT_PASSWD_DAYS="PassLimitDays";					// 口令周期
	public const string PRIV_LIMIT_PASSWD_COUNT="PassUseCount";					// 禁止含口令个数
}
