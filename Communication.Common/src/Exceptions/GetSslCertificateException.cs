/*
 * Wraps a failure to get an SSL certificate, keeping the inner exception and the WindowsVersion
 * passed in.
 */
using System;

namespace Communication.Common.Exceptions;

public class GetSslCertificateException : Exception
{
    public GetSslCertificateException(string message, Exception innerException, WindowsVersion windowsVersion) : base(
        message, innerException)
    {
        this.WindowsVersion = windowsVersion;
    }

    public WindowsVersion WindowsVersion { get; }
}
