namespace Communication.Common.Data.Collections;

/// <summary>
/// A node of a tree with ordered children. Each child knows its parent; adding a node to another
/// parent moves its parent link, not the node out of the old parent's children.
/// </summary>
public class TreeNode<T> : IReadOnlyTreeNode<T>
{
    private readonly List<TreeNode<T>> _children;

    public TreeNode(T value)
    {
        Value = value;
        _children = new List<TreeNode<T>>();
    }

    /// <summary>
    /// Adopts the given children (null entries are skipped) and makes this node their parent.
    /// </summary>
    public TreeNode(T value, IReadOnlyList<TreeNode<T>> children)
    {
        Value = value;
        _children = new List<TreeNode<T>>(children?.Count ?? 0);
        if (children == null)
        {
            return;
        }

        foreach (var child in children)
        {
            if (child != null)
            {
                AddChild(child);
            }
        }
    }

    public T Value { get; }

    public TreeNode<T> Parent { get; private set; }

    public IReadOnlyList<TreeNode<T>> Children => _children;

    public void AddChild(IReadOnlyTreeNode<T> child)
    {
        var node = (TreeNode<T>)child;
        node.Parent = this;
        _children.Add(node);
    }

    public TreeNode<T> AddChild(T value)
    {
        var node = new TreeNode<T>(value);
        AddChild(node);
        return node;
    }

    /// <summary>
    /// Inserts the child at the index, which is first clamped to the valid range.
    /// </summary>
    public void InsertChild(ref int index, TreeNode<T> child)
    {
        index = Math.Clamp(index, 0, _children.Count);
        child.Parent = this;
        _children.Insert(index, child);
    }

    public void InsertChild(ref int index, T value) => InsertChild(ref index, new TreeNode<T>(value));

    public void InsertChild(int index, T value) => InsertChild(ref index, value);

    public bool RemoveChild(TreeNode<T> child)
    {
        if (!_children.Remove(child))
        {
            return false;
        }

        child.Parent = null;
        return true;
    }

    /// <summary>
    /// Removes every node below this one that matches, top down: a matching node goes with its
    /// subtree, the others are searched in turn. A node left empty by this is not checked again.
    /// </summary>
    public void RemoveIf(Func<TreeNode<T>, bool> predicate)
    {
        for (var i = _children.Count - 1; i >= 0; i--)
        {
            var child = _children[i];
            if (predicate(child))
            {
                _children.RemoveAt(i);
                child.Parent = null;
            }
            else
            {
                child.RemoveIf(predicate);
            }
        }
    }

    public int IndexOf(TreeNode<T> child) => _children.IndexOf(child);

    /// <summary>
    /// Visits this node and its subtree depth first, this node at level 0. When the visitor
    /// returns false, the children of that node are skipped.
    /// </summary>
    public void Traverse(Func<T, int, bool> visitor) => Traverse((node, level) => visitor(node.Value, level));

    /// <summary>
    /// Visits this node and its whole subtree depth first, this node at level 0.
    /// </summary>
    public void Traverse(Action<T, int> visitor) => Traverse((node, level) =>
    {
        visitor(node.Value, level);
        return true;
    });

    /// <inheritdoc cref="Traverse(Func{T,int,bool})" />
    public void Traverse(Func<TreeNode<T>, int, bool> visitor) => Traverse(visitor, 0);

    private void Traverse(Func<TreeNode<T>, int, bool> visitor, int level)
    {
        if (!visitor(this, level))
        {
            return;
        }

        // A copy, so the visitor may change the children of the node it visits.
        foreach (var child in _children.ToArray())
        {
            child.Traverse(visitor, level + 1);
        }
    }

    /// <summary>
    /// The values of this node and its subtree, depth first.
    /// </summary>
    public IEnumerable<T> Flatten()
    {
        yield return Value;
        foreach (var value in _children.SelectMany(child => child.Flatten()))
        {
            yield return value;
        }
    }

    /// <summary>
    /// A new node with the same value and the same child nodes, which now name the copy as parent.
    /// </summary>
    public TreeNode<T> ShallowCopy() => new(Value, _children);

    public void TrimExcess() => _children.TrimExcess();

    public override string ToString() => $"TreeNode {{{Value}}} ({_children.Count} children)";
}
