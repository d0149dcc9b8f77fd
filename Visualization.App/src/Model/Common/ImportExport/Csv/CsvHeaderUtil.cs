/*
 * Reads and writes the block of key/value rows at the top of CSV exports. ParseCsvHeader skips
 * leading blank lines and checks that the first real row looks like a header. It decides whether
 * rows carry a leading number column (the SPS format), then hands off to ParseHeaderValues, which
 * consumes rows into a FileHeader builder until a row is too wide or the technician row is
 * reached. SerializeCsvHeader writes the same keys in a fixed order. For CFG files it prefixes
 * each row with "0", which is exactly the shape the parser detects as SPS format. consumedLines
 * reports how many input lines the header took.
 */
using Common;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Data;
using Version = Communication.Common.Data.Version;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Visualization.App.Model.Common.ImportExport.Csv
{
    internal static class CsvHeaderUtil
    {
        /// <summary>
        /// Zero-pads to eight digits, e.g. 42 becomes "00000042"; the two nine-digit formats below
        /// turn 1234 into "000001234".
        /// </summary>
        private const string ORDER_ID_FORMAT = "{0:00000000}";
        private const string BOILER_ID_FORMAT = "{0:000000000}";
        private const string CUSTOMER_ID_FORMAT = "{0:000000000}";

        private const string FILE_TYPE_KEY = "Type";
        private const string FILE_TYPE_VALUE_FPR = "ERR";
        private const string FILE_TYPE_VALUE_IBN = "IBN";
        private const string FILE_TYPE_VALUE_CFG = "CFG";
        private const string FILE_TYPE_VALUE_TREC = "TREC";

        private const string CUSTOMER_ID_KEY = "Kundennummer";

        private const string TIMESTAMP_KEY_1 = "Datum/Zeit";
        private const string TIMESTAMP_KEY_2 = "Timestamp";

        private const string BOILER_TYPE_KEY = "Kesseltyp";

        private const string BOILER_CONTROLLER_TYPE_KEY = "Regelungstyp";
        private const string BOILER_CONTROLLER_TYPE_VALUE_SPS4000 = "SPS4000";
        private const string BOILER_CONTROLLER_TYPE_VALUE_LTC3200 = "LTC3200";
        private const string BOILER_CONTROLLER_TYPE_VALUE_LTC_5000 = "LTC5000";

        /// <summary>
        /// Accepted on read only and mapped to LTC5000; the serializer never writes it.
        /// </summary>
        private const string BOILER_CONTROLLER_TYPE_VALUE_LTC_5000_DEPRECATED = "NxG";

        private const string CONTROLLER_SOFTWARE_VERSION_KEY = "Softwareversion";
        private const string SOFTWARE_LOCK_KEY = "Softwarelock";

        private const string BOILER_STATE_KEY = "Kesselzustand";
        private const string SYSTEM_STATE_KEY = "Anlagenzustand";

        private const string ORDER_ID_KEY = "Auftrag";

        private const string BOILER_ID_KEY = "KesselNr";
        private const string BOILER_NAME_KEY = "Kesselbezeichnung";

        private const string MATERIAL_KEY = "Material";

        private const string WATER_VOLUME_CONTENT_KEY = "Wassergehalt";
        
        private const string ADDRESS_KEY = "Adresse";
        private const string TECHNICIAN_KEY = "Techniker";

        private const string FILE_TYPE_VERSION_KEY = "Version";

        private const string EXPORTER_SOFTWARE_INFO_KEY = "Exporter";

        /// <summary>
        /// Maximum counted columns for a header row: key, value and one extra value, as in the
        /// boiler-id row or the water-content row with its "%". The SPS format allows one more for
        /// its leading number column.
        /// </summary>
        private const int HEADER_COLUMNS_MAX_DEFAULT = 3;
        private const int HEADER_COLUMNS_MAX_SPS_FORMAT = 4;

        public static FileHeader ParseCsvHeader(ICsvFileImporter importer, out int consumedLines)
        {
            // Counts every line taken from the importer, including the blank lines skipped here,
            // so the caller knows where the data block starts.
            consumedLines = 0;

            IReadOnlyList<string> nextLineEntries;

            // Skip empty lines
            do
            {
                // The loop treats an empty list as a blank line to skip, and null as the end of
                // input.
                nextLineEntries = importer.PeekNextEntry();
                if (nextLineEntries is { Count: 0 })
                {
                    consumedLines++;
                    importer.NextLine();
                }
            }
            while (nextLineEntries is { Count: 0 });

            // No more entries
            if (nextLineEntries is null)
            {
                return null;
            }

            // Blank entries are dropped only for this shape check; ParseHeaderValues peeks the
            // same row again and parses its raw entries.
            nextLineEntries = nextLineEntries.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

            // Header has at least two and at most three values
            if (nextLineEntries.Count is < 2 or > 3)
            {
                // Returns null with only the leading blank lines consumed. "Type;TREC" passes with
                // two entries, while a single-entry or four-entry row is rejected.
                return null;
            }

            // For example "0;Type;CFG" gives three entries, the first parses as an integer and the
            // second is "Type", so the key is read from index 1 from now on.
            var hasSpsHeaderFormat = nextLineEntries.Count is 3 && int.TryParse(nextLineEntries[0], out _) && nextLineEntries[1] == FILE_TYPE_KEY;

            return ParseHeaderValues(importer, hasSpsHeaderFormat, ref consumedLines);
        }

        public static void SerializeCsvHeader(ICsvFileExporter exporter, FileHeader header)
        {
            // Missing exporter or header is only logged, and nothing is written.
            if (exporter == null || header == null)
            {
                Logging.Logger.Default().Warn("Failed to serialize CSV file header. Exporter or header information was null.");
                return;
            }

            // Throws for conversion
            if (header.FileType is null || header.FileTypeVersion is null)
            {
                // Files must carry a type and version to be written, so this throws instead of
                // writing an incomplete header.
                throw new InvalidOperationException("You need to specify new file type and version for new files!");
            }

            // Any FileType value not listed throws before any row is written.
            var typeString = header.FileType switch
            {
                FileType.TrendRecording                  => FILE_TYPE_VALUE_TREC,
                FileType.ErrorLog                        => FILE_TYPE_VALUE_FPR,
                FileType.SystemConfigurationIbn          => FILE_TYPE_VALUE_IBN,
                FileType.SystemConfigurationCfg          => FILE_TYPE_VALUE_CFG,
                _                                        => throw new ArgumentOutOfRangeException(nameof(header), "File type not implemented!")
            };

            var isCfg = header.FileType!.Value == FileType.SystemConfigurationCfg;
            
            // For CFG files every row gets a leading "0" column, e.g. {"Type","CFG"} becomes
            // {"0","Type","CFG"}; other types keep their entries unchanged.
            Func<string[], string[]> entryComposer = entries => 
            {
                if (isCfg)
                {
                    string[] ret = new string[entries.Length + 1];
                    ret[0] = "0";
                    for (int i = 0; i < entries.Length; i++)
                    {
                        ret[i+1] = entries[i];
                    }
                    return ret;
                }
                return entries;
            };

            exporter.Write(entryComposer(new []{ FILE_TYPE_KEY, typeString }));
            exporter.Write(entryComposer(new []{ FILE_TYPE_VERSION_KEY, header.FileTypeVersion.Value.ToString(CultureInfo.InvariantCulture) }));
            // Null ids still produce the row with an empty value, so the row order stays fixed.
            exporter.Write(entryComposer(new []{ CUSTOMER_ID_KEY, header.CustomerId is null ? string.Empty : string.Format(CultureInfo.InvariantCulture, CUSTOMER_ID_FORMAT, header.CustomerId.Value) }));

            exporter.Write(entryComposer(new []{ TIMESTAMP_KEY_1, header.Timestamp ?? string.Empty }));
            exporter.Write(entryComposer(new []{ EXPORTER_SOFTWARE_INFO_KEY, header.ExporterSoftwareInfo ?? string.Empty }));

            // Null when no version is set, which writes an empty value.
            var controllerSoftwareVersion = VersionToString(header.ControllerSoftwareVersion, header.ControllerType);
            exporter.Write(entryComposer(new []{ CONTROLLER_SOFTWARE_VERSION_KEY, controllerSoftwareVersion ?? string.Empty }));

            // Unknown and null both write an empty value; the parser then leaves the controller
            // type unset. Any other enum value throws.
            var boilerControllerTypeString = header.ControllerType switch
            {
                BoilerControllerType.LTC3200 => BOILER_CONTROLLER_TYPE_VALUE_LTC3200,
                BoilerControllerType.SPS4000 => BOILER_CONTROLLER_TYPE_VALUE_SPS4000,
                BoilerControllerType.LTC5000 => BOILER_CONTROLLER_TYPE_VALUE_LTC_5000,
                BoilerControllerType.Unknown => string.Empty,
                null                         => string.Empty,
                _                            => throw new ArgumentOutOfRangeException(nameof(header), "Controller type not implemented!")
            };
            
            exporter.Write(entryComposer(new []{ BOILER_CONTROLLER_TYPE_KEY, boilerControllerTypeString }));
            exporter.Write(entryComposer(new []{ BOILER_TYPE_KEY, header.BoilerType ?? string.Empty }));
            exporter.Write(entryComposer(new []{ BOILER_NAME_KEY, header.BoilerName ?? string.Empty }));

            // The two state rows are written only for non-CFG files, and the software-lock row
            // only for CFG files.
            if (header.FileType!.Value != FileType.SystemConfigurationCfg)
            {
                exporter.Write(entryComposer(new []{ BOILER_STATE_KEY, header.BoilerState ?? string.Empty }));
                exporter.Write(entryComposer(new []{ SYSTEM_STATE_KEY, header.SystemState ?? string.Empty }));
            }

            if (isCfg)
            {
                exporter.Write(entryComposer(new []{ SOFTWARE_LOCK_KEY, header.SoftwareLock ?? string.Empty }));
            }

            exporter.Write(entryComposer(new []{ ORDER_ID_KEY, header.OrderId is null ? string.Empty : string.Format(CultureInfo.InvariantCulture, ORDER_ID_FORMAT, header.OrderId.Value) }));

            // This row carries two values, boiler id and manufacturer id, both padded to nine
            // digits; the parser reads the second value as the manufacturer id.
            exporter.Write(entryComposer(new [] 
            {
                BOILER_ID_KEY, 
                header.BoilerId is null ? string.Empty : string.Format(CultureInfo.InvariantCulture, BOILER_ID_FORMAT, header.BoilerId.Value),
                header.ManufacturerId is null ? string.Empty : string.Format(CultureInfo.InvariantCulture, BOILER_ID_FORMAT, header.ManufacturerId.Value)
            }));
               

            exporter.Write(entryComposer(new []{ MATERIAL_KEY, header.Material ?? string.Empty }));
            // The "%" unit is a third column; the parser reads only the first value as an integer.
            exporter.Write(entryComposer(new []{ WATER_VOLUME_CONTENT_KEY, header.WaterVolumeContent?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, "%" }));

            // More spacing
            if (isCfg)
            {
                // CFG files use "0" rows as spacers. In SPS parsing such a row has fewer than two
                // entries, so it is consumed and skipped like an empty line.
                exporter.Write(new []{ "0" });
                exporter.Write(new []{ "0" });
            } else 
            {
                exporter.WriteEmptyLine();
                exporter.WriteEmptyLine();
            }

            // Written as "Last, First" in one value; the parser splits it at the comma.
            exporter.Write(entryComposer(new []{ ADDRESS_KEY, (header.CustomerLastName ?? string.Empty) + ", " + (header.CustomerFirstName ?? string.Empty)}));
            // Street and "zip-city" follow as single-entry rows. The parser reads them as raw
            // lines with NextLine rather than as key/value rows.
            exporter.Write(entryComposer(new []{ header.CustomerAddress.Street ?? string.Empty }));
            exporter.Write(entryComposer(new []{ (header.CustomerAddress.ZipCode ?? string.Empty) + "-" + (header.CustomerAddress.City ?? string.Empty) }));
            // The country line is optional; the parser takes a third line as country only if it is
            // not blank and not the technician row.
            if (!string.IsNullOrWhiteSpace(header.CustomerAddress.Country))
            {
                exporter.Write(entryComposer(new []{ header.CustomerAddress.Country }));
            }

            // A missing technician is written as "?", which FilterPlaceholderValues turns back
            // into null on read. This row also marks the end of the header for the parser.
            exporter.Write(entryComposer(new []{ TECHNICIAN_KEY, header.Issuer ?? "?" }));

            if (isCfg)
            {
                exporter.Write(new []{ "0" });
                exporter.Write(new []{ "0" });
            } else 
            {
                exporter.WriteEmptyLine();
                exporter.WriteEmptyLine();
            }
            
            // No extra line here, as this header automatically adds new line to data block!
        }

        /// <summary>
        /// Consumes header rows until the end of input, a row wider than the column limit, or the
        /// technician row. Each recognised key sets its builder field. Unknown keys and rows
        /// without a value are consumed and ignored, and values that fail to parse leave their
        /// field unset.
        /// </summary>
        private static FileHeader ParseHeaderValues(ICsvFileImporter importer, bool isSpsHeaderFormat, ref int consumedLines)
        {
            var builder = FileHeader.CreateBuilder();

            // Parse header values
            var isHeaderEnded = false;

            IReadOnlyList<string> nextLineEntries;
            while (!isHeaderEnded && (nextLineEntries = importer.PeekNextEntry()) is not null)
            {
                var columnCount = nextLineEntries.Count;
                // A trailing empty entry, e.g. from a separator at the end of the line, is not
                // counted toward the width.
                if (columnCount > 0 && string.IsNullOrWhiteSpace(nextLineEntries[^1]))
                {
                    columnCount--;
                }

                // A too-wide row is only peeked, never consumed, so it stays in the importer as
                // the first data line and is not counted in consumedLines.
                if (columnCount > (isSpsHeaderFormat ? HEADER_COLUMNS_MAX_SPS_FORMAT : HEADER_COLUMNS_MAX_DEFAULT))
                {
                    // Everything that is more than name+value isn't part of the header and the header ends. Everything else is parsed in a lenient fashion.
                    isHeaderEnded = true;
                    continue;
                }

                // We assume the header is finished after a key-value pair for the technician. 
                // The data block begins after a newline so after we set the flag, it should be possible to parse the newline via Importer.NextLine

                importer.NextEntry();
                // The row is consumed and counted before any validity check, so skipped and
                // malformed rows still advance past the header.
                consumedLines++;

                if (nextLineEntries.Count < 1)
                {
                    continue;
                }

                // SPS rows need at least the number column and the key; single "0" spacer rows end
                // up here.
                if (isSpsHeaderFormat && nextLineEntries.Count < 2)
                {
                    continue;
                }

                var key = nextLineEntries[isSpsHeaderFormat ? 1 : 0];
                if (key == null)
                {
                    Logging.Logger.Default().Warn("CSV header key is null!");
                    continue;
                }
                
                key = key.Trim();

                // In SPS format key and number column are both skipped; e.g.
                // "0;KesselNr;000000123;000000045" leaves {"000000123","000000045"}.
                var trimmedEntries = nextLineEntries.Skip(isSpsHeaderFormat ? 2 : 1).ToArray();
                var firstValueString = trimmedEntries.Length == 0 ? null : trimmedEntries[0]?.Trim();
                var secondValueString = trimmedEntries.Length < 2 ? null : trimmedEntries[1]?.Trim();

                // A row with no value is skipped, except for the technician row, which must still
                // end the header.
                if (firstValueString is null && (!key.Equals(TECHNICIAN_KEY, StringComparison.InvariantCultureIgnoreCase)))
                {
                    continue;
                }
                
                // Keys match case-insensitively; an unrecognised type value leaves the file type
                // unset instead of failing.
                if (key.Equals(FILE_TYPE_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    var type = firstValueString switch
                    {
                        FILE_TYPE_VALUE_TREC => FileType.TrendRecording,
                        FILE_TYPE_VALUE_IBN  => FileType.SystemConfigurationIbn,
                        FILE_TYPE_VALUE_CFG  => FileType.SystemConfigurationCfg,
                        FILE_TYPE_VALUE_FPR  => FileType.ErrorLog,
                        _                    => (FileType?)null
                    };

                    if (type is not null)
                    {
                        builder.SetFileType(type.Value);
                    }
                }
                else if (key.Equals(FILE_TYPE_VERSION_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (int.TryParse(firstValueString, out var version))
                    {
                        builder.SetFileTypeVersion(version);
                    }
                }
                else if (key.Equals(CUSTOMER_ID_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    // First value is amount!
                    if (firstValueString is not null && long.TryParse(firstValueString, out var id) && id >= 0)
                    {
                        builder.SetCustomerId(id);
                    }
                }
                else if (key.Equals(TIMESTAMP_KEY_1, StringComparison.InvariantCultureIgnoreCase) || key.Equals(TIMESTAMP_KEY_2, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Either timestamp key is accepted, and the value is stored as text without
                    // parsing.
                    builder.SetTimestamp(firstValueString);
                }
                else if (key.Equals(CONTROLLER_SOFTWARE_VERSION_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    var version = Version.Parse(firstValueString);
                    builder.SetControllerSoftwareVersion(version);
                }
                else if (key.Equals(SOFTWARE_LOCK_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    builder.SetSoftwareLock(FilterPlaceholderValues(firstValueString));
                }
                else if (key.Equals(BOILER_TYPE_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    builder.SetBoilerType(FilterPlaceholderValues(firstValueString));
                }
                else if (key.Equals(BOILER_CONTROLLER_TYPE_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    var type = firstValueString switch
                    {
                        BOILER_CONTROLLER_TYPE_VALUE_SPS4000 => BoilerControllerType.SPS4000,
                        BOILER_CONTROLLER_TYPE_VALUE_LTC3200 => BoilerControllerType.LTC3200,
                        BOILER_CONTROLLER_TYPE_VALUE_LTC_5000 => BoilerControllerType.LTC5000,
                        BOILER_CONTROLLER_TYPE_VALUE_LTC_5000_DEPRECATED => BoilerControllerType.LTC5000,
                        _                                    => (BoilerControllerType?)null
                    };

                    if (type is not null)
                    {
                        builder.SetControllerType(type.Value);
                    }
                }
                else if (key.Equals(BOILER_ID_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Boiler id and manufacturer id are checked separately, so a bad boiler id
                    // does not stop the manufacturer id being read; negative values are ignored.
                    if (long.TryParse(firstValueString, out var id) && id >= 0)
                    {
                        builder.SetBoilerId(id);
                    }

                    if (!string.IsNullOrWhiteSpace(secondValueString) && long.TryParse(secondValueString, out var manufacturerid) && manufacturerid >= 0)
                    {
                        builder.SetManufacturerId(manufacturerid);
                    }
                }
                else if (key.Equals(BOILER_NAME_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    builder.SetBoilerName(FilterPlaceholderValues(firstValueString));
                }
                else if (key.Equals(SYSTEM_STATE_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    builder.SetSystemState(FilterPlaceholderValues(firstValueString));
                }
                else if (key.Equals(BOILER_STATE_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    builder.SetBoilerState(FilterPlaceholderValues(firstValueString));
                }
                else if (key.Equals(ORDER_ID_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (long.TryParse(firstValueString, out var id) && id >= 0)
                    {
                        builder.SetOrderId(id);
                    }
                }
                else if (key.Equals(WATER_VOLUME_CONTENT_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (int.TryParse(firstValueString, out var value))
                    {
                        builder.SetWaterVolumeContent(value);
                    }
                }
                else if (key.Equals(MATERIAL_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    builder.SetMaterial(FilterPlaceholderValues(firstValueString));
                }
                else if (key.Equals(EXPORTER_SOFTWARE_INFO_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    builder.SetExporterSoftwareInfo(FilterPlaceholderValues(firstValueString));
                }
                else if (key.Equals(ADDRESS_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Special case, as this key contains composite information: the name in the key line, followed by street, zip code with city and an optional country.
                    void TryParse(Action action)
                    {
                        // Any exception from one address step is logged and swallowed, so the rest
                        // of the header is still parsed and a failed name step does not skip the
                        // street and city step.
                        try
                        {
                            action();
                        }
                        catch (Exception e)
                        {
                            Logging.Logger.Default().Warn("Failed to parse file header field. Key=" + ADDRESS_KEY, e);
                        }
                    }

                    TryParse(() =>
                    {
                        // A missing value becomes ",", which yields two empty names that filter to
                        // null. "Muster, Max" gives last name "Muster" and first name "Max" after
                        // filtering.
                        var parts = (firstValueString ?? ",").Split(',');
                        var lastName = parts.Length > 0 ? parts[0] : "";
                        var firstName = parts.Length > 1 ? parts[1] : "";

                        firstName = FilterPlaceholderValues(firstName);
                        if (firstName != null && firstName.EndsWith(";", StringComparison.Ordinal)) { firstName = firstName.Substring(0, firstName.Length - 1); }
                        lastName = FilterPlaceholderValues(lastName);
                        if (lastName != null && lastName.EndsWith(";", StringComparison.Ordinal)) { lastName = lastName.Substring(0, lastName.Length - 1); }

                        builder.SetCustomerName(lastName?.Trim(), firstName?.Trim());
                    });

                    // Street & City
                    consumedLines += 2;

                    // The two lines read here were counted just before this call, so the count
                    // stays the same even when this step throws.
                    TryParse(() =>
                    {
                        // Street and city lines are read as whole raw lines, separators included,
                        // which is why "0;" prefixes and trailing ";" are stripped by hand below.
                        var street = importer.NextLine().Trim();
                        var cityWithZip = importer.NextLine().Trim();
                        var country = string.Empty;
                        // The country line is only peeked. The main loop consumes it next as a row
                        // whose key matches nothing, so it is counted and otherwise ignored.
                        var line = importer.PeekNextLine()?.Trim();
                        if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith(TECHNICIAN_KEY, StringComparison.InvariantCulture) && !line.StartsWith("0;Techniker", StringComparison.InvariantCulture))
                        {
                            country = line;
                        }

                        // In SPS format the leading "0;" column is cut off; the city line is
                        // checked twice, so up to two such prefixes are removed from it.
                        if (isSpsHeaderFormat)
                        {
                            if (street.StartsWith("0;", StringComparison.Ordinal))
                            {
                                street = street.Substring(2, street.Length - 2);
                            }
                            if (cityWithZip.StartsWith("0;", StringComparison.Ordinal))
                            {
                                cityWithZip = cityWithZip.Substring(2, cityWithZip.Length - 2);
                            }
                            if (cityWithZip.StartsWith("0;", StringComparison.Ordinal))
                            {
                                cityWithZip = cityWithZip.Substring(2, cityWithZip.Length - 2);
                            }
                            if (country.StartsWith("0;", StringComparison.Ordinal))
                            {
                                country = country.Substring(2, country.Length - 2);
                            }
                        }
                        
                        var address = new Address
                        {
                            Country = country
                        };

                        street = FilterPlaceholderValues(street);
                        if (street != null && street.EndsWith(";", StringComparison.Ordinal)) { street = street.Substring(0, street.Length - 1); }
                        // An empty or placeholder-only street leaves Street unset; Country is set
                        // even when it is empty.
                        if (!string.IsNullOrEmpty(street))
                        {
                            address.Street = street;
                        }

                        // Splits at the first '-': "12345-Berlin" gives zip "12345" and city
                        // "Berlin". With the dash at position 0 no zip is set, and extra leading
                        // dashes are removed from the city.
                        if (cityWithZip.Contains('-', StringComparison.Ordinal))
                        {
                            var index = cityWithZip.IndexOf('-', StringComparison.Ordinal);
                            if (index != 0)
                            {
                                var zip = cityWithZip.Substring(0, index);
                                address.ZipCode = zip.Trim();
                            }

                            if (index < cityWithZip.Length)
                            {
                                // Handle "NW-10" special case in strings
                                var city = cityWithZip.Remove(0, index + 1).Trim();
                                while (city.StartsWith("-", StringComparison.Ordinal)) {city = city.Substring(1, city.Length - 1); }
                                if (city.EndsWith(";", StringComparison.Ordinal)) { city = city.Substring(0, city.Length - 1); }
                                if (!string.IsNullOrWhiteSpace(city))
                                {
                                    address.City = city.Trim();
                                }
                            }
                        }
                        else
                        {
                            // Without a dash the whole line is taken as the city and no zip is
                            // set.
                            address.City = cityWithZip.Trim();
                        }

                        builder.SetCustomerAddress(address);
                    });
                }
                else if (key.Equals(TECHNICIAN_KEY, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The technician value is optional; the header ends at this key either way.
                    if (firstValueString is not null)
                    {
                        builder.SetIssuer(FilterPlaceholderValues(firstValueString));
                    }

                    // Reached end of header
                    isHeaderEnded = true;
                }
            }

            // Builds from whatever fields were set; fields that were missing or invalid keep the
            // builder's defaults.
            return builder.Build();
        }

        /// <summary>
        /// Formats the version for the controller type, or for LTC3200 when no type is known. A
        /// release date is appended as ", dd-MM-yyyy" when present.
        /// </summary>
        private static string VersionToString(Version version, BoilerControllerType? controllerType)
        {
            if (version == null) { return null; }
            var s = version.ToString(CultureInfo.InvariantCulture, controllerType ?? BoilerControllerType.LTC3200, false);
            var releaseDate = version.ReleaseDate;
            if (releaseDate.HasValue)
            {
                s += ", " + releaseDate.Value.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
            }
            return s;
        }

        /// <summary>
        /// Trims spaces, '?', '-' and '_' from both ends, so "?" or "---" becomes null and "--Foo_"
        /// becomes "Foo"; whitespace-only results also become null.
        /// </summary>
        private static string FilterPlaceholderValues(string input)
        {
            if (input is null)
                return null;
            
            // We need to trim multiple chars until no more can be removed
            var result = input.Trim(' ', '?', '-', '_');

            return string.IsNullOrWhiteSpace(result) ? null : result;
        }
    }
}
