namespace Communication.Common.Data.Collections;

/// <summary>
/// Read access to a node of a tree (e.g. a component menu tree).
/// </summary>
public interface IReadOnlyTreeNode<T>
{
    T Value { get; }

    IReadOnlyList<TreeNode<T>> Children { get; }

    /// <inheritdoc cref="TreeNode{T}.Traverse(Func{T,int,bool})" />
    void Traverse(Func<T, int, bool> visitor);

    /// <inheritdoc cref="TreeNode{T}.Traverse(Action{T,int})" />
    void Traverse(Action<T, int> visitor);
}
