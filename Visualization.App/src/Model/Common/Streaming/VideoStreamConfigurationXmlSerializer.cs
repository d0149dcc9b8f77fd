/*
 * Writes and reads a versioned XML list of video stream entries, each with a name, an absolute
 * source URI and an optional zoom flag. To write, the file overload checks its arguments, creates
 * a missing directory and opens the file with FileMode.Create. It then hands off to the stream
 * overload, which builds the whole XDocument in memory and writes it indented as UTF-8 without
 * closing the stream. To read, the file overload opens the file and delegates to the stream
 * overload. That overload requires the root element and a Version attribute, then sends version 1
 * to a per-entry parser that skips and logs invalid entries. The Try wrappers catch every
 * exception, log it and return false, setting the out list to null on reads.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using Logging;

namespace Visualization.App.Model.Common.Streaming
{
    /// <summary>
    /// Xml stream and file serializer implementation for
    /// <see cref="VideoStreamConfiguration"/> instances,
    /// to be used with video stream config files.
    /// </summary>
    /// <remarks>
    /// Example:
    /// <![CDATA[
    /// <VideoStreamConfigurations Version="1">
    ///     <VideoStream>
    ///         <Name>Entry name 1</Name>
    ///         <Source>http://camera1.example/my_stream</Source>
    ///         <ZoomToFit>false</ZoomToFit>
    ///     </VideoStream>
    ///     <VideoStream>
    ///         <Name>Entry name 2</Name>
    ///         <Source>http://camera2.example/my_stream</Source>
    ///         <ZoomToFit>true</ZoomToFit>
    ///     </VideoStream>
    /// </VideoStreamConfigurations>
    /// ]]>
    /// </remarks>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Advanced quality runtime", "AdvRunQual013:CA1305:Specify IFormatProvider",
        Justification = "... is not really needed for an insignificant menu item...")]
    internal class VideoStreamConfigurationXmlSerializer
    {
        #region Xml constants

        /// <summary>
        /// This is the only version written, and Deserialize accepts only 1. Raising it requires a
        /// matching branch in Deserialize, or files written by this class become unreadable to it.
        /// </summary>
        private const int CURRENT_VERSION = 1;

        private const string ELEMENT_NAME_ROOT = "VideoStreamConfigurations";

        private const string ATTR_NAME_VERSION = "Version";
        private const string ELEMENT_NAME_STREAM = "VideoStream";
        private const string ELEMENT_NAME_STREAM_NAME = "Name";
        private const string ELEMENT_NAME_STREAM_SOURCE = "Source";
        private const string ELEMENT_NAME_STREAM_ZOOM_TO_FIT = "ZoomToFit";

        #endregion Xml constants

        /// <summary>
        /// Falls back to Logger.Default() when the constructor receives null, so logging calls
        /// never meet a null logger.
        /// </summary>
        private readonly ILog _logger;

        public VideoStreamConfigurationXmlSerializer(ILog logger)
        {
            _logger = logger ?? Logger.Default();
        }


        #region Serializing

        public void Serialize(string filePath, IEnumerable<VideoStreamConfiguration> configurations)
        {
            // Whitespace-only paths are rejected too, not just null or empty ones.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Provided path was null or empty!", nameof(filePath));
            }
            if (configurations == null)
            {
                throw new ArgumentNullException(nameof(configurations));
            }

            // NOTE: Assumes file naming is already done!

            string filePathDir = Path.GetDirectoryName(filePath);

            // Create the file path directory, if it doesn't exist yet
            if (!Directory.Exists(filePathDir))
            {
                bool directoryCreated = false;
                // The created flag is not checked. If the directory still does not exist, opening
                // the FileStream below throws DirectoryNotFoundException.
                DirectoryUtil.TryCreateDirectoryWithPermissions(filePathDir, ref directoryCreated);
            }

            // FileMode.Create truncates an existing file before anything is written.
            // FileShare.ReadWrite lets other readers and writers keep the file open at the same
            // time.
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                // The stream overload leaves the stream open (CloseOutput = false), so this using
                // block is what closes the file.
                Serialize(fs, configurations);
            }
        }

        /// <summary>
        /// Argument and I/O exceptions from the file overload are caught here, logged, and reported
        /// as false.
        /// </summary>
        public bool TrySerialize(string filePath, IEnumerable<VideoStreamConfiguration> configurations)
        {
            try
            {
                Serialize(filePath, configurations);
                return true;
            }
            catch (Exception exc)
            {
                _logger.Error($"[{nameof(VideoStreamConfigurationXmlSerializer)}.{nameof(TrySerialize)}] An exception occurred: {exc.Message}", exc);
                return false;
            }
        }

        public void Serialize(
            Stream targetStream,
            IEnumerable<VideoStreamConfiguration> configurations)
        {
            if (targetStream == null)
            {
                throw new ArgumentNullException(nameof(targetStream));
            }
            // The writability check runs before any XML is built, so a read-only stream fails fast
            // with InvalidOperationException.
            if (!targetStream.CanWrite)
            {
                throw new InvalidOperationException("Stream cannot write!");
            }
            if (configurations == null)
            {
                throw new ArgumentNullException(nameof(configurations));
            }

            var xmlDoc = new XDocument(
                new XDeclaration("1.0", "utf-8", null));

            // Root element
            XElement rootElem = CreateRootElementWithVersionAttribute();
            // The document is empty at this point, so AddFirst makes rootElem the single root
            // element.
            xmlDoc.AddFirst(rootElem);

            // Add all the video stream configs
            foreach (var config in configurations)
            {
                // The whole tree is built before writing. If an entry throws (a null entry or a
                // null StreamUrl dereferences), nothing reaches the stream, though the file
                // overload has already created or truncated the file.
                XElement videoStreamElem = CreateStreamConfigurationElement(config);
                rootElem.Add(videoStreamElem);
            }

            // Write xml nodes to file
            WriteDocumentToStream(xmlDoc, targetStream);
        }

        public bool TrySerialize(Stream targetStream, IEnumerable<VideoStreamConfiguration> configurations)
        {
            try
            {
                Serialize(targetStream, configurations);
                return true;
            }
            catch (Exception exc)
            {
                _logger.Error($"[{nameof(VideoStreamConfigurationXmlSerializer)}.{nameof(TrySerialize)}] An exception occurred: {exc.Message}", exc);
                return false;
            }
        }

        private static XElement CreateRootElementWithVersionAttribute()
        {
            // XNamespace.None gives an unqualified name, which matches the plain-name lookups
            // Deserialize performs.
            var rootElem = new XElement(XNamespace.None + ELEMENT_NAME_ROOT);

            // Add version attr
            rootElem.SetAttributeValue(XNamespace.None + ATTR_NAME_VERSION, CURRENT_VERSION);

            return rootElem;
        }

        private static XElement CreateStreamConfigurationElement(VideoStreamConfiguration videoConfig)
        {
            var videoStreamConfigElem = new XElement(XNamespace.None + ELEMENT_NAME_STREAM);
            videoStreamConfigElem.Add(new XElement(XNamespace.None + ELEMENT_NAME_STREAM_NAME, videoConfig.Name));
            // OriginalString writes the URI text exactly as it was given, rather than its
            // normalized form.
            videoStreamConfigElem.Add(new XElement(XNamespace.None + ELEMENT_NAME_STREAM_SOURCE, videoConfig.StreamUrl.OriginalString));
            // ZoomToFit is written only when it is true. The reader treats a missing element as
            // false, so an entry with the flag off round-trips with no ZoomToFit element at all.
            if (videoConfig.IsZoomToFitEnabled)
            {
                // LINQ to XML formats the bool as lowercase "true", which bool.TryParse accepts on
                // read.
                videoStreamConfigElem.Add(new XElement(XNamespace.None + ELEMENT_NAME_STREAM_ZOOM_TO_FIT, videoConfig.IsZoomToFitEnabled));
            }

            return videoStreamConfigElem;
        }

        private static void WriteDocumentToStream(XDocument xmlDoc, Stream targetStream)
        {
            // CloseOutput = false keeps the caller's stream open after the writer is disposed.
            // Indent makes the output match the multi-line layout in the class remarks.
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                Async = false,
                CloseOutput = false,
                Encoding = Encoding.UTF8,
            };

            // XmlTextWriter.Create is the static XmlWriter.Create factory, so the settings above
            // apply to it.
            using (XmlWriter writer = XmlTextWriter.Create(targetStream, settings))
            {
                xmlDoc.WriteTo(writer);
                // Flushing pushes buffered XML into the stream before disposal, so the stream
                // holds the complete document when this method returns.
                writer.Flush();
            }
        }

        #endregion Serializing

        // NOTE: Deserializing kept similar to the one in the app
        // such that both can be used

        #region Deserializing

        public List<VideoStreamConfiguration> Deserialize(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                // The path itself becomes the exception message, so a null or blank path produces
                // a nearly empty message.
                throw new ArgumentException(filePath);
            }
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("File does not exist!", filePath);
            }

            // FileShare.ReadWrite allows reading a file that another handle still has open for
            // writing.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return Deserialize(fileStream);
            }
        }

        public bool TryDeserialize(string filePath, out List<VideoStreamConfiguration> videoStreamConfigurations)
        {
            try
            {
                videoStreamConfigurations = Deserialize(filePath);
                return true;
            }
            catch (Exception exc)
            {
                _logger.Error($"[{nameof(VideoStreamConfigurationXmlSerializer)}.{nameof(TryDeserialize)}] An exception occurred: {exc.Message}", exc);
                videoStreamConfigurations = null;
                return false;
            }
        }

        public List<VideoStreamConfiguration> Deserialize(Stream sourceStream)
        {
            if (sourceStream == null)
            {
                throw new ArgumentNullException(nameof(sourceStream));
            }
            if (!sourceStream.CanRead)
            {
                throw new InvalidOperationException("The provided stream cannot read!");
            }

            // Malformed XML throws XmlException here, and the Try wrappers turn that into false.
            var doc = XDocument.Load(sourceStream);

            // The lookup matches only an unqualified VideoStreamConfigurations root. The same
            // element inside an XML namespace is treated as missing.
            XElement root = doc.Element(ELEMENT_NAME_ROOT);
            if (root == null)
            {
                throw new FileFormatException("No 'VideoStreamConfigurations' element found");
            }

            // Read protocol schema version
            XAttribute versionAttr = root.Attribute(ATTR_NAME_VERSION);
            if (versionAttr == null)
            {
                throw new FileFormatException("No 'Version' attribute found");
            }

            // Non-integer text throws FormatException. For example, "1.0" fails, while " 1 "
            // parses to 1 because NumberStyles.Integer allows surrounding whitespace.
            int version = int.Parse(versionAttr.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            // Any other number, such as 0 or 2, throws NotSupportedException, and nothing is
            // parsed.
            if (version == 1)
            {
                return DeserializeVersionOne(root);
            }
            else
            {
                throw new NotSupportedException($"Version {version} not supported!");
            }
        }

        public bool TryDeserialize(Stream sourceStream, out List<VideoStreamConfiguration> videoStreamConfigurations)
        {
            try
            {
                videoStreamConfigurations = Deserialize(sourceStream);
                return true;
            }
            catch (Exception exc)
            {
                _logger.Error($"[{nameof(VideoStreamConfigurationXmlSerializer)}.{nameof(TryDeserialize)}] An exception occurred: {exc.Message}", exc);
                videoStreamConfigurations = null;
                return false;
            }
        }

        private List<VideoStreamConfiguration> DeserializeVersionOne(XElement rootElement)
        {
            // Only direct VideoStream children are read. Other or nested elements are ignored.
            var videoStreamConfigElements = rootElement.Elements(ELEMENT_NAME_STREAM);

            var entries = new List<VideoStreamConfiguration>();
            foreach (var videoStreamElement in videoStreamConfigElements)
            {
                // A bad entry is skipped rather than failing the file. For example, three
                // VideoStream elements with one lacking Source yield a list of two.
                if (TryDeserializeVersionOneStreamConfigEntry(videoStreamElement, out VideoStreamConfiguration entry))
                {
                    entries.Add(entry);
                }
                else
                {
                    _logger.Warn("[VideoStreamConfigurationXmlSerializer.DeserializeVersionOne] Failed to parse entry.");
                }
            }

            // Log if still no config entries
            if (entries.Count == 0)
            {
                // An empty result is only logged as a warning, and the empty list is still
                // returned as a success.
                _logger.Warn("[VideoStreamConfigurationXmlSerializer.DeserializeVersionOne] No video stream config entries parsed.");
            }

            return entries;
        }

        private bool TryDeserializeVersionOneStreamConfigEntry(
            XElement videoStreamElement,
            out VideoStreamConfiguration entry)
        {
            XElement nameElement = videoStreamElement.Element(ELEMENT_NAME_STREAM_NAME);
            if (nameElement == null)
            {
                _logger.Error($"[{nameof(VideoStreamConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOneStreamConfigEntry)}] No element 'Name' found.");
                entry = null;
                return false;
            }

            // Value concatenates all text inside the element, so an empty Name element yields ""
            // and the entry is still accepted.
            string streamConfigName = nameElement.Value;

            XElement sourceUrlElement = videoStreamElement.Element(ELEMENT_NAME_STREAM_SOURCE);
            if (sourceUrlElement == null)
            {
                _logger.Error($"[{nameof(VideoStreamConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOneStreamConfigEntry)}] No element 'Source' found.");
                entry = null;
                return false;
            }

            // A relative or malformed Source skips only this entry.
            if (!Uri.TryCreate(sourceUrlElement.Value, UriKind.Absolute, out Uri streamUri))
            {
                _logger.Error($"[{nameof(VideoStreamConfigurationXmlSerializer)}.{nameof(TryDeserializeVersionOneStreamConfigEntry)}] Element 'Source' is not a valid absolute URI.");
                entry = null;
                return false;
            }


            bool isZoomToFitEnabled = false;
            XElement zoomToFitElement = videoStreamElement.Element(ELEMENT_NAME_STREAM_ZOOM_TO_FIT);
            // A missing ZoomToFit element leaves the flag false. Text bool.TryParse rejects, such
            // as "1" or "yes", also ends as false, while "TRUE" parses as true.
            if (zoomToFitElement != null && !bool.TryParse(zoomToFitElement.Value, out isZoomToFitEnabled))
            {
                isZoomToFitEnabled = false;
            }

            // The entry is created only after Name and an absolute Source have both been validated
            // above.
            entry = new VideoStreamConfiguration
            {
                Name = streamConfigName,
                StreamUrl = streamUri,
                IsZoomToFitEnabled = isZoomToFitEnabled,
            };

            return true;
        }
        #endregion Deserializing
    }
}
