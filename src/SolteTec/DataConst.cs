/*
 * Supplies DateTime.MinValue as a shared sentinel that callers compare against.
 */
using System;

namespace SolteTec
{
    public static class DataConst
    {
        /// <summary>
        /// 空时间（未填的时间条件）
        /// </summary>
        public static readonly DateTime NULLTime = DateTime.MinValue;
    }
}
