/*
 * Immutable value type holding a position, a value id and a float range, compared by value across
 * all four fields and usable as a dictionary or set key.
 */
using System;

namespace Plugin.OPC.Server.Configuration
{
    public readonly struct StaticNodeConfigurationEntry : IEquatable<StaticNodeConfigurationEntry>
    {
        public int AssignedPosition { get; }
        public string AssignedValueId { get; }
        public float InstrumentRangeMin { get; }
        public float InstrumentRangeMax { get; }

        public StaticNodeConfigurationEntry(int assignedPosition, string assignedValueId, float instrumentRangeMin, float instrumentRangeMax)
        {
            AssignedPosition = assignedPosition;
            AssignedValueId = assignedValueId;
            InstrumentRangeMin = instrumentRangeMin;
            InstrumentRangeMax = instrumentRangeMax;
        }

        #region Equality

        public override string ToString()
        {
            // Doubled braces emit literal braces, so an entry prints as "{ AssignedPosition=3;
            // AssignedValueId=...; ... }".
            return $"{{ {nameof(AssignedPosition)}={AssignedPosition}; {nameof(AssignedValueId)}={AssignedValueId}; {nameof(InstrumentRangeMin)}={InstrumentRangeMin}; {nameof(InstrumentRangeMax)}={InstrumentRangeMax} }}";
        }

        public bool Equals(StaticNodeConfigurationEntry other)
        {
            // The range uses float.Equals rather than ==, so two NaN bounds count as equal; the id
            // uses ordinal string equality, with two null ids equal.
            return AssignedPosition == other.AssignedPosition && AssignedValueId == other.AssignedValueId && InstrumentRangeMin.Equals(other.InstrumentRangeMin) && InstrumentRangeMax.Equals(other.InstrumentRangeMax);
        }

        public override bool Equals(object obj)
        {
            // A null or any other type yields false.
            return obj is StaticNodeConfigurationEntry e ? Equals(e) : false;
        }

        public override int GetHashCode()
        {
            // Only position and id are hashed, a subset of the fields Equals checks, so equal
            // entries still share a hash and entries differing only in range just collide.
            return HashCode.Combine(AssignedPosition, AssignedValueId);
        }

        public static bool operator ==(StaticNodeConfigurationEntry left, StaticNodeConfigurationEntry right) => left.Equals(right);
        public static bool operator !=(StaticNodeConfigurationEntry left, StaticNodeConfigurationEntry right) => !left.Equals(right);

        #endregion
    }
}
