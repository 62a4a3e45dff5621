/*
 * Six comparison codes: the long names are aliases, so Greater equals g, and GreateEqual and
 * GreaterEqual both equal ge.
 */
namespace DBSearch
{
    /// <summary>
    /// 比较方式。各页面用的三套名字是同一组值的别名
    /// </summary>
    public enum CompareEnum
    {
        e = 0,
        g = 1,
        ge = 2,
        l = 3,
        le = 4,
        n = 5,
        Equal = e,
        Greater = g,
        GreateEqual = ge,
        GreaterEqual = ge,
        Less = l,
        LessEqual = le,
        NoEqual = n,
    }
}
