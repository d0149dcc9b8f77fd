/*
 * Holds one writing and one reading CustomReferenceResolver, which the TreeNode converter fetches
 * through GetResolver. Each public method takes the lock for its direction, creates that
 * direction's resolver if none is set, and runs System.Text.Json with the caller's options, which
 * must contain the converter built with this context. In a finally block it resets and clears the
 * resolver only if it created it. Because the lock is re-entrant, a nested call on the same thread
 * reuses the outer resolver and shares its ids. Calls in the same direction from different threads
 * wait for each other, while a read and a write can run at the same time.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Communication.Common.Data.Collections.Serialization
{
    /// <summary>
    /// Context for reference handling for serializing and deserialzing TreeNode objects.
    /// </summary>
    public class TreeNodeReferenceHandlingContext
    {
        private readonly CustomReferenceHandlingOptionsContext _resolverContext = new CustomReferenceHandlingOptionsContext();

        /// <summary>
        /// Outside the Serialize/Deserialize methods no resolver is set, for example when the
        /// options are passed directly to JsonSerializer, and this throws
        /// InvalidOperationException.
        /// </summary>
        internal ReferenceResolver GetResolver(bool isWriting)
        {
            var resolverContext = isWriting ? _resolverContext.WritingResolver : _resolverContext.ReadingResolver;

            if (resolverContext is null)
            {
                if (isWriting)
                {
                    throw new InvalidOperationException("You need to call SerializeWithReferences first!");
                }

                throw new InvalidOperationException("You need to call DeserializeWithReferences first!");
            }

            return resolverContext;
        }

        public string SerializeWithReferences<TValue>(TValue value, JsonSerializerOptions options)
        {
            // The lock makes concurrent top-level serializations wait, so they never share or
            // clear each other's resolver.
            lock (_resolverContext.WritingResolverSyncRoot)
            {
                bool isNewResolver = false;
                // A resolver already present means an outer call on this thread owns it; reusing
                // it keeps $id/$ref consistent across the whole output.
                if (_resolverContext.WritingResolver is null)
                {
                    _resolverContext.WritingResolver = new CustomReferenceResolver(isWriting: true);
                    isNewResolver = true;
                }

                try
                {
                    return JsonSerializer.Serialize(value, options);
                }
                finally
                {
                    // Only the call that created the resolver discards it, so ids from one
                    // top-level call never carry into the next. This runs even when serialization
                    // throws.
                    if (isNewResolver)
                    {
                        _resolverContext.WritingResolver!.Reset();
                        _resolverContext.WritingResolver = null;
                    }
                }
            }
        }
        
        /// <summary>
        /// Behaves like SerializeWithReferences but returns UTF-8 bytes; it shares the same lock
        /// and writing resolver.
        /// </summary>
        public byte[] SerializeToUtf8BytesWithReferences<TValue>(TValue value, JsonSerializerOptions options)
        {
            lock (_resolverContext.WritingResolverSyncRoot)
            {
                bool isNewResolver = false;
                if (_resolverContext.WritingResolver is null)
                {
                    _resolverContext.WritingResolver = new CustomReferenceResolver(isWriting: true);
                    isNewResolver = true;
                }

                try
                {
                    return JsonSerializer.SerializeToUtf8Bytes(value, options);
                }
                finally
                {
                    if (isNewResolver)
                    {
                        _resolverContext.WritingResolver!.Reset();
                        _resolverContext.WritingResolver = null;
                    }
                }
            }
        }

        /// <summary>
        /// Ids registered while reading live only for this top-level call, so a "$ref" can only
        /// resolve to an "$id" read earlier in the same input.
        /// </summary>
        public TValue? DeserializeWithReferences<TValue>(string json, JsonSerializerOptions options)
        {
            lock (_resolverContext.ReadingResolverSyncRoot)
            {
                bool isNewResolver = false;
                if (_resolverContext.ReadingResolver is null)
                {
                    _resolverContext.ReadingResolver = new CustomReferenceResolver(isWriting: false);
                    isNewResolver = true;
                }

                try
                {
                    return JsonSerializer.Deserialize<TValue>(json, options)!;
                }
                finally
                {
                    if (isNewResolver)
                    {
                        _resolverContext.ReadingResolver!.Reset();
                        _resolverContext.ReadingResolver = null;
                    }
                }
            }
        }
        
        /// <summary>
        /// Behaves like the string overload but reads UTF-8 JSON from the stream, using the same
        /// lock and reading resolver.
        /// </summary>
        public TValue? DeserializeWithReferences<TValue>(Stream utf8Json, JsonSerializerOptions options)
        {
            lock (_resolverContext.ReadingResolverSyncRoot)
            {
                bool isNewResolver = false;
                if (_resolverContext.ReadingResolver is null)
                {
                    _resolverContext.ReadingResolver = new CustomReferenceResolver(isWriting: false);
                    isNewResolver = true;
                }

                try
                {
                    return JsonSerializer.Deserialize<TValue>(utf8Json, options)!;
                }
                finally
                {
                    if (isNewResolver)
                    {
                        _resolverContext.ReadingResolver!.Reset();
                        _resolverContext.ReadingResolver = null;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps separate lock objects and resolvers for reading and writing, so the two directions
        /// never block or reset each other.
        /// </summary>
        private class CustomReferenceHandlingOptionsContext
        {
            public object WritingResolverSyncRoot { get; } = new();
            public object ReadingResolverSyncRoot { get; } = new();
            public CustomReferenceResolver? WritingResolver { get; set; }
            public CustomReferenceResolver? ReadingResolver { get; set; }
        }
    }
}
