using System;
using System.Collections.Generic;
using Communication.Common.Data.Text;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Trend.Db.Dao;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Statistics;

namespace Visualization.App.Model.TrendSystem.IO.Import
{
    /// <summary>
    /// An import result which contains trend data.
    /// </summary>
    internal class TrendImportResult : ImportResult
    {
        public IReadOnlyTrendDao TrendDao { get; }
        public IReadOnlyList<ITrendLine> TrendLines { get; }
        public TrendTabConfiguration TrendConfiguration { get; }
        public TrendValueStatistics Statistics { get; }

        /// <summary>
        /// Constructs a new TrendImportResult with a trend dao.
        /// </summary>
        /// <exception cref="ArgumentNullException">The provided trend dao is null.</exception>
        /// <exception cref="ArgumentNullException">The provided trend lines are null.</exception>
        /// <exception cref="ArgumentNullException">The provided ui structure is null.</exception>
        protected TrendImportResult(ImportResultCode resultCode, ImportedDataSourceInfo dataSourceInfo, Exception exception, IReadOnlyTrendDao trendDao, UiStructure uiStructure, IReadOnlyList<ITrendLine> trendLines, TrendValueStatistics statistics, TrendTabConfiguration trendConfiguration)
            : base(resultCode, dataSourceInfo, exception)
        {
            // Trend data, UI structure, lines and statistics are all mandatory for a result built
            // with data; only the configuration may be null.
            TrendDao = trendDao ?? throw new ArgumentNullException(nameof(trendDao));
            UiStructure = uiStructure ?? throw new ArgumentNullException(nameof(uiStructure));
            TrendLines = trendLines ?? throw new ArgumentNullException(nameof(trendLines));
            this.Statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
            // No null check here: an import may find no trend configuration, and consumers must
            // tolerate a null value.
            TrendConfiguration = trendConfiguration;
        }

        /// <summary>
        /// Constructs a new TrendImportResult without a trend dao.
        /// </summary>
        protected TrendImportResult(ImportResultCode resultCode, ImportedDataSourceInfo dataSourceInfo, Exception exception)
            : base(resultCode, dataSourceInfo, exception) { }

        /// <summary>
        /// Creates a trend import result from an error.
        /// </summary>
        /// <param name="errorResult">The error import result to create this import result from.</param>
        public TrendImportResult(ImportResult errorResult)
            : base(errorResult.ResultCode, errorResult.DataSourceInfo, errorResult.Exception) { }

        /// <inheritdoc />
        /// <exception cref="ArgumentException">The provided result code is <see cref="ImportResultCode.Success"/>.</exception>
        public static new TrendImportResult FromError(ImportResultCode errorCode, Exception exception = null)
        {
            // Success is reserved for FromSuccess, which guarantees a data source info and trend
            // data; an error result must never claim success.
            if (errorCode == ImportResultCode.Success)
                throw new ArgumentException("Creating an error import result with result code success is invalid!", nameof(errorCode));

            // Error results carry no data source info, so TrendDao, TrendLines, UiStructure and
            // Statistics stay unset and callers must check the result code first.
            return new TrendImportResult(errorCode, null, exception);
        }

        /// <inheritdoc />
        public static new TrendImportResult FromException(Exception exception)
        {
            // ImportResult.FromException is used only to classify the exception into a result
            // code; its data source info is dropped and null is passed instead.
            return new TrendImportResult(ImportResult.FromException(exception).ResultCode, null, exception);
        }

        /// <summary>
        /// Creates a success import result.
        /// </summary>
        /// <param name="dataSourceInfo">The data source info.</param>
        /// <param name="dao">the dao</param>
        /// <param name="uiStructure">The ui structure.</param>
        /// <param name="trendLines">The trend lines.</param>
        /// <param name="statistics">The trend value statistics.</param>
        /// <param name="trendConfiguration">The trend configuration discovered during import.</param>
        /// <param name="includedLanguageFile">The language file that is included in the imported archive.</param>
        public static TrendImportResult FromSuccess(ImportedDataSourceInfo dataSourceInfo, IReadOnlyTrendDao dao, UiStructure uiStructure, IReadOnlyList<ITrendLine> trendLines, TrendValueStatistics statistics, TrendTabConfiguration trendConfiguration, IReadOnlyDictionary<TextId, string> includedLanguageFile = null)
        {
            // A success result is the only kind that must carry a data source info; the error
            // factories always pass null here.
            if (dataSourceInfo == null)
                throw new ArgumentNullException(nameof(dataSourceInfo), "Cannot create a success import result without a provided data source info!");

            // The language file is set after construction because the base type exposes it as an
            // init-style property and it may be null when the archive has none.
            return new TrendImportResult(ImportResultCode.Success, dataSourceInfo, null, dao, uiStructure, trendLines, statistics, trendConfiguration)
            { IncludedLanguageFile = includedLanguageFile };
        }
    }
}
