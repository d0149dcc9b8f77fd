/*
 * Turns value descriptors into trend lines for one source, returning null for descriptors whose
 * value category or descriptor type is filtered out or whose ID is blank. A builder is set up
 * either with a live language manager and cache key, or with an imported text map. The imported
 * map is wrapped so it can stand in for a language manager, and its cache key is built from the
 * source ID. String selection descriptors become string-list trend lines that also receive that
 * manager; every other descriptor becomes a plain trend line. Static helpers map a descriptor to a
 * trend line type and pull the option text IDs out of a string selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENROVEX.MVVM.ComponentModel;
using Communication.Common.Caching;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using GalaSoft.MvvmLight.Ioc;
using OxyPlot;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;

namespace Visualization.App.Model.TrendSystem
{
    internal class TrendlineBuilder
    {
        /// <summary>
        /// Descriptor types that never yield a trend line, whether the data is live or imported.
        /// </summary>
        private static readonly IReadOnlyList<DescriptorType> FILTER_VALUE_TYPES = new List<DescriptorType>()
        {
            DescriptorType.Alert,
            DescriptorType.Char,
            DescriptorType.None,
            DescriptorType.Other
        };

        private static readonly IReadOnlyList<ValueCategory> FILTER_CATEGORIES_IMPORT_TREND = new List<ValueCategory>()
        {
            ValueCategory.Unknown,
            ValueCategory.InputMonitoring,
            ValueCategory.OutputMonitoring
        };

        /// <summary>
        /// The live filter is the import filter plus Internal, so Internal values are kept only for
        /// imports: an Internal descriptor with isForImport true passes the category check, while
        /// with false it returns null.
        /// </summary>
        private static readonly IReadOnlyList<ValueCategory> FILTER_CATEGORIES_LIVE_TREND = new List<ValueCategory>(FILTER_CATEGORIES_IMPORT_TREND)
        {
            ValueCategory.Internal
        };

        /// <summary>
        /// DO NOT DISPOSE THIS! It can be used by numerous view models at the same time!
        /// ---
        /// Helper class to pass language file resolving from the ILanguageManager as ValueDescriptor does not have a Dependency Injection.
        /// </summary>
        private class LanguageFileWrapper : ImportedLanguageFileResolver, ILanguageManager
        {
            /// <summary>
            /// Texts are resolved from the given map through the base class. All the other
            /// interface members below look up the ILanguageManager registered in SimpleIoc on
            /// every call and forward to it.
            /// </summary>
            public LanguageFileWrapper(IReadOnlyDictionary<Communication.Common.Data.Text.TextId, string> textsMap) : base(textsMap) { }

            // just forward to real implementation and don't implement the interface directly - otherwise this class would load language files unnecessarily
            public bool ShouldLoadLanguageFile(CacheKey forCacheKey, Communication.Common.Data.Language language) => SimpleIoc.Default.GetInstance<ILanguageManager>().ShouldLoadLanguageFile(forCacheKey, language);

            public bool OnLanguageFileReceived(CacheKey cacheKey, Communication.Common.Data.Language language, IReadOnlyDictionary<Communication.Common.Data.Text.TextId, string> languageFile) => SimpleIoc.Default.GetInstance<ILanguageManager>().OnLanguageFileReceived(cacheKey, language, languageFile);

            public string GetString(string resourceKey) => SimpleIoc.Default.GetInstance<ILanguageManager>().GetString(resourceKey);

            /// <summary>
            /// Subscriptions are attached to the registered manager's event, not stored on this
            /// wrapper, so removing must go through the same forwarding to detach.
            /// </summary>
            public event EventHandler LanguageChanged
            {
                add => SimpleIoc.Default.GetInstance<ILanguageManager>().LanguageChanged += value;
                remove => SimpleIoc.Default.GetInstance<ILanguageManager>().LanguageChanged -= value;
            }

            public System.Globalization.RegionInfo GetRegionInfo() => SimpleIoc.Default.GetInstance<ILanguageManager>().GetRegionInfo();

            public System.Globalization.CultureInfo GetCulture() => SimpleIoc.Default.GetInstance<ILanguageManager>().GetCulture();

            public void SetCulture(System.Globalization.CultureInfo cultureInfo) => SimpleIoc.Default.GetInstance<ILanguageManager>().SetCulture(cultureInfo);
        }

        private readonly string _sourceId;
        private readonly ILanguageManager _languageManager;
        private readonly CacheKey _languageManagerCacheKey;

        /// <summary>
        /// Live-data setup: the given manager and cache key are used as they are for every trend
        /// line this builder creates.
        /// </summary>
        public TrendlineBuilder(string sourceId, ILanguageManager languageManager, CacheKey languageManagerCacheKey)
        {
            _sourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
            _languageManager = languageManager ?? throw new ArgumentNullException(nameof(languageManager));
            _languageManagerCacheKey = languageManagerCacheKey;
        }

        /// <summary>
        /// Import setup: the text map becomes the language source, and the cache key is derived
        /// from the source ID.
        /// </summary>
        public TrendlineBuilder(string sourceId, IReadOnlyDictionary<Communication.Common.Data.Text.TextId, string> importLanguageFile)
        {
            _sourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));

            if (importLanguageFile is null)
            {
                throw new ArgumentNullException(nameof(importLanguageFile));
            }

            _languageManager = new LanguageFileWrapper(importLanguageFile);
            _languageManagerCacheKey = new CacheKey(sourceId);
        }

        /// <summary>
        /// Checks run in order: null descriptor, value category (the list depends on isForImport),
        /// descriptor type, then blank ID. Each failed check returns null, so callers must skip
        /// null results. The colorIndex is copied onto the created line unchanged.
        /// </summary>
        public ITrendLine? ConvertDescriptorToTrendline(IValueDescriptor? descriptor, int colorIndex, bool isForImport = false)
        {
            if (descriptor == null)
            {
                return null;
            }

            if (isForImport)
            {
                if (FILTER_CATEGORIES_IMPORT_TREND.Contains(descriptor.ValueCategory))
                {
                    return null;
                }
            }
            else
            {
                if (FILTER_CATEGORIES_LIVE_TREND.Contains(descriptor.ValueCategory))
                {
                    return null;
                }
            }

            if (FILTER_VALUE_TYPES.Contains(descriptor.DescriptorType))
            {
                return null;
            }

            // A blank ID is the only rejection that is logged; the filtered categories and types
            // are dropped silently.
            if (string.IsNullOrWhiteSpace(descriptor.Id))
            {
                Logging.Logger.Default().Error($"[{nameof(TrendlineBuilder)}.{nameof(ConvertDescriptorToTrendline)}] Value ID was null or empty.");
                return null;
            }

            var sourceId = _sourceId;
            ITrendLine trendLine;

            // The match is on the runtime type. Only string selections get the language manager,
            // which they need for their option texts; other descriptors only get the cache key.
            switch (descriptor)
            {
                case StringSelectionValueDescriptor stringSelectionValueDescriptor:
                    {
                        trendLine = new StringListTrendLine(sourceId, stringSelectionValueDescriptor, _languageManagerCacheKey,
                                                            _languageManager)
                        {
                            ColorIndex = colorIndex
                        };
                        break;
                    }
                default:
                    {
                        trendLine = new TrendLine(sourceId, descriptor, _languageManagerCacheKey)
                        {
                            ColorIndex = colorIndex
                        };
                        break;
                    }
            }

            return trendLine;
        }

        /// <summary>
        /// The first matching arm wins, and any descriptor not of a listed type, including unknown
        /// ones, falls back to Numeric.
        /// </summary>
        public static ITrendLine.Type GetValueTypeFromValueDescriptor(IValueDescriptor descriptor)
        {
            return descriptor switch
            {
                StringSelectionValueDescriptor _ => ITrendLine.Type.StringList,
                DigitalValueDescriptor _ => ITrendLine.Type.Digital,
                BooleanValueDescriptor _ => ITrendLine.Type.Boolean,
                IntStringPairValueDescriptor _ => ITrendLine.Type.IntStringPair,
                _ => ITrendLine.Type.Numeric,
            };
        }

        /// <summary>
        /// Keeps each option's integer key and maps it to the option's text ID rather than to
        /// resolved text. ToDictionary throws if two options share a key.
        /// </summary>
        public static IReadOnlyDictionary<int, Communication.Common.Data.Text.ITextId> GetStringListOptions(StringSelectionValueDescriptor valueDescriptor)
        {
            return valueDescriptor.PossibleValues.ToDictionary(x => x.Key, x => x.Value.TextId);
        }
    }
}
