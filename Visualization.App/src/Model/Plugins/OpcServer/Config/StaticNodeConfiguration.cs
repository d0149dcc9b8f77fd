/*
 * Holds one static node's settings (position, caption, assigned id, instrument range and unit) as
 * mutable properties that are compared field by field. Clone builds a new instance with the same
 * six values. Both equality operators route through Equals, so a clone compares equal to its
 * source until one of its properties is changed.
 */
using System;

namespace Visualization.App.Model.Plugins.OpcServer.Config
{
    internal class StaticNodeConfiguration : ICloneable, IEquatable<StaticNodeConfiguration>
    {
        public int Position { get; set; }
        public string Caption { get; set; }
        public string AssignedId { get; set; }
        public double InstrumentRangeMin { get; set; }
        public double InstrumentRangeMax { get; set; }
        public string Unit { get; set; }

        /// <summary>
        /// Copies each field; the strings are shared but immutable, so changing a property on the
        /// copy leaves the source untouched.
        /// </summary>
        public StaticNodeConfiguration Clone()
        {
            return new StaticNodeConfiguration
            {
                Position = this.Position, 
                Caption = this.Caption, 
                AssignedId = this.AssignedId,
                InstrumentRangeMin = this.InstrumentRangeMin,
                InstrumentRangeMax = this.InstrumentRangeMax,
                Unit = this.Unit
            };
        }

        public override string ToString()
        {
            // Shows only Position, Caption and AssignedId; the range and unit are left out of the
            // text.
            return nameof(StaticNodeConfiguration) + " { " + nameof(Position) + "=" + Position + "; " + nameof(Caption) + "=" + Caption + "; " + nameof(AssignedId) + "=" + AssignedId + "; }";
        }

        #region Interfaces and overrides
        /// <summary>
        /// Explicit interface member, so ICloneable callers get the typed copy back as object.
        /// </summary>
        object ICloneable.Clone()
        {
            return this.Clone();
        }

        public bool Equals(StaticNodeConfiguration other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // double.Equals treats two NaN values as equal, which == would not, so two nodes with
            // NaN range limits still match.
            return Position == other.Position 
                && Caption == other.Caption 
                && AssignedId == other.AssignedId
                && InstrumentRangeMin.Equals(other.InstrumentRangeMin)
                && InstrumentRangeMax.Equals(other.InstrumentRangeMax)
                && Unit == other.Unit;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type match: an instance of a derived type never equals a base instance through
            // this path.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((StaticNodeConfiguration) obj);
        }
        #endregion Interfaces and overrides

        public static bool operator ==(StaticNodeConfiguration left, StaticNodeConfiguration right)
        {
            // Static object.Equals returns true when both are null and false when only one is, and
            // otherwise calls the virtual Equals(object).
            return Equals(left, right);
        }

        public static bool operator !=(StaticNodeConfiguration left, StaticNodeConfiguration right)
        {
            return !Equals(left, right);
        }
    }
}
