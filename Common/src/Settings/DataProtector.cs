using System;
using System.IO;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using Common.Util;

namespace Common.Settings;

/// <summary>
/// Class that is able to encrypt secure strings, so that they are not leaked
/// </summary>
public static class DataProtector
{
    /* used to seed encryption/decryption, don't modify */
    private static readonly byte[] KEY = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; // placeholder key
    private static readonly byte[] IV = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; // placeholder IV

    /// <summary>
    /// Block size in bits. 128 is the only block size AES allows.
    /// </summary>
    private const ushort BLOCK_SIZE = 128;

    /// <summary>
    /// Encode the plain String into a Base64-string.
    /// </summary>
    /// <param name="input">Plain text as SecureString</param>
    /// <returns>Encoded text as a Base64-string</returns>
    public static string Protect(SecureString input)
    {
        // Null throws here, whereas Unprotect treats null as empty input.
        if (input == null)
            throw new ArgumentNullException(nameof(input), "DataProtector: You have to provide a valid SecureString instance.");

        // The plaintext is encoded as UTF-16, so Unprotect must read it back with Encoding.Unicode
        // for the text to round-trip.
        byte[] plain = Encoding.Unicode.GetBytes(input.ToPlainString());

        using (var aes = Aes.Create())
        {
            aes.BlockSize = BLOCK_SIZE;
            aes.Key = KEY;
            aes.IV = IV;
            var encryptor = aes.CreateEncryptor();
            try
            {
                using (var memory = new MemoryStream())
                using (var crypto = new CryptoStream(memory, encryptor, CryptoStreamMode.Write))
                {
                    crypto.Write(plain, 0, plain.Length);
                    // This adds padding and writes the last block. Without it, memory would lack
                    // the final ciphertext block.
                    crypto.FlushFinalBlock();
                    return Convert.ToBase64String(memory.ToArray());
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Default().Error("Error while encrypting data.", ex);
                // On failure the caller gets an empty Base64 string instead of an exception.
                return Convert.ToBase64String(Array.Empty<byte>());
            }
        }
    }

    /// <summary>
    /// Decode the Base64-string into a SecureString.
    /// </summary>
    /// <param name="input">Encoded text as Base64-string</param>
    /// <returns>encoded text as securestring.</returns>
    public static SecureString Unprotect(string input)
    {
        if (input == null)
        {
            input = string.Empty;
        }
        // This is outside the try, so malformed Base64 throws FormatException to the caller
        // instead of returning an empty SecureString.
        byte[] encrypted = Convert.FromBase64String(input);

        using (var aes = Aes.Create())
        {
            aes.Key = KEY;
            aes.IV = IV;
            var decryptor = aes.CreateDecryptor();
            try
            {
                using (var memory = new MemoryStream(encrypted))
                using (var crypto = new CryptoStream(memory, decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.Unicode))
                {
                    // This must decode as UTF-16 to match the encoding used in Protect.
                    return reader.ReadToEnd().ToSecureString();
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Default().Error("Error while decrypting data.", ex);
                // Decryption errors give an empty SecureString instead of an exception.
                return new SecureString();
            }
        }
    }
}
