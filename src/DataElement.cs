/// <summary>
/// Holds one cell of a query row: the lower-cased column name, the value as text, a display label,
/// a colour, an edit control code and a key into drop-down data. DataElementManage builds, edits,
/// renders and saves these objects.
/// </summary>
public class DataElement
{
    #region 架构

    public DataElement()
    {
    }

    #endregion

    #region 结构

    /// <summary>
    /// EditControl stores one of these values cast to int, so enone is 0 and edivtxt is 4.
    /// </summary>
    public enum eEditControl { enone, etxt, eddl, etime, edivtxt }

    #endregion

    #region 私有成员

    private string _Title;
    private string _Value;
    private string _strShow;
    private string _ShowColor;
    private int _EditControl;
    private string _DataSetKey;

    #endregion 私有成员

    #region 属性

    public string Title
    {
        get { return _Title; }
        set { _Title = value; }
    }

    public string Value
    {
        get { return _Value; }
        set { _Value = value; }
    }

    public string strShow
    {
        get { return _strShow; }
        set { _strShow = value; }
    }

    public string ShowColor
    {
        get { return _ShowColor; }
        set { _ShowColor = value; }
    }

    public int EditControl
    {
        get { return _EditControl; }
        set { _EditControl = value; }
    }

    public string DataSetKey
    {
        get { return _DataSetKey; }
        set { _DataSetKey = value; }
    }

    #endregion 属性
}
