/*
 * Builds a parent-child tree in which T is meant to be a subclass of KTree<T>, so children are
 * stored as T and cast back to KTree<T> to walk the tree. AddChild sets each child's parent, and
 * sibling lookup depends on that link. GetXml and LoadXml write and read the tree as nested o
 * elements. Subclasses supply the node attributes, new empty nodes and attribute parsing through
 * the virtual hooks.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;

public class KTree<T>
{
    
    private List<T> _children = new List<T>();

    public List<T> Children
    {
        get { return _children; }
    }

    private KTree<T> _parent = null;

    /// <summary>
    /// Items that are not KTree&lt;T&gt; are silently ignored, so every stored child can be cast
    /// back.
    /// </summary>
    public void AddChild(T t)
    {
        KTree<T> ktTemp = t as KTree<T>;
        if (ktTemp != null)
        {
            _children.Add(t);
            ktTemp.SetParent(this);
        }
    }

    public void RemoveChild(T t)
    {
        _children.Remove(t);
    }

    public void RemoveAllChild()
    {
        _children.Clear();
    }

    
    public KTree<T> GetParent()
    {
        return _parent;
    }

    protected void SetParent(KTree<T> t)
    {
        _parent = t;
    }

    
    public T GetChild(int nIndex)
    {
        if (nIndex < 0)
            return default(T);
        if (!(nIndex < _children.Count))
            return default(T);
        return _children[nIndex];
    }

    
    public int GetChildCount()
    {
        return _children.Count;
    }

    
    /// <summary>
    /// Finds this node in the parent's list by reference and returns the child nOffset positions
    /// away. GetChild's bounds check yields default(T) for the first node's previous or the last
    /// node's next sibling, and a root also gets default(T).
    /// </summary>
    private T GetSibling(int nOffset)
    {
        KTree<T> p = GetParent();
        if (p == null)
            return default(T);
        for (int i = 0; i < p.GetChildCount(); i++)
        {
            KTree<T> kt = p.GetChild(i) as KTree<T>;
            if (kt == this)
                return p.GetChild(i + nOffset);
        }
        return default(T);
    }

    
    public T GetPrevSibling()
    {
        return GetSibling(-1);
    }

    
    public T GetNextSibling()
    {
        return GetSibling(1);
    }

    
    /// <summary>
    /// Depth-first pre-order search: the node itself is tested before its children, and the first
    /// match in child order wins.
    /// </summary>
    public KTree<T> FindDescendant(Predicate<KTree<T>> p)
    {
        if (p(this))
            return this;
        if (_children.Count == 0)
            return null;
        for (int i = 0; i < _children.Count; i++)
        {
            KTree<T> kt = _children[i] as KTree<T>;
            KTree<T> wantNode = kt.FindDescendant(p);
            if (wantNode != null)
                return wantNode;
        }
        return null;
    }

    
    /// <summary>
    /// A leaf is written as a self-closing element such as &lt;o attrs /&gt;, and an inner node
    /// wraps its children's XML in list order.
    /// </summary>
    public string GetXml()
    {
        string data = GetDataXml();
        if (_children.Count == 0)
            return "<o " + data + " />";
        StringBuilder sb = new StringBuilder();
        sb.Append("<o ");
        sb.Append(data);
        sb.Append(">");
        foreach (T t in _children)
        {
            sb.Append((t as KTree<T>).GetXml());
        }
        sb.Append("</o>");
        return sb.ToString();
    }

    /// <summary>
    /// Each XML child node, text nodes included, becomes a new child from GetEmptyObejct, which
    /// subclasses must override. The child is added, and so gets its parent, before its own data is
    /// loaded.
    /// </summary>
    public void LoadXml(XmlNode nd)
    {
        LoadDataFromXml(nd);
        foreach (XmlNode ndChild in nd.ChildNodes)
        {
            T t = GetEmptyObejct();
            KTree<T> ktChild = t as KTree<T>;
            AddChild(t);
            ktChild.LoadXml(ndChild);
        }
    }
    #region virtual
    protected virtual string GetDataXml()
    {
        return string.Empty;
    }

    protected virtual T GetEmptyObejct()
    {
        throw new Exception("The method or operation is not implemented.");
    }

    protected virtual void LoadDataFromXml(XmlNode nd)
    {
    }
    #endregion



    /// <summary>
    /// Protected, so only subclasses create nodes.
    /// </summary>
    protected KTree()
    {
    }
}
