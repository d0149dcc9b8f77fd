/*
 * Signals an unsupported version. Alongside the usual exception constructor shapes, it carries the
 * supported minimum and maximum versions together with the requested version.
 */
using System.Runtime.Serialization;

namespace Communication.REST.Exceptions;

public class VersionNotSupportedException : NotSupportedException
{
    public Version MinVersion { get; }
    public Version MaxVersion { get; }
    public Version RequestedVersion { get; }

    /// <summary>
    /// The base NotSupportedException default message is used because no message is passed.
    /// </summary>
    public VersionNotSupportedException(Version minVersion, Version maxVersion, Version requestedVersion)
    {
        MinVersion = minVersion;
        MaxVersion = maxVersion;
        RequestedVersion = requestedVersion;
    }

    /// <summary>
    /// The base restores the message and inner exception from the serialization info, but the three
    /// versions come from the extra parameters, not from info.
    /// </summary>
    protected VersionNotSupportedException(SerializationInfo info, StreamingContext context, Version minVersion, Version maxVersion, Version requestedVersion) : base(info, context)
    {
        MinVersion = minVersion;
        MaxVersion = maxVersion;
        RequestedVersion = requestedVersion;
    }

    public VersionNotSupportedException(string message, Version minVersion, Version maxVersion, Version requestedVersion) : base(message)
    {
        MinVersion = minVersion;
        MaxVersion = maxVersion;
        RequestedVersion = requestedVersion;
    }

    public VersionNotSupportedException(string message, Exception innerException, Version minVersion, Version maxVersion, Version requestedVersion) : base(message, innerException)
    {
        MinVersion = minVersion;
        MaxVersion = maxVersion;
        RequestedVersion = requestedVersion;
    }
}
