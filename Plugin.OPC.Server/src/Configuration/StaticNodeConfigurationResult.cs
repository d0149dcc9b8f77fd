/*
 * Collects the outcome of applying static node configuration entries, tagging each entry with a
 * status and turning the collection into text reports. Entries are added one at a time and read
 * back as filtered snapshots. A shared lock guards the list, so adding and filtering may happen on
 * different threads. Both text forms build on the filtered lists rather than on the raw list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Plugin.OPC.Server.Configuration
{
    internal class StaticNodeConfigurationResult
    {
        /// <summary>
        /// Entries keep their insertion order, and the same entry may appear more than once with
        /// different statuses.
        /// </summary>
        private readonly List<(StaticNodeConfigurationEntry Entry, ConfigStatus Status)> _configEntries;
        /// <summary>
        /// Guards every read and write of the entry list.
        /// </summary>
        private readonly object _configEntriesLock;

        public StaticNodeConfigurationResult()
        {
            _configEntries = new List<(StaticNodeConfigurationEntry, ConfigStatus)>();
            _configEntriesLock = new object();
        }

        public void AddStaticConfigEntry(StaticNodeConfigurationEntry entry, ConfigStatus status)
        {
            lock (_configEntriesLock)
            {
                _configEntries.Add((entry, status));
            }
        }

        /// <summary>
        /// Returns a new list built inside the lock, so callers can iterate it while other threads
        /// keep adding entries. If nothing has the given status, the list is empty.
        /// </summary>
        public IReadOnlyList<StaticNodeConfigurationEntry> GetStaticConfigEntries(ConfigStatus filter)
        {
            lock (_configEntriesLock)
            {
                return
                    _configEntries
                   .Where(x => x.Status == filter)
                   .Select(x => x.Entry)
                   .ToList();
            }
        }

        /// <summary>
        /// Gives counts per status, but for duplicate positions it lists each entry's
        /// AssignedPosition instead of a count. For example, two duplicates at position 4 produce
        /// "4, 4, ". Each of the four lists is a separate snapshot, so entries added between calls
        /// can make the counts inconsistent with each other.
        /// </summary>
        public string ToShortString()
        {
            var stringBuilder = new StringBuilder();
            var successes = GetStaticConfigEntries(ConfigStatus.Applied);
            var notFounds = GetStaticConfigEntries(ConfigStatus.NotFound);
            var duplicatePositions = GetStaticConfigEntries(ConfigStatus.DuplicatePosition);
            var invalids = GetStaticConfigEntries(ConfigStatus.Invalid);

            stringBuilder.Append("Success: ");
            stringBuilder.AppendLine(successes.Count.ToString());
            stringBuilder.Append("Not found: ");
            stringBuilder.AppendLine(notFounds.Count.ToString());
            stringBuilder.Append("Positions assigned multiple times (actual positions): ");
            foreach (StaticNodeConfigurationEntry duplicatePosition in duplicatePositions)
            {
                stringBuilder.Append(duplicatePosition.AssignedPosition);
                stringBuilder.Append(", ");
            }
            stringBuilder.AppendLine();
            stringBuilder.Append("Invalid: ");
            stringBuilder.Append(invalids.Count.ToString());

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Gives the full report: a header with the count for each status, then one " - " line per
        /// entry using that entry's ToString, in the order applied, not found, duplicate position,
        /// invalid.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            var applied = GetStaticConfigEntries(ConfigStatus.Applied);
            var notFound = GetStaticConfigEntries(ConfigStatus.NotFound);
            var invalid = GetStaticConfigEntries(ConfigStatus.DuplicatePosition);
            var unused = GetStaticConfigEntries(ConfigStatus.Invalid);

            stringBuilder.Append("Applied: ");
            stringBuilder.AppendLine(applied.Count.ToString());
            foreach (var configEntry in applied)
            {
                stringBuilder.Append(" - ");
                stringBuilder.AppendLine(configEntry.ToString());
            }

            stringBuilder.Append("Not Found: ");
            stringBuilder.AppendLine(notFound.Count.ToString());
            foreach (var configEntry in notFound)
            {
                stringBuilder.Append(" - ");
                stringBuilder.AppendLine(configEntry.ToString());
            }

            stringBuilder.Append("Duplicate positions: ");
            stringBuilder.AppendLine(invalid.Count.ToString());
            foreach (var configEntry in invalid)
            {
                stringBuilder.Append(" - ");
                stringBuilder.AppendLine(configEntry.ToString());
            }

            stringBuilder.Append("Invalid: ");
            stringBuilder.AppendLine(unused.Count.ToString());
            foreach (var configEntry in unused)
            {
                stringBuilder.Append(" - ");
                stringBuilder.AppendLine(configEntry.ToString());
            }

            return stringBuilder.ToString();
        }

        internal enum ConfigStatus
        {
            Applied,
            NotFound,
            DuplicatePosition,
            Invalid
        }
    }
}
