/*
 * Keeps a running hash over text lines and turns the final digest into a protected string. Callers
 * add lines with AddToHash, call GetHashAndReset once per checksum, and pass the bytes to
 * ProtectHash; Dispose releases the underlying IncrementalHash.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Common.Util;

namespace Visualization.App.Model.Common.ImportExport.Checksum;

internal class Checksum : IDisposable
{
    private readonly IncrementalHash _incrementalHash = IncrementalHash.CreateHash(ChecksummingDefinitions.HashAlgorithmName);

    /// <summary>
    /// Null or whitespace-only input adds nothing. Otherwise spaces, carriage returns and line
    /// feeds are removed before UTF-8 encoding, so "a b\r\n" hashes the same as "ab".
    /// </summary>
    public void AddToHash(in string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return;
        }

        var sanitizedInput = input.Replace(" ", string.Empty, StringComparison.Ordinal)
                                  .Replace("\r", string.Empty, StringComparison.Ordinal)
                                  .Replace("\n", string.Empty, StringComparison.Ordinal);

        _incrementalHash.AppendData(Encoding.UTF8.GetBytes(sanitizedInput));
    }

    public byte[] GetHashAndReset() => _incrementalHash.GetHashAndReset();

    public static string ProtectHash(byte[] hash)
    {
        var bytes = Encoding.UTF8.GetString(hash);
        return AesOperation.EncryptString("CHECKSUM_KEY_PLACEHOLDER", bytes, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
    }

    public void Dispose() => _incrementalHash.Dispose();
}
