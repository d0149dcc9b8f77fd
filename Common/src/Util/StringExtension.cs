/*
 * Wraps a plain string into a SecureString through NetworkCredential; null input gives null.
 */
using System.Net;
using System.Security;

namespace Common.Util;

public static class StringExtension
{
    public static SecureString? ToSecureString(this string? plainStr)
    {
        return plainStr is not null ? new NetworkCredential("", plainStr).SecurePassword : null;
    }
}
