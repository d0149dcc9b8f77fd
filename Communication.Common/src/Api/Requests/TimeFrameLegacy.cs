/*
 * Holds a start and end minute, inherited from the base class, plus an enabled flag. It compares
 * by value through IEquatable and the == and != operators.
 */
using System;
using System.Text.Json.Serialization;

namespace Communication.Common.Api.Requests {
	[Serializable]
	public class TimeFrameLegacy : AbstractTimeFrame, IEquatable<TimeFrameLegacy> {
		public bool IsEnabled { get; }

		[JsonConstructor]
		public TimeFrameLegacy(int startTotalMinutes, int endTotalMinutes, bool isEnabled = true)
			: base(startTotalMinutes, endTotalMinutes) {
			IsEnabled = isEnabled;
		}


		public bool Equals(TimeFrameLegacy? other) {
			if (other == null) {
				return false;
			}

			if (ReferenceEquals(this, other)) {
				return true;
			}

			return base.Equals(other)
			       && IsEnabled == other.IsEnabled;
		}

		public override bool Equals(object? obj) {
			if (obj == null) {
				return false;
			}

			if (ReferenceEquals(this, obj)) {
				return true;
			}

			// Requires the exact same runtime type, so an instance of a derived type never equals
			// a plain TimeFrameLegacy.
			if (obj.GetType() != GetType()) {
				return false;
			}

			return Equals((TimeFrameLegacy)obj);
		}
		
		public override int GetHashCode() {
			// Hashes only the minute values, so frames that differ only in IsEnabled share a hash
			// code.
			return HashCode.Combine(StartTotalMinutes, EndTotalMinutes);
		}

		public static bool operator ==(TimeFrameLegacy? left, TimeFrameLegacy? right) {
			return Equals(left, right);
		}

		public static bool operator !=(TimeFrameLegacy? left, TimeFrameLegacy? right) {
			return !Equals(left, right);
		}

		public override string ToString() {
			return base.ToString() + (IsEnabled ? " (enabled)" : " (disabled)");
		}
	}
}
