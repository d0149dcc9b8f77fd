/*
 * Writes one or more schema pages to an XML file. The public entry points check their arguments
 * and return error results instead of throwing. The multi-page path runs on a thread-pool task and
 * builds an XDocument with a declaration and a root that holds a version element, then a pages
 * element. The Convert helpers nest pages, items, format settings and backgrounds inside that
 * root, and SaveToFileAsync creates missing directories before writing. Any exception raised while
 * building or writing is logged and returned inside a failed ExportResult, so callers receive a
 * result object rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Common;
using Communication.Common.Caching;
using Communication.Legacy.Util;
using log4net;
using Logging;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.Model.SystemSchema.IO
{
    internal class SystemSchemaXmlSerializer : ISystemSchemaSerializer
    {
        /// <summary>
        /// Instance logger used for the start and failure messages. The static
        /// CreateMissingDirectories fetches its own logger instead.
        /// </summary>
        private readonly ILog _logger = Logger.Default();
        
        /// <summary>
        /// Single-page variant. It checks its own arguments, wraps the page in a one-element list
        /// and defers to SerializeSchemaPagesAsync, which checks the path again.
        /// </summary>
        public async Task<ExportResult> SerializeSchemaPageAsync(ISchemaPage page, string targetFilePath)
        {
            if (page == null)
            {
                // A null page becomes a NothingToExport result. The ArgumentNullException is
                // carried inside the result and is not thrown.
                return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(page))); 
            }
            
            // A null, empty or whitespace-only path is reported as InvalidPath before any work is
            // queued.
            if (string.IsNullOrWhiteSpace(targetFilePath))
            {
                return ExportResult.FromError(ExportResultCode.InvalidPath, new ArgumentNullException(nameof(targetFilePath)));
            }
            
            return await SerializeSchemaPagesAsync(new List<ISchemaPage> { page }, targetFilePath)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// An empty list is not rejected. It produces a file that holds the version and an empty
        /// Pages element. Null entries inside the list are skipped during conversion.
        /// </summary>
        public async Task<ExportResult> SerializeSchemaPagesAsync(IReadOnlyList<ISchemaPage> pages, string targetFilePath)
        {
            if (pages == null)
            {
                return ExportResult.FromError(ExportResultCode.NothingToExport, new ArgumentNullException(nameof(pages)));
            }
            
            if (string.IsNullOrWhiteSpace(targetFilePath))
            {
                return ExportResult.FromError(ExportResultCode.InvalidPath, new ArgumentNullException(nameof(targetFilePath)));
            }

            // Task.Run moves the XML building and the file I/O off the caller's thread. The result
            // of the awaited lambda becomes this method's result.
            return await Task.Run(async () =>
                {
                    _logger.Info($"[{nameof(SerializeSchemaPagesAsync)}] filePath={targetFilePath}");

                    // Every failure inside this block reaches the catch below. That includes I/O
                    // errors and the ArgumentOutOfRangeException thrown by the switch helpers for
                    // unknown enum values.
                    try
                    {
                        XDocument document = GetDocument();
                        XElement rootWithVersion = GetRootWithVersionElement();
                        XElement content = ConvertSchemaPages(pages);

                        // The XDeclaration is not a child node, so AddFirst simply makes the root
                        // the document's first node.
                        document.AddFirst(rootWithVersion);
                        rootWithVersion.Add(content); // Order of serialization is important, so version as to come first!

                        await SaveToFileAsync(document, targetFilePath)
                            .ConfigureAwait(false);

                        return ExportResult.FromSuccess();
                    }
                    catch (Exception exception)
                    {
                        _logger.Error($"[{nameof(SerializeSchemaPagesAsync)}] Failed to serialize schema page.", exception);
                        // The exception travels back to the caller inside the result. If saving
                        // failed midway, the target file may already exist and be incomplete.
                        return ExportResult.FromException(exception);
                    }
                })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Each call creates a fresh document declaring XML 1.0 and UTF-8, with standalone left
        /// unspecified (null).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static XDocument GetDocument()
        {
            return new XDocument(new XDeclaration("1.0", "utf-8", null));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static XElement GetRootWithVersionElement()
        {
            // Elements use no namespace, so every name is written without a prefix, for example
            // <Schema>.
            var root = new XElement(XNamespace.None + XmlTokens.RootSchema);
            // The version is always 3. Formatting with the invariant culture gives the text "3"
            // under any locale.
            root.AddFirst(new XElement(XNamespace.None + XmlTokens.Version){ Value = 3.ToString(CultureInfo.InvariantCulture)});

            return root;
        }

        /// <summary>
        /// Pages are written in list order. Null entries are skipped, so the number of SchemaPage
        /// elements can be lower than pages.Count.
        /// </summary>
        private static XElement ConvertSchemaPages(IReadOnlyList<ISchemaPage> pages)
        {
            XElement result = new XElement(XNamespace.None + XmlTokens.Pages);

            foreach (ISchemaPage page in pages)
            {
                if (page != null)
                {
                    result.Add(ConvertSchemaPage(page));
                }
            }

            return result;
        }

        /// <summary>
        /// Each page becomes Id, Name, Items and an optional Background, in that order. A null id
        /// or name is written as an empty element rather than left out.
        /// </summary>
        private static XElement ConvertSchemaPage(ISchemaPage page)
        {
            XElement result = new XElement(XNamespace.None + XmlTokens.SchemaPage);

            result.Add(new XElement(XNamespace.None + XmlTokens.PageIdElement) { Value = page.PageId ?? string.Empty });
            result.Add(new XElement(XNamespace.None + XmlTokens.PageNameElement) { Value = page.PageName ?? string.Empty });

            XElement items = new XElement(XNamespace.None + XmlTokens.Items);
            // Null items are skipped. The Items element is still added when it ends up empty.
            foreach (var item in page.ValueItems)
            {
                if (item != null)
                {
                    items.Add(ConvertSchemaItem(item));
                }
            }
            result.Add(items);

            // Background is optional. A page without one simply has no Background child.
            if (page.Background != null)
            {
                result.Add(ConvertBackground(page.Background));
            }

            return result;
        }

        /// <summary>
        /// An item's children appear in this order: the three captions, an optional comment,
        /// ValueId, optional Type, ConnectionId, Position, FontSize, RenderOnlyValue, optional
        /// Icon, optional PageLink, then FormatSettings.
        /// </summary>
        private static XElement ConvertSchemaItem(ISchemaValueItem item)
        {
            XElement result = new XElement(XNamespace.None + XmlTokens.SchemaItem);

            result.Add(new XElement(XNamespace.None + XmlTokens.Caption) { Value = item.Caption ?? string.Empty });
            result.Add(new XElement(XNamespace.None + XmlTokens.OriginalCaption) { Value = item.OriginalCaption ?? string.Empty });
            result.Add(new XElement(XNamespace.None + XmlTokens.OriginalFullQualifiedCaption) { Value = item.OriginalFullQualifiedCaption ?? string.Empty });

            // Only for the two S7 controller types, an explanation of the legacy value id is
            // inserted as an XML comment right before ValueId. When TryExplainLegacyValueId
            // returns false, nothing is added.
            if ((item.Identifier.ControllerType == BoilerControllerType.S7_200
                 || item.Identifier.ControllerType == BoilerControllerType.S7_300_400)
            &&  LegacyIdUtil.TryExplainLegacyValueId(item.ValueId, out string comment))
            {
                result.Add(new XComment(comment));
            }
            
            result.Add(new XElement(XNamespace.None + XmlTokens.ValueId){ Value = item.ValueId ?? string.Empty });

            // NotSet leaves out the Type element entirely. Boolean is written as "Bool" rather
            // than its enum name. Any value not listed throws and fails the whole export.
            if (item.ValueType != PageData.ValueType.NotSet)
            {
                result.Add(new XElement(XNamespace.None + XmlTokens.ValueTypeElement)
                {
                    Value = item.ValueType switch
                    {
                        PageData.ValueType.Integer => "Integer",
                        PageData.ValueType.Float => "Float",
                        PageData.ValueType.Boolean => "Bool",
                        PageData.ValueType.Digital => "Digital",
                        _ => throw new ArgumentOutOfRangeException()
                    }
                });
            }

            result.Add(ConvertConnectionIdentifier(item.Identifier));
            result.Add(ConvertPosition(item.PositionX, item.PositionY));
            result.Add(ConvertFontSize(item.FontSize));
            // bool.TrueString and bool.FalseString give "True" and "False" regardless of culture.
            result.Add(new XElement(XNamespace.None + XmlTokens.RenderOnlyValue) { Value = item.DoRenderValueOnly ? bool.TrueString : bool.FalseString });
            
            // Icon and PageLink are written only when non-blank, so whitespace-only values are
            // dropped on export.
            if (! string.IsNullOrWhiteSpace(item.IconResource))
            {
                result.Add(new XElement(XNamespace.None + XmlTokens.Icon) { Value = item.IconResource });
            }

            if (! string.IsNullOrWhiteSpace(item.PageLinkIdentifier))
            {
                result.Add(new XElement(XNamespace.None + XmlTokens.PageLink) { Value = item.PageLinkIdentifier });
            }

            // The FormatSettings element is always present and may be empty. Null entries are
            // skipped.
            XElement formatSettings = new XElement(XNamespace.None + XmlTokens.FormatSettings);
            foreach (var formatSetting in item.FormatSettings)
            {
                if (formatSetting != null)
                {
                    formatSettings.Add(ConvertSchemaFormatSettings(formatSetting));
                }
            }

            result.Add(formatSettings);

            return result;
        }

        /// <summary>
        /// The background's children are Type, Width, Height, Position and Image. Width and height
        /// use the invariant culture, so 1.5 is written as "1.5" even under a comma-decimal locale.
        /// </summary>
        private static XElement ConvertBackground(ISchemaBackground background)
        {
            XElement result = new XElement(XNamespace.None + XmlTokens.Background);

            result.Add(new XElement(XNamespace.None + XmlTokens.Type) { Value = GetImageTypeString(background.ImageType) });
            result.Add(new XElement(XNamespace.None + XmlTokens.Width) { Value = background.Width.ToString(CultureInfo.InvariantCulture) });
            result.Add(new XElement(XNamespace.None + XmlTokens.Height) { Value = background.Height.ToString(CultureInfo.InvariantCulture) });

            result.Add(ConvertPosition(background.PositionX, background.PositionY));

            // The raw image bytes are stored as Base64 text. Convert.ToBase64String throws on
            // null, and the outer catch turns that into a failed result.
            string image = Convert.ToBase64String(background.ImageData);
            result.Add(new XElement(XNamespace.None + XmlTokens.Image) { Value = image });

            return result;
        }
        
        /// <summary>
        /// Kind, Enabled, Color and Flashing are always written. Threshold is written only when the
        /// kind is not Default. For example, an AboveThreshold setting gets "Above" plus a
        /// Threshold element, while a Default setting gets no Threshold.
        /// </summary>
        private static XElement ConvertSchemaFormatSettings(SchemaItemFormatSettings formatSettings)
        {
            XElement result = new XElement(XNamespace.None + XmlTokens.FormatSetting);

            result.Add(new XElement(XNamespace.None + XmlTokens.FormatSettingsKind) { Value = GetFormatSettingsKindString(formatSettings.FormatSettingsKind) });
            result.Add(new XElement(XNamespace.None + XmlTokens.Enabled) { Value = formatSettings.IsEnabled ? bool.TrueString : bool.FalseString });
            result.Add(new XElement(XNamespace.None + XmlTokens.Color) { Value = formatSettings.ColorHex ?? string.Empty });
            result.Add(new XElement(XNamespace.None + XmlTokens.Flashing) { Value = formatSettings.IsFlashingEnabled ? bool.TrueString : bool.FalseString });

            if (formatSettings.FormatSettingsKind != FormatSettingsKind.Default)
            {
                result.Add(new XElement(XNamespace.None + XmlTokens.Threshold) { Value = formatSettings.Threshold.ToString(CultureInfo.InvariantCulture) });
            }

            return result;           
        }

        /// <summary>
        /// X and Y are written as attributes. XAttribute formats doubles with XmlConvert, so the
        /// output does not depend on culture: 10.5 and 20 become X="10.5" Y="20".
        /// </summary>
        private static XElement ConvertPosition(double x, double y)
        {
            XElement result = new XElement(XNamespace.None + XmlTokens.PositionElement);

            result.Add(new XAttribute(XNamespace.None + XmlTokens.XAttribute, x));
            result.Add(new XAttribute(XNamespace.None +  XmlTokens.YAttribute, y));

            return result;
        }

        private static XElement ConvertConnectionIdentifier(CacheKey id)
        {
            return new XElement(XNamespace.None + XmlTokens.ConnectionId){ Value = id.GetIdString() };
        }

        /// <summary>
        /// Each FontSize is written as its enum name. A value that is not listed throws and fails
        /// the whole export.
        /// </summary>
        private static XElement ConvertFontSize(FontSize fontSize)
        {
            XElement result = new XElement(XNamespace.None + XmlTokens.FontSize);

            result.Value = fontSize switch
            {
                FontSize.Default => "Default",
                FontSize.Small => "Small",
                FontSize.ExtraSmall => "ExtraSmall",
                FontSize.Large => "Large",
                FontSize.ExtraLarge => "ExtraLarge",
                _ => throw new ArgumentOutOfRangeException(nameof(fontSize), fontSize, $"Serialization of font size {fontSize} not implemented!")
            };

            return result;
        }

        /// <summary>
        /// The threshold kinds are shortened: BelowThreshold is written as "Below" and
        /// AboveThreshold as "Above".
        /// </summary>
        private static string GetFormatSettingsKindString(FormatSettingsKind kind)
        {
            return kind switch
            {
                FormatSettingsKind.Default => "Default",
                FormatSettingsKind.BelowThreshold => "Below",
                FormatSettingsKind.AboveThreshold => "Above",
                FormatSettingsKind.Equals => "Equals",
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, $"Serialization of settings kind {kind} is not implemented!")
            };
        }

        /// <summary>
        /// Image types are written as upper-case abbreviations. Bitmap becomes "BMP" rather than
        /// its enum name.
        /// </summary>
        private static string GetImageTypeString(ISchemaBackground.BackgroundImageType type)
        {
            return type switch
            {
                ISchemaBackground.BackgroundImageType.Svg => "SVG",
                ISchemaBackground.BackgroundImageType.Jpeg => "JPEG",
                ISchemaBackground.BackgroundImageType.Png => "PNG",
                ISchemaBackground.BackgroundImageType.Bitmap => "BMP",
                ISchemaBackground.BackgroundImageType.Gif => "GIF",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, $"Serialization of image kind {type} is not implemented!")
            };
        }

        /// <summary>
        /// Returns early when the directory already exists. Otherwise it tries the permission-aware
        /// helper first and falls back to a plain Directory.CreateDirectory when that helper
        /// reports failure.
        /// </summary>
        private static void CreateMissingDirectories(string targetFilePath)
        {
            string? directoryName = Path.GetDirectoryName(targetFilePath);

            if (Directory.Exists(directoryName))
            {
                return;
            }

            if (!DirectoryUtil.TryCreateDirectoryWithPermissions(directoryName, out bool permissionsFixed))
            {
                Logger.Default().Warn("Try to create missing directories without correcting permissions.");
                Directory.CreateDirectory(directoryName);
            }
        }

        private static async Task SaveToFileAsync(XDocument document, string targetFilePath)
        {
            // Relative paths are resolved against the process's current directory, both for
            // creating directories and for the file.
            string fullPath = Path.GetFullPath(targetFilePath);

            CreateMissingDirectories(fullPath);

            // Indented UTF-8 output. Async must be true because the writer is driven through
            // WriteToAsync and FlushAsync; XmlWriter's async methods fail without it.
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Indent = true,
                Async = true,
                CloseOutput = true,
                Encoding = Encoding.UTF8
            };

            using XmlWriter xmlWriter = XmlWriter.Create(fullPath, settings);

            await document.WriteToAsync(xmlWriter, CancellationToken.None)
                .ConfigureAwait(false);

            // Flushing before the using scope disposes the writer pushes the buffered output to
            // the file asynchronously.
            await xmlWriter.FlushAsync()
                .ConfigureAwait(false);
        }
        #region Token Declaration

        /// <summary>
        /// Element and attribute names of the file format. ValueTypeElement and Type both map to
        /// "Type", one under SchemaItem and the other under Background.
        /// </summary>
        private static class XmlTokens
        {
            public const string RootSchema = "Schema";
            public const string Version = "Version";
            public const string Pages = "Pages";
            public const string SchemaPage = "SchemaPage";
            public const string PageIdElement = "Id";
            public const string PageNameElement = "Name";
            public const string Items = "Items";
            public const string SchemaItem = "SchemaItem";
            public const string Caption = "Caption";
            public const string OriginalCaption = "OriginalCaption";
            public const string OriginalFullQualifiedCaption = "OriginalFullQualifiedCaption";
            public const string ValueId = "ValueId";
            public const string ValueTypeElement = "Type";
            public const string PositionElement = "Position";
            public const string FontSize = "FontSize";
            public const string Icon = "Icon";
            public const string RenderOnlyValue = "RenderOnlyValue";
            public const string PageLink = "PageLink";
            public const string XAttribute = "X";
            public const string YAttribute = "Y";
            public const string ConnectionId = "ConnectionId";
            public const string Background = "Background";
            public const string Width = "Width";
            public const string Height = "Height";
            public const string Type = "Type";
            public const string Image = "Image";
            public const string FormatSettings = "FormatSettings";
            public const string FormatSetting = "FormatSetting";
            public const string FormatSettingsKind = "FormatSettingsKind";
            public const string Enabled = "Enabled";
            public const string Color = "Color";
            public const string Flashing = "Flashing";
            public const string Threshold = "Threshold";
        }

        #endregion
    }
}
