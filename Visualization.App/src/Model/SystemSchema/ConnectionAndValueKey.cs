using System;
using Communication.Common.Caching;

namespace Visualization.App.Model.SystemSchema
{
    /// <summary>
    /// Struct for identifying a value of an SPS over all connections
    /// </summary>
    internal readonly partial struct ConnectionAndValueKey : IEquatable<ConnectionAndValueKey>
    {
        private readonly CacheKey _cacheKey;
        public CacheKey CacheKey => _cacheKey;
        public string ValueId { get; }

        /// <summary>
        /// Initializes a new instance of <see cref="ConnectionAndValueKey"/>.
        /// </summary>
        /// <param name="cacheKey">The cache key</param>
        /// <param name="valueId">The value id</param>
        /// <exception cref="ArgumentNullException">If valueId is null.</exception>
        public ConnectionAndValueKey(CacheKey cacheKey, string valueId)
        {
            _cacheKey = cacheKey;
            // Rejects null here, but a default instance still has a null ValueId.
            ValueId = valueId ?? throw new ArgumentNullException(nameof(valueId));
        }

        /// <summary>
        /// Equality method
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (obj is ConnectionAndValueKey @struct)
            {
                // Resolves to the typed overload, so boxed comparisons follow the same rule as the
                // operators.
                return Equals(@struct);
            }
            return false;
        }

        /// <summary>
        /// Equal when both the connection and the value id match (ordinal).
        /// </summary>
        public bool Equals(ConnectionAndValueKey other)
        {
            return _cacheKey.Equals(other._cacheKey) && string.Equals(ValueId, other.ValueId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Equality method
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes both parts, so keys that are equal in both parts always land in the same
            // bucket; keep this in step with the equality rule.
            return HashCode.Combine(_cacheKey, ValueId);
        }

        /// <summary>
        /// Equality operator method
        /// </summary>
        public static bool operator ==(ConnectionAndValueKey left, ConnectionAndValueKey right)
        {
            // Delegates to Equals so == and Equals never disagree.
            return left.Equals(right);
        }

        /// <summary>
        /// Inequality operator method
        /// </summary>
        public static bool operator !=(ConnectionAndValueKey left, ConnectionAndValueKey right)
        {
            return !(left == right);
        }
    }
}
