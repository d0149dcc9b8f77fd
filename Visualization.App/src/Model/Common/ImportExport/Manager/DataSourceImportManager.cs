/*
 * Imports a file or directory into the application by first classifying the path (directory
 * contents or file extension) into a data-source category, then checking the license feature for
 * that category, then handing the work to the trend, system configuration or error-log model
 * resolved from SimpleIoc. A successful result is turned into live data sources by those models,
 * merged into one imported data source and kept in a concurrent map keyed by source ID. Any
 * language file or UI structure carried in the results is forwarded to the language and components
 * models. Closing runs the other way: already created models drop the source first, then the map
 * entry and the temporary cache directory are removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Util;
using Communication;
using Communication.Common.Caching;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.REST.ModelApi.Protocol;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.Model.Diagnosis.Errors.IO;
using Visualization.App.Model.Diagnosis.Errors.Source;
using Visualization.App.Model.SystemConfiguration;
using Visualization.App.Model.SystemConfiguration.IO;
using Visualization.App.Model.SystemConfiguration.Source;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.IO.Import;
using Visualization.App.Model.TrendSystem.Source;
using Logger = Logging.Logger;

namespace Visualization.App.Model.Common.ImportExport.Manager {
	/// <summary>
	/// Class to manage importing files from any of the exported formats.
	/// </summary>
	class DataSourceImportManager : IDataSourceImportManager {

		#region Public API

		/// <summary>
		/// Reports every failure as an ImportResult instead of throwing; the steps run in a fixed
		/// order of classify, license check, import, null check and initialize, and each step
		/// returns early on error.
		/// </summary>
		public async Task<ImportResult> ImportPathAsync(string path, bool isDirectory,
			Action<ImportedDataSourceInfo> onPreInitializeDataSource,
			EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken) {

			ImportedDataSourceInfo.Category fileType;
			try {
				fileType = GetDataSourceCategoryFromFilePath(path, isDirectory);
			} catch (ArgumentNullException e) {
				return ImportResult.FromError(ImportResultCode.InvalidPath, e);
			} catch (ArgumentException e) {
				return ImportResult.FromError(ImportResultCode.InvalidPath, e);
			} catch (NotSupportedException e) {
				return ImportResult.FromError(ImportResultCode.UnknownFileType, e);
			}

			if (!HasSufficientLicenseForImport(fileType)) {
				_logger.Warn($"Tried to import a file (category={fileType}), but the user license(s) were not sufficient.");
				return ImportResult.FromError(ImportResultCode.InsufficientLicense);
			}

			ImportResult importResult;
			try {
				// The .IBN, .CFG and .IBNZ categories all go through the configuration importer,
				// which yields a MultiImportResults that may hold trend, configuration and
				// error-log sub-results at once.
				switch (fileType) {
					case ImportedDataSourceInfo.Category.TrendRecording:
						importResult = await ImportTrendRecordingAsync(path, isDirectory, progressEventHandler, cancellationToken);
						break;
					case ImportedDataSourceInfo.Category.ConfigurationIbn:
						importResult = await ImportConfigurationFileAsync(path, progressEventHandler, cancellationToken);
						break;
					case ImportedDataSourceInfo.Category.ConfigurationCfg:
						importResult = await ImportConfigurationFileAsync(path, progressEventHandler, cancellationToken);
						break;
					case ImportedDataSourceInfo.Category.ErrorLog:
						importResult = await ImportErrorLogFileAsync(path, progressEventHandler, cancellationToken);
						break;
					case ImportedDataSourceInfo.Category.MultiDataSourceArchive:
						importResult = await ImportConfigurationFileAsync(path, progressEventHandler, cancellationToken);
						break;
					default:
						// The classifier only returns the five categories handled above, so this
						// is reached only for other categories; the catch below turns it into a
						// result like any other importer exception.
						throw new NotSupportedException("Importer for this file type is not integrated yet.");
				}
			} catch (Exception e) {
				// Catch all exceptions and return the error directly
				return ImportResult.FromException(e);
			}

			if (importResult == null) {
				_logger.Error("Import result was unexpected null.");
				return ImportResult.FromError(ImportResultCode.UnknownError);
			}

			// A failed import is returned unchanged, so no data source is created or registered
			// for it.
			if (!importResult.WasSuccessful) {
				return importResult;
			}

			try {
				// Initialize the imported data source
				onPreInitializeDataSource?.Invoke(importResult.DataSourceInfo);
				// The callback sees the DataSourceInfo before any model builds a data source from
				// it; an exception from either the callback or initialization becomes
				// UnknownError, and initialization has already disposed any partly built sources
				// before rethrowing.
				await InitializeImportedDataSourcesAsync(importResult).ConfigureAwait(false);
			} catch (Exception e) {
				return ImportResult.FromError(ImportResultCode.UnknownError, e);
			}

			return importResult;
		}


		/// <summary>
		/// Builds a new dictionary on each access, so callers get a snapshot that later imports or
		/// closes do not change.
		/// </summary>
		public IReadOnlyDictionary<string, IImportedDataSource> AvailableDataSources
			=> _dataSources.ToDictionary(x => x.Key, x => x.Value);

		/// <summary>
		/// Runs synchronously and returns an already completed task, reporting success even when
		/// the lookup removal or cache cleanup fails. Each model is asked only if SimpleIoc has
		/// already created it, so closing never instantiates a model, and each call has its own try
		/// so that one failing model does not stop the others.
		/// </summary>
		public Task<CloseResult> CloseFileAsync(string sourceId, bool doForce) {
			if (string.IsNullOrWhiteSpace(sourceId)) {
				_logger.Error("Tried to close an imported data source without providing a source ID.");
				return Task.FromResult(CloseResult.FromError(CloseResultCodeFlags.UnknownError));
			}

			// First close/remove the data sources that use this data source
			if (SimpleIoc.Default.ContainsCreated<ITrendModel>()) {
				try {
					SimpleIoc.Default.GetInstance<ITrendModel>().CloseDataSource(sourceId);
				} catch (Exception e) {
					_logger.Error("[CloseFileAsync] Trend", e);
				}
			}

			if (SimpleIoc.Default.ContainsCreated<IErrorLogsModel>()) {
				try {
					SimpleIoc.Default.GetInstance<IErrorLogsModel>().CloseDataSource(sourceId);
				} catch (Exception e) {
					_logger.Error("[CloseFileAsync] Error logs", e);
				}
			}

			if (SimpleIoc.Default.ContainsCreated<ISystemConfigurationModel>()) {
				try {
					SimpleIoc.Default.GetInstance<ISystemConfigurationModel>().CloseDataSource(sourceId);
				} catch (Exception e) {
					_logger.Error("[CloseFileAsync] System configuration", e);
				}
			}

			if (!_dataSources.TryRemove(sourceId, out _)) {
				// Only log a warning in case the data source could not be removed
				// to make sure that we get rid of all dependent data sources first
				_logger.Warn("Tried to remove imported data source from lookup table, but it could not be found anymore.");
			}
			
			// Remove all files from the cache directory
			try {
				// For a source ID "abc" this is CacheRootDir/~Tmp/abc, which is deleted
				// recursively together with everything below it.
				var tempDirectoryPath = Path.Combine(CacheDirectoryUtil.CacheRootDir, "~Tmp", sourceId);
				if (Directory.Exists(tempDirectoryPath)) {
					Directory.Delete(tempDirectoryPath, true);
				}
			} catch (Exception e) {
				_logger.Error("[DataSourceImportManager.CloseFileAsync] Failed to cleanup cache.", e);
			}

			return Task.FromResult(CloseResult.FromSuccess());
		}

		#endregion


		#region Implementation

		private readonly ILog _logger = Logger.Default();

		/// <summary>
		/// Holds one entry per successfully initialized import, keyed by DataSourceInfo.SourceId;
		/// entries are added in InitializeImportedDataSourcesAsync and removed in CloseFileAsync.
		/// </summary>
		private readonly ConcurrentDictionary<string, IImportedDataSource> _dataSources
			= new ConcurrentDictionary<string, IImportedDataSource>();

		/// <summary>
		/// Signals problems by throwing, and ImportPathAsync maps the exception type to a result
		/// code: ArgumentNullException for a null or whitespace path, ArgumentException for an
		/// unrecognized directory or a missing extension, and NotSupportedException for an unknown
		/// extension.
		/// </summary>
		private ImportedDataSourceInfo.Category GetDataSourceCategoryFromFilePath(string path, bool isDirectory) {
			if (string.IsNullOrWhiteSpace(path)) {
				throw new ArgumentNullException(nameof(path));
			}

			if (isDirectory) {
				// A directory can only be classified as a trend recording; any other directory
				// content is rejected.
				if (TrendLtc5000Importer.ContainsTrendData(new DirectoryInfo(path))) {
					return ImportedDataSourceInfo.Category.TrendRecording;
				} else {
					_logger.Warn("Tried to import a directory with unknown data.");
					throw new ArgumentException("Cannot detect data source type from the directory contents!", nameof(path));
				}
			}

			if (!Path.HasExtension(path)) {
				_logger.Warn("Tried to import a file without a file extension.");
				throw new ArgumentException("Cannot detect data source type from a file without an extension!", nameof(path));
			}

			// The extension includes the dot and is upper-cased, so "run.Csv" gives ".CSV" and
			// maps to TrendRecording regardless of case.
			var fileExtension = Path.GetExtension(path).ToUpperInvariant().Trim();
			var fileExtensionCategory = fileExtension switch {
				".CSV" => ImportedDataSourceInfo.Category.TrendRecording,
				".ZIP" => ImportedDataSourceInfo.Category.TrendRecording,
				".FPR" => ImportedDataSourceInfo.Category.ErrorLog,
				".IBN" => ImportedDataSourceInfo.Category.ConfigurationIbn,
				".CFG" => ImportedDataSourceInfo.Category.ConfigurationCfg,
				".IBNZ" => ImportedDataSourceInfo.Category.MultiDataSourceArchive,
				_ => throw new NotSupportedException($"Import of {fileExtension} files is not supported!")
			};
			
			return fileExtensionCategory;
		}

		#region License

		/// <summary>
		/// Reads the feature flags on each call; the error-log category falls through to the
		/// default and is always allowed.
		/// </summary>
		private static bool HasSufficientLicenseForImport(ImportedDataSourceInfo.Category forCategory) {
			return forCategory switch {
				// Import of trend files is permitted for the feature 'Trending' 
				ImportedDataSourceInfo.Category.TrendRecording => ViewFeatureManager.Instance.IsTrending,

				// Import of config files is permitted for the feature 'System Config Get' 
				ImportedDataSourceInfo.Category.ConfigurationIbn => ViewFeatureManager.Instance.IsSystemConfigurationGet,
				ImportedDataSourceInfo.Category.ConfigurationCfg => ViewFeatureManager.Instance.IsSystemConfigurationGet,
				ImportedDataSourceInfo.Category.MultiDataSourceArchive => ViewFeatureManager.Instance.IsSystemConfigurationGet,

				// Allow everything else
				_ => true
			};
		}

		#endregion

		#region Importer implementation

		/// <summary>
		/// Checks for cancellation before resolving the model and returns the model's task
		/// directly, so exceptions from the import surface when ImportPathAsync awaits it.
		/// </summary>
		private static Task<TrendImportResult> ImportTrendRecordingAsync(string path, bool isDirectory,
			EventHandler<ProgressChangedEventArgs> progressEventHandler,
			CancellationToken cancellationToken) {
			cancellationToken.ThrowIfCancellationRequested();
			return SimpleIoc.Default.GetInstance<ITrendModel>()
				.ImportTrendAsync(path, isDirectory, progressEventHandler, cancellationToken);
		}

		/// <summary>
		/// Unlike the two sibling importers, this one awaits the model's task so that it can return
		/// it as MultiImportResults, which ImportPathAsync stores as an ImportResult.
		/// </summary>
		private static async Task<MultiImportResults> ImportConfigurationFileAsync(string filePath,
			EventHandler<ProgressChangedEventArgs> progressEventHandler,
			CancellationToken cancellationToken) {
			cancellationToken.ThrowIfCancellationRequested();
			return await SimpleIoc.Default
				.GetInstance<ISystemConfigurationModel>()
				.ImportConfigurationAsync(filePath, progressEventHandler, cancellationToken, false)
				.ConfigureAwait(false);
		}

		private static Task<ErrorLogsImportResult> ImportErrorLogFileAsync(string filePath,
			EventHandler<ProgressChangedEventArgs> progressEventHandler,
			CancellationToken cancellationToken) {
			cancellationToken.ThrowIfCancellationRequested();
			return SimpleIoc.Default.GetInstance<IErrorLogsModel>()
				.ImportErrorLogsAsync(filePath, progressEventHandler, cancellationToken);
		}

		#endregion

		/// <summary>
		/// Requires a successful result. It creates one data source per successful sub-result,
		/// merges them, registers the merged source and then forwards any language file or UI
		/// structure; if any creation or the merge throws, the sources built so far are disposed
		/// and the exception is rethrown.
		/// </summary>
		private async Task InitializeImportedDataSourcesAsync(ImportResult importResult) {
			if (!importResult.WasSuccessful) {
				throw new InvalidOperationException("Cannot initialize a source with an error result!");
			}

			GetImportResults(importResult, out var trendImportResult, out var configImportResult,
				out var errorLogsImportResult, out var importedLanguageFile,
				out var importedUiStructure);

			ITrendDataSource importedTrendDataSource = null;
			ISystemConfigurationDataSource importedSystemConfigurationDataSource = null;
			IErrorEntriesDataSource importedErrorLogsDataSource = null;
			IImportedDataSource dataSource;
			try {
				// The property pattern also rejects null, so a missing sub-result and a failed one
				// are both skipped.
				if (trendImportResult is {WasSuccessful: true}) {
					importedTrendDataSource = await SimpleIoc.Default.GetInstance<ITrendModel>()
						.InitializeImportedDataSourceAsync(trendImportResult)
						.ConfigureAwait(false);
				}

				if (configImportResult is {WasSuccessful: true}) {
					importedSystemConfigurationDataSource = await SimpleIoc.Default.GetInstance<ISystemConfigurationModel>()
						.InitializeImportedDataSourceAsync(configImportResult)
						.ConfigureAwait(false);
				}

				if (errorLogsImportResult is {WasSuccessful: true}) {
					importedErrorLogsDataSource = await SimpleIoc.Default.GetInstance<IErrorLogsModel>()
						.InitializeImportedDataSourceAsync(errorLogsImportResult)
						.ConfigureAwait(false);
				}

				dataSource = MergeImportResults(importResult, importedTrendDataSource, importedErrorLogsDataSource, importedSystemConfigurationDataSource);
			} catch (Exception e) {
				_logger.Error("[DataSourceImportManager.ImportPathAsync] An exception was thrown.", e);
				// Only the sources already created are non-null here, so each dispose touches just
				// what was built before the failure.
				importedTrendDataSource?.SafeDispose();
				(importedErrorLogsDataSource as IDisposable)?.SafeDispose();
				(importedSystemConfigurationDataSource as IDisposable)?.SafeDispose();
				throw;
			}

			if (dataSource == null) {
				_logger.Error("[DataSourceImportManager.ImportPathAsync] Failed to create data source correctly.");
				// MergeImportResults returns null when no sub-result produced a data source, for
				// example when every sub-result of a multi-archive failed.
				throw new Exception("Failed to initialize data source from import result.");
			}

			// Add the imported data sources to the manager for future access
			if (!_dataSources.TryAdd(dataSource.DataSourceInfo.SourceId, dataSource)) {
				_logger.Error("Failed to data source to the imported data sources map.");
				// On a duplicate SourceId the new source is disposed and the method still
				// completes normally; the source already in the map is kept.
				if (dataSource is IDisposable disposableDataSource) {
					disposableDataSource.SafeDispose();
				}
			}

			// The language file is registered under the top-level SourceId with
			// Language.Undefined, even when it came from a sub-result.
			if (importedLanguageFile != null) {
				SimpleIoc.Default.GetInstance<ILanguageManager>()
					.OnLanguageFileReceived(new CacheKey(importResult.DataSourceInfo.SourceId),
						Language.Undefined,
						importedLanguageFile);
			}

			// The components model receives the whole top-level result rather than the extracted
			// UI structure.
			if (importedUiStructure != null) {
				await SimpleIoc.Default.GetInstance<IComponentsModel>()
					.InitializeImportedDataSourceAsync(importResult)
					.ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Unpacks the sub-results and picks up the first language file and UI structure found. The
		/// search order is the top-level result, then the trend, configuration and error-log
		/// sub-results. For example, if only the configuration and error-log sub-results carry
		/// language files, the configuration one is used.
		/// </summary>
		private static void GetImportResults(ImportResult importResult, out TrendImportResult trendImportResult,
			out SystemConfigurationImportResult configImportResult,
			out ErrorLogsImportResult errorLogsImportResult,
			out IReadOnlyDictionary<TextId, string> importedLanguageFile,
			out UiStructure importedUiStructure) {
			IReadOnlyDictionary<TextId, string> languageFile = null;
			UiStructure uiStructure = null;

			// The guard is needed because any of the three sub-results may be null after
			// extraction.
			void GetImportedLanguageFileAndUiStructure(ImportResult import) {
				if (import == null) {
					return;
				}

				GetImportedLanguageFile(import);
				GetUiStructure(import);
			}

			void GetImportedLanguageFile(ImportResult import) {
				// Keep the first language file that was found
				if (languageFile == null && import.IncludedLanguageFile != null) {
					languageFile = import.IncludedLanguageFile;
				}
			}

			void GetUiStructure(ImportResult import) {
				// Keep the first UI structure that was found
				if (uiStructure == null && import.UiStructure != null) {
					uiStructure = import.UiStructure;
				}
			}

			// Extract the structured information from the type hierarchy
			if (importResult is MultiImportResults multiImportResults) {
				// The sub-results of a multi-archive may each be null or unsuccessful;
				// InitializeImportedDataSourcesAsync checks both.
				trendImportResult = multiImportResults.TrendImportResult;
				configImportResult = multiImportResults.ConfigurationImportResult;
				errorLogsImportResult = multiImportResults.ErrorLogsImportResult;
			} else {
				// For a single-type result each `as` cast yields null unless the result is of that
				// type.
				trendImportResult = importResult as TrendImportResult;
				configImportResult = importResult as SystemConfigurationImportResult;
				errorLogsImportResult = importResult as ErrorLogsImportResult;
			}

			GetImportedLanguageFileAndUiStructure(importResult);
			GetImportedLanguageFileAndUiStructure(trendImportResult);
			GetImportedLanguageFileAndUiStructure(configImportResult);
			GetImportedLanguageFileAndUiStructure(errorLogsImportResult);

			importedLanguageFile = languageFile;
			importedUiStructure = uiStructure;
		}

		/// <summary>
		/// A multi-archive with at least one created source is always wrapped, so an archive
		/// holding only a configuration becomes a MultiImportedDataSource with just
		/// SystemConfigurationDataSource set. Otherwise the first non-null source is returned, in
		/// the order trend, error logs, configuration. The explicit casts throw
		/// InvalidCastException if the source does not implement IImportedDataSource.
		/// </summary>
		private static IImportedDataSource MergeImportResults(ImportResult importResult,
			ITrendDataSource trendDataSource,
			IErrorEntriesDataSource errorLogsDataSource,
			ISystemConfigurationDataSource systemConfigurationDataSource) {
			if (importResult is MultiImportResults && (trendDataSource != null || errorLogsDataSource != null || systemConfigurationDataSource != null)) {
				return new MultiImportedDataSource(importResult.DataSourceInfo) {
					TrendDataSource = trendDataSource,
					ErrorEntriesDataSource = errorLogsDataSource,
					SystemConfigurationDataSource = systemConfigurationDataSource
				};
			}

			if (trendDataSource != null) {
				return (IImportedDataSource)trendDataSource;
			}

			if (errorLogsDataSource != null) {
				return (IImportedDataSource)errorLogsDataSource;
			}

			if (systemConfigurationDataSource != null) {
				return (IImportedDataSource)systemConfigurationDataSource;
			}
			
			// Null means nothing was initialized; the caller turns it into an exception.
			return null;
		}

		#endregion
	}
}
