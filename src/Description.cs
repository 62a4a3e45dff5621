/*
 * Attribute that pairs a display text with an optional option list, which it renders as a
 * JavaScript-style array literal string. The constructors build that list from a comma-separated
 * "value:label" string, from an enum's values and names, or from the Description attributes on
 * another type's properties, and the property case nests each property's own list. CloseList
 * removes a trailing comma before it closes the bracket. SelectItem returns "[]" when no list was
 * built.
 */
using System;
using System.Reflection;

/// <summary>
/// 属性描述及可选项
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class Description : Attribute
{
    private string _desc = string.Empty;
    private string _item = null;

    public Description(string Text)
    {
        _desc = Text;
    }

    public Description(string Text, string strSelect)
    {
        _desc = Text;
        // Entries without a colon are skipped, and with extra colons only the first two parts are
        // used; for example "text:text,select:select" gives [['text','text'],['select','select']].
        string[] options = strSelect.Split(',');
        string items = "[";
        foreach (string option in options)
        {
            if (option.IndexOf(':') >= 0)
            {
                string[] pair = option.Split(':');
                items += "['" + pair[0] + "','" + pair[1] + "'],";
            }
        }
        _item = CloseList(items);
    }

    public Description(string Text, Type t)
    {
        _desc = Text;
        Array values = Enum.GetValues(t);
        Array names = Enum.GetNames(t);
        string items = "[";
        for (int i = 0; i < names.Length; i++)
        {
            // Each enum member becomes ['number','name'], where the number comes from
            // Convert.ToInt32 of the boxed value.
            items += "['" + Convert.ToInt32(values.GetValue(i)).ToString() + "','" + names.GetValue(i).ToString() + "'],";
        }
        _item = CloseList(items);
    }

    public Description(Type t)
    {
        _desc = t.Name;
        string items = "[";
        foreach (PropertyInfo pi in t.GetProperties())
        {
            object[] attrs = pi.GetCustomAttributes(typeof(Description), true);
            if (attrs.Length != 0)
            {
                Description desc = (Description)attrs[0];
                // Bool properties get 'checkbox' as their second element. Other properties embed
                // their own SelectItem unquoted, so a nested list or "[]" sits inside the entry.
                if (pi.PropertyType == typeof(bool))
                {
                    items += "['" + desc.Desc + "','checkbox','" + pi.Name + "'],";
                }
                else
                {
                    items += "['" + desc.Desc + "'," + desc.SelectItem + ",'" + pi.Name + "'],";
                }
            }
        }
        _item = CloseList(items);
    }

    /// <summary>
    /// For example "[['a','b']," becomes "[['a','b']]", and a bare "[" becomes "[]".
    /// </summary>
    private static string CloseList(string items)
    {
        if (items.EndsWith(",", StringComparison.Ordinal))
        {
            items = items.Remove(items.Length - 1);
        }
        return items + "]";
    }

    public string Desc
    {
        get { return _desc; }
    }

    public string SelectItem
    {
        get { return _item == null ? "[]" : _item; }
    }
}
