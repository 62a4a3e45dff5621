/*
 * Formats a DateTime with one of five fixed Chinese date patterns, chosen by index.
 */
using System;

namespace NorviviaClassExt
{
    /// <summary>
    /// 中文时间格式
    /// </summary>
    public static class Timer
    {
        // 0:年月日时分秒 1:年月日 2:年月日时分 3:年月 4:时分秒
        private static readonly string[] arrFormat = { "yyyy年MM月dd日 HH时mm分ss秒", "yyyy年MM月dd日", "yyyy年MM月dd日 HH时mm分", "yyyy年MM月", "HH时mm分ss秒" };

        public static string getCNDateTime(DateTime tm, int nStyle)
        {
            // An out-of-range style such as -1 or 5 falls back to style 0, the full date and time.
            if (nStyle < 0 || nStyle >= arrFormat.Length) nStyle = 0;
            return tm.ToString(arrFormat[nStyle]);
        }
    }
}
