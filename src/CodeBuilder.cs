/*
 * Builds sequential codes made of a date part and a padded serial number, with an optional prefix
 * and string substitutions applied afterwards. Every shorter GetCode overload funnels into the
 * eight-argument string version. By default they use a day-level date, '0' padding, padding on the
 * left and the date before the serial. That version formats the date with GetDateString and works
 * out the time window the date part covers. When a table, column and date field are given, it
 * reads the existing codes in that window and continues from the largest serial. The serial is
 * then cut or padded to length, joined to the date, passed through the replacement pairs and
 * prefixed with source.Prev.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using DBAdapte;
using System.Text.RegularExpressions;

public class CodeBuilder
{
    /// <summary>
    /// Describes where existing codes live: the connection key for the adapter lookup, the table,
    /// the code column, the date column that bounds the window, and the code prefix, which may
    /// embed bracketed SQL queries.
    /// </summary>
    public class CodeBuildSource
    {
        public string Db { get; set; }
        public string Table { get; set; }
        public string Col { get; set; }
        public string Field { get; set; }
        public string Prev { get; set; }
    }

    public CodeBuilder()
    {
    }

    /// <summary>
    /// 获取按条件格式化过后的时间字符串
    /// </summary>
    /// <param name="strDateTime"></param>
    /// <param name="format"></param>
    /// <returns></returns>
    public static string GetDateString(string strDateTime, FormatEnum format)
    {
        // Stays empty when the input does not parse or format is none of the three handled values;
        // GetCode returns an empty code whenever this result is empty.
        string strResult = "";
        DateTime dtDateTime;
        if (DateTime.TryParse(strDateTime, out dtDateTime))
        {
            switch (format)
            {
                case FormatEnum.年:
                    strResult = dtDateTime.ToString("yyyy");
                    break;
                case FormatEnum.月:
                    strResult = dtDateTime.ToString("yyyyMM");
                    break;
                case FormatEnum.日:
                    strResult = dtDateTime.ToString("yyyyMMdd");
                    break;
            }
        }
        return strResult;
    }

    /// <summary>
    /// 使用默认参数生成一个编号
    /// </summary>
    /// <param name="strDateTime"></param>
    /// <param name="source"></param>
    /// <returns></returns>
    public static string GetCode(string strDateTime, CodeBuildSource source)
    {
        return GetCode(strDateTime, FormatEnum.日, 1, '0', AlignEnum.left, AlignEnum.right, source, string.Empty);
    }

    /// <summary>
    /// 使用默认参数生成一个编号
    /// </summary>
    /// <param name="dtDateTime"></param>
    /// <param name="source"></param>
    /// <returns></returns>
    public static string GetCode(DateTime dtDateTime, CodeBuildSource source)
    {
        // The DateTime overloads turn the value into text with ToString and let GetCode parse it
        // again, so both families share one path through the current culture's date format.
        return GetCode(dtDateTime.ToString(), FormatEnum.日, 1, '0', AlignEnum.left, AlignEnum.right, source, string.Empty);
    }

    /// <summary>
    /// 生成一个自动编号
    /// </summary>
    /// <param name="strDateTime">基准时间</param>
    /// <param name="iLength">数字坐标的长度，不足补零</param>
    /// <param name="source">编号来源信息</param>
    /// <returns></returns>
    public static string GetCode(string strDateTime, int iLength, CodeBuildSource source)
    {
        return GetCode(strDateTime, FormatEnum.日, iLength, '0', AlignEnum.left, AlignEnum.right, source, string.Empty);
    }

    /// <summary>
    /// 生成一个自动编号
    /// </summary>
    /// <param name="dtDateTime">基准时间</param>
    /// <param name="iLength">数字坐标的长度，不足补零</param>
    /// <param name="source">编号来源信息</param>
    /// <returns></returns>
    public static string GetCode(DateTime dtDateTime, int iLength, CodeBuildSource source)
    {
        return GetCode(dtDateTime.ToString(), FormatEnum.日, iLength, '0', AlignEnum.left, AlignEnum.right, source, string.Empty);
    }

    /// <summary>
    /// 生成一个自动编号
    /// </summary>
    /// <param name="strDateTime">基准时间</param>
    /// <param name="format">时间坐标的格式化方式</param>
    /// <param name="iLength">数字坐标的长度，不足补零</param>
    /// <param name="source">编号来源信息</param>
    /// <returns></returns>
    public static string GetCode(string strDateTime, FormatEnum format, int iLength, CodeBuildSource source)
    {
        return GetCode(strDateTime, format, iLength, '0', AlignEnum.left, AlignEnum.right, source, string.Empty);
    }

    /// <summary>
    /// 生成一个自动编号
    /// </summary>
    /// <param name="dtDateTime">基准时间</param>
    /// <param name="format">时间坐标的格式化方式</param>
    /// <param name="iLength">数字坐标的长度</param>
    /// <param name="source">编号来源信息</param>
    /// <returns></returns>
    public static string GetCode(DateTime dtDateTime, FormatEnum format, int iLength, CodeBuildSource source)
    {
        return GetCode(dtDateTime.ToString(), format, iLength, '0', AlignEnum.left, AlignEnum.right, source, string.Empty);
    }

    /// <summary>
    /// 生成一个自动编号
    /// </summary>
    /// <param name="dtDateTime">基准时间</param>
    /// <param name="format">时间坐标的格式化方式</param>
    /// <param name="iLength">数字坐标的长度</param>
    /// <param name="ch">不足iLength填充的字符</param>
    /// <param name="appendAlign">追加字符位置</param>
    /// <param name="codeAlign">编号拼接顺序</param>
    /// <param name="source">编号来源信息</param>
    /// <param name="strReplace">替换字符串'a','b';'x','d'</param>
    /// <returns></returns>
    public static string GetCode(DateTime dtDateTime, FormatEnum format, int iLength, char ch, AlignEnum appendAlign, AlignEnum codeAlign, CodeBuildSource source, string strReplace)
    {
        return GetCode(dtDateTime.ToString(), format, iLength, ch, appendAlign, codeAlign, source, strReplace);
    }

    /// <summary>
    /// 生成一个自动编号
    /// </summary>
    /// <param name="strDateTime">基准时间</param>
    /// <param name="format">时间坐标的格式化方式</param>
    /// <param name="iLength">数字坐标的长度</param>
    /// <param name="ch">不足iLength填充的字符</param>
    /// <param name="appendAlign">追加字符位置</param>
    /// <param name="codeAlign">编号拼接顺序</param>
    /// <param name="source">编号来源信息</param>
    /// <param name="strReplace">替换字符串'a','b';'x','d'</param>
    /// <returns></returns>
    public static string GetCode(string strDateTime, FormatEnum format, int iLength, char ch, AlignEnum appendAlign, AlignEnum codeAlign, CodeBuildSource source, string strReplace)
    {
        string strResult = "";
        string strDate = CodeBuilder.GetDateString(strDateTime, format);
        if (string.IsNullOrEmpty(strDate)) return string.Empty;
        // Parse cannot fail here because GetDateString has already accepted the same string with
        // TryParse.
        DateTime dtDateTime = DateTime.Parse(strDateTime);
        string strTimeX = ""; // 时间坐标的起始时间
        string strTimeY = ""; // 时间坐标的结束时间
        int iCodeLength = 0; // 编码的最终长度

        // The window is half-open, running from the start of the period to the start of the next
        // one: a month format covers the first of that month up to the first of the following
        // month.
        switch (format)
        {
            case FormatEnum.年:
                strTimeX = dtDateTime.ToString("yyyy") + "-01-01";
                strTimeY = dtDateTime.AddYears(1).ToString("yyyy") + "-01-01";
                iCodeLength = 4;
                break;
            case FormatEnum.月:
                strTimeX = dtDateTime.ToString("yyyy-MM") + "-01";
                strTimeY = dtDateTime.AddMonths(1).ToString("yyyy-MM") + "-01";
                iCodeLength = 6;
                break;
            case FormatEnum.日:
                strTimeX = dtDateTime.ToString("yyyy-MM-dd");
                strTimeY = dtDateTime.AddDays(1).ToString("yyyy-MM-dd");
                iCodeLength = 8;
                break;
            default:
                throw new Exception("未知的格式化参数 format");
        }
        iCodeLength += iLength; // 长度为时+日+编码

        // Serial used when no source table is configured or no matching code exists, so the first
        // code in a period gets serial 1.
        string strLocalCodeMax = "1";

        if (!string.IsNullOrEmpty(source.Table)
            && !string.IsNullOrEmpty(source.Col)
            && !string.IsNullOrEmpty(source.Field))
        {
            // 搜索数据库，得到一个编码最大值
            DBAdapter currDBHelper = NorviviaGrid.GetCurrDBManager().GetDBAdapter(source.Db);

            // Each bracketed part of Prev is run as a query, and the brackets with their contents
            // are replaced by the trimmed first column of the first row. The loop rescans after
            // every replacement. A query with no row reuses the previous result, or an empty
            // string for the first query. The result is written back into source.Prev, so the
            // caller's object keeps the resolved prefix.
            Regex reg = new Regex(@"\[(.*?)]", RegexOptions.Compiled);
            Match match = reg.Match(source.Prev ?? string.Empty);
            string FRESULT = "";
            while (match.Success)
            {
                string strSeletc = match.Groups[1].Value;
                using (IDataReader dr=currDBHelper.ExecuteReader(strSeletc, new object[0]))
                {
                    if (dr.Read())
                    {
                        FRESULT = dr[0].ToString().Trim();
                    }
                }
                
                source.Prev = source.Prev.Replace(match.Value.Trim(), FRESULT);
                match = reg.Match(source.Prev);
            }

            // Selects the code column for rows whose date field lies inside the window and whose
            // code is not null; the adapter formats the date bounds for its database.
            string strSql = "Select " + source.Col + " From " + source.Table
                + " Where " + source.Field + ">=" + currDBHelper.FormatDate(DateTime.Parse(strTimeX));
            strSql += " And " + source.Field + " < " + currDBHelper.FormatDate(DateTime.Parse(strTimeY))
                + " And " + source.Col + " is not null ";

            if (!string.IsNullOrEmpty(source.Prev))
            {
                // Limits the search to codes that start with the resolved prefix, doubling single
                // quotes so they stay inside the literal.
                strSql += " And " + source.Col + " Like '" + source.Prev.Replace("'", "''") + "%'";
            }

            // Reduces each stored code to its serial: the prefix is cut off, then the first
            // iLength characters are kept when the serial comes first, or the last iLength
            // characters when the date comes first. With no prefix, iLength 3 and the date first,
            // eight date digits followed by 041 yield 41. Codes that are empty, no longer than the
            // prefix, or not numeric count as 0.
            List<ulong> lstValue = currDBHelper.GetValueList<ulong>(strSql,
                obj =>
                {
                    string strOriginalCode = obj.ToString().Trim();
                    if (strOriginalCode.Length == 0) return 0;

                    ulong ucode = 0;
                    if (!string.IsNullOrEmpty(source.Prev))
                    { // 存在前缀
                        if (strOriginalCode.Length <= source.Prev.Length) return 0;

                        strOriginalCode = strOriginalCode.Substring(source.Prev.Length);
                    }
                    // 只取编号部分：编号在前取前 iLength 位，在后取后 iLength 位
                    strOriginalCode = codeAlign == AlignEnum.left ? strOriginalCode.Substring(0, Math.Min(iLength, strOriginalCode.Length)) : strOriginalCode.Substring(Math.Max(0, strOriginalCode.Length - iLength));
                    ulong.TryParse(strOriginalCode, out ucode);
                    return ucode;
                });

            if (lstValue.Count > 0)
            {
                // The next serial is one past the largest found, so gaps below the maximum are not
                // reused.
                strLocalCodeMax = (lstValue.Max() + 1).ToString();
            }
        }

        // A serial longer than iLength keeps only its last iLength digits, so with iLength 3 the
        // value 1000 becomes 000. A shorter serial is padded with ch, so 42 gives 042 when padding
        // left or 420 when padding right.
        if (strLocalCodeMax.Length > iLength)
            strLocalCodeMax = strLocalCodeMax.Substring(strLocalCodeMax.Length - iLength, iLength);
        else if (strLocalCodeMax.Length < iLength)
        {
            switch (appendAlign)
            {
                case AlignEnum.left:
                    strLocalCodeMax = strLocalCodeMax.PadLeft(iLength, ch);
                    break;
                case AlignEnum.right:
                    strLocalCodeMax = strLocalCodeMax.PadRight(iLength, ch);
                    break;
                default:
                    throw new Exception("未知的追加字符参数 appendAlign");
            }
        }

        // Left puts the serial before the date part, right puts the date part first; the prefix is
        // added only at the very end.
        switch (codeAlign)
        {
            case AlignEnum.left:
                strResult = strLocalCodeMax + strDate;
                break;
            case AlignEnum.right:
                strResult = strDate + strLocalCodeMax;
                break;
            default:
                throw new Exception("未知的追加字符参数 codeAlign");
        }

        if (!string.IsNullOrEmpty(strReplace))
        {
            // strReplace holds pairs such as ['0','O']. Each match is split on the
            // quote-comma-quote separator into exactly two parts, or an exception is thrown. Every
            // occurrence of the first part is then replaced by the second, so 0420 becomes O42O.
            // Text between pairs is ignored, and each handled pair is removed before searching
            // again.
            Regex reg = new Regex(@"\['(.*?)']", RegexOptions.Compiled);
            Match match = reg.Match(strReplace);
            IList<object> lst = new List<object>();
            while (match.Success)
            {
                string strValue = match.Groups[1].Value;
                string[] sValues = strValue.Split(new string[] { "','" }, StringSplitOptions.None);
                if (sValues.Length != 2) throw new Exception("替换字符串格式发生了错误 " + strReplace);

                if (sValues[0] != sValues[1])
                {
                    strResult = strResult.Replace(sValues[0], sValues[1]);
                }
                strReplace = strReplace.Replace(match.Value.Trim(), "");

                match = reg.Match(strReplace);
            }
        }


        // The replacement pairs never touch the prefix; a null Prev adds nothing to the result.
        return source.Prev + strResult;
    }

}
