using System.Collections;

namespace Common.Data;

/// <summary>
/// A read-only view of two lists as one: the items of the first, then those of the second.
/// </summary>
public sealed class CombinedList<T> : IReadOnlyList<T>
{
    private readonly IReadOnlyList<T> _first;
    private readonly IReadOnlyList<T> _second;

    public CombinedList(IReadOnlyList<T> first, IReadOnlyList<T> second)
    {
        _first = first ?? Array.Empty<T>();
        _second = second ?? Array.Empty<T>();
    }

    public int Count => _first.Count + _second.Count;

    public T this[int index] => index < _first.Count ? _first[index] : _second[index - _first.Count];

    public IEnumerator<T> GetEnumerator() => _first.Concat(_second).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
