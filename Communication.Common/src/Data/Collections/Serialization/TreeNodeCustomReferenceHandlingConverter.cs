/*
 * A System.Text.Json converter factory for TreeNode<T> that writes each node with an "$id" and
 * writes any node the resolver has already seen as a bare {"$ref": id} object. It reads such JSON
 * back by returning the already registered node for each $ref. The factory builds one private
 * generic converter per value type and hands it the shared TreeNodeReferenceHandlingContext, whose
 * reading or writing resolver must already exist, which the context's Serialize/Deserialize
 * methods arrange. Node values of non-simple types get their own $id/$ref inside the "Value"
 * object, so a value shared by several nodes comes back as one instance. Reading and writing both
 * recurse through "Children".
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Communication.Common.Data.Collections.Serialization
{
    /// <summary>
    /// Registered in JsonSerializerOptions; it claims only closed TreeNode&lt;&gt; types and leaves
    /// all others to the serializer.
    /// </summary>
    internal class TreeNodeCustomReferenceHandlingConverter : JsonConverterFactory
    {
        private readonly TreeNodeReferenceHandlingContext _context;

        public TreeNodeCustomReferenceHandlingConverter(TreeNodeReferenceHandlingContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public override bool CanConvert(Type typeToConvert)
        {
            // Non-generic types cannot be a TreeNode<>, and GetGenericTypeDefinition would throw
            // on them.
            if (typeToConvert == null || !typeToConvert.IsGenericType)
            {
                return false;
            }
            return typeToConvert.GetGenericTypeDefinition() == typeof(TreeNode<>);
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            // For example, TreeNode<int> gives int, and the factory returns a
            // TreeNodeCustomReferenceHandlerInner<int>.
            Type valueType = typeToConvert.GetGenericArguments()[0];
            // The inner converter is built by reflection because its type argument is only known
            // at run time. Passing the same context means every generated converter uses the same
            // resolvers, so ids match across value types within one call.
            return (JsonConverter)Activator.CreateInstance(
                typeof(TreeNodeCustomReferenceHandlerInner<>).MakeGenericType(valueType),
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                new object[] { _context },
                culture: null)!;
        }

        private class TreeNodeCustomReferenceHandlerInner<TValue> : JsonConverter<TreeNode<TValue>>
        {
            private readonly TreeNodeReferenceHandlingContext _context;

            public TreeNodeCustomReferenceHandlerInner(TreeNodeReferenceHandlingContext context)
            {
                _context = context ?? throw new ArgumentNullException(nameof(context));
            }

            /// <summary>
            /// GetResolver throws InvalidOperationException unless the call runs inside one of the
            /// context's DeserializeWithReferences methods.
            /// </summary>
            public override TreeNode<TValue>? Read(
                ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                ReferenceResolver referenceResolver = _context.GetResolver(isWriting: false);
                bool isSimpleType = IsSimpleType(typeof(TValue));
                
                return ReadWithReferences(ref reader, typeToConvert, options, referenceResolver, isSimpleType);
            }

            /// <summary>
            /// The reader must start on the node's StartObject. Properties are collected until the
            /// matching EndObject, and the result is either a new node or, for "$ref", the node
            /// already registered under that id.
            /// </summary>
            private static TreeNode<TValue>? ReadWithReferences(
                ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options, 
                ReferenceResolver referenceResolver, bool isSimpleType)
            {
                if (reader.TokenType != JsonTokenType.StartObject)
                {
                    throw new JsonException("Expected a object start tag in ReadWithReferences");
                }

                // The depth of this object's start is used to find its own closing brace, as
                // opposed to a nested one inside Value or Children.
                int currObjectDepth = reader.CurrentDepth;
                TValue? nodeValue = default;
                IReadOnlyList<TreeNode<TValue>>? children = null;
                string? referenceId = null;
                
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndObject)
                    {
                        // The node is built only at the end because "Value" and "Children" may
                        // come in either order. It is registered under its "$id" so a later
                        // {"$ref": id} returns this same instance.
                        TreeNode<TValue> resultOfThisTreeNode = new TreeNode<TValue>(nodeValue!, children);
                        if (referenceId is not null)
                        {
                            referenceResolver.AddReference(referenceId, resultOfThisTreeNode);
                        }
                        // Moves the reader back to this node's own depth, because a converter's
                        // Read has to finish on the last token of the value it consumed.
                        while (currObjectDepth < reader.CurrentDepth)
                        {
                            reader.Read();
                        }
                        return resultOfThisTreeNode;
                    }

                    if (reader.TokenType != JsonTokenType.PropertyName)
                    {
                        throw new JsonException($"Unexpected token type: {reader.TokenType}");
                    }

                    string? propertyName = reader.GetString();
                    // Is referenced preserved object
                    if (propertyName is "$ref" or "$id")
                    {
                        // Steps from the property name to its string value.
                        reader.Read();
                        referenceId = reader.GetString()!;
                        if (propertyName == "$ref")
                        {
                            // Returns the instance registered earlier for this id. The remaining
                            // tokens of this object are skipped so the reader ends on its
                            // EndObject.
                            TreeNode<TValue>? referencedNode = (TreeNode<TValue>?)referenceResolver.ResolveReference(referenceId);
                            while (reader.TokenType != JsonTokenType.EndObject || currObjectDepth < reader.CurrentDepth)
                            {
                                reader.Read();
                            }
                            return referencedNode;
                        }
                    }
                    else if (propertyName == "Value")
                    {
                        // Moves onto the value token, which is null, an inline simple value, or an
                        // object.
                        reader.Read();
                        // Simple types and null are stored inline. Other values carry their own $id
                        // or $ref inside the Value object.
                        nodeValue = isSimpleType || reader.TokenType == JsonTokenType.Null
                            ? JsonSerializer.Deserialize<TValue>(ref reader, options)
                            : ReadNodeValueWithReferences(ref reader, options, referenceResolver);
                    }
                    else if (propertyName == "Children")
                    {
                        // Moves onto the StartArray that ReadNodeChildrenWithReferences expects.
                        reader.Read();
                        children = ReadNodeChildrenWithReferences(ref reader, options, typeToConvert, referenceResolver, isSimpleType);
                    }
                }
                // The input ended before this node's closing brace.
                throw new JsonException("Did not reach JsonTokenType.EndObject");
            }

            /// <summary>
            /// The whole Value object is parsed into a JsonObject first, so "$ref" or "$id" is
            /// found wherever it sits. The "$id" is removed before TValue is deserialized, and the
            /// result is then registered. For example, {"$id":"3","Name":"a"} is deserialized from
            /// {"Name":"a"} and stored under "3".
            /// </summary>
            private static TValue? ReadNodeValueWithReferences(
                ref Utf8JsonReader reader, JsonSerializerOptions options, ReferenceResolver referenceResolver)
            {
                if (reader.TokenType != JsonTokenType.StartObject)
                {
                    throw new JsonException($"Unexpected token type: {reader.TokenType}");
                }
                JsonObject valueObj = JsonNode.Parse(ref reader)!.AsObject();
                string referenceId;
                
                // Node was serialized as reference object only (id was already used before)
                if (valueObj.TryGetPropertyValue("$ref", out JsonNode? referenceIdNode))
                {
                    // A reference-only value carries no other data; the instance comes from the
                    // earlier occurrence with the same id.
                    referenceId = referenceIdNode!.GetValue<string>();
                    // Expect the referenced object to contain the data for the node value
                    return (TValue?)referenceResolver.ResolveReference(referenceId);
                }
                
                // Node was serialized including the reference id property, so we have to use it
                if (valueObj.TryGetPropertyValue("$id", out JsonNode? idNode))
                {
                    referenceId = idNode!.GetValue<string>();
                    valueObj.Remove("$id");
                }
                else
                {
                    // Non-simple values are always written with one of these two properties by
                    // WriteNodeValueWithReferenceId.
                    throw new JsonException("Expected a $ref or $id property!");
                }

                TValue? nodeValue = JsonSerializer.Deserialize<TValue>(valueObj, options);
                referenceResolver.AddReference(referenceId, nodeValue!);
                return nodeValue;
            }
            
            /// <summary>
            /// The reader must be on StartArray. Each element is read by ReadWithReferences, which
            /// leaves the reader on that element's EndObject; one more Read then reaches the next
            /// element or EndArray. An empty array [] yields an empty list, not null.
            /// </summary>
            private static List<TreeNode<TValue>>? ReadNodeChildrenWithReferences(
                ref Utf8JsonReader reader, JsonSerializerOptions options, Type typeToConvert, ReferenceResolver referenceResolver, bool isSimpleType)
            {
                if (reader.TokenType != JsonTokenType.StartArray)
                {
                    throw new JsonException($"Expected array start.");
                }
                
                reader.Read();
                List<TreeNode<TValue>>? children = new List<TreeNode<TValue>>();
                
                while (reader.TokenType != JsonTokenType.EndArray)
                {
                    TreeNode<TValue>? nodeChild = ReadWithReferences(
                        ref reader, typeToConvert, options, referenceResolver, isSimpleType);
                    children.Add(nodeChild!);
                    // Avoids reading past the array's end, where this method must stop.
                    if (reader.TokenType != JsonTokenType.EndArray)
                    {
                        reader.Read();
                    }
                }

                return children;
            }
            
            /// <summary>
            /// GetResolver throws InvalidOperationException unless the call runs inside one of the
            /// context's SerializeWithReferences methods.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, TreeNode<TValue> treeNode, JsonSerializerOptions options)
            {
                ReferenceResolver referenceResolver = _context.GetResolver(isWriting: true);
                bool isSimpleType = IsSimpleType(typeof(TValue));
                
                WriteWithReferences(writer, treeNode, options, referenceResolver, isSimpleType);
            }
            
            /// <summary>
            /// The resolver hands out an id and reports whether it had already seen this node. A
            /// repeat occurrence is written only as {"$ref": id}, with no value or children, which
            /// ReadWithReferences turns back into the first instance.
            /// </summary>
            private static void WriteWithReferences(
                Utf8JsonWriter writer, TreeNode<TValue> treeNode, JsonSerializerOptions options, ReferenceResolver referenceResolver, bool isSimpleType)
            {
                string referenceId = referenceResolver.GetReference(
                    treeNode, out bool alreadyExists);
                if (alreadyExists)
                {
                    // Only write the reference id
                    writer.WriteStartObject();
                    writer.WriteString(JsonEncodedText.Encode("$ref"), referenceId);
                    writer.WriteEndObject();
                    return;
                }
                WriteTreeNodeWithReferenceId(writer, treeNode, options, referenceId, referenceResolver, isSimpleType);
            }
            
            /// <summary>
            /// Writes {"$id": id, "Value": ..., "Children": [...]}. A null value becomes JSON null,
            /// and "Children" is always written as an array, empty when the node has none, so
            /// reading gives back an empty list.
            /// </summary>
            private static void WriteTreeNodeWithReferenceId(Utf8JsonWriter writer,
                TreeNode<TValue> treeNode, JsonSerializerOptions options, string referenceId, ReferenceResolver referenceResolver, bool isSimpleType)
            {
                writer.WriteStartObject();
                writer.WriteString(JsonEncodedText.Encode("$id"), referenceId);
                if (treeNode.Value is null)
                {
                    writer.WriteNull("Value");
                }
                else if (isSimpleType)
                {
                    writer.WritePropertyName("Value");
                    JsonSerializer.Serialize(writer, treeNode.Value, options);
                }
                else
                {
                    // Values get ids from the same resolver as nodes, so node ids and value ids
                    // share one sequence and cannot collide.
                    string valueReferenceId = referenceResolver.GetReference(
                        treeNode.Value, out bool alreadyExists);
                    
                    if (alreadyExists)
                    {
                        // Only write the reference id
                        writer.WriteStartObject("Value");
                        writer.WriteString(JsonEncodedText.Encode("$ref"), valueReferenceId);
                        writer.WriteEndObject();
                    }
                    else
                    {
                        WriteNodeValueWithReferenceId(writer, treeNode.Value, options, valueReferenceId);
                    }
                }
                writer.WriteStartArray("Children");
                if (treeNode.Children is not null && treeNode.Children.Count != 0)
                {
                    // Iterates by index over the count taken once at the start; each child
                    // recurses, so deeper and repeated nodes get $id or $ref in turn.
                    for (int i = treeNode.Children.Count, j = 0; j < i; j++)
                    {
                        TreeNode<TValue> child = treeNode.Children[j];
                        WriteWithReferences(writer, child, options, referenceResolver, isSimpleType);
                    }
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            
            /// <summary>
            /// The value is serialized to a JsonElement and its properties are copied, with "$id"
            /// inserted after the leading "$" properties. It goes right after "$type" when present,
            /// because System.Text.Json expects polymorphic metadata first. For example,
            /// {"$type":"A","X":1} becomes {"$type":"A","$id":"5","X":1}. A value that does not
            /// serialize as a JSON object makes EnumerateObject throw InvalidOperationException.
            /// </summary>
            private static void WriteNodeValueWithReferenceId(Utf8JsonWriter writer, TValue treeNodeValue,
                JsonSerializerOptions options, string referenceId)
            {
                writer.WriteStartObject("Value");
                
                // Need to iterate only to the first non-$ prefixed property of the serialized value
                // We do that by first copying all property names, until the first non-$ prefixed property is encountered
                // And only after inserting the id property.
                
                bool didWriteId = false;
                JsonElement treeNodeValueElement = JsonSerializer.SerializeToElement(treeNodeValue, options);
                foreach (JsonProperty prop in treeNodeValueElement.EnumerateObject())
                {
                    if (!didWriteId)
                    {
                        if (prop.Name.StartsWith('$'))
                        {
                            prop.WriteTo(writer);
                            // The id follows directly after the special $type property
                            if (prop.Name == "$type")
                            {
                                WriteNodeReferenceId(writer, referenceId, ref didWriteId);
                            }
                        }
                        else
                        {
                            WriteNodeReferenceId(writer, referenceId, ref didWriteId);
                            prop.WriteTo(writer);
                        }
                    }
                    else
                    {
                        prop.WriteTo(writer);
                    }
                }

                // Covers an object with no properties, or one with only "$" properties and no
                // "$type"; for example, {} becomes {"$id":"5"}.
                if (!didWriteId)
                {
                    WriteNodeReferenceId(writer, referenceId, ref didWriteId);
                }
                
                writer.WriteEndObject();
            }

            /// <summary>
            /// The flag guarantees "$id" is written at most once, whichever branch reaches it
            /// first.
            /// </summary>
            private static void WriteNodeReferenceId(Utf8JsonWriter writer, string referenceId, ref bool didWriteId)
            {
                if (didWriteId)
                {
                    return;
                }
                
                writer.WritePropertyName("$id");
                writer.WriteStringValue(referenceId);
                didWriteId = true;
            }
            
            /// <summary>
            /// Value types (primitives, enums, decimal, DateTime, Guid, nullables...), strings and
            /// collections are written inline without ids. Every other type goes through the
            /// $id/$ref path and must serialize as a JSON object.
            /// </summary>
            private static bool IsSimpleType(Type type)
            {
                if (type.IsValueType)
                {
                    return true;
                }
                
                if (type.IsEnum)
                {
                    return true;
                }
                
                // IEnumerable also covers arrays, lists and dictionaries. With such a TValue, the
                // whole value is written inline, so objects inside it get no ids and are read back
                // as separate instances.
                if (type == typeof(string) || typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
                {
                    return true;
                }
                
                return false;
            }
        }
    }
}
