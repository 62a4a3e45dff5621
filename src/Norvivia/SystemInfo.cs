namespace Norvivia
{
	/// <summary>
	/// 提供系统信息
	/// </summary>
	public class SystemInfo
	{
        /// <summary>
        /// 获取硬件地址
        /// </summary>
        /// <param name="userip"></param>
        /// <returns></returns>
        public static string GetMacAddress(string userip)
        {
            // Always returns an empty string, whatever userip is.
            return string.Empty;
        }
	}
}
