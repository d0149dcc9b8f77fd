/*
 * Writes an IbnConfiguration as semicolon-separated rows after the base class has written the file
 * header, one row per menu entry, with each row's columns chosen by the entry's runtime type. A
 * column-title row is inserted once, just before the first entry whose caption begins with "- "
 * after leading whitespace. From that point on, value entries also carry their value and unit
 * columns. After each entry, null ones included, the written count is turned into a percentage and
 * handed to the base class, which passes it on to progress listeners.
 */
using Communication.Legacy.Ibn.Data;
using System.Collections.Generic;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Csv;
using Visualization.App.Model.SystemConfiguration.IO.Shared;
using System;

namespace Visualization.App.Model.SystemConfiguration.IO.IBN
{
    /// <summary>
    /// Exporter of an IBN file.
    /// </summary>
    internal class IbnFileExporter : AbstractSystemConfigurationCsvExporter<IbnConfiguration>
    {
        /// <summary>
        /// Last supported IBN file format version.
        /// </summary>
        internal const int FILE_FORMAT_VERSION = 1;

        /// <summary>
        /// Column titles of the inserted header row, filling the five value-entry columns Caption,
        /// InternalId, ValueCaption, Value and Unit in that order.
        /// </summary>
        private const string HEADER_DEFAULT_MENU_TEXT = "Menü";
        private const string HEADER_INTERNAL_ID = "ID";
        private const string HEADER_VALUE_CAPTION = "Bezeichnung";
        private const string HEADER_VALUE = "Wert";
        private const string HEADER_UNIT = "Einheit";

        /// <summary>
        /// Entry count of the current export and the divisor of the progress percentage; it is set
        /// before any entry is written.
        /// </summary>
        private int _totalEntriesToWrite;
        /// <summary>
        /// Running count of handled entries, null ones included, advanced by OnEntryWritten.
        /// </summary>
        private int _writtenEntries;

        /// <summary>
        /// The base class stamps this value into the file header before WriteConfiguration runs.
        /// </summary>
        protected override int GetFileFormatVersion()
        {
            return FILE_FORMAT_VERSION;
        }

        protected override ExportResult WriteConfiguration(ICsvFileExporter exporter, IbnConfiguration configuration)
        {
            IReadOnlyList<IbnFileMenuEntry> entries = configuration.ConfigurationEntries;
            // An empty list is reported as NothingToExport before any row after the file header is
            // written; this also keeps _totalEntriesToWrite above zero, so the progress division
            // never divides by zero.
            if (entries.Count == 0)
            {
                Logger.Error("Configuration had no entries to export.");
                return ExportResult.FromError(ExportResultCode.NothingToExport, null);
            }
            _totalEntriesToWrite = entries.Count;

            bool hasHeaderRow = false;
            foreach (var menuEntry in entries)
            {
                // Null entries produce no row but still count, so progress reaches 100 percent
                // when the loop ends.
                if (menuEntry == null)
                {
                    OnEntryWritten();
                    continue;
                }
                // Only the first matching entry triggers the header row; once hasHeaderRow is
                // true, this check is skipped for the rest of the export.
                if (!hasHeaderRow)
                {
                    // Example: a caption of "  - Heating" trims to "- Heating" and matches, while
                    // "-Heating" and "Heating" do not.
                    if (!string.IsNullOrWhiteSpace(menuEntry.Caption) && menuEntry.Caption.TrimStart().StartsWith("- ", StringComparison.InvariantCulture))
                    {
                        var emptyValueEntry = new IbnFileValueEntry()
                        {
                            Caption = HEADER_DEFAULT_MENU_TEXT,
                            InternalId = HEADER_INTERNAL_ID,
                            ValueCaption = HEADER_VALUE_CAPTION,
                            Value = HEADER_VALUE,
                            Unit = HEADER_UNIT
                        };
                        // The header row always uses the five-column form and is written before
                        // the matching entry's own row.
                        WriteValueEntry(exporter, emptyValueEntry, true);
                        hasHeaderRow = true;
                    }
                }

                // Type patterns are tested top to bottom; an entry that matches none of the three
                // specialised types, including a plain IbnFileMenuEntry, falls to default and
                // writes only its caption.
                switch (menuEntry)
                {
                    case IbnFileValueEntry valueEntry:
                    {
                        // Value entries before the header row get three columns, and those after
                        // it get five.
                        WriteValueEntry(exporter, valueEntry, hasHeaderRow);
                        break;
                    }
                    case IbnFileConfigurationCodeEntry configurationCodeEntry:
                    {
                        WriteConfigurationCodeEntry(exporter, configurationCodeEntry);
                        break;
                    }
                    case IbnFileHeatingTimeEntry heatingTimeEntry:
                    {
                        WriteHeatingTimeEntry(exporter, heatingTimeEntry);
                        break;
                    }
                    default:
                    {
                        WriteMenuEntry(exporter, menuEntry);
                        break;
                    }
                }
                OnEntryWritten();
            }
            return ExportResult.FromSuccess();
        }

        private static void WriteConfigurationCodeEntry(ICsvFileExporter exporter, IbnFileConfigurationCodeEntry entry)
        {
            var splits = new string[]
            {
                entry.Caption ?? string.Empty,
                entry.ConfigurationGroup ?? string.Empty,
                entry.ConfigurationCodeHex ?? string.Empty,
                entry.OptionCodeHex ?? string.Empty,
                entry.InfoText ?? string.Empty
            };
            exporter.Write(splits);
        }

        private static void WriteHeatingTimeEntry(ICsvFileExporter exporter, IbnFileHeatingTimeEntry entry)
        {
            // Blank phases are written as the placeholder "--:-- - --:--", so every heating-time
            // row has six columns.
            var splits = new string[]
            {
                entry.Caption ?? string.Empty,
                entry.WindowId ?? string.Empty,
                string.IsNullOrWhiteSpace(entry.Phase1) ? "--:-- - --:--" : entry.Phase1,
                string.IsNullOrWhiteSpace(entry.Phase2) ? "--:-- - --:--" : entry.Phase2,
                string.IsNullOrWhiteSpace(entry.Phase3) ? "--:-- - --:--" : entry.Phase3,
                string.IsNullOrWhiteSpace(entry.Phase4) ? "--:-- - --:--" : entry.Phase4
            };
            exporter.Write(splits);
        }

        /// <summary>
        /// Null properties become empty strings, so the column count depends only on the flag: five
        /// with value and unit, three without.
        /// </summary>
        private static void WriteValueEntry(ICsvFileExporter exporter, IbnFileValueEntry entry, bool doIncludeValueAndUnit = true)
        {
            string[] splits;
            if (doIncludeValueAndUnit)
            {
                splits = new string[]{
                    entry.Caption ?? string.Empty,
                    entry.InternalId ?? string.Empty,
                    entry.ValueCaption ?? string.Empty,
                    entry.Value ?? string.Empty,
                    entry.Unit ?? string.Empty
                };
            }
            else
            {
                splits = new string[] {
                    entry.Caption ?? string.Empty,
                    entry.InternalId ?? string.Empty,
                    entry.ValueCaption ?? string.Empty
                };
            }
            exporter.Write(splits);
        }

        private static void WriteMenuEntry(ICsvFileExporter exporter, IbnFileMenuEntry entry)
        {
            var splits = new string[]
            {
                entry.Caption ?? string.Empty
            };
            exporter.Write(splits);
        }

        /// <summary>
        /// Notifies listeners about the number of processed entries.
        /// </summary>
        /// <param name="numberOfEntries">Optional number of written entries. Defaults to 1.</param>
        private void OnEntryWritten(int numberOfEntries = 1)
        {
            // Example: with 4 entries, the percentages passed on are 25, 50, 75 and 100. The base
            // class clamps them to 0..100 and fires only when the change from the last fired value
            // is at least 1, so 1000 entries fire roughly every tenth entry.
            _writtenEntries += numberOfEntries;
            double progress = _writtenEntries / (double)_totalEntriesToWrite * 100d;
            base.UpdateProgress(progress);
        }
    }
}
