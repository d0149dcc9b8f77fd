using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Communication.Common.Data.Collections.Serialization;
using Communication.Common.Values;
using Logging;

namespace Communication.Common.Caching.FileHandling
{
    /// <summary>
    /// Reads and writes one cache object as a JSON file, optionally AES encrypted with a key
    /// derived from a pass phrase. With a <see cref="TreeNodeReferenceHandlingContext" />, trees
    /// are written with "$id"/"$ref" so shared nodes and descriptors read back as one instance.
    /// </summary>
    public class JsonCacheFileHandler
    {
        private const string TYPE_DISCRIMINATOR = "$type";

        private readonly JsonSerializerOptions _options;
        private readonly TreeNodeReferenceHandlingContext _referenceHandlingContext;

        public JsonCacheFileHandler(JsonSerializerOptions options)
            : this(options, null)
        {
        }

        public JsonCacheFileHandler(JsonSerializerOptions options, TreeNodeReferenceHandlingContext referenceHandlingContext)
        {
            _options = options ?? CreateDefaultSerializerOptions();
            _referenceHandlingContext = referenceHandlingContext;
        }

        /// <summary>
        /// Options for plain cache objects: fields included (the protocol records are structs with
        /// fields), nulls left out, NaN allowed, and value descriptors and values written with
        /// their type.
        /// </summary>
        public static JsonSerializerOptions CreateDefaultSerializerOptions()
        {
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { AddValueModelPolymorphism } },
            };
        }

        /// <summary>
        /// The default options plus the tree converter that writes nodes and their values with
        /// "$id"/"$ref" through the returned context.
        /// </summary>
        public static JsonSerializerOptions CreateSerializerOptionsForComponentMenuTrees(
            out TreeNodeReferenceHandlingContext referenceHandlingContext, int maxDepth)
        {
            referenceHandlingContext = new TreeNodeReferenceHandlingContext();
            var options = CreateDefaultSerializerOptions();
            options.MaxDepth = maxDepth;
            options.Converters.Add(new TreeNodeCustomReferenceHandlingConverter(referenceHandlingContext));
            return options;
        }

        public bool TrySerialize(string directory, string fileName, object value, string encKey = null)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var type = value?.GetType() ?? typeof(object);
                var bytes = _referenceHandlingContext == null
                    ? JsonSerializer.SerializeToUtf8Bytes(value, type, _options)
                    : _referenceHandlingContext.SerializeToUtf8BytesWithReferences(value, _options);
                if (encKey != null)
                {
                    bytes = Encrypt(bytes, encKey);
                }

                File.WriteAllBytes(Path.Combine(directory, fileName), bytes);
                return true;
            }
            catch (Exception e)
            {
                Logger.Default().Error($"[{nameof(JsonCacheFileHandler)}] Failed to write cache file '{fileName}'.", e);
                return false;
            }
        }

        /// <summary>
        /// False when the file is missing, cannot be decrypted with the key or does not hold a
        /// <typeparamref name="T" />.
        /// </summary>
        public bool TryDeserialize<T>(string directory, string fileName, out T value, string encKey = null)
        {
            value = default;
            try
            {
                var bytes = File.ReadAllBytes(Path.Combine(directory, fileName));
                if (encKey != null)
                {
                    bytes = Decrypt(bytes, encKey);
                }

                using var stream = new MemoryStream(bytes);
                value = _referenceHandlingContext == null
                    ? JsonSerializer.Deserialize<T>(stream, _options)
                    : _referenceHandlingContext.DeserializeWithReferences<T>(stream, _options);
                return true;
            }
            catch (Exception e)
            {
                Logger.Default().Error($"[{nameof(JsonCacheFileHandler)}] Failed to read cache file '{fileName}'.", e);
                value = default;
                return false;
            }
        }

        /// <summary>
        /// Writes "$type" for <see cref="IValueDescriptor" /> and <see cref="IValue" /> properties,
        /// naming the concrete classes of this assembly.
        /// </summary>
        private static void AddValueModelPolymorphism(JsonTypeInfo typeInfo)
        {
            if (typeInfo.Type != typeof(IValueDescriptor) && typeInfo.Type != typeof(IValue))
            {
                return;
            }

            var polymorphism = new JsonPolymorphismOptions { TypeDiscriminatorPropertyName = TYPE_DISCRIMINATOR };
            foreach (var type in typeInfo.Type.Assembly.GetTypes())
            {
                if (!type.IsAbstract && !type.IsGenericTypeDefinition && typeInfo.Type.IsAssignableFrom(type))
                {
                    polymorphism.DerivedTypes.Add(new JsonDerivedType(type, type.Name));
                }
            }

            typeInfo.PolymorphismOptions = polymorphism;
        }

        /// <summary>
        /// AES-256-CBC; the key is the SHA-256 of the pass phrase, and the random IV leads the
        /// file.
        /// </summary>
        private static byte[] Encrypt(byte[] plain, string encKey)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(encKey));
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(plain, aes.IV);
            return aes.IV.Concat(cipher).ToArray();
        }

        private static byte[] Decrypt(byte[] data, string encKey)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(encKey));
            var ivLength = aes.BlockSize / 8;
            return aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
        }
    }
}
