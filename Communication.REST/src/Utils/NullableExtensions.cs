using System;
using Communication.Common.Api.Requests;
using Communication.Common.Values;
using Communication.REST.Exceptions;

namespace Communication.REST.Utils
{
    /// <summary>
    /// Utility class for nullable objects.
    /// </summary>
    internal static class NullableExtensions
    {
        #region Methods

        /// <summary>
        /// Converts a nullable integer to an integer.
        /// </summary>
        /// <param name="nullableValue">The nullable value.</param>
        /// <returns>The integer.</returns>
        /// <exception cref="MandatoryValueException">Mandatory value was null.</exception>
        internal static int Unpack(this int? nullableValue)
        {
            // All the Unpack overloads share one rule: a missing mandatory value becomes a
            // MandatoryValueException rather than a default such as zero, false or MinValue, so a
            // caller can't mistake an absent field for a real value.
            if (nullableValue.HasValue)
            {
                return nullableValue.Value;
            }

            // Every overload throws with this same message, so the exception alone does not tell
            // which type or field was missing; the caller has to add that context.
            throw new MandatoryValueException("Mandatory value was null.");
        }

        /// <summary>
        /// Converts a nullable long to a long.
        /// </summary>
        /// <param name="nullableValue">The nullable value.</param>
        /// <returns>The long.</returns>
        /// <exception cref="MandatoryValueException">Mandatory value was null.</exception>
        internal static long Unpack(this long? nullableValue)
        {
            if (nullableValue.HasValue)
            {
                return nullableValue.Value;
            }

            throw new MandatoryValueException("Mandatory value was null.");
        }

        /// <summary>
        /// Converts a nullable unsigned long to an unsigned long.
        /// </summary>
        /// <param name="nullableValue">The nullable value.</param>
        /// <returns>The unsigned long.</returns>
        /// <exception cref="MandatoryValueException">Mandatory value was null.</exception>
        internal static ulong Unpack(this ulong? nullableValue)
        {
            if (nullableValue.HasValue)
            {
                return nullableValue.Value;
            }

            throw new MandatoryValueException("Mandatory value was null.");
        }

        /// <summary>
        /// Converts a nullable double to a double.
        /// </summary>
        /// <param name="nullableValue">The nullable value.</param>
        /// <returns>The double.</returns>
        /// <exception cref="MandatoryValueException">Mandatory value was null.</exception>
        internal static double Unpack(this double? nullableValue)
        {
            if (nullableValue.HasValue)
            {
                return nullableValue.Value;
            }

            throw new MandatoryValueException("Mandatory value was null.");
        }

        /// <summary>
        /// Converts a nullable boolean to a boolean.
        /// </summary>
        /// <param name="nullableValue">The nullable value.</param>
        /// <returns>The boolean.</returns>
        /// <exception cref="MandatoryValueException">Mandatory value was null.</exception>
        internal static bool Unpack(this bool? nullableValue)
        {
            if (nullableValue.HasValue)
            {
                return nullableValue.Value;
            }

            throw new MandatoryValueException("Mandatory value was null.");
        }

        /// <summary>
        /// Converts a nullable permission to a permission.
        /// </summary>
        /// <param name="nullableValue">The nullable value.</param>
        /// <returns>The permission.</returns>
        /// <exception cref="MandatoryValueException">Mandatory value was null.</exception>
        internal static Permission Unpack(this Permission? nullableValue)
        {
            // Permission and ValueCategory need their own overloads because each nullable value
            // type is a distinct Nullable<T>; a new mandatory enum field needs another copy of
            // this method.
            if (nullableValue.HasValue)
            {
                return nullableValue.Value;
            }

            throw new MandatoryValueException("Mandatory value was null.");
        }

        /// <summary>
        /// Converts a nullable value category to a value category.
        /// </summary>
        /// <param name="nullableValue">The nullable value.</param>
        /// <returns>The value category.</returns>
        /// <exception cref="MandatoryValueException">Mandatory value was null.</exception>
        internal static ValueCategory Unpack(this ValueCategory? nullableValue)
        {
            if (nullableValue.HasValue)
            {
                return nullableValue.Value;
            }

            throw new MandatoryValueException("Mandatory value was null.");
        }

        /// <summary>
        /// Converts a nullable date and time to a date and time.
        /// </summary>
        /// <param name="nullableValue">The nullable value.</param>
        /// <returns>The date  and time.</returns>
        /// <exception cref="MandatoryValueException">Mandatory value was null.</exception>
        internal static DateTime Unpack(this DateTime? nullableValue)
        {
            // DateTime is returned as stored, so its Kind and offset are passed through unchanged.
            if (nullableValue.HasValue)
            {
                return nullableValue.Value;
            }

            throw new MandatoryValueException("Mandatory value was null.");
        }

        #endregion
    }
}
