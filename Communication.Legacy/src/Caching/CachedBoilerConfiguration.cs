/*
 * Holds a snapshot of a boiler controller's software version and its ordered list of configuration
 * entries, and compares two snapshots. EqualsGetDetailedDiff reports separately whether the
 * version or the entries differ and builds a readable change log, handing the entry comparison to
 * the static EqualsConfigurationCodes, which can also compare bare lists. The equality members,
 * hash and operators give value equality over the same version-plus-ordered-entries data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Common;
using Communication.Legacy.ProtocolImpl;
using Communication.Common.Data;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.Caching
{
	internal sealed class CachedBoilerConfiguration : IEquatable<CachedBoilerConfiguration>
	{
		public Version ControllerSoftwareVersion { get; }
		public IReadOnlyList<BoilerConfigurationEntry> ConfigurationCodes { get; }

		public CachedBoilerConfiguration(Version controllerVersion, IEnumerable<BoilerConfigurationEntry> configCodes)
		{
			ControllerSoftwareVersion = controllerVersion;
			// A null sequence becomes an empty list, and ToList copies the entries so later
			// changes to the source sequence do not reach this snapshot.
			ConfigurationCodes = configCodes?.ToList() ?? new List<BoilerConfigurationEntry>(0);
		}

		public bool EqualsGetDetailedDiff(CachedBoilerConfiguration other, BoilerControllerType controllerType, out bool didSoftwareChange, out bool didConfigCodesChange, out string changeLog)
		{
			// A missing other snapshot is reported as a software change only, with no
			// configuration-code change, and counts as unequal.
			if (other == null)
			{
				changeLog = "Other configuration was null.";
				didSoftwareChange = true;
				didConfigCodesChange = false;
				return false;
			}
			
			didSoftwareChange = false;
			didConfigCodesChange = false;
			var log = new StringBuilder();

			if (ControllerSoftwareVersion != other.ControllerSoftwareVersion)
			{
				log.Append("Controller software version changed: ");
				// The version is formatted with the invariant culture and the controller type, so
				// the log text does not depend on the machine's locale.
				log.Append(ControllerSoftwareVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture, controllerType));
				log.Append(" --> ");
				log.AppendLine(other.ControllerSoftwareVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture, controllerType));
				didSoftwareChange = true;
			}

			// Codes are compared even when the version already differs, so the log can describe
			// both kinds of change.
			if (!EqualsConfigurationCodes(ConfigurationCodes, other.ConfigurationCodes, log))
			{
				didConfigCodesChange = true;
			}

			changeLog = log.ToString();
			return !didSoftwareChange && !didConfigCodesChange;
		}

		internal static bool EqualsConfigurationCodes(IReadOnlyList<BoilerConfigurationEntry> cachedConfigCodes, IReadOnlyList<BoilerConfigurationEntry> actualConfigCodes, StringBuilder changeLog = null)
		{
			// Either list being null counts as a difference but writes nothing to the log.
			if (cachedConfigCodes == null || actualConfigCodes == null)
			{
				return false;
			}

			// On a count mismatch only the two group lists are logged, not per-entry differences.
			if (cachedConfigCodes.Count != actualConfigCodes.Count)
			{
				if (changeLog != null)
				{
					changeLog.AppendLine("Amount of configuration codes does not match:");
					changeLog.AppendLine("Old groups: " + string.Join(',', cachedConfigCodes.Select(x => x.Group)));
					changeLog.AppendLine("New groups: " + string.Join(',', actualConfigCodes.Select(x => x.Group)));
				}

				return false;
			}

			bool areIdentical = true;
			// The comparison is by position, so [A, B] against [B, A] logs two changed entries and
			// returns false.
			for (int i = 0; i < cachedConfigCodes.Count; i++)
			{
				var cached = cachedConfigCodes[i];
				var actual = actualConfigCodes[i];

				if (cached != actual)
				{
					// Without a log the first difference ends the loop; with a log every changed
					// entry is recorded before returning.
					if (changeLog == null)
					{
						return false;
					}

					changeLog.Append("Changed config entry: ");
					changeLog.Append(cached.ToString());
					changeLog.Append(" --> ");
					changeLog.AppendLine(actual.ToString());
					areIdentical = false;
				}
			}

			return areIdentical;
		}

		public bool Equals(CachedBoilerConfiguration other)
		{
			if (other is null)
			{
				return false;
			}
			if (ReferenceEquals(this, other))
			{
				return true;
			}

			if (!Equals(ControllerSoftwareVersion, other.ControllerSoftwareVersion))
			{
				return false;
			}

			if (!Equals(this.ConfigurationCodes.Count, other.ConfigurationCodes.Count))
			{
				return false;
			}

			for (int i = 0; i < this.ConfigurationCodes.Count; i++)
			{
				if (i > other.ConfigurationCodes.Count - 1)
				{
					return false;
				}

				var entryA = this.ConfigurationCodes[i];
				var entryB = other.ConfigurationCodes[i];

				if (!entryA.Equals(entryB))
				{
					return false;
				}
			}

			return true;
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
			if (obj.GetType() != GetType())
			{
				return false;
			}

			return Equals((CachedBoilerConfiguration)obj);
		}

		public override int GetHashCode()
		{
			// Entries are hashed in order, matching the order-sensitive comparison in Equals.
			var hash = new HashCode();
			hash.Add(ControllerSoftwareVersion);
			foreach (var entry in ConfigurationCodes)
			{
				hash.Add(entry);
			}
			return hash.ToHashCode();
		}

		public static bool operator ==(CachedBoilerConfiguration left, CachedBoilerConfiguration right)
		{
			// The static object.Equals treats two nulls as equal and one null as unequal before
			// calling the Equals(object) override.
			return Equals(left, right);
		}

		public static bool operator !=(CachedBoilerConfiguration left, CachedBoilerConfiguration right)
		{
			return !Equals(left, right);
		}
	}
}
