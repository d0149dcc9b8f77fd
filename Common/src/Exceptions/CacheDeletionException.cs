namespace Common.Exceptions;

/// <summary>
/// Thrown when a cache directory (or a part of it) could not be deleted.
/// </summary>
public class CacheDeletionException : Exception
{
    public CacheDeletionException(string directory, Exception innerException)
        : base($"The cache directory '{directory}' could not be deleted.", innerException)
    {
        Directory = directory;
    }

    public string Directory { get; }
}
