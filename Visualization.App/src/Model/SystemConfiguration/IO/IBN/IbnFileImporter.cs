/*
 * Reads a sectioned CSV export into one flat list of menu, value, configuration-code and
 * heating-time entries and wraps it in an IbnConfiguration. ParseFileContent drives the shared
 * importer through a pre-menu part, a menu part, and then any number of [CONFIG] and [TIMES]
 * sections. Each section parser peeks at the next row and consumes it with NextEntry only when the
 * row belongs to that section, so a row that ends a section is still unread when control returns
 * to the caller. Each row consumed in a section loop is reported once through OnLineParsed. The
 * checksum result is copied onto the parsed header before the configuration is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Common.Data.Time;

using Communication.Common.Data.Configuration;
using Communication.Legacy.Ibn.Data;

using Logging;

using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.ImportExport.Csv;
using Visualization.App.Model.SystemConfiguration.IO.Shared;

namespace Visualization.App.Model.SystemConfiguration.IO.IBN
{
    /// <summary>
    /// Turns the rows of a checksummed or plain CSV importer into an IbnConfiguration, keeping the
    /// entries in file order.
    /// </summary>
    internal sealed class IbnFileImporter : AbstractSystemConfigurationCsvImporter
    {
        protected override (ImportResultCode code, ISystemConfiguration configuration) ParseFileContent(
            ICsvFileImporter csvFileImporter,
            CultureInfo processingCulture,
            FileHeader? parsedFileHeader,
            CancellationToken cancellationToken)
        {
            // Checked once up front; each section loop checks the token again on every row.
            cancellationToken.ThrowIfCancellationRequested();

            // The list starts with room for 1000 entries to limit regrowth on typical files, and
            // the spare capacity is released by TrimExcess once parsing ends.
            List<IbnFileMenuEntry> resultEntries = new List<IbnFileMenuEntry>(1000);

            resultEntries.AddRange(ParsePreMenuSection(csvFileImporter, cancellationToken));
            // The pre-menu loop only peeked at the row that stopped it, so this advances the
            // importer before the menu part is read, and the step is counted as one parsed line.
            csvFileImporter.NextLine();
            OnLineParsed(1);

            // The menu part runs until a single-cell [CONFIG] or [TIMES] marker or the end of
            // data, leaving that marker row unread for the loop below.
            resultEntries.AddRange(ParseMenuSection(csvFileImporter, cancellationToken));

            IReadOnlyList<string>? nextEntry;

            // Each section parser returns with the next row unread, so that row is peeked again
            // here to choose the next section until the importer has no more rows.
            do
            {
                // Additional sections
                nextEntry = csvFileImporter.PeekNextEntry();
                if (nextEntry != null)
                {
                    // An empty row between sections becomes an entry with an empty caption, which
                    // keeps a blank line at that position in the result.
                    if (nextEntry.Count == 0)
                    {
                        resultEntries.Add(new IbnFileMenuEntry { Caption = string.Empty });
                        OnLineParsed(1);
                    }
                    else
                    {
                        string sectionId = nextEntry[0];
                        // Markers are matched case-insensitively, so "[config]" also starts a
                        // configuration-code section.
                        if ("[CONFIG]".Equals(sectionId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            resultEntries.AddRange(ParseConfigCodesSection(csvFileImporter, cancellationToken));
                        }
                        else if ("[TIMES]".Equals(sectionId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            resultEntries.AddRange(ParseHeatingTimesSection(csvFileImporter, cancellationToken));
                        }
                    }
                }
            } while (nextEntry != null);

            resultEntries.TrimExcess();

            // Only a checksumming importer has a validation result, and it is copied only when a
            // header was parsed; otherwise the header is left unchanged.
            if (csvFileImporter is ChecksummingCsvImporter checksummingCsvImporter
                && parsedFileHeader != null)
            {
                parsedFileHeader.FileValidationResult = checksummingCsvImporter.FileValidationResult;
            }

            // A missing header gives a null controller type.
            var resultConfig = new IbnConfiguration(resultEntries, parsedFileHeader?.ControllerType);
            return (ImportResultCode.Success, resultConfig);
        }

        /// <summary>
        /// Collects the leading rows up to, but not including, the first row with five or more
        /// cells, or up to the end of data.
        /// </summary>
        private IReadOnlyList<IbnFileMenuEntry> ParsePreMenuSection(ICsvFileImporter importer, CancellationToken cancellationToken)
        {
            List<IbnFileMenuEntry> results = new List<IbnFileMenuEntry>();

            bool iterate = false;
            while (!iterate)
            {
                cancellationToken.ThrowIfCancellationRequested();

                IReadOnlyList<string>? nextEntry = importer.PeekNextEntry();

                if (nextEntry == null)
                {
                    iterate = true;
                }
                else
                {
                    // A row with five or more cells is treated as the start of the menu table and
                    // is left unconsumed for ParseFileContent.
                    if (nextEntry.Count >= 5)
                    {
                        iterate = true;
                    }
                    else
                    {
                        // Empty rows give null and are dropped, but they are still consumed below
                        // so the loop moves forward.
                        IbnFileMenuEntry? parsedContent = ParseMenuOrValueEntry(nextEntry);
                        if (parsedContent != null)
                        {
                            results.Add(parsedContent);
                        }

                        // Real consumption of the CSV contents
                        importer.NextEntry();
                        OnLineParsed(1);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Reads menu and value rows until a single-cell [CONFIG] or [TIMES] marker or the end of
        /// data; unlike the pre-menu loop, rows of any width are accepted here.
        /// </summary>
        private IReadOnlyList<IbnFileMenuEntry> ParseMenuSection(ICsvFileImporter importer, CancellationToken cancellationToken)
        {
            List<IbnFileMenuEntry> results = new List<IbnFileMenuEntry>();

            bool iterate = false;
            while (!iterate)
            {
                cancellationToken.ThrowIfCancellationRequested();

                IReadOnlyList<string>? nextEntry = importer.PeekNextEntry();

                if (nextEntry == null)
                {
                    iterate = true;
                }
                else
                {
                    // A marker only counts when it is the only cell of its row, so a caption that
                    // happens to read "[CONFIG]" next to other cells is parsed as an ordinary
                    // entry.
                    if (nextEntry.Count == 1)
                    {
                        if ("[CONFIG]".Equals(nextEntry[0], StringComparison.InvariantCultureIgnoreCase)
                            || "[TIMES]".Equals(nextEntry[0], StringComparison.InvariantCultureIgnoreCase))
                        {
                            iterate = true;
                            // The continue goes back to the loop test, which now ends the loop
                            // without consuming the marker row.
                            continue;
                        }
                    }

                    IbnFileMenuEntry? parsedContent = ParseMenuOrValueEntry(nextEntry);
                    if (parsedContent != null)
                    {
                        results.Add(parsedContent);
                    }

                    // Real consumption of the CSV contents
                    importer.NextEntry();
                    OnLineParsed(1);
                }
            }

            return results;
        }

        /// <summary>
        /// Starts on the unread [CONFIG] marker row and reads until a single-cell [TIMES] marker or
        /// the end of data.
        /// </summary>
        private IReadOnlyList<IbnFileMenuEntry> ParseConfigCodesSection(ICsvFileImporter importer, CancellationToken cancellationToken)
        {
            // The Configuration Codes section is weird:
            // It contains the same header section as the value/menu section
            // followed by a table of normal config entries
            List<IbnFileMenuEntry> results = new List<IbnFileMenuEntry>();

            bool iterate = false;

            // Skip
            IReadOnlyList<string>? nextEntry;
            // The first row read here is the [CONFIG] marker itself, which becomes a menu entry
            // captioned with the marker, and the second is the section's header row, parsed in the
            // menu/value layout rather than as a code row.
            for (int i = 0; i < 2; i++)
            {
                nextEntry = importer.NextEntry();

                // If the data ends inside these two rows, whatever was parsed so far is returned
                // and the caller then finds no further rows.
                if (nextEntry == null)
                {
                    // No more data
                    return results;
                }

                IbnFileMenuEntry? parsedContent = ParseMenuOrValueEntry(nextEntry);
                if (parsedContent != null)
                {
                    results.Add(parsedContent);
                }
            }

            while (!iterate)
            {
                cancellationToken.ThrowIfCancellationRequested();

                nextEntry = importer.PeekNextEntry();

                if (nextEntry == null)
                {
                    iterate = true;
                }
                else
                {
                    // Only a [TIMES] marker ends this section; a [CONFIG] marker here would be
                    // read as a one-cell menu entry.
                    if (nextEntry.Count == 1 && "[TIMES]".Equals(nextEntry[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        iterate = true;
                    }
                    else
                    {
                        IbnFileMenuEntry? parsedContent = ParseConfigurationCodeEntry(nextEntry);
                        if (parsedContent != null)
                        {
                            results.Add(parsedContent);
                        }

                        // Real consumption of the CSV contents
                        importer.NextEntry();
                        OnLineParsed(1);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Starts on the unread [TIMES] marker row and reads until a single-cell [CONFIG] marker or
        /// the end of data.
        /// </summary>
        private IReadOnlyList<IbnFileMenuEntry> ParseHeatingTimesSection(ICsvFileImporter importer, CancellationToken cancellationToken)
        {
            // The Heating Times are rendered as the regular menu/value plus a segmented table
            List<IbnFileMenuEntry> results = new List<IbnFileMenuEntry>();

            bool iterate = false;

            // Skip
            IReadOnlyList<string>? nextEntry;
            for (int i = 0; i < 2; i++)
            {
                nextEntry = importer.NextEntry();

                if (nextEntry == null)
                {
                    // No more data
                    return results;
                }

                // The first row (the [TIMES] marker) is parsed as a menu or value entry, and the
                // second row already uses the heating-time layout.
                IbnFileMenuEntry? parsedContent = i == 0
                    ? ParseMenuOrValueEntry(nextEntry)
                    : ParseHeatingTimeEntry(nextEntry);
                if (parsedContent != null)
                {
                    results.Add(parsedContent);
                }
            }

            while (!iterate)
            {
                cancellationToken.ThrowIfCancellationRequested();

                nextEntry = importer.PeekNextEntry();

                if (nextEntry == null)
                {
                    iterate = true;
                }
                else
                {
                    // Only a [CONFIG] marker ends this section; a [TIMES] marker here would be
                    // read as a one-cell menu entry.
                    if (nextEntry.Count == 1 && "[CONFIG]".Equals(nextEntry[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        iterate = true;
                    }
                    else
                    {
                        IbnFileMenuEntry? parsedContent = ParseHeatingTimeEntry(nextEntry);
                        if (parsedContent != null)
                        {
                            results.Add(parsedContent);
                        }

                        // Real consumption of the CSV contents
                        importer.NextEntry();
                        OnLineParsed(1);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Maps a row to caption, internal id, value caption, value and unit, filling any missing
        /// trailing cell with an empty string; null or empty rows give null.
        /// </summary>
        private static IbnFileMenuEntry? ParseMenuOrValueEntry(IReadOnlyList<string> row)
        {
            string mcCaption = string.Empty;
            string mcInternalId = string.Empty;
            string mcValueCaption = string.Empty;
            string mcValueUnit = string.Empty;
            string mcValue = string.Empty;

            if (row == null)
            {
                return null;
            }

            int cellCount = row.Count;

            if (row.Count == 0)
            {
                return null;
            }

            mcCaption = row[0] ?? string.Empty;

            // A one-cell row is a plain menu heading; any row with two or more cells becomes a
            // value entry, even when its value cells are empty.
            if (cellCount == 1)
            {
                // Actually just a regular menu entry
                return new IbnFileMenuEntry
                {
                    Caption = mcCaption,
                };
            }

            if (cellCount > 1)
            {
                mcInternalId = row[1] ?? string.Empty;
            }
            if (cellCount > 2)
            {
                mcValueCaption = row[2] ?? string.Empty;
            }
            if (cellCount > 3)
            {
                mcValue = row[3] ?? string.Empty;
            }
            if (cellCount > 4)
            {
                // Only the unit has its leading whitespace removed; for example, the row "Flow",
                // "12", "Set point", "55", " °C" gives Value "55" and Unit "°C".
                mcValueUnit = row[4]?.TrimStart() ?? string.Empty;
            }

            return new IbnFileValueEntry
            {
                Caption = mcCaption,
                InternalId = mcInternalId,
                ValueCaption = mcValueCaption,
                Unit = mcValueUnit,
                Value = mcValue
            };
        }

        /// <summary>
        /// Maps a row to caption, group, configuration code, option code and info text, parsing
        /// both codes as hexadecimal with an optional 0x prefix.
        /// </summary>
        private static IbnFileMenuEntry? ParseConfigurationCodeEntry(IReadOnlyList<string> row)
        {
            string mcCaption = string.Empty;
            string mcConfigurationGroup = string.Empty;
            string mcInfoText = string.Empty;

            if (row == null)
            {
                return null;
            }

            int cellCount = row.Count;

            if (row.Count == 0)
            {
                return null;
            }

            mcCaption = row[0] ?? string.Empty;

            if (cellCount == 1)
            {
                // Actually just a regular menu entry
                return new IbnFileMenuEntry
                {
                    Caption = mcCaption,
                };
            }

            string mcConfigurationCode = string.Empty;
            string mcOptionCode = string.Empty;
            if (cellCount > 1)
            {
                mcConfigurationGroup = row[1] ?? string.Empty;
            }
            if (cellCount > 2)
            {
                mcConfigurationCode = row[2] ?? string.Empty;
                // The prefix check ignores case, so "0X1A" and "0x1A" both become "1A", which
                // parses to 26.
                if (mcConfigurationCode.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    mcConfigurationCode = mcConfigurationCode.Substring(2, mcConfigurationCode.Length - 2);
                }
            }
            if (cellCount > 3)
            {
                mcOptionCode = row[3] ?? string.Empty;
                if (mcOptionCode.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    mcOptionCode = mcOptionCode.Substring(2, mcOptionCode.Length - 2);
                }
            }
            if (cellCount > 4)
            {
                mcInfoText = row[4] ?? string.Empty;
            }

            // When parsing fails, including for an empty or missing cell, the error is logged and
            // the code keeps the value 0 that TryParse assigns, so the entry is still returned.
            if (!long.TryParse(mcConfigurationCode, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long configurationCode))
            {
                Logging.Logger.Default().Error("Could not parse configuration code: " + mcConfigurationCode);
            }

            // The option code follows the same rule: a parse failure is logged and the entry is
            // stored with option code 0.
            if (!long.TryParse(mcOptionCode, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long optionCode))
            {
                Logging.Logger.Default().Error("Could not parse option code: " + mcOptionCode);
            }

            return new IbnFileConfigurationCodeEntry
            {
                Caption = mcCaption,
                ConfigurationGroup = mcConfigurationGroup,
                InfoText = mcInfoText,
                ConfigurationCode = configurationCode,
                OptionCode = optionCode,
            };
        }

        /// <summary>
        /// Maps a row to a caption, a window id and four time phases, replacing blank or missing
        /// phases with a fixed placeholder.
        /// </summary>
        private static IbnFileMenuEntry? ParseHeatingTimeEntry(IReadOnlyList<string> row)
        {
            string mcCaption = string.Empty;
            string mcWindowId = string.Empty;
            string mcPhase1 = string.Empty;
            string mcPhase2 = string.Empty;
            string mcPhase3 = string.Empty;
            string mcPhase4 = string.Empty;

            if (row == null)
            {
                return null;
            }

            int cellCount = row.Count;

            if (row.Count == 0)
            {
                return null;
            }

            // A one-cell row, such as the [TIMES] marker or a heading, becomes a plain menu entry
            // instead of a heating-time entry.
            mcCaption = row[0] ?? string.Empty;

            if (cellCount == 1)
            {
                // Actually just a regular menu entry
                return new IbnFileMenuEntry
                {
                    Caption = mcCaption,
                };
            }

            if (cellCount > 1)
            {
                mcWindowId = row[1] ?? string.Empty;
            }
            if (cellCount > 2)
            {
                mcPhase1 = row[2] ?? string.Empty;
            }
            if (cellCount > 3)
            {
                mcPhase2 = row[3] ?? string.Empty;
            }
            if (cellCount > 4)
            {
                mcPhase3 = row[4] ?? string.Empty;
            }
            if (cellCount > 5)
            {
                mcPhase4 = row[5] ?? string.Empty;
            }

            // Normalize the times in case data is missing
            if (string.IsNullOrWhiteSpace(mcPhase1))
            {
                mcPhase1 = "--:-- - --:--";
            }
            if (string.IsNullOrWhiteSpace(mcPhase2))
            {
                mcPhase2 = "--:-- - --:--";
            }
            if (string.IsNullOrWhiteSpace(mcPhase3))
            {
                mcPhase3 = "--:-- - --:--";
            }
            if (string.IsNullOrWhiteSpace(mcPhase4))
            {
                mcPhase4 = "--:-- - --:--";
            }

            return new IbnFileHeatingTimeEntry
            {
                Caption = mcCaption,
                WindowId = mcWindowId,
                Phase1 = mcPhase1,
                Phase2 = mcPhase2,
                Phase3 = mcPhase3,
                Phase4 = mcPhase4
            };
        }
    }
}
