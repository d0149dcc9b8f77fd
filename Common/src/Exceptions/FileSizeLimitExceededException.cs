namespace Common.Exceptions;

/// <summary>
/// Thrown when a file is larger than a transfer allows.
/// </summary>
public class FileSizeLimitExceededException : Exception
{
    public FileSizeLimitExceededException(long size, long maxAllowedSize, string filePath)
        : base($"The file '{filePath}' has {size} bytes, more than the {maxAllowedSize} bytes allowed.")
    {
        MaxAllowedSize = maxAllowedSize;
    }

    /// <summary>In bytes.</summary>
    public long MaxAllowedSize { get; }

    public static void ThrowIfExceedsLimit(long size, long maxAllowedSize, string filePath)
    {
        if (size > maxAllowedSize)
        {
            throw new FileSizeLimitExceededException(size, maxAllowedSize, filePath);
        }
    }
}
