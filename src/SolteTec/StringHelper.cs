/*
 * Extension helpers for joining sequences into text, adding list items without duplicates, and
 * collecting data reader rows into a list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using NorviviaClassExt;

namespace SolteTec
{
    public static class StringHelper
    {
        public static string LinkArray(this IEnumerable<string> lst, string strSep)
        {
            return string.Join(strSep, lst);
        }

        /// <summary>
        /// 每项格式化后用分隔符连接
        /// </summary>
        public static string LinkArray<T>(this IEnumerable lst, string strSep, GetFunc1<T, string> fFormat)
        {
            List<string> lstText = new List<string>();
            foreach (object o in lst)
            {
                // Each item is cast to T, so an element of another type throws
                // InvalidCastException.
                lstText.Add(fFormat((T)o));
            }
            return string.Join(strSep, lstText);
        }

        /// <summary>
        /// 加入列表中还没有的项
        /// </summary>
        public static void AddSkipSame<T>(this List<T> lst, IEnumerable<T> items)
        {
            foreach (T t in items)
            {
                // Contains uses default equality and scans the whole list each time, so duplicates
                // within items are skipped as well.
                if (!lst.Contains(t)) lst.Add(t);
            }
        }
    }

    public static class ReaderHelper
    {
        public static List<T> ReadList<T>(IDataReader reader, GetFunc<T> fRow)
        {
            List<T> lst = new List<T>();
            while (reader.Read())
            {
                // fRow takes no argument, so it has to read the current row from the same reader
                // it captured.
                lst.Add(fRow());
            }
            return lst;
        }
    }
}
