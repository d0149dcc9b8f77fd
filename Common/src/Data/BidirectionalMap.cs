namespace Common.Data;

/// <summary>
/// A one-to-one map that can be looked up from both sides: <see cref="Forward"/> by key,
/// <see cref="Reverse"/> by value. Not synchronized; callers swap whole maps instead.
/// </summary>
public class BidirectionalMap<TKey, TValue>
{
    private readonly Dictionary<TKey, TValue> _forward;
    private readonly Dictionary<TValue, TKey> _reverse;

    public BidirectionalMap()
        : this(0)
    {
    }

    public BidirectionalMap(int capacity)
    {
        _forward = new Dictionary<TKey, TValue>(capacity);
        _reverse = new Dictionary<TValue, TKey>(capacity);
        Forward = new Indexer<TKey, TValue>(_forward);
        Reverse = new Indexer<TValue, TKey>(_reverse);
    }

    public Indexer<TKey, TValue> Forward { get; }

    public Indexer<TValue, TKey> Reverse { get; }

    /// <summary>Adds the pair unless the key or the value is already mapped; returns whether it was added.</summary>
    public bool Add(TKey key, TValue value)
    {
        if (_forward.ContainsKey(key) || _reverse.ContainsKey(value))
        {
            return false;
        }

        _forward.Add(key, value);
        _reverse.Add(value, key);
        return true;
    }

    public void TrimExcess()
    {
        _forward.TrimExcess();
        _reverse.TrimExcess();
    }

    /// <summary>Read access to one direction of the map.</summary>
    public class Indexer<TFrom, TTo>
    {
        private readonly Dictionary<TFrom, TTo> _dictionary;

        internal Indexer(Dictionary<TFrom, TTo> dictionary)
        {
            _dictionary = dictionary;
        }

        public TTo this[TFrom key] => _dictionary[key];

        public bool TryGet(TFrom key, out TTo value) => _dictionary.TryGetValue(key, out value);

        /// <summary>Looks up every key in order; throws <see cref="KeyNotFoundException"/> for a missing one.</summary>
        public TTo[] GetAll(IReadOnlyList<TFrom> keys)
        {
            var result = new TTo[keys.Count];
            for (var i = 0; i < keys.Count; i++)
            {
                result[i] = _dictionary[keys[i]];
            }

            return result;
        }

        public IReadOnlyDictionary<TFrom, TTo> AsDictionary() => _dictionary;
    }
}
