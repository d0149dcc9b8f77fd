namespace Communication.Common.Api.Requests.Errors
{
    /// <summary>
    /// Identifies one controller error by its number, group and origin path. Compared by value, so
    /// it can key dictionaries of tracked errors.
    /// </summary>
    public sealed class ErrorEntryKey : IEquatable<ErrorEntryKey>
    {
        public int Id { get; set; }

        public ErrorGroup Group { get; set; }

        public string Path { get; set; }

        public bool Equals(ErrorEntryKey other)
        {
            if (other is null)
            {
                return false;
            }

            return Id == other.Id && Group == other.Group && string.Equals(Path, other.Path, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is ErrorEntryKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Group, Path);
        }

        public override string ToString()
        {
            return $"{Group}:{Id}{(string.IsNullOrEmpty(Path) ? string.Empty : " (" + Path + ")")}";
        }
    }
}
