/*
 * Numbers object instances for the reference handling of System.Text.Json. While writing,
 * GetReference gives each new instance the next number and returns the same number for an instance
 * it has already seen. While reading, AddReference records each id with its object and
 * ResolveReference looks it up. The constructor flag fixes the direction, and a call meant for the
 * other direction throws. Reset clears both maps and the counter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Communication.Common.Data.Collections.Serialization
{
    /// <summary>
    /// Hands out "$id" numbers when writing (one per object instance, by reference) and maps them
    /// back to the objects when reading. One instance serves one direction of one call.
    /// </summary>
    internal class CustomReferenceResolver : ReferenceResolver
    {
        private readonly bool _isWriting;
        /// <summary>
        /// Keyed by reference, so two distinct objects that compare equal still get their own ids.
        /// </summary>
        private readonly Dictionary<object, string> _objectToId = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<string, object> _idToObject = new(StringComparer.Ordinal);
        private uint _nextId;

        public CustomReferenceResolver(bool isWriting)
        {
            _isWriting = isWriting;
        }

        public override void AddReference(string referenceId, object value)
        {
            if (_isWriting)
            {
                throw new InvalidOperationException("A writing resolver does not take references.");
            }

            // A repeated id in the input is an error; it does not replace the earlier object.
            if (!_idToObject.TryAdd(referenceId, value))
            {
                throw new JsonException($"The reference id '{referenceId}' is used twice.");
            }
        }

        public override string GetReference(object value, out bool alreadyExists)
        {
            if (!_isWriting)
            {
                throw new InvalidOperationException("A reading resolver does not hand out references.");
            }

            if (_objectToId.TryGetValue(value, out var referenceId))
            {
                alreadyExists = true;
                return referenceId;
            }

            // The pre-increment makes the first id "1", then "2", and so on. The invariant culture
            // keeps the digits free of local formatting.
            referenceId = (++_nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);
            _objectToId.Add(value, referenceId);
            alreadyExists = false;
            return referenceId;
        }

        public override object ResolveReference(string referenceId)
        {
            if (!_idToObject.TryGetValue(referenceId, out var value))
            {
                throw new JsonException($"The reference id '{referenceId}' was not found.");
            }

            return value;
        }

        /// <summary>
        /// Forgets all ids, so the next call starts again at 1.
        /// </summary>
        public void Reset()
        {
            _objectToId.Clear();
            _idToObject.Clear();
            _nextId = 0;
        }
    }
}
