using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Common.Util;

/// <summary>
/// Accumulates JSON tokens into one SHA-256 hash (lower-case hex). Each token is hashed in its compact
/// JSON form, so the same content in the same order always gives the same hash; a null token counts
/// as JSON null.
/// </summary>
public class HashUtil
{
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    public void Digest(JToken token)
    {
        var json = token?.ToString(Formatting.None) ?? "null";
        _hash.AppendData(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>The hash of everything digested so far; starts a new hash afterwards.</summary>
    public string GetHash()
    {
        return Convert.ToHexString(_hash.GetHashAndReset()).ToLowerInvariant();
    }
}
