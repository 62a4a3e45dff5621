#pragma warning disable 1591
public class PDPConfig
{
	public const string FLOW_DB					= "FlowDB";						// 使用的数据字符串节点    del 
	public const string FLOW_PASS_URL			= "FlowPassUrl";				// 登陆后主界面    del		
	public const string FLOW_SHOW_NODEDETAIL	= "FlowNodeDetail";				// nouse
	public const string FLOW_DATA_MANAGEBIT		= "FlowDataManageBit";			// nouse
	public const string FLOW_PATH				= "WorkFlowPath";				// 工作流存储路径,仅保存流程文件 del

	public const string SYSTEM_ID				= "SubSystemName";				// 系统ID		del
	public const string SYSTEM_NAME				= "WebName";					// 系统名	del
	public const string SYSTEM_MODE				= "Mode";						// 未使用
	public const string SYSTEM_NEED_INSTANTMSG	= "InstantMessenger";			// 未使用
	public const string SYSTEM_LOGO_SHOW		= "ShowLogo";					// nouse
	public const string SYSTEM_SHOW_DUTY		= "ShowDuty";					// nouse

	public const string LOGIN_INVOKE_DLL		= "LoginDLL";					// 登陆时进行dll操作	del
	public const string LOGOUT_INVOKE_DLL		= "LogoutDLL";					// 退出时进行dll操作	del
	public const string LOGIN_DEFAULT_URL		= "DefaultURL";					// 登陆后主界面	del
	public const string LOGIN_DENY_MULTI_CLIENT	= "LoginOnlyOne";				// 不允许多终端登陆	
	public const string LOGIN_VIEWPAGE_CHECK	= "PageCheckUser";				// 页面开始检查核实用户合法性	
	public const string LOGIN_NEED_STRONG_PASSWORD= "NeedStrongPassword";		// 必须使用强口令		
	public const string LOGIN_EMBED_SYSTEM		= "EmbedSystem";				// 登陆进入内嵌系统	del
	public const string LOGIN_TIMEOUT			= "LoginTimeout";				// 超时退出时间

	public const string PSGP_NEED_GRAPH			= "NeedGraph";					// 未使用
	public const string PSGP_DEFAULT_OPEN_ID	= "defaultGraph";				// 未使用
	public const string PSGP_NET_SERVER			= "PsgpNetSvrIPPort";			// 网控服务器
	/// <summary>
	/// Entry name for the sketch scheme setting, the only constant here without a trailing note.
	/// </summary>
	public const string PSGP_NEED_VIEW_SCHEME	= "SketchScheme";
	public const string PSGP_DEVICE_DISPATCH_DEPT = "DispatchDept";				// 未使用
}
#pragma warning restore 1591
