/*
 * Represents a span within a day as start and end minute counts, and serializes polymorphically so
 * JSON carries a discriminator (0 or 1) naming the concrete subclass. Equality compares only the
 * two minute counts.
 */
using System.Text.Json.Serialization;

namespace Communication.Common.Api.Requests
{
    [Serializable]
    [JsonDerivedType(typeof(TimeFrame), 0)]
    [JsonDerivedType(typeof(TimeFrameLegacy), 1)]
    public abstract class AbstractTimeFrame : IEquatable<AbstractTimeFrame>
    {
        /// <summary>
        /// 24 × 60 = 1440 minutes; the constructor does not check values against it.
        /// </summary>
        public const int MINUTES_PER_DAY = 24 * 60;

        public int StartTotalMinutes { get; }
        public int EndTotalMinutes { get; }

        protected AbstractTimeFrame(int startTotalMinutes, int endTotalMinutes)
        {
            StartTotalMinutes = startTotalMinutes;
            EndTotalMinutes = endTotalMinutes;
        }

        public override string ToString()
        {
            // For example, 605 minutes gives 10 hours and 5 minutes, printed as 10:05 through D2
            // zero-padding.
            var startHours = StartTotalMinutes / 60;
            var startMinutes = StartTotalMinutes % 60;
            var endHours = EndTotalMinutes / 60;
            var endMinutes = EndTotalMinutes % 60;

            return $"TimeFrame {{start: {startHours:D2}:{startMinutes:D2}, end: {endHours:D2}:{endMinutes:D2}}}";
        }

        #region Equality members

        public bool Equals(AbstractTimeFrame other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return StartTotalMinutes.Equals(other.StartTotalMinutes) && EndTotalMinutes.Equals(other.EndTotalMinutes);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires identical runtime types, so equal minutes in different subclasses compare
            // unequal here, unlike the typed overload above.
            if (obj.GetType() != GetType()) return false;
            return Equals((AbstractTimeFrame)obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(StartTotalMinutes, EndTotalMinutes);
        }

        public static bool operator ==(AbstractTimeFrame left, AbstractTimeFrame right)
        {
            // Static object.Equals treats two nulls as equal and otherwise calls the virtual
            // override, so the type check applies.
            return Equals(left, right);
        }

        public static bool operator !=(AbstractTimeFrame left, AbstractTimeFrame right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
