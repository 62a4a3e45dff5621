using System;
using System.Collections;
using System.Data;
using DBAdapte;
using UserPrivilege;

/// <summary>
/// Wraps privilege bits, role (group) bits and per-user bit grants on the user database returned by
/// NorviviaGrid.GetUserDB().
/// </summary>
public class UserPrivilegeInterface
{
	DBAdapter dbU = null;

	public UserPrivilegeInterface()
	{
		dbU = NorviviaGrid.GetUserDB();
	}

	/// <summary>
	/// 数值型参数只允许整数，其余按NULL处理
	/// </summary>
	private static string SqlNumber(string strValue)
	{
		long nValue;
		// Only whole integers pass through, so "-3" gives "-3" while "12a", "" or null give NULL.
		return long.TryParse(strValue, out nValue) ? nValue.ToString() : "NULL";
	}

	/// <summary>
	/// 字符型参数转义单引号
	/// </summary>
	private static string SqlText(string strValue)
	{
		// Doubles single quotes so the value stays inside its literal: O'Neil becomes O''Neil. A
		// null value gives an empty string.
		return strValue == null ? "" : strValue.Replace("'", "''");
	}

	/// <summary>
	/// 获取记录列表以数组的形式返回
	/// </summary>
	/// <param name="strSql"></param>
	/// <param name="arrParam"></param>
	/// <returns></returns>
	private object GetArrayList(string strSql, params string[] arrParam)
	{
		DataSet ds = dbU.ExecuteDataSet(strSql);
		// Columns follow the order of arrParam, and every value is stored as text. With zero rows
		// the result is a 0-by-n array.
		string[,] arr = new string[ds.Tables[0].Rows.Count, arrParam.Length];

		for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
		{
			for (int j = 0; j < arrParam.Length; j++)
				arr[i, j] = ds.Tables[0].Rows[i][arrParam[j]].ToString();
		}

		return arr;
	}

	/// <summary>
	/// 执行相应的SQL语句
	/// </summary>
	/// <param name="strSQL">要执行的SQL语句</param>
	/// <returns></returns>
	private bool ExecSQL(string strSQL)
	{
		dbU.ExecuteCommand(strSQL);
		// Returns true whenever ExecuteCommand returns, so the result carries no row count.
		return true;
	}

	//获取所有权限位
	public object GetAllPrivilegeBits()
	{
		//以二维数组返回结果，第一列为位序号，第二列为位值，第三列为描述
		return GetArrayList("select bitID,bitValue,bitDesc from tbprivbits where ifVisible<>0 order by bitID", "bitID", "bitValue", "bitDesc");
	}

	/// <summary>
	/// 为用户访问组添加权限
	/// </summary>
	/// <param name="strPrivValue">权限值</param>
	/// <param name="strGroupID">组标识</param>
	/// <returns></returns>
	public bool AddGroupBits(string strPrivValue, string strGroupID)
	{
		// The insert is positional, so this order must match the table's columns: group id, bit
		// value, then NULL.
		string strSQL = "insert into tbprivgroupbit values(" + SqlNumber(strGroupID) + ", " + SqlNumber(strPrivValue) + ", NULL)";
		return ExecSQL(strSQL);
	}

	/// <summary>
	/// 添加权限位
	/// </summary>
	/// <param name="strBitID">权限位ID</param>
	/// <param name="strBitValue">权限位值</param>
	/// <param name="strBitDesc">描述</param>
	/// <returns></returns>
	public bool AddBits(string strBitID, string strBitValue, string strBitDesc)
	{
		string strSQL = "insert into tbprivbits (bitID,bitValue, bitDesc, ifVisible) values ('" + SqlText(strBitID) + "'," + SqlNumber(strBitValue) + ",'" +
			SqlText(strBitDesc) + "',1)";
		return ExecSQL(strSQL);
	}

	/// <summary>
	/// 删除一个用户角色
	/// </summary>
	/// <param name="strUserNum"></param>
	/// <param name="RoleID"></param>
	/// <returns></returns>
	public bool DeleteUserPrivGroup(string strUserNum, string RoleID)
	{

		UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();

		// Lists every role the user currently holds, including the one being removed.
		object[,] userPrivGroup = ucc.GetUserPrivGroup(Convert.ToInt32(strUserNum), "AllProg", "RoleGrp", -1) as object[,];

		ArrayList bits = new ArrayList();
		for (int i = 0; i < userPrivGroup.GetLength(0); i++)
		{
			// The role being removed is skipped. Its bits are regranted only if another remaining
			// role also carries them.
			if (RoleID == userPrivGroup[i, 0].ToString()) continue;

			//累加剩余组的权限通过位值
			object[,] roleBits = GetRoleBits(userPrivGroup[i, 0].ToString()) as object[,];
			for (int j = 0; j < roleBits.GetLength(0); j++)
			{
				string bitID = roleBits[j, 0].ToString();
				// Bit values are compared as strings, so each one is queued once even when several
				// roles share it.
				if (!bits.Contains(bitID))
					bits.Add(bitID);
			}
		}

		//策略:1 删除用户权限组表对应的权限组记录;2 查找所有的权限位，判断权限位是否被授权如果没有，则授权
		ucc.DeleteUserPrivGroup(int.Parse(strUserNum), Convert.ToInt32(RoleID));

		//判断bits是否都有权限，如果没有权限那么赋予权限
		foreach (object bit in bits)
		{
			// A direct grant is added only where the user no longer holds the bit after the role
			// is removed.
			if (ucc.GetBitPrivilege(int.Parse(strUserNum), Convert.ToInt32(bit)) == 0)
				AddUserPrivBit(strUserNum, bit.ToString());
		}

		return true;
	}

	/// <summary>
	/// 获取某个权限组具有的位
	/// </summary>
	/// <param name="strRoleID">权限组ID</param>
	/// <returns></returns>
	public object GetRoleBits(string strRoleID)
	{
		return GetArrayList("select bitValue from tbPrivGroupBit where privgroupID=" + SqlNumber(strRoleID), "bitValue");
	}

	/// <summary>
	/// 为用户访问添加访问位
	/// </summary>
	/// <param name="strUserNum"></param>
	/// <param name="strBitValue"></param>
	/// <returns></returns>
	public bool AddUserPrivBit(string strUserNum, string strBitValue)
	{
		// Direct user grants are always written with programNum 0.
		string strSQL = "insert into tbUserGroupBit (usernum, bitValue, programNum) values (" + SqlNumber(strUserNum) + "," + SqlNumber(strBitValue) + ",0)";
		return ExecSQL(strSQL);
	}
}
