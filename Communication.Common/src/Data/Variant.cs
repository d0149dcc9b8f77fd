/*
 * Holds exactly one of two values, tagged by IsLeft. The single-value constructors and both Set
 * overloads reset the inactive slot to its default. TryGet and Get read the active slot, while
 * equality and hashing compare the tag and both slots together. The three-argument constructor
 * lets System.Text.Json rebuild all stored properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Communication.Common.Data
{
    [Serializable]
    public class Variant<TLeft, TRight> : IEquatable<Variant<TLeft, TRight>>
    {
        public Variant(TLeft value)
        {
            IsLeft = true;
            LeftTypeValue = value;
            RightTypeValue = default;
        }

        public Variant(TRight value)
        {
            IsLeft = false;
            RightTypeValue = value;
            LeftTypeValue = default;
        }

        /// <summary>
        /// Used by the JSON deserializer to restore the tag and both slots exactly as stored;
        /// unlike the other constructors, it does not reset the inactive slot.
        /// </summary>
        [JsonConstructor]
        public Variant(bool isLeft, TLeft leftTypeValue, TRight rightTypeValue)
        {
            IsLeft = isLeft;
            LeftTypeValue = leftTypeValue;
            RightTypeValue = rightTypeValue;
        }

        public bool IsLeft { get; private set; }
        /// <summary>
        /// Derived from IsLeft, so it is not written to JSON and has no matching constructor
        /// parameter.
        /// </summary>
        [JsonIgnore]
        public bool IsRight => !IsLeft;
        public TLeft LeftTypeValue { get; private set; }
        public TRight RightTypeValue { get; private set; }


        /// <summary>
        /// Compares the exact declared type argument of the active side, not the runtime type of
        /// the stored value. A Variant&lt;int, object&gt; holding a string answers false for
        /// typeof(string).
        /// </summary>
        public bool IsOfType(Type type)
        {
            if (IsLeft)
            {
                return typeof(TLeft) == type;
            }
            return typeof(TRight) == type;
        }

        public void Set(TLeft value)
        {
            IsLeft = true;
            LeftTypeValue = value;
            RightTypeValue = default;
        }

        public void Set(TRight value)
        {
            IsLeft = false;
            RightTypeValue = value;
            LeftTypeValue = default;
        }

        /// <summary>
        /// Returns false with default when the other side is active, letting callers test the tag
        /// and read the value in one step.
        /// </summary>
        public bool TryGet(out TLeft value)
        {
            if (IsLeft)
            {
                value = LeftTypeValue;
                return true;
            }
            value = default;
            return false;
        }

        public bool TryGet(out TRight value)
        {
            if (!IsLeft)
            {
                value = RightTypeValue;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Works like TryGet but reports no flag, so a default result cannot be told apart from a
        /// stored default value.
        /// </summary>
        public void Get(out TLeft value)
        {
            if (IsLeft)
            {
                value = LeftTypeValue;
            }
            else
            {
                value = default;
            }
            
        }

        public void Get(out TRight value)
        {
            if (!IsLeft)
            {
                value = RightTypeValue;
            }
            else
            {
                value = default;
            }

        }

        public bool Equals(Variant<TLeft, TRight> other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Both slots are compared, not only the active one, which keeps this consistent with
            // GetHashCode combining the same three values.
            return IsLeft == other.IsLeft && EqualityComparer<TLeft>.Default.Equals(LeftTypeValue, other.LeftTypeValue) && EqualityComparer<TRight>.Default.Equals(RightTypeValue, other.RightTypeValue);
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

            // Requires an exact runtime type match, so an instance of a derived class never equals
            // a base-class instance here.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((Variant<TLeft, TRight>)obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(IsLeft, LeftTypeValue, RightTypeValue);
        }

        public static bool operator ==(Variant<TLeft, TRight> left, Variant<TLeft, TRight> right)
        {
            // object.Equals handles null on either side before calling the overridden Equals, so
            // two null variants compare equal and null against non-null compares unequal.
            return object.Equals(left, right);
        }

        public static bool operator !=(Variant<TLeft, TRight> left, Variant<TLeft, TRight> right)
        {
            return !object.Equals(left, right);
        }
    }
}
