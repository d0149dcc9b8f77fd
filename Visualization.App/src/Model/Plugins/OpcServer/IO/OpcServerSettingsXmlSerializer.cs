/*
 * Writes ExtendedOpcServerSettings as an XML document to a file path or to a caller's StreamWriter
 * and reports the outcome as an ExportResult. Both entry points check their arguments, then run on
 * the thread pool and turn any exception into ExportResult.FromException after logging it. The
 * path variant creates missing directories, deletes any existing file and opens a new one, then
 * joins the stream variant, which builds the document with GetDocumentForSerialization and writes
 * it through SaveToFileAsync. The layout produced, a root OpcServerConfiguration holding Version 1
 * and then StaticNodesConfiguration with one StaticNode per non-null entry, is the one read by
 * OpcServerSettingsXmlDeserializer's version 1 parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using Communication.Legacy.Util;

using Common;
using Logging;

using log4net;

using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Plugins.OpcServer.Config;

using Logger = Logging.Logger;


namespace Visualization.App.Model.Plugins.OpcServer.IO
{
    /// <summary> Saves OPC server config to XML. </summary>
    internal sealed class OpcServerSettingsXmlSerializer : IOpcServerSettingsSerializer
    {
        private readonly ILog _logger = Logger.Default();


        /// <summary>
        /// Null settings map to NothingToExport and a blank path to InvalidPath, both returned
        /// without throwing or starting a task.
        /// </summary>
        public async Task<ExportResult> SerializeAsync(ExtendedOpcServerSettings settings, string targetFilePath)
        {
            if (settings == null)
            {
                return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(settings)));
            }

            if (string.IsNullOrWhiteSpace(targetFilePath))
            {
                return ExportResult.FromError(ExportResultCode.InvalidPath, new ArgumentNullException(nameof(targetFilePath)));
            }

            return await Task.Run(async () =>
            {
                try
                {
                    await SerializeSettingsAsync(settings, targetFilePath).ConfigureAwait(false);
                    return ExportResult.FromSuccess();
                }
                catch (Exception e)
                {
                    _logger.Error($"[{nameof(OpcServerSettingsXmlSerializer)}.{nameof(SerializeAsync)}] Failed to serialize schema page.", e);
                    return ExportResult.FromException(e);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The caller's StreamWriter ends up closed, because SaveToFileAsync disposes an XmlWriter
        /// created with CloseOutput set.
        /// </summary>
        public async Task<ExportResult> SerializeAsync(ExtendedOpcServerSettings settings, StreamWriter stream)
        {
            if (settings == null)
            {
                return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(settings)));
            }

            if (stream == null)
            {
                return ExportResult.FromError(ExportResultCode.InvalidPath, new ArgumentNullException(nameof(stream)));
            }

            return await Task.Run(async () =>
            {
                try
                {
                    await SerializeSettingsAsync(settings, stream).ConfigureAwait(false);
                    return ExportResult.FromSuccess();
                }
                catch (Exception e)
                {
                    _logger.Error($"[{nameof(OpcServerSettingsXmlSerializer)}.{nameof(SerializeAsync)}] Failed to serialize schema page.", e);
                    return ExportResult.FromException(e);
                }
            }).ConfigureAwait(false);
        }

        private async Task SerializeSettingsAsync(ExtendedOpcServerSettings settings, string targetFilePath)
        {
            _logger.Info($"[{nameof(OpcServerSettingsXmlSerializer)}.{nameof(SerializeSettingsAsync)}] filePath={targetFilePath}");

            // Path.GetFullPath resolves a relative path against the current directory before its
            // directory part is taken.
            CreateMissingDirectories(Path.GetFullPath(targetFilePath));
            
            // File.OpenWrite keeps any existing bytes beyond what is written, so the old file is
            // removed first; a failed deletion only logs a warning and writing goes ahead.
            if (File.Exists(targetFilePath))
            {
                try
                {
                    File.Delete(targetFilePath);
                }
                catch (Exception e)
                {
                    _logger.Warn($"[{nameof(OpcServerSettingsXmlSerializer)}.{nameof(SerializeSettingsAsync)}] Failed to delete existing file: {e.Message}");
                }
            }

            FileStream fileStream = File.OpenWrite(targetFilePath);
            try
            {
                // The StreamWriter is not disposed here; SaveToFileAsync closes it through the
                // XmlWriter, and the finally block still releases the file stream if serialization
                // throws before that.
                var streamWriter = new StreamWriter(fileStream);
                await SerializeSettingsAsync(settings, streamWriter).ConfigureAwait(false);
            }
            finally
            {
                await fileStream.DisposeAsync().ConfigureAwait(false);
            }
        }
        
        private async Task SerializeSettingsAsync(ExtendedOpcServerSettings settings, StreamWriter stream)
        {
            _logger.Info($"[{nameof(OpcServerSettingsXmlSerializer)}.{nameof(SerializeSettingsAsync)}]");
            
            await SaveToFileAsync(GetDocumentForSerialization(settings), stream).ConfigureAwait(false);
        }

        /// <summary>
        /// The whole document is built in memory before anything is written, so an exception while
        /// converting nodes writes no XML to the stream.
        /// </summary>
        private static XDocument GetDocumentForSerialization(ExtendedOpcServerSettings settings)
        {
            XDocument document = GetDocument();
            XElement rootElement = GetRootWithVersionElement();
            XElement staticNodeConfigurationElement = ConvertStaticNodeConfigurations(settings.StaticNodeConfigurations, settings.ControllerType);

            document.AddFirst(rootElement);
            rootElement.Add(staticNodeConfigurationElement);

            return document;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static XDocument GetDocument() => new XDocument(new XDeclaration("1.0", "utf-8", null));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static XElement GetRootWithVersionElement()
        {
            XNamespace ns = XNamespace.None;
            var rootElement = new XElement(ns + "OpcServerConfiguration");
            // Version is written as the literal 1 in invariant culture, the only version the
            // deserializer parses without a warning.
            rootElement.AddFirst(new XElement(ns + "Version") { Value = 1.ToString(System.Globalization.CultureInfo.InvariantCulture) });

            return rootElement;
        }

        private static XElement ConvertStaticNodeConfigurations(IReadOnlyList<StaticNodeConfiguration> staticNodeConfiguration, BoilerControllerType? controllerType)
        {
            XNamespace ns = XNamespace.None;
            var staticNodesConfigurationElement = new XElement(ns + "StaticNodesConfiguration");

            // Null entries are skipped and the rest keep their list order; an empty list gives an
            // empty StaticNodesConfiguration element, which the reader accepts with a warning.
            foreach (StaticNodeConfiguration? s in staticNodeConfiguration)
            {
                if (s == null)
                {
                    continue;
                }

                staticNodesConfigurationElement.Add(ConvertStaticNodeConfiguration(s, controllerType));
            }

            return staticNodesConfigurationElement;
        }

        /// <summary>
        /// Every child element is written, null strings as empty text and numbers in invariant
        /// culture, so 0.5 is written "0.5" under any current culture. The reader treats empty
        /// Caption, AssignedId and Unit as absent.
        /// </summary>
        private static XElement ConvertStaticNodeConfiguration(StaticNodeConfiguration staticNode, BoilerControllerType? controllerType)
        {
            XNamespace ns = XNamespace.None;
            var staticNodeConfigurationElement = new XElement(ns + "StaticNode");

            staticNodeConfigurationElement.Add(new XElement(ns + "Position") { Value = staticNode.Position.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            staticNodeConfigurationElement.Add(new XElement(ns + "Caption") { Value = staticNode.Caption ?? string.Empty });

            // For LegacyK and LegacyB controllers, LegacyIdUtil may supply a readable note for the
            // id, added as an XML comment just before AssignedId; other or null controller types,
            // or an id it cannot explain, get no comment. The reader selects elements by name, so
            // the comment adds no node.
            if (controllerType.HasValue 
            && controllerType.Value is BoilerControllerType.LegacyK or BoilerControllerType.LegacyB
            && LegacyIdUtil.TryExplainLegacyValueId(staticNode.AssignedId, out string? comment))
            {
                staticNodeConfigurationElement.Add(new XComment(comment));
            }
            staticNodeConfigurationElement.Add(new XElement(ns + "AssignedId") { Value = staticNode.AssignedId ?? string.Empty});
            
            staticNodeConfigurationElement.Add(new XElement(ns + "InstrumentRangeMin") { Value = staticNode.InstrumentRangeMin.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            staticNodeConfigurationElement.Add(new XElement(ns + "InstrumentRangeMax") { Value = staticNode.InstrumentRangeMax.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            staticNodeConfigurationElement.Add(new XElement(ns + "Unit") { Value = staticNode.Unit ?? string.Empty });

            return staticNodeConfigurationElement;
        }

        /// <summary>
        /// Receives a full path. GetDirectoryName yields null for a root path and
        /// Directory.Exists(null) is false, hence the separate null check. If creation with
        /// permissions reports failure, the directory is created plainly after a warning, including
        /// any missing parent directories.
        /// </summary>
        private static void CreateMissingDirectories(string targetFilePath)
        {
            string? directoryPath = Path.GetDirectoryName(targetFilePath);
            if (Directory.Exists(directoryPath))
            {
                return;
            }

            if (directoryPath is not null)
            {
                bool permissionsWereSuccessfullyModified = false;
                if (!DirectoryUtil.TryCreateDirectoryWithPermissions(directoryPath, ref permissionsWereSuccessfullyModified))
                {
                    Logger.Default().Warn("Try to create missing directories without correcting permissions.");
                    Directory.CreateDirectory(directoryPath);
                }
            }
        }

        /// <summary>
        /// CloseOutput makes disposing the XmlWriter close the passed writer too. Because the
        /// target is a TextWriter, the bytes follow that writer's own encoding rather than the
        /// Encoding setting here; Async must be true for WriteToAsync and FlushAsync.
        /// </summary>
        private static async Task SaveToFileAsync(XDocument document, TextWriter streamWriter)
        {
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                Async = true,
                CloseOutput = true,
                Encoding = Encoding.UTF8
            };

            using XmlWriter xmlWriter = XmlWriter.Create(streamWriter, settings);
            await document.WriteToAsync(xmlWriter, default).ConfigureAwait(false);
            await xmlWriter.FlushAsync().ConfigureAwait(false);
        }
    }
}
