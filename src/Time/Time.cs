/*
 * Formats times as text from per-part show flags, and finds the start of the year, month, day,
 * week or quarter that a time falls in. Format builds the date and time parts separately and joins
 * them with a space only when both are present.
 */
using System;

namespace Time
{
    public static class Format
    {
        /// <summary>
        /// 标准时间串 yyyy-MM-dd HH:mm:ss，bLocal 为本地（中文）格式
        /// </summary>
        public static string GetDateTimeStr(DateTime tm, bool bLocal)
        {
            return GetDateTimeStr(tm, true, true, true, true, true, true, bLocal);
        }

        /// <summary>
        /// 按年、月、日、时、分、秒的显示标志组成时间串
        /// </summary>
        public static string GetDateTimeStr(DateTime tm, bool bYear, bool bMonth, bool bDay, bool bHour, bool bMinute, bool bSecond, bool bLocal)
        {
            bool[] arrShow = { bYear, bMonth, bDay, bHour, bMinute, bSecond };
            string[] arrPart = { "yyyy", "MM", "dd", "HH", "mm", "ss" };
            string[] arrCN = { "年", "月", "日", "时", "分", "秒" };
            string strDate = "", strTime = "";
            for (int i = 0; i < 6; i++)
            {
                if (!arrShow[i]) continue;
                string strPart = tm.ToString(arrPart[i]);
                if (i < 3)
                    strDate += bLocal ? strPart + arrCN[i] : (strDate == "" ? "" : "-") + strPart;
                else
                    strTime += bLocal ? strPart + arrCN[i] : (strTime == "" ? "" : ":") + strPart;
            }
            if (strDate == "" || strTime == "") return strDate + strTime;
            return strDate + " " + strTime;
        }
    }

    /// <summary>
    /// 时间段的起始时间
    /// </summary>
    public static class Adjust
    {
        public static DateTime GetYearID(DateTime tm)
        {
            return new DateTime(tm.Year, 1, 1);
        }

        public static DateTime GetMonthID(DateTime tm)
        {
            return new DateTime(tm.Year, tm.Month, 1);
        }

        public static DateTime GetDateID(DateTime tm)
        {
            return tm.Date;
        }

        // 周一为一周的开始
        public static DateTime GetWeekID(DateTime tm)
        {
            // DayOfWeek counts Sunday as 0, so (0 + 6) % 7 = 6 moves a Sunday back six days to
            // Monday, while a Monday moves back 0 days.
            return tm.Date.AddDays(-(((int)tm.DayOfWeek + 6) % 7));
        }

        public static DateTime GetSeasonID(DateTime tm)
        {
            // Integer division maps months to 1, 4, 7 or 10; month 8 gives (7 / 3) * 3 + 1 = 7.
            return new DateTime(tm.Year, (tm.Month - 1) / 3 * 3 + 1, 1);
        }
    }
}
