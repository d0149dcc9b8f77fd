using System.Security.Cryptography;
using System.Text;

namespace Common.Util;

/// <summary>
/// AES-CBC (PKCS7) encryption of strings to Base64 and back. The key is the UTF-8 text the caller
/// passes (16, 24 or 32 bytes); the IV is all zero unless given.
/// </summary>
public static class AesOperation
{
    public static string EncryptString(string key, string plainText)
    {
        return EncryptString(key, plainText, new byte[16]);
    }

    public static string EncryptString(string key, string plainText, byte[] iv)
    {
        using var aes = Create(key, iv);
        using var encryptor = aes.CreateEncryptor();
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        return Convert.ToBase64String(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
    }

    public static string DecryptString(string key, string cipherText)
    {
        using var aes = Create(key, new byte[16]);
        using var decryptor = aes.CreateDecryptor();
        var cipherBytes = Convert.FromBase64String(cipherText);
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
    }

    private static Aes Create(string key, byte[] iv)
    {
        var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(key);
        aes.IV = iv;
        return aes;
    }
}
