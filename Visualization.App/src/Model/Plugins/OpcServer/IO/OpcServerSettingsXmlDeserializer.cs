/*
 * Loads OPC server static-node settings from an XML file or a stream and turns them into an
 * ExtendedOpcServerSettings, reporting the outcome as an ImportResult. Both public entry points
 * run on the thread pool, load an XDocument and hand it to ParseXml, which reads the root's
 * Version value and then always parses with VersionOneParser. Every failure after the argument
 * check is caught, logged and returned as ImportResult.FromException with null settings. For file
 * input only, a copy of the loaded document can be written next to the original through
 * CreateBackupAsync and SaveDocumentAsync, either when parsing throws or when the version is not
 * 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using log4net;

using Common.Util;

using Logging;

using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Plugins.OpcServer.Config;
using Visualization.App.Utils;

using Logger = Logging.Logger;


namespace Visualization.App.Model.Plugins.OpcServer.IO
{
    /// <summary> Allows to read boiler config based on XML file (non) static node configuration. </summary>
    internal class OpcServerSettingsXmlDeserializer : IOpcServerSettingsDeserializer
    {
        private readonly ILog _logger = Logger.Default();


        /// <summary>
        /// doCreateBackupOnException writes a backup when the document loaded but parsing then
        /// failed; doSaveMigratedFile writes a backup when the version differs from 1. On success
        /// the second tuple item is never null, because VersionOneParser.Parse always returns an
        /// instance.
        /// </summary>
        public async Task<(ImportResult, ExtendedOpcServerSettings?)> DeserializeAsync(string filePath, 
             bool doCreateBackupOnException, 
             bool doSaveMigratedFile)
        {
            // A blank path is reported as InvalidPath without throwing and without starting a
            // task.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return (ImportResult.FromError(ImportResultCode.InvalidPath, new ArgumentException("filePath was null or empty.")), null);
            }

            // XDocument.Load is synchronous, so loading and parsing are pushed onto a pool thread
            // to keep the caller's thread free.
            return await Task.Run(async () =>
            {
                _logger.Info($"[DeserializeAsync] filePath={filePath}");
                XDocument? doc = null; // Save for error handling that creates backups

                try
                {
                    // doc is assigned before parsing so the catch block can back it up; if Load
                    // itself throws, doc stays null and no backup is made.
                    doc = GetDocument(filePath);
                    return await ParseXml(doc, filePath, doSaveMigratedFile).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.Error("[DeserializeAsync] Failed to deserialize static node configuration.", e);
                    
                    if (doCreateBackupOnException && doc is not null)
                    {
                        await CreateBackupAsync(doc, filePath).ConfigureAwait(false);
                    }
                    
                    return (ImportResult.FromException(e), null);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// This overload has no file path, so it never creates backups; a null reader is reported
        /// as InvalidPath.
        /// </summary>
        public async Task<(ImportResult, ExtendedOpcServerSettings?)> DeserializeAsync(StreamReader streamReader)
        {
            if (streamReader == null)
            {
                return (ImportResult.FromError(ImportResultCode.InvalidPath, new ArgumentNullException(nameof(streamReader))), null);
            }

            return await Task.Run(async () =>
            {
                _logger.Info($"[DeserializeAsync]");

                try
                {
                    XDocument doc = GetDocument(streamReader);
                    // The defaults leave filePath null and doSaveMigratedFile false, so ParseXml
                    // skips its version-mismatch backup.
                    return await ParseXml(doc).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.Error("[DeserializeAsync] Failed to deserialize static node configuration.", e);
                    return (ImportResult.FromException(e), null);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// A missing version throws FormatException, while any other version is only warned about
        /// and is still parsed with the version 1 rules.
        /// </summary>
        private async Task<(ImportResult, ExtendedOpcServerSettings?)> ParseXml(XDocument doc, 
            string? filePath = null, 
            bool doSaveMigratedFile = false)
        {
            int? version = GetVersion(doc);
            ExtendedOpcServerSettings? result = null;

            if (version is null)
            {   // No point in trying to parse an XML with unknown version
                throw new FormatException("Version could not be found in the XML.");
            }

            if (version is not 1)
            {
                _logger.Warn($"Found version = {version}, current supported = 1.");

                // This backup is written before parsing, so it exists even if VersionOneParser
                // then throws; with doCreateBackupOnException also set, that throw leads to a
                // second backup from DeserializeAsync.
                if (doSaveMigratedFile && filePath is not null)
                {
                    await CreateBackupAsync(doc, filePath).ConfigureAwait(false);
                }
            }
            
            result = VersionOneParser.Parse(doc);
            return (ImportResult.FromSuccessNoDataSource(), result);
        }

        private static XDocument GetDocument(string filePath) => XDocument.Load(filePath);
        private static XDocument GetDocument(StreamReader reader) => XDocument.Load(reader);

        /// <summary>
        /// A document without a root throws FormatException; null is returned when TryGetInt finds
        /// no int under "Version". The serializer writes this value as the child element Version
        /// with the text "1".
        /// </summary>
        private static int? GetVersion(XDocument document)
        {
            XElement? versionElement = document.Root;
            if (versionElement is null)
            {
                throw new FormatException("Root element was empty!");
            }

            if (!versionElement.TryGetInt("Version", out int version))
            {
                return null;
            }

            return version;
        }
        
        /// <summary>
        /// A blank original path ends the call silently. The backup name is the original path plus
        /// ".backup", e.g. "opc.xml" becomes "opc.xml.backup"; that name then goes through
        /// FileUtils.NextAvailableFilename, whose result is the path actually written.
        /// </summary>
        private async Task CreateBackupAsync(XDocument document, string originalFilePath)
        {
            if (string.IsNullOrWhiteSpace(originalFilePath))
            {
                return;
            }
            
            string backupFilePath = originalFilePath + ".backup";
            backupFilePath = FileUtils.NextAvailableFilename(backupFilePath);

            _logger.Info($"Creating OPC config backup: {backupFilePath}");
            await SaveDocumentAsync(document, backupFilePath).ConfigureAwait(false);
        }


        private async Task SaveDocumentAsync(XDocument doc, string filePath)
        {
            _logger.Info($"Saving file: {filePath}");

            // Async must be true, otherwise the XmlWriter rejects WriteToAsync and FlushAsync; the
            // using declaration disposes the writer after the flush, which closes the file.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                Async = true,
                CloseOutput = true,
                Encoding = System.Text.Encoding.UTF8
            };
            using XmlWriter xmlWriter = XmlWriter.Create(filePath, settings);

            await doc.WriteToAsync(xmlWriter, default).ConfigureAwait(false);
            await xmlWriter.FlushAsync().ConfigureAwait(false);
        }

        /// <summary> Logic for parsing v1 </summary>
        private static class VersionOneParser
        {
            /// <summary>
            /// Requires the root to be named OpcServerConfiguration with no namespace, then
            /// collects the StaticNode elements in document order. An empty list is only logged and
            /// still yields settings with zero nodes, which ToStaticNodesConfigurationDto later
            /// turns into null.
            /// </summary>
            internal static ExtendedOpcServerSettings Parse(XDocument document)
            {
                var nodes = new List<StaticNodeConfiguration>();

                XElement? root = document.Root;
                if (root?.Name != "OpcServerConfiguration")
                {
                    throw new FileFormatException("Invalid root element: " + root?.Name);
                }

                // GetNodes is an iterator, so its FormatException for a missing
                // StaticNodesConfiguration surfaces here on the first iteration, not when GetNodes
                // is called.
                foreach (StaticNodeConfiguration node in GetNodes(root))
                {
                    nodes.Add(node);
                }

                if (nodes.Count == 0)
                {
                    Logger.Default().Warn("[OpcServerSettingsXmlDeserializer.Parse] Parsed node static configuration without any node.");
                }

                return new ExtendedOpcServerSettings(nodes);
            }

            /// <summary>
            /// Only direct children are read: StaticNodesConfiguration under the root and
            /// StaticNode under that; an empty StaticNodesConfiguration yields no nodes.
            /// </summary>
            private static IEnumerable<StaticNodeConfiguration> GetNodes(XElement root)
            {
                XElement? staticNodesElement = root.Element("StaticNodesConfiguration");
                if (staticNodesElement is null)
                {
                    throw new FormatException("No StaticNodesConfiguration element found!");
                }

                var staticNodeElements = staticNodesElement.Elements("StaticNode");
                foreach (XElement nodeElement in staticNodeElements)
                {
                    StaticNodeConfiguration node = GetNode(nodeElement);
                    yield return node;
                }
            }

            /// <summary>
            /// A value that TryGet cannot read, or a blank string, leaves that
            /// StaticNodeConfiguration property at its default. The empty Caption, AssignedId and
            /// Unit texts the serializer writes for null therefore come back unset.
            /// </summary>
            private static StaticNodeConfiguration GetNode(XElement nodeElement)
            {
                StaticNodeConfiguration result = new StaticNodeConfiguration();

                if (nodeElement.TryGetInt("Position", out int position))
                {
                    result.Position = position;
                }

                if (nodeElement.TryGetString("Caption", out string? caption) && !string.IsNullOrWhiteSpace(caption))
                {
                    result.Caption = caption;
                }

                // Only AssignedId is trimmed; ToStaticNodesConfigurationDto later passes it on as
                // the entry id and skips nodes where it is blank.
                if (nodeElement.TryGetString("AssignedId", out string? legacyId) && !string.IsNullOrWhiteSpace(legacyId))
                {
                    result.AssignedId = legacyId.Trim();
                }

                if (nodeElement.TryGetDouble("InstrumentRangeMin", out double instrumentRangeMin))
                {
                    result.InstrumentRangeMin = instrumentRangeMin;
                }

                if (nodeElement.TryGetDouble("InstrumentRangeMax", out double instrumentRangeMax))
                {
                    result.InstrumentRangeMax = instrumentRangeMax;
                }

                if (nodeElement.TryGetString("Unit", out string? unit) && !string.IsNullOrWhiteSpace(unit))
                {
                    result.Unit = unit;
                }

                return result;
            }
        }
    }
}
