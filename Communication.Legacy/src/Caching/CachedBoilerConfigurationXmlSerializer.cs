/*
 * Saves a cached boiler configuration to XML and loads it back. The document has a root holding a
 * format version number, the controller software version with an optional build date attribute,
 * and a list of config entries, each with group, code and options. The path overloads open a file
 * stream and hand it to the stream overloads, which build or parse an XDocument. Failures are
 * logged through the logger and returned as false rather than thrown. Reading picks a parser by
 * the stored format version, and codes and options are written as eight-digit hex with a 0x prefix
 * but read back from either hex or decimal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using log4net;

namespace Communication.Legacy.Caching
{
    internal class CachedBoilerConfigurationXmlSerializer
    {
        /// <summary>
        /// Written into the Version element by CreateRootWithVersionElement; TryDeserialize only
        /// accepts the values listed in its switch, so changing this without adding a matching case
        /// makes newly written files unreadable by this class.
        /// </summary>
        private const int CURRENT_VERSION = 1;

        private const string ELEMENT_NAME_ROOT = "Configuration";
        private const string ELEMENT_NAME_VERSION = "Version";
        private const string ELEMENT_NAME_CONFIG = "ConfigCodes";
        
        private const string ELEMENT_NAME_SOFTWARE_VERSION = "ControllerVersion";
        private const string ATTR_NAME_SOFTWARE_VERSION_BUILD_DATE = "BuildDate";
        /// <summary>
        /// A day, month and four-digit year separated by dots in invariant culture; any time of day
        /// is dropped, so a round trip yields midnight of the stored day. TryDeserializeVersionOne
        /// parses with this exact format, so both sides must change together.
        /// </summary>
        private const string ATTR_FORMAT_SOFTWARE_VERSION_BUILD_DATE = "dd.MM.yyyy";
        
        private const string ELEMENT_NAME_CONFIG_CODE_ENTRY = "ConfigEntry";
        private const string ATTR_NAME_CONFIG_CODE_ENTRY_GROUP = "Group";
        private const string ATTR_NAME_CONFIG_CODE_ENTRY_CODE = "Code";
        private const string ATTR_NAME_CONFIG_CODE_ENTRY_OPTIONS = "Options";
        
        private readonly ILog _logger;

        public CachedBoilerConfigurationXmlSerializer(ILog logger)
        {
            // Falls back to the default logger when none is given, so every method below can log
            // without a null check.
            _logger = logger ?? Logging.Logger.Default();
        }

        /// <summary>
        /// Tries to write the given configuration to an given file.
        /// </summary>
        /// <param name="filePath">The path of the target file, will be overwritten.</param>
        /// <param name="configuration">The configuration to store.</param>
        /// <returns></returns>
        public bool TrySerialize(string filePath, in CachedBoilerConfiguration configuration)
        {
            // Unlike the stream overload, a blank path or null configuration is rejected here
            // without any log entry.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            if (configuration == null)
            {
                return false;
            }

            try
            {
                // A FileStream in Create mode does not create missing parent folders, so the
                // folder is created first. The result flag is not checked; if the folder still
                // does not exist, opening the stream throws and the catch below turns that into
                // false.
                string fileDir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(fileDir))
                {
                    bool directoryCreated = false;
                    Logging.DirectoryUtil.TryCreateDirectoryWithPermissions(fileDir, ref directoryCreated);
                }
                
                // FileMode.Create truncates an existing file before writing, so an exception
                // during serialization can leave an empty or partial file behind. The using
                // disposes the stream once the stream overload has returned.
                using (FileStream targetStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    return TrySerialize(targetStream, configuration);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TrySerialize)}] An exception occurred: {e.Message}", e);
                return false;
            }
        }
        
        /// <summary>
        /// Tries to write the given configuration to an given stream, does not close/dispose it.
        /// </summary>
        /// <param name="targetStream">The opened stream, will not be closed or disposed. The stream position will be moved to the end of the written data.</param>
        /// <param name="configuration">The configuration to store.</param>
        /// <returns></returns>
        public bool TrySerialize(Stream targetStream, in CachedBoilerConfiguration configuration)
        {
            // Each rejected input is logged before returning false, so callers only need the
            // boolean.
            if (targetStream == null)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TrySerialize)}] Stream was null.");
                return false;
            }

            if (!targetStream.CanWrite)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TrySerialize)}] Stream cannot write.");
                return false;
            }

            if (configuration == null)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TrySerialize)}] Configuration was null.");
                return false;
            }

            try
            {
                // The declaration names utf-8 to match the encoding set in WriteDocumentToStream.
                XDocument xmlDoc = new XDocument(new XDeclaration("1.0", "utf-8", null));
                
                // The root gets Version first, then ControllerVersion, then ConfigCodes; the
                // reader looks each element up by name, so this order is for readability only.
                XElement rootElement = CreateRootWithVersionElement();
                xmlDoc.AddFirst(rootElement);

                XElement controllerVersionElement = CreateControllerVersionElement(configuration.ControllerSoftwareVersion);
                rootElement.Add(controllerVersionElement);
                
                // Any exception from building the elements, such as a null code list, lands in the
                // catch below and yields false.
                object codesElement = CreateConfigurationElement(configuration.ConfigurationCodes);
                rootElement.Add(codesElement);
                
                // We want indentations for formatting, subsequent tool usages shouldn't depend on line breaks.
                
                WriteDocumentToStream(xmlDoc, targetStream);

                // True is only returned after WriteDocumentToStream has flushed the writer into
                // the stream.
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TrySerialize)}] An exception occurred: {e.Message}", e);
                return false;
            }
        }

        private static XElement CreateRootWithVersionElement()
        {
            // XNamespace.None yields unqualified names, which is what the plain string lookups in
            // TryDeserialize match.
            XElement rootElement = new XElement(XNamespace.None + ELEMENT_NAME_ROOT); // empty namespace
            
            // Invariant culture keeps the number free of culture-specific formatting, matching the
            // invariant int.Parse on reading.
            XElement versionElement = new XElement(XNamespace.None + ELEMENT_NAME_VERSION) { Value = CURRENT_VERSION.ToString(System.Globalization.CultureInfo.InvariantCulture)};
            rootElement.AddFirst(versionElement);

            return rootElement;
        }

        private static XElement CreateControllerVersionElement(Common.Data.Version version)
        {
            // All set parts are written (no date) so the version string goes through Version.Parse
            // when read back.
            XElement controllerVersionElement = new XElement(XNamespace.None + ELEMENT_NAME_SOFTWARE_VERSION) { Value = version.ToString(CultureInfo.InvariantCulture, format: Common.Data.Version.Format.Default, includeDateIfPossible: false)};
            // The attribute is written only when a release date exists; the reader treats a
            // missing attribute as a version without date.
            if (version.ReleaseDate.HasValue)
            {
                string buildDateString = version.ReleaseDate.Value.ToString(ATTR_FORMAT_SOFTWARE_VERSION_BUILD_DATE, CultureInfo.InvariantCulture);
                controllerVersionElement.SetAttributeValue(ATTR_NAME_SOFTWARE_VERSION_BUILD_DATE, buildDateString);
            }

            return controllerVersionElement;
        }

        /// <summary>
        /// Each entry becomes one ConfigEntry element with Group, Code and Options attributes. An
        /// empty list still writes an empty ConfigCodes element, but TryDeserializeVersionOne
        /// rejects a file with zero entries, so such a configuration cannot be read back.
        /// </summary>
        private static object CreateConfigurationElement(IReadOnlyList<ProtocolImpl.BoilerConfigurationEntry> configCodes)
        {
            XElement configurationElement = new XElement(XNamespace.None + ELEMENT_NAME_CONFIG);
            foreach (ProtocolImpl.BoilerConfigurationEntry configCode in configCodes)
            {
                XElement configCodeElement = new XElement(XNamespace.None + ELEMENT_NAME_CONFIG_CODE_ENTRY);
                configCodeElement.SetAttributeValue(ATTR_NAME_CONFIG_CODE_ENTRY_GROUP, configCode.Group);
                // X8 pads to eight hex digits after the prefix; for example a code of 6699 is
                // written as 0x00001A2B, which TryParseUintDecOrHex strips and parses back to
                // 6699.
                configCodeElement.SetAttributeValue(ATTR_NAME_CONFIG_CODE_ENTRY_CODE, $"0x{configCode.Code:X8}");
                configCodeElement.SetAttributeValue(ATTR_NAME_CONFIG_CODE_ENTRY_OPTIONS, $"0x{configCode.Options:X8}");
                        
                configurationElement.Add(configCodeElement);
            }

            return configurationElement;
        }

        private static void WriteDocumentToStream(XDocument xmlDoc, Stream targetStream)
        {
            // CloseOutput false leaves the caller's stream open when the writer is disposed,
            // keeping the stream overload's promise not to close it. Encoding.UTF8 carries a byte
            // order mark, which the writer emits at the start of the output.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                Async = false,
                CloseOutput = false,
                Encoding = Encoding.UTF8
            };
            
            using (XmlWriter xw = XmlWriter.Create(targetStream, settings))
            {
                xmlDoc.WriteTo(xw);
                // Flushing pushes all buffered output into the stream before the writer is
                // disposed, leaving the stream position at the end of the written data.
                xw.Flush();
            }
        }

        /// <summary>
        /// Tries to read a configuration stored as XML file. <see cref="configuration"/> will be null if it fails.
        /// </summary>
        /// <param name="filePath">The path of the source file.</param>
        /// <param name="configuration">The configuration that was loaded, null if it failed.</param>
        /// <returns></returns>
        public bool TryDeserialize(string filePath, out CachedBoilerConfiguration configuration)
        {
            // Unlike TrySerialize with a path, a blank path here is logged as an error.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                _logger.Error($"[CachedBoilerConfigurationXmlSerializer.TryDeserialize] File path was null or empty.");
                configuration = default;
                return false;
            }

            try
            {
                // A missing file is logged only as a warning, and configuration is left at default
                // as with every other failure.
                if (!File.Exists(filePath))
                {
                    _logger.Warn($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserialize)}] File does not exist: {filePath}");
                    configuration = default;
                    return false;
                }
                
                // FileShare.ReadWrite lets the file be opened even while another handle has it
                // open for writing.
                using (FileStream sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return TryDeserialize(sourceStream, out configuration);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserialize)}] An exception occurred: {e.Message}", e);
                configuration = default;
                return false;
            }
        } 
        
        /// <summary>
        /// Tries to read a configuration stored as XML file to the given stream, does not close/dispose it.
        /// </summary>
        /// <param name="sourceStream">The opened stream, will not be closed or disposed.</param>
        /// <param name="configuration">The configuration that was loaded, null if it failed.</param>
        /// <returns></returns>
        public bool TryDeserialize(Stream sourceStream, out CachedBoilerConfiguration configuration)
        {
            if (sourceStream == null)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserialize)}] Stream was null.");
                configuration = default;
                return false;
            }

            if (!sourceStream.CanRead)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserialize)}] Stream cannot read.");
                configuration = default;
                return false;
            }

            try
            {

                // Loads from the stream's current position; malformed XML throws an XmlException,
                // which the catch below turns into false.
                XDocument xmlDoc = XDocument.Load(sourceStream);
                // The lookup uses a plain name with no namespace, so a root placed in any XML
                // namespace is not found.
                XElement configurationElement = xmlDoc.Element(ELEMENT_NAME_ROOT);
                
                if (configurationElement == null)
                {
                    _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserialize)}] No '{ELEMENT_NAME_ROOT}' element found.");
                    configuration = default;
                    return false;
                }

                XElement versionElement = configurationElement.Element(ELEMENT_NAME_VERSION);
                if (versionElement == null)
                {
                    _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserialize)}] No '{ELEMENT_NAME_VERSION}' element found.");
                    configuration = default;
                    return false;
                }

                // A non-numeric or out-of-range version throws, and the catch below returns false.
                int version = int.Parse(versionElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);

                // Each supported format version has its own parser; any other number is rejected
                // rather than guessed at.
                switch (version)
                {
                    case 1:
                        return TryDeserializeVersionOne(configurationElement, out configuration);
                    default:
                        _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserialize)}] Version {version} not supported!");
                        configuration = default;
                        return false;
                }
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserialize)}] An exception occurred: {e.Message}", e);
                configuration = default;
                return false;
            }
        }

        #region Version 1

        private bool TryDeserializeVersionOne(XElement rootElement, out CachedBoilerConfiguration configuration)
        {
            // The controller version element is required; without it the whole load fails.
            XElement controllerVersionElement = rootElement.Element(ELEMENT_NAME_SOFTWARE_VERSION);
            if (controllerVersionElement == null)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOne)}] No '{ELEMENT_NAME_SOFTWARE_VERSION}' element found.");
                configuration = default;
                return false;
            }
            
            // No local exception handling: a parse failure here propagates to the catch in
            // TryDeserialize, which logs it and returns false.
            Common.Data.Version version = Common.Data.Version.Parse(controllerVersionElement.Value);
            string buildDateString = controllerVersionElement.Attribute(ATTR_NAME_SOFTWARE_VERSION_BUILD_DATE)?.Value;
            // The build date is optional, and an unparseable date is only logged, so loading
            // continues with the version as parsed from the element text.
            if (!string.IsNullOrWhiteSpace(buildDateString))
            {
                if (DateTime.TryParseExact(buildDateString, ATTR_FORMAT_SOFTWARE_VERSION_BUILD_DATE, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime buildDate))
                {
                    // The version is rebuilt from its four parts plus the parsed date, because the
                    // element text is written without the date.
                    version = new Common.Data.Version(version.Major, version.Minor, version.Build, version.Revision, buildDate);
                }
                else
                {
                    _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOne)}] Failed to deserialize build date: {buildDateString}");
                }
            }
            
            XElement configCodesElement = rootElement.Element(ELEMENT_NAME_CONFIG);
            if (configCodesElement == null)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOne)}] No '{ELEMENT_NAME_CONFIG}' element found.");
                configuration = default;
                return false;
            }

            // Only direct ConfigEntry children are read; other child elements under ConfigCodes
            // are ignored.
            IEnumerable<XElement> configurationElements = configCodesElement.Elements(ELEMENT_NAME_CONFIG_CODE_ENTRY);
            List<ProtocolImpl.BoilerConfigurationEntry> configurationCodes = new List<ProtocolImpl.BoilerConfigurationEntry>();
            foreach (XElement configurationElement in configurationElements)
            {
                // A single invalid entry fails the whole load; the entry parser has already logged
                // the reason.
                if (!TryDeserializeVersionOneConfigEntry(configurationElement, out ProtocolImpl.BoilerConfigurationEntry configEntry))
                {
                    configuration = default;
                    return false;
                }
                
                configurationCodes.Add(configEntry);
            }

            // An empty entry list is treated as a failure, so a cache holding no codes is never
            // returned as valid.
            if (configurationCodes.Count == 0)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOne)}] No config entries parsed.");
                configuration = default;
                return false;
            }
            
            configuration = new CachedBoilerConfiguration(version, configurationCodes);
            return true;
        }

        private bool TryDeserializeVersionOneConfigEntry(XElement configEntryElement, out ProtocolImpl.BoilerConfigurationEntry entry)
        {
            XAttribute groupAttribute = configEntryElement.Attribute(ATTR_NAME_CONFIG_CODE_ENTRY_GROUP);
            if (groupAttribute == null)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOne)}] No attribute '{ATTR_NAME_CONFIG_CODE_ENTRY_GROUP}' found.");
                entry = default;
                return false;
            }

            // The group must be a plain decimal from 0 to 255, since NumberStyles.Integer allows
            // surrounding whitespace and a sign but no 0x prefix; for example 256 or 0x01 fail
            // here, while code and options accept hex.
            if (!byte.TryParse(groupAttribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte group))
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOne)}] Failed to parse group value '{groupAttribute.Value}'.");
                entry = default;
                return false;
            }
            
            XAttribute codeAttribute = configEntryElement.Attribute(ATTR_NAME_CONFIG_CODE_ENTRY_CODE);
            if (codeAttribute == null)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOne)}] No attribute '{ATTR_NAME_CONFIG_CODE_ENTRY_CODE}' found.");
                entry = default;
                return false;
            }

            // Code and options accept both the 0x-prefixed hex that CreateConfigurationElement
            // writes and plain decimal.
            if (!TryParseUintDecOrHex(codeAttribute.Value, out uint code))
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOne)}] Failed to parse code value '{codeAttribute.Value}'.");
                entry = default;
                return false;
            }
            
            XAttribute optionsAttribute = configEntryElement.Attribute(ATTR_NAME_CONFIG_CODE_ENTRY_OPTIONS);
            if (optionsAttribute == null)
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOne)}] No attribute '{ATTR_NAME_CONFIG_CODE_ENTRY_OPTIONS}' found.");
                entry = default;
                return false;
            }

            if (!TryParseUintDecOrHex(optionsAttribute.Value, out uint options))
            {
                _logger.Error($"[{nameof(CachedBoilerConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOne)}] Failed to parse code value '{optionsAttribute.Value}'.");
                entry = default;
                return false;
            }
            
            // Only reached once all three attributes are present and parsed, so no entry is ever
            // built with default field values.
            entry = new ProtocolImpl.BoilerConfigurationEntry
            {
                Group = group, 
                Code = code, 
                Options = options
            };
            return true;
        }

        /// <summary>
        /// Converts the given string to an uint, and checks if the input string has an "0x" prefix for hexadecimal number strings and an integer parse arguments otherwise.
        /// </summary>
        /// <param name="valueString"></param>
        /// <param name="parsed"></param>
        /// <returns></returns>
        private static bool TryParseUintDecOrHex(string valueString, out uint parsed)
        {
            // Null input fails without throwing, leaving parsed at zero.
            if (valueString == null)
            {
                parsed = 0;
                return false;
            }

            // Trimming comes before the prefix check so that a value with leading whitespace, such
            // as " 0x1F", is still recognised as hex.
            valueString = valueString.Trim();
            
            NumberStyles numberStyle = NumberStyles.Integer;
            // The prefix check ignores case, so 0X works too. The prefix is cut off because
            // NumberStyles.HexNumber accepts only the digits themselves; for example 0x0000002A
            // becomes 0000002A and parses to 42, while 42 without a prefix parses as decimal 42.
            if (valueString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                numberStyle = NumberStyles.HexNumber;
                valueString = valueString[2..];
            }

            // Overflow fails instead of wrapping: nine significant hex digits such as 0x100000000,
            // or decimal 4294967296, return false. A bare 0x leaves nothing to parse and also
            // fails.
            if (!uint.TryParse(valueString, numberStyle, CultureInfo.InvariantCulture, out parsed))
            {
                parsed = 0;
                return false;
            }
            return true;
        }

        #endregion
    }
}
