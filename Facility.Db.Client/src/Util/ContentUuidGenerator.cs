using System;
using Org.BouncyCastle.Crypto.Digests;

namespace Facility.Db.Client.Util;

/// <summary>
/// Content ids: the first 16 bytes of the SHA3-256 of the content as a version-8 UUID, so the same bytes always give
/// the same id.
/// </summary>
public static class ContentUuidGenerator
{
    public static Guid CreateContentUuid(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);

        var digest = new Sha3Digest(256);
        digest.BlockUpdate(content, 0, content.Length);
        var hash = new byte[digest.GetDigestSize()];
        digest.DoFinal(hash, 0);

        hash[6] = (byte)((hash[6] & 0x0F) | 0x80);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16), bigEndian: true);
    }
}
