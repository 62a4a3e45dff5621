using DBAdapte;

public class NorviviaGrid
{
    /// <summary>
    /// 新建数据库管理器并设为当前；释放时恢复之前的管理器，因此 using 块可以嵌套
    /// </summary>
    public static DBAdapterManager CreateDBManager()
    {
        return DBAdapterManager.CreateCurrent();
    }

    /// <summary>
    /// 当前的数据库管理器；没有时为本次请求（或本线程）建一个，请求结束时提交并释放
    /// </summary>
    public static DBAdapterManager GetCurrDBManager()
    {
        DBAdapterManager m = DBAdapterManager.Current;
        return m != null ? m : DBAdapterManager.CreateCurrent();
    }

    public static DBAdapter GetDBAdapter(string strName)
    {
        return GetCurrDBManager().GetDBAdapter(strName);
    }

    /// <summary>
    /// 用户库（ConnCfg.xml 的 ConnUser 节点）
    /// </summary>
    public static DBAdapter GetUserDB()
    {
        return GetCurrDBManager().GetDBAdapter("ConnUser");
    }
}
