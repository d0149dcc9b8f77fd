/*
 * Copies the contents of a SecureString into a plain string through NetworkCredential; null stays
 * null.
 */
using System.Net;
using System.Security;

namespace Common.Util;

public static class SecureStringExtension
{
    public static string? ToPlainString(this SecureString? secureStr)
    {
        return secureStr is null ? null : new NetworkCredential(string.Empty, secureStr).Password;
    }
}
