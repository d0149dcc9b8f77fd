/*
 * Loads a saved system schema from an XML file on a background thread and turns it into an
 * ISystemSchema by picking a parser from the root element's Version value. A missing version goes
 * to the static VersionZeroParser. Versions 1 and 2 go to VersionOneParser and VersionTwoParser.
 * Every other version goes to VersionThreeParser; the three are chained by inheritance, and each
 * overrides only how an item's fields or connection id are read. When asked to, older files are
 * first copied to a backup and then rewritten in the current format with
 * SystemSchemaXmlSerializer. Every failure is caught and returned as an ImportResult with a null
 * schema instead of being thrown.
 */
using Common;
using Common.Util;
using Communication.Common.Caching;
using log4net;
using Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Visualization.App.Migration;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.Utils;
using System.Xml.Linq;
using ValueType = Visualization.App.Model.SystemSchema.PageData.ValueType;

namespace Visualization.App.Model.SystemSchema.IO
{
    /// <summary>
    /// Entry point for schema import; holds no state except the logger, so one instance can serve
    /// several calls.
    /// </summary>
    internal class SystemSchemaXmlDeserializer : ISystemSchemaDeserializer
    {
        private readonly ILog _logger = Logger.Default();
        /// <summary>
        /// Returns a success result with the parsed schema, or an error result with null.
        /// doSaveMigratedFile controls both the pre-parse backup of outdated files and the rewrite
        /// of migrated files over filePath. doCreateBackupOnException controls a backup after a
        /// failure. If both flags are set and parsing of an outdated file fails, two backups can be
        /// written.
        /// </summary>
        public async Task<(ImportResult, ISystemSchema)> DeserializeSchemaAsync(
            string filePath,
            bool doCreateBackupOnException,
            bool doSaveMigratedFile
        )
        {
            // A blank path is rejected here, before any file access or thread-pool work, with the
            // InvalidPath code rather than the generic exception result.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return (ImportResult.FromError(ImportResultCode.InvalidPath, new ArgumentException("filePath was null or empty.")), null);
            }

            // Loading, parsing and writing happen inside Task.Run, so the caller's thread is not
            // blocked by disk I/O or XML parsing.
            return await Task.Run(async () =>
            {
                _logger.Info($"[DeserializeSchemaAsync] filePath={filePath}");
                // Declared outside the try so the catch block can tell whether the file was
                // loaded; a backup is only possible once a document exists.
                XDocument? doc = null;

                try
                {
                    // Any load error, such as a missing file or malformed XML, throws here and is
                    // turned into an error result by the catch below.
                    doc = GetDocument(filePath);
                    // GetVersion throws for a document without a root element. That check is why
                    // the parsers below can use document.Root without testing it for null.
                    var version = GetVersion(doc);

                    ISystemSchema parsed;

                    // Null version. Try VersionZeroParser.
                    if (version is null)
                    {
                        _logger.Warn("Version could not be found in the XML.");

                        // The backup copies the document as loaded from disk and is written before
                        // parsing, so it exists even if the parser then throws.
                        if (doSaveMigratedFile)
                        {
                            await CreateBackupAsync(doc, filePath).ConfigureAwait(continueOnCapturedContext: false);
                        }

                        // Files without a Version value use the old element layout
                        // (ValuePresentationOptions, ConnectionCacheKey and so on), which only
                        // this parser understands.
                        parsed = VersionZeroParser.Parse(doc);

                        if (doSaveMigratedFile)
                        {
                            // The migrated pages overwrite the original file path, and the backup
                            // made above keeps the old content.
                            SystemSchemaXmlSerializer serializer = new SystemSchemaXmlSerializer();
                            var result = await serializer.SerializeSchemaPagesAsync(parsed.GetPages(), filePath).ConfigureAwait(continueOnCapturedContext: false);
                            // A failed save is only logged; the parsed schema is still returned as
                            // a success.
                            if (result.WasSuccessful)
                            {
                                _logger.Info("Saved migrated schema file: " + filePath);
                            }
                            else
                            {
                                _logger.Warn("Failed to save migrated schema to file: " + filePath);
                            }
                        }
                    }
                    else
                    {
                        // The format version written by the current serializer. A lower version is
                        // treated as outdated and may be migrated. A higher one is only warned
                        // about and backed up, and is never rewritten.
                        const int expectedVersion = 3;

                        if (version != expectedVersion)
                        {
                            _logger.Warn($"Found version = {version}, current supported = {expectedVersion}.");

                            if (doSaveMigratedFile)
                            {
                                await CreateBackupAsync(doc, filePath).ConfigureAwait(continueOnCapturedContext: false);
                            }
                        }

                        // Ver1
                        if (version == 1)
                        {
                            _logger.Warn("Loading schema file using the obsolete format version 1.");
                            // The number passed in becomes LoadedFileVersion. It drives the rule
                            // that prefixes value ids of ProductionSps connections for files older
                            // than version 3.
                            parsed = new VersionOneParser(schemaFileVersion: 1).Parse(doc);
                        }

                        // Ver2
                        else if (version == 2)
                        {
                            _logger.Warn("Loading schema file using the obsolete format version 2.");
                            parsed = new VersionTwoParser(schemaFileVersion: 2).Parse(doc);
                        }

                        // Ver3
                        else
                        {
                            // Reached for any version other than 1 or 2, including values above 3.
                            // A file from a newer format is therefore read with the version three
                            // rules.
                            parsed = new VersionThreeParser(schemaFileVersion: 3).Parse(doc);
                        }

                        // Only outdated files are rewritten. For version 3 or above, the file on
                        // disk is left unchanged.
                        if (version < expectedVersion && doSaveMigratedFile)
                        {
                            SystemSchemaXmlSerializer serializer = new SystemSchemaXmlSerializer();
                            var result = await serializer.SerializeSchemaPagesAsync(parsed.GetPages(), filePath).ConfigureAwait(continueOnCapturedContext: false);
                            if (result.WasSuccessful)
                            {
                                _logger.Info("Saved migrated schema file: " + filePath);
                            }
                            else
                            {
                                _logger.Warn("Failed to save migrated schema to file: " + filePath);
                            }
                        }
                    }

                    // The schema is returned only after any migration save has finished, so
                    // callers that asked for migration see the file already rewritten.
                    return (ImportResult.FromSuccessNoDataSource(), parsed);
                }
                catch (Exception e)
                {
                    _logger.Error("[DeserializeSchemaAsync] Failed to deserialize schema.", e);

                    // The backup is skipped when the failure happened in XDocument.Load, because
                    // doc is still null then.
                    if (doCreateBackupOnException && doc != null)
                    {
                        await CreateBackupAsync(doc, filePath).ConfigureAwait(continueOnCapturedContext: false);
                    }

                    // The exception is handed back inside the result and not rethrown, so callers
                    // must check the ImportResult.
                    return (ImportResult.FromException(e), null);
                }
            }).ConfigureAwait(false);
        }

        private static XDocument GetDocument(string filePath)
        {
            return XDocument.Load(filePath);
        }

        /// <summary>
        /// Returns null when the root has no readable integer Version value. That null selects the
        /// version-zero parser.
        /// </summary>
        private static int? GetVersion(XDocument document)
        {
            XElement root = document.Root;

            if (root is null)
            {
                throw new FormatException("Root element was empty!");
            }

            // The result of TryGetInt decides between the parsed number and null, so an unreadable
            // Version is treated the same as a missing one.
            bool success = root.TryGetInt("Version", out int version);

            return success ? version : (int?)null;
        }

        /// <summary>
        /// A blank path is ignored silently. Otherwise the copy goes next to the original under a
        /// name derived from "&lt;original&gt;.backup" by FileUtils.NextAvailableFilename.
        /// </summary>
        private async Task CreateBackupAsync(XDocument document, string originalFilePath)
        {
            if (string.IsNullOrWhiteSpace(originalFilePath))
            {
                return;
            }

            var backupNamePattern = originalFilePath + ".backup";
            var backupName = FileUtils.NextAvailableFilename(backupNamePattern);

            _logger.Info($"Creating schema backup: {backupName}");

            await SaveDocumentAsync(document, backupName).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the in-memory document to filePath as indented UTF-8 XML.
        /// </summary>
        private async Task SaveDocumentAsync(XDocument doc, string filePath)
        {
            _logger.Info($"Saving file: {filePath}");

            // Async = true is required because the writer is driven with WriteToAsync and
            // FlushAsync, which XmlWriter rejects otherwise. CloseOutput makes disposing the
            // writer also close the file it opened.
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                Async = true,
                CloseOutput = true,
                Encoding = Encoding.UTF8
            };

            // The using declaration disposes the writer only when the method ends, after the flush
            // below has completed.
            using var xmlWriter = XmlWriter.Create(filePath, settings);
            await doc.WriteToAsync(xmlWriter, System.Threading.CancellationToken.None).ConfigureAwait(false);
            await xmlWriter.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Parsed nodes with forced cache key version.
        /// </summary>
        private class VersionThreeParser : VersionTwoParser
        {
            /// <summary>
            /// The parameter defaults to 3, and the caller also passes 3. With 3 as
            /// LoadedFileVersion, the "auto-removed" value id prefix in the inherited item parsing
            /// never applies.
            /// </summary>
            public VersionThreeParser(
                int schemaFileVersion = 3
            ): base(schemaFileVersion)
            {
                
            }

            /// <summary>
            /// Replaces the legacy attribute-based connection id with a single ConnectionId text
            /// value parsed by CacheKey. Unlike the older format, there is no fallback to an
            /// Unknown key: a missing, blank or unparseable id throws and fails the whole import.
            /// </summary>
            protected override CacheKey GetConnectionId(XElement itemElement)
            {
                if (!itemElement.TryGetString("ConnectionId", out string connectionIdString))
                {
                    throw new FormatException("Connection identifier not found!");
                }

                if (string.IsNullOrWhiteSpace(connectionIdString))
                {
                    throw new FormatException("Connection identifier was empty!");
                }

                // The string is passed by ref, so the error message below shows the value as the
                // parse call left it.
                if (!CacheKey.TryParseIdString(ref connectionIdString, out CacheKey parsedConnectionId))
                {
                    throw new FormatException($"Invalid connection identifier in schema item: '{connectionIdString}'");
                }

                return parsedConnectionId;
            }
        }

        /// <summary>
        /// Handles version 2 files, which store the full qualified caption directly. This parser is
        /// also the base for version 3; page and background parsing come unchanged from
        /// VersionOneParser.
        /// </summary>
        private class VersionTwoParser : VersionOneParser
        {
            public VersionTwoParser(
                int schemaFileVersion = 2
            ) : base(schemaFileVersion)
            {

            }

            /// <summary>
            /// Builds an item the same way as VersionOneParser, except that the full qualified
            /// caption is read from its own element instead of being composed from Component and
            /// OriginalCaption. GetConnectionId is virtual, so under VersionThreeParser this method
            /// reads the newer id format.
            /// </summary>
            protected override ISchemaValueItem GetSchemaValueItem(XElement itemElement)
            {
                string itemCaption = GetItemCaption(itemElement);
                string originalCaption = GetOriginalCaption(itemElement);
                string originalFullQualifiedCaption = GetOriginalFullQualifiedCaption(itemElement);
                ValueType valueType = GetValueType(itemElement);
                CacheKey connectionId = GetConnectionId(itemElement);
                // The prefix applies only to ProductionSps connections from files older than
                // version 3. For example, ValueId "17" becomes "auto-removed: 17".
                string valueId = LoadedFileVersion < 3 && connectionId.ControllerType == BoilerControllerType.ProductionSps
                    ? "auto-removed: " + GetValueId(itemElement)
                    : GetValueId(itemElement);

                (double x, double y) = GetPosition(itemElement);
                FontSize fontSize = GetFontSize(itemElement);
                bool doRenderValueOnly = GetRenderOnlyValue(itemElement);
                string pageLink = GetPageLink(itemElement);
                IReadOnlyList<SchemaItemFormatSettings> formatSettings = GetFormatSettings(itemElement);

                SchemaValueItem schemaItem = new SchemaValueItem(
                    id: valueId,
                    connectionId: connectionId,
                    originalCaption: originalCaption,
                    originalFullQualifiedCaption: originalFullQualifiedCaption,
                    formatSettings: formatSettings,
                    valueType: valueType
                );
                schemaItem.UpdatePosition(x: x, y: y);
                schemaItem.UpdateCaption(itemCaption);
                schemaItem.UpdateFontSize(fontSize);
                schemaItem.UpdateDoRenderValueOnly(doRenderValueOnly);
                schemaItem.LinkPage(pageLink);

                return schemaItem;
            }

            /// <summary>
            /// A missing element is only logged and gives an empty string, so version 2 items
            /// without it still load.
            /// </summary>
            private static string GetOriginalFullQualifiedCaption(XElement itemElement)
            {
                if (!itemElement.TryGetString("OriginalFullQualifiedCaption", out string fullQualifiedCaption))
                {
                    Logger.Default().Warn($"Schema item original full qualified caption not found while parsing.");
                }


                return fullQualifiedCaption ?? string.Empty;
            }
        }

        /// <summary>
        /// Base parser for versioned files. Parse walks Pages/SchemaPage elements, builds one
        /// SchemaPage per element and fills it through the item, format, connection and background
        /// readers. Subclasses change only GetSchemaValueItem and GetConnectionId. Any
        /// FormatException thrown here aborts the whole import.
        /// </summary>
        private class VersionOneParser
        {
            /// <summary>
            /// Files with LoadedFileVersion below this value get ProductionSps value ids prefixed
            /// with "auto-removed: ".
            /// </summary>
            protected const int REMOVE_VALUE_ID_FOR_SPS_UNTIL_VERSION = 3;
            /// <summary>
            /// The file format version this parser was created for. It is set once in the
            /// constructor and read by the item parsers of subclasses too.
            /// </summary>
            protected int LoadedFileVersion { get; }

            public VersionOneParser(
                int schemaFileVersion = 1
            )
            {
                LoadedFileVersion = schemaFileVersion;
            }

            /// <summary>
            /// Assumes document.Root is not null; DeserializeSchemaAsync checks this in GetVersion
            /// before calling here.
            /// </summary>
            internal ISystemSchema Parse(XDocument document)
            {
                PageData.SystemSchema systemSchema = new PageData.SystemSchema();
                XElement root = document.Root;

                // GetPages is a lazy iterator, so a missing Pages element and any error in a page
                // only surface while this loop runs.
                foreach (ISchemaPage schemaPage in GetPages(root))
                {
                    systemSchema.AddPage(schemaPage);
                }

                // An empty Pages element is not an error. It produces a schema with zero pages and
                // a warning.
                if (systemSchema.GetPages().Count == 0)
                {
                    Logger.Default().Warn($"Parsed schema without any pages.");
                }

                return systemSchema;
            }

            /// <summary>
            /// Yields pages in document order. Elements not named SchemaPage are skipped.
            /// </summary>
            private IEnumerable<ISchemaPage> GetPages(XElement root)
            {
                XElement pagesElement = root.Element("Pages");

                if (pagesElement is null)
                {
                    throw new FormatException("No Pages element found!");
                }

                IEnumerable<XElement> pageElements = pagesElement.Elements("SchemaPage");
                // Counter is one-based and increments for every SchemaPage element, named or not.
                // For example, an unnamed third page becomes "Schema 3".
                int counter = 1;

                foreach (var pageElement in pageElements)
                {
                    yield return GetPage(pageElement, counter++);
                }
            }

            /// <summary>
            /// Reads Id and Name with fallbacks, then the items, then an optional background. Only
            /// a failing item or background aborts the page.
            /// </summary>
            private ISchemaPage GetPage(XElement pageElement, int counter)
            {
                // A missing or blank Id gets a fresh GUID, so the same file loaded twice gives
                // such pages different ids.
                string pageId = Guid.NewGuid().ToString();

                if (pageElement.TryGetString("Id", out string parsedId) && !string.IsNullOrWhiteSpace(parsedId))
                {
                    pageId = parsedId;
                }

                string pageName = $"Schema {counter}";

                if (pageElement.TryGetString("Name", out string parsedname) && !string.IsNullOrWhiteSpace(parsedname))
                {
                    pageName = parsedname;
                }

                SchemaPage schemaPage = new SchemaPage(pageId, pageName);
                // A page without an Items element is valid and stays empty.
                XElement itemsElement = pageElement.Element("Items");
                if (itemsElement != null)
                {
                    foreach (XElement itemElement in itemsElement.Elements("SchemaItem"))
                    {
                        ISchemaValueItem schemaItem = GetSchemaValueItem(itemElement);
                        if (schemaItem != null)
                        {
                            schemaPage.AddItem(schemaItem);
                        }
                    }
                }


                // Without a Background element, ReplaceBackground is never called and the page
                // keeps the default background set by its constructor. When the element exists but
                // lacks Type, null is passed in.
                XElement backgroundElement = pageElement.Element("Background");
                if (backgroundElement != null)
                {
                    ISchemaBackground background = GetSchemaPageBackground(backgroundElement);
                    schemaPage.ReplaceBackground(background);
                }

                return schemaPage;
            }

            /// <summary>
            /// Reads every item field through the shared helpers, builds the SchemaValueItem from
            /// the identity fields, then sets position, caption, font size, render-only flag and
            /// page link through update calls. A missing connection id, value id or format settings
            /// throws; the other fields fall back to defaults.
            /// </summary>
            protected virtual ISchemaValueItem GetSchemaValueItem(XElement itemElement)
            {
                string itemCaption = GetItemCaption(itemElement);
                string originalCaption = GetOriginalCaption(itemElement);
                string component = GetComponent(itemElement);
                // Version 1 has no stored full qualified caption, so one is composed here. For
                // example, Component "Boiler" and OriginalCaption "Temp" give "Boiler: Temp"; with
                // a blank Component it is just "Temp".
                string originalFullQualifiedCaption = originalCaption;

                if (!string.IsNullOrWhiteSpace(component))
                {
                    originalFullQualifiedCaption = component + ": " + originalFullQualifiedCaption;
                }

                ValueType valueType = GetValueType(itemElement);
                CacheKey connectionId = GetConnectionId(itemElement);
                // GetConnectionId runs before GetValueId because the connection's controller type
                // decides whether the value id gets the "auto-removed: " prefix.
                string valueId = LoadedFileVersion < REMOVE_VALUE_ID_FOR_SPS_UNTIL_VERSION 
                    && connectionId.ControllerType == BoilerControllerType.ProductionSps 
                    ? "auto-removed: " + GetValueId(itemElement) 
                    : GetValueId(itemElement);

                (double x, double y) = GetPosition(itemElement);
                FontSize fontSize = GetFontSize(itemElement);
                bool doRenderValueOnly = GetRenderOnlyValue(itemElement);
                string pageLink = GetPageLink(itemElement);
                IReadOnlyList<SchemaItemFormatSettings> formatSettings = GetFormatSettings(itemElement);

                SchemaValueItem schemaItem = new SchemaValueItem(
                    id: valueId,
                    connectionId: connectionId,
                    originalCaption: originalCaption,
                    originalFullQualifiedCaption: originalFullQualifiedCaption,
                    formatSettings: formatSettings,
                    valueType: valueType
                );
                schemaItem.UpdatePosition(x: x, y: y);
                schemaItem.UpdateCaption(itemCaption);
                schemaItem.UpdateFontSize(fontSize);
                schemaItem.UpdateDoRenderValueOnly(doRenderValueOnly);
                schemaItem.LinkPage(pageLink);

                return schemaItem;
            }

            /// <summary>
            /// Reads FormatSettings/FormatSetting entries in document order. A missing container or
            /// an empty list throws, so every item comes out with at least one format setting.
            /// </summary>
            protected static IReadOnlyList<SchemaItemFormatSettings> GetFormatSettings(XElement itemElement)
            {
                XElement parentElement = itemElement.Element("FormatSettings");

                if (parentElement == null)
                {
                    throw new FormatException("Schema value item did not have a FormatSetting element!");
                }

                // The capacity of 3 is only an initial size; any number of settings is accepted.
                List<SchemaItemFormatSettings> formatSettings = new List<SchemaItemFormatSettings>(3);

                foreach (var option in parentElement.Elements("FormatSetting"))
                {
                    string kindString = option.Element("FormatSettingsKind").Value;

                    // Matching is exact and case-sensitive. Any other text, such as "above",
                    // becomes Default.
                    FormatSettingsKind kind = kindString switch
                    {
                        "Above" => FormatSettingsKind.AboveThreshold,
                        "Below" => FormatSettingsKind.BelowThreshold,
                        "Equals" => FormatSettingsKind.Equals,
                        _ => FormatSettingsKind.Default
                    };

                    // The results of the TryGet calls for Enabled, Flashing and Threshold are
                    // ignored, so whatever the helper writes to the out value is used as is.
                    option.TryGetBool("Enabled", out bool enabled);
                    option.TryGetBool("Flashing", out bool flashing);

                    // A missing or blank Color falls back to the dark grey "#222222".
                    option.TryGetString("Color", out string color);
                    if (string.IsNullOrWhiteSpace(color))
                    {
                        color = "#222222";
                    }

                    option.TryGetDouble("Threshold", out double threshold);

                    SchemaItemFormatSettings setting = new SchemaItemFormatSettings(
                        formatSettingsKind: kind,
                        isEnabled: enabled,
                        colorHex: color,
                        isFlashing: flashing,
                        threshold: threshold);

                    formatSettings.Add(setting);
                }

                if (formatSettings.Count == 0)
                {
                    throw new FormatException("No value format settings found!");
                }

                return formatSettings;
            }

            /// <summary>
            /// Exact, case-sensitive mapping where the stored text "Bool" stands for Boolean. A
            /// missing Type gives a null string, which also falls to Unknown; that case only logs a
            /// warning and is not an error.
            /// </summary>
            protected static ValueType GetValueType(XElement itemElement)
            {
                bool result = itemElement.TryGetString("Type", out string valueTypeString);
                ValueType valueType;

                valueType = valueTypeString switch
                {
                    "Integer" => ValueType.Integer,
                    "Float" => ValueType.Float,
                    "Bool" => ValueType.Boolean,
                    "Digital" => ValueType.Digital,
                    _ => ValueType.Unknown
                };

                if (valueType == ValueType.Unknown)
                {
                    Logger.Default().Warn($"Found schema item with unknown value type. Raw value={valueTypeString}");
                }

                return valueType;
            }

            /// <summary>
            /// A missing caption is only logged and becomes an empty string.
            /// </summary>
            protected static string GetItemCaption(XElement itemElement)
            {
                if (!itemElement.TryGetString("Caption", out string caption))
                {
                    Logger.Default().Warn($"Schema item caption not found while parsing.");
                }

                return caption ?? string.Empty;
            }

            /// <summary>
            /// Same fallback as the caption: a missing OriginalCaption is logged and becomes an
            /// empty string.
            /// </summary>
            protected static string GetOriginalCaption(XElement itemElement)
            {
                if (!itemElement.TryGetString("OriginalCaption", out string caption))
                {
                    Logger.Default().Warn($"Schema item original caption not found while parsing.");
                }

                return caption ?? string.Empty;
            }

            /// <summary>
            /// Used only to compose the full qualified caption for version 1 items. A missing
            /// Component becomes empty, and then no prefix is added.
            /// </summary>
            private static string GetComponent(XElement itemElement)
            {
                if (!itemElement.TryGetString("Component", out string component))
                {
                    Logger.Default().Warn($"Schema item component caption not found while parsing.");
                }

                return component ?? string.Empty;
            }

            /// <summary>
            /// The value id is required. When TryGetString fails, the import aborts.
            /// </summary>
            protected static string GetValueId(XElement itemElement)
            {
                if (!itemElement.TryGetString("ValueId", out string id))
                {
                    throw new FormatException("Schema item ID element not found or it's value was empty! ");
                }

                // When the lookup succeeds but yields an empty string, this is only logged, and
                // the empty id is returned and used.
                if (string.IsNullOrEmpty(id))
                {
                    Logger.Default().Warn($"[{nameof(VersionOneParser)}.{nameof(GetValueId)}] Schema item value ID was empty!");
                }

                return id;
            }

            /// <summary>
            /// Defaults to false unless RenderOnlyValue parses as a bool.
            /// </summary>
            protected static bool GetRenderOnlyValue(XElement itemElement)
            {
                bool doRenderOnlyValue = false;

                if (itemElement.TryGetBool("RenderOnlyValue", out bool parsedBool))
                {
                    doRenderOnlyValue = parsedBool;
                }

                return doRenderOnlyValue;
            }

            protected static string GetPageLink(XElement itemElement)
            {
                string pageLink = null;

                if (itemElement.TryGetString("PageLink", out string linkString))
                {
                    pageLink = linkString;
                }

                // Normalizes missing, empty and whitespace-only links to null, so null is the
                // single "no link" value handed to LinkPage.
                if (string.IsNullOrWhiteSpace(pageLink))
                {
                    pageLink = null;
                }

                return pageLink;
            }

            /// <summary>
            /// A missing Position element places the item at (0, 0). When the element exists, the X
            /// and Y parse results are ignored and the out values are used directly.
            /// </summary>
            protected static (double x, double y) GetPosition(XElement itemElement)
            {
                XElement position = itemElement.Element("Position");

                if (position == null)
                {
                    return (0, 0);
                }

                position.TryGetDoubleAttr("X", out double xCoordinate);
                position.TryGetDoubleAttr("Y", out double yCoordinate);

                return (xCoordinate, yCoordinate);
            }

            /// <summary>
            /// Legacy connection ids are attributes of a ConnectionId element. When ManufacturerId
            /// is present, the result is a Manufacturer key built from it. Otherwise the boiler id
            /// and four-part software version are mapped through CacheKeyMigrationHelper. BoilerId
            /// and all four version parts are required in both cases.
            /// </summary>
            protected virtual CacheKey GetConnectionId(XElement itemElement)
            {
                var element = itemElement.Element("ConnectionId");

                if (element == null)
                {
                    throw new FormatException($"Connection identifier not found!");
                }

                // Handle manufacturer id.
                BoilerControllerType controllerType = BoilerControllerType.Unknown;
                // The presence of ManufacturerId alone selects the Manufacturer path. It is only
                // taken at the end, after the remaining attributes have been checked.
                if (!element.TryGetLongAttr("ManufacturerId", out long manufacturerId))
                {
                    manufacturerId = -1;
                }
                else
                {
                    controllerType = BoilerControllerType.Manufacturer;
                }

                if (!element.TryGetLongAttr("BoilerId", out long boilerId))
                {
                    throw new FormatException("Invalid connection identifier in schema item. Boiler ID not found.");
                }

                if (!element.TryGetIntAttr("Major", out int softwareMajor))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW major not found.");
                }

                if (!element.TryGetIntAttr("Minor", out int softwareMinor))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW minor not found.");
                }

                if (!element.TryGetIntAttr("Build", out int softwareBuild))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW build not found.");
                }

                if (!element.TryGetIntAttr("Revision", out int softwareRevision))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW revision not found.");
                }

                if (controllerType == BoilerControllerType.Manufacturer)
                {
                    return new CacheKey(BoilerControllerType.Manufacturer, manufacturerId);
                }

                var sw = new Communication.Common.Data.Version(softwareMajor, softwareMinor, softwareBuild, softwareRevision);
                // A boiler and version pair with no known mapping does not fail the import. The
                // item is kept with an Unknown key of -1, and a warning is logged.
                if (!CacheKeyMigrationHelper.TryGetCacheKeyForLegacy(boilerId, sw, out var cacheKey))
                {
                    Logger.Default().Warn($"[{nameof(SystemSchemaXmlSerializer)}.{nameof(VersionOneParser)}] Failed to find matching cache key for {boilerId} / {sw}");

                    return new CacheKey(BoilerControllerType.Unknown, -1);
                }

                return cacheKey;
            }

            /// <summary>
            /// A missing or unrecognized FontSize text gives Default; the match is exact and
            /// case-sensitive.
            /// </summary>
            protected static FontSize GetFontSize(XElement itemElement)
            {
                var fontSize = FontSize.Default;

                if (itemElement.TryGetString("FontSize", out string sizeString))
                {
                    fontSize = sizeString switch
                    {
                        "Default" => FontSize.Default,
                        "Small" => FontSize.Small,
                        "ExtraSmall" => FontSize.ExtraSmall,
                        "Large" => FontSize.Large,
                        "ExtraLarge" => FontSize.ExtraLarge,
                        _ => FontSize.Default
                    };
                }

                return fontSize;
            }

            /// <summary>
            /// Builds the page background from Type, Width, Height, Position and base64 Image
            /// children. A missing Type returns null. An unsupported Type or a missing Width,
            /// Height or Image throws, which aborts the whole import.
            /// </summary>
            private static ISchemaBackground GetSchemaPageBackground(XElement backgroundElement)
            {
                ISchemaBackground.BackgroundImageType type;

                if (backgroundElement.TryGetString("Type", out string typeString))
                {
                    // The type comes only from this text; the image bytes are not inspected to
                    // confirm it.
                    type = typeString switch
                    {
                        "BMP" => ISchemaBackground.BackgroundImageType.Bitmap,
                        "GIF" => ISchemaBackground.BackgroundImageType.Gif,
                        "JPEG" => ISchemaBackground.BackgroundImageType.Jpeg,
                        "PNG" => ISchemaBackground.BackgroundImageType.Png,
                        "SVG" => ISchemaBackground.BackgroundImageType.Svg,
                        _ => throw new FormatException($"Image type {typeString} is not supported!"),
                    };
                }
                else
                {
                    Logger.Default().Error("Background element unexpectedly not found. Loading schema without background.");
                    return null;
                }

                if (!backgroundElement.TryGetDouble("Width", out double width))
                {
                    throw new FormatException("Invalid background element. Width not found!");
                }

                if (!backgroundElement.TryGetDouble("Height", out double height))
                {
                    throw new FormatException("Invalid background element. Height not found!");
                }

                // Missing X or Y attributes default to 0.
                XElement position = backgroundElement.Element("Position");
                if (!position.TryGetDoubleAttr("X", out double x))
                {
                    x = 0;
                }

                if (!position.TryGetDoubleAttr("Y", out double y))
                {
                    y = 0;
                }

                string base64BackgroundImage;

                if (!backgroundElement.TryGetString("Image", out base64BackgroundImage))
                {
                    throw new FormatException("Invalid background element. No image data found!");
                }

                // Invalid base64 throws a FormatException from Convert, which fails the import
                // like the other format errors.
                byte[] buffer = Convert.FromBase64String(base64BackgroundImage);

                // Non-positive sizes are replaced with 500 each. For example, a stored Width of 0
                // and Height of 300 give 500 x 300.
                if (width <= 0)
                {
                    width = 500;
                }

                if (height <= 0)
                {
                    height = 500;
                }

                return new SchemaBackground(
                        background: type,
                        width: width,
                        height: height,
                        image: buffer,
                        xCoordinate: x,
                        yCoordinate: y);
            }
        }

        /// <summary>
        /// Parses files written without any Version value, which use a different element layout.
        /// Pages get generated ids and names, and items get fixed defaults for the fields that
        /// layout lacks. It shares no code with the versioned parsers, so changes to those do not
        /// reach this path.
        /// </summary>
        private static class VersionZeroParser
        {
            /// <summary>
            /// Like VersionOneParser.Parse, this relies on a non-null root checked earlier, and the
            /// lazy GetPages lets page errors surface inside the loop.
            /// </summary>
            internal static ISystemSchema Parse(XDocument document)
            {
                Logger.Default().Warn("Parsing schema with version 0 parser.");

                PageData.SystemSchema systemSchema = new PageData.SystemSchema();
                XElement root = document.Root;

                foreach (ISchemaPage schemaPage in GetPages(root))
                {
                    systemSchema.AddPage(schemaPage);
                }

                if (systemSchema.GetPages().Count == 0)
                {
                    Logger.Default().Warn($"Parsed schema without any pages.");
                }

                return systemSchema;
            }

            /// <summary>
            /// Accepts three layouts: a root that is itself a single SchemaPage, Pages directly
            /// under the root, or Pages nested in a PagesCollection element.
            /// </summary>
            private static IEnumerable<ISchemaPage> GetPages(XElement root)
            {
                // A single-page file yields exactly one page, named "Schema 1".
                if(root.Name == "SchemaPage")
                {
                    yield return GetPage(root, 1);
                }
                else
                {
                    // Pages directly under the root take priority. PagesCollection is only
                    // consulted when the root has no Pages element.
                    XElement pagesCollectionElement = root.Element("PagesCollection");
                    XElement pagesElement = root.Element("Pages");

                    // Check if pages are under a page collection element.
                    if (pagesElement is null && pagesCollectionElement != null)
                    {
                        // Try is such element exist.
                        pagesElement = pagesCollectionElement.Element("Pages");
                    }

                    if (pagesElement is null)
                    {
                        throw new FormatException("No Pages element found!");
                    }

                    IEnumerable<XElement> pageElements = pagesElement.Elements("SchemaPage");
                    int counter = 1;

                    foreach (var pageElement in pageElements)
                    {
                        yield return GetPage(pageElement, counter++);
                    }
                }
            }

            /// <summary>
            /// Ids and names are never read in this layout. Every page gets a new GUID and a
            /// "Schema n" name from its one-based position.
            /// </summary>
            private static ISchemaPage GetPage(XElement pageElement, int counter)
            {
                SchemaPage schemaPage = new SchemaPage(Guid.NewGuid().ToString(), $"Schema {counter}");
                XElement itemsElement = pageElement.Element("Items");
                if (itemsElement != null)
                {
                    foreach (XElement itemElement in itemsElement.Elements("SchemaItem"))
                    {
                        ISchemaValueItem schemaItem = GetSchemaValueItem(itemElement);
                        if (schemaItem != null)
                        {
                            schemaPage.AddItem(schemaItem);
                        }
                    }
                }

                // Unlike the versioned parser, ReplaceBackground is always called here, with null
                // when the page has no BackgroundBitmap.
                ISchemaBackground background = GetSchemaPageBackground(pageElement);
                schemaPage.ReplaceBackground(background);

                return schemaPage;
            }

            /// <summary>
            /// This layout has no value type, full qualified caption, font size, render-only flag
            /// or page link. Items get Float, an empty string, Default font, and no call for the
            /// last two.
            /// </summary>
            private static ISchemaValueItem GetSchemaValueItem(XElement itemElement)
            {
                string itemCaption = GetItemCaption(itemElement);
                string originalCaption = GetOriginalCaption(itemElement);
                CacheKey connectionId = GetConnectionId(itemElement);
                // There is no version check here: every ProductionSps value id from this layout
                // gets the "auto-removed: " prefix.
                string valueId = connectionId.ControllerType == BoilerControllerType.ProductionSps
                    ? "auto-removed: " + GetValueId(itemElement)
                    : GetValueId(itemElement);

                (double x, double y) = GetPosition(itemElement);
                IReadOnlyList<SchemaItemFormatSettings> formatSettings = GetFormatSettings(itemElement);

                SchemaValueItem schemaItem = new SchemaValueItem(
                    id: valueId,
                    connectionId: connectionId,
                    originalCaption: originalCaption,
                    originalFullQualifiedCaption: string.Empty,
                    formatSettings: formatSettings,
                    valueType: ValueType.Float
                );
                schemaItem.UpdatePosition(x: x, y: y);
                schemaItem.UpdateCaption(itemCaption);
                schemaItem.UpdateFontSize(FontSize.Default);

                return schemaItem;
            }

            /// <summary>
            /// Reads the old ValuePresentationOptions layout. Each option is always enabled and
            /// always has a threshold of 0, since no threshold is read. A list of exactly one
            /// option is padded to three entries.
            /// </summary>
            private static IReadOnlyList<SchemaItemFormatSettings> GetFormatSettings(XElement itemElement)
            {
                XElement parentElement = itemElement.Element("ValuePresentationOptions");

                if (parentElement is null)
                {
                    throw new FormatException("Schema value item did not have a ValuePresentationOptions element!");
                }

                List<SchemaItemFormatSettings> formatSettings = new List<SchemaItemFormatSettings>(3);

                foreach (var option in parentElement.Elements("ValuePresentationOption"))
                {
                    if (!option.TryGetInt("PresentationOptionKind", out int kind))
                    {
                        throw new FormatException("Schema value item PresentationOptionKind unknown.");
                    }

                    // Numeric kinds: 2 is above, 3 is below, and any other number is Default. A
                    // missing or non-integer kind throws.
                    FormatSettingsKind formatSettingsKind = kind switch
                    {
                        2 => FormatSettingsKind.AboveThreshold,
                        3 => FormatSettingsKind.BelowThreshold,
                        _ => FormatSettingsKind.Default
                    };

                    // Only a Blink attribute equal to 1 turns flashing on; any other value or a
                    // missing attribute leaves it off.
                    option.TryGetIntAttr("Blink", out int blink);
                    bool isFlashing = blink == 1;
                    
                    if(!option.TryGetString("FontColor", out string fontColorString) || string.IsNullOrWhiteSpace(fontColorString))
                    {
                        fontColorString = "#222222";
                    }

                    double threshold = 0;

                    SchemaItemFormatSettings setting = new SchemaItemFormatSettings(
                        formatSettingsKind: formatSettingsKind,
                        isEnabled: true,
                        colorHex: fontColorString,
                        isFlashing: isFlashing,
                        threshold: threshold);

                    formatSettings.Add(setting);
                }

                if (formatSettings.Count == 0)
                {
                    throw new FormatException("No value format settings found!");
                }

                // The padding turns one option into three. For example, a single kind-1 option
                // becomes Default, plus disabled AboveThreshold and BelowThreshold entries in
                // "#222222" with threshold 0. A list of two options is left as it is.
                if(formatSettings.Count == 1)
                {
                    Logger.Default().Warn($"Did not find any conditional format settings. Adding below and above threshold setting. Actual type of the correct settings cannot be inferred.");
                    formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.AboveThreshold, false, "#222222", false, 0));
                    formatSettings.Add(new SchemaItemFormatSettings(FormatSettingsKind.BelowThreshold, false, "#222222", false, 0));
                }

                return formatSettings;
            }

            private static string GetItemCaption(XElement itemElement)
            {
                if (!itemElement.TryGetString("Caption", out string caption))
                {
                    Logger.Default().Warn($"Schema item caption not found while parsing.");
                }

                return caption ?? string.Empty;
            }

            /// <summary>
            /// Reads the same Caption element as GetItemCaption, so in this layout the original
            /// caption always equals the displayed caption.
            /// </summary>
            private static string GetOriginalCaption(XElement itemElement)
            {
                if (!itemElement.TryGetString("Caption", out string caption))
                {
                    Logger.Default().Warn($"Schema item caption not found while parsing.");
                }

                return caption ?? string.Empty;
            }

            /// <summary>
            /// Reads the Id attribute of the ValueDescriptor child. If that lookup fails, the
            /// import aborts.
            /// </summary>
            private static string GetValueId(XElement itemElement)
            {
                // Handle legacy formatting where value id is located in ValueDescriptor elements child node.
                if (!itemElement.Element("ValueDescriptor").TryGetStringAttr("Id", out string id))
                {
                    throw new FormatException("Schema item ID element not found or it's value was empty!");
                }

                return id;
            }

            /// <summary>
            /// Same rule as the versioned parser: no Position element means (0, 0), and the X and Y
            /// parse results are ignored.
            /// </summary>
            private static (double x, double y) GetPosition(XElement itemElement)
            {
                XElement position = itemElement.Element("Position");
                
                if(position == null)
                {
                    return (0, 0);
                }

                position.TryGetDoubleAttr("X", out double xCoordinate);
                position.TryGetDoubleAttr("Y", out double yCoordinate);

                return (xCoordinate, yCoordinate);
            }

            /// <summary>
            /// Old connection keys are the attributes Number, SVMa, SVMi, SVB and SVR on a
            /// ConnectionCacheKey element, and all five are required. There is no manufacturer
            /// case, so every key goes through the legacy mapping.
            /// </summary>
            private static CacheKey GetConnectionId(XElement itemElement)
            {
                var element = itemElement.Element("ConnectionCacheKey");

                if (element == null)
                {
                    throw new FormatException("Connection identifier not found!");
                }

                if (!element.TryGetLongAttr("Number", out long boilerId))
                {
                    throw new FormatException("Invalid connection identifier in schema item. Boiler ID not found.");
                }

                if (!element.TryGetIntAttr("SVMa", out int softwareMajor))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW major not found.");
                }

                if (!element.TryGetIntAttr("SVMi", out int softwareMinor))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW minor not found.");
                }

                if (!element.TryGetIntAttr("SVB", out int softwareBuild))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW build not found.");
                }

                if (!element.TryGetIntAttr("SVR", out int softwareRevision))
                {
                    throw new FormatException("Invalid connection identifier in schema item. SW revision not found.");
                }

                // An unmapped boiler and version pair falls back to an Unknown key of -1 with a
                // warning, as in VersionOneParser.
                var sw = new Communication.Common.Data.Version(softwareMajor, softwareMinor, softwareBuild, softwareRevision);
                if(!CacheKeyMigrationHelper.TryGetCacheKeyForLegacy(boilerId, sw, out var cacheKey))
                {
                    Logger.Default().Warn($"[{nameof(SystemSchemaXmlSerializer)}.{nameof(VersionZeroParser)}] Failed to find matching cache key for {boilerId} / {sw}");
                    return new CacheKey(BoilerControllerType.Unknown, -1);
                }

                return cacheKey;
            }

            /// <summary>
            /// Background data is stored as attributes of the page element itself. Missing
            /// positions default to 0, and a missing BackgroundBitmap means the page has no
            /// background.
            /// </summary>
            private static ISchemaBackground GetSchemaPageBackground(XElement itemElement)
            {
                // JPEG is the fallback type for formats not matched below; SVG cannot result here.
                ISchemaBackground.BackgroundImageType type = ISchemaBackground.BackgroundImageType.Jpeg;

                if (!itemElement.TryGetDouble("BackgroundXPosition", out double xCoordinate))
                {
                    xCoordinate = 0.0;
                }

                if (!itemElement.TryGetDouble("BackgroundYPosition", out double yCoordinate))
                {
                    yCoordinate = 0.0;
                }

                if (!itemElement.TryGetString("BackgroundBitmap", out string bitmapString))
                {
                    return null;
                }

                byte[] buffer = Convert.FromBase64String(bitmapString);

                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    // The image is decoded only to learn its pixel size and format. The original
                    // base64-decoded bytes, not a re-encoded copy, are what the background keeps.
                    Image image = Image.FromStream(ms);
                    double width = image.Width;
                    double height = image.Height;
                    ImageFormat format = image.RawFormat;

                    if (format.Equals(ImageFormat.Jpeg))
                    {
                        type = ISchemaBackground.BackgroundImageType.Jpeg;
                    }
                    else if (format.Equals(ImageFormat.Bmp))
                    {
                        type = ISchemaBackground.BackgroundImageType.Bitmap;
                    }
                    else if (format.Equals(ImageFormat.Png))
                    {
                        type = ISchemaBackground.BackgroundImageType.Png;
                    }
                    else if(format.Equals(ImageFormat.Gif))
                    {
                        type = ISchemaBackground.BackgroundImageType.Gif;
                    }

                    // Scale is applied only when it is above 1E-05, so a missing, zero or negative
                    // scale leaves the pixel size. For example, 800 x 600 pixels at scale 0.5
                    // become 400 x 300.
                    if (itemElement.TryGetDouble("BackgroundScale", out double scale) && scale > 1E-05)
                    {
                        width *= scale;
                        height *= scale;
                    }

                    // As in the versioned parser, a non-positive size falls back to 500 in each
                    // direction independently.
                    if (width <= 0)
                    {
                        width = 500;
                    }

                    if (height <= 0)
                    {
                        height = 500;
                    }

                    return new SchemaBackground(
                        background: type,
                        width: width,
                        height: height,
                        image: buffer,
                        xCoordinate: xCoordinate,
                        yCoordinate: yCoordinate);
                }
            }
        }
    }
}
