/*
 * Keeps a list of IP camera video stream players for a live data source and stores their
 * configurations as XML in that connection's cache directory. On resume it loads the file in the
 * background, fills VideoStreams on the UI thread and then starts the players. On suspend it
 * writes the file back only if the list was changed, then suspends each player. The add, edit,
 * remove and import commands change VideoStreams and call OnVideoStreamsConfigChanged, which
 * refreshes HasVideoStreams and sets the dirty flag that saving checks. Export writes the current
 * list to a user-chosen file and leaves the dirty flag alone.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;

using Communication.Common.Caching;
using Communication.Connection;
using Communication.Manager;

using GalaSoft.MvvmLight.Ioc;

using Microsoft.Win32;

using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Streaming;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.IpCamera;
using Visualization.App.ViewModel.ViewState.Data;

#endregion

namespace Visualization.App.ViewModel.SubContent.Diagnosis.IpCamera
{
	internal class IpCamerasSubContentViewModel : TabSubContentViewModel
	{
		/// <summary>
		/// Combined with the connection's cache directory, so each connection keeps its own stream
		/// list.
		/// </summary>
		private const string CONFIGS_FILE_NAME = "video_streams.xml";

		/// <summary>
		/// Read once from the connection at construction; it selects the cache directory used for
		/// both loading and saving.
		/// </summary>
		private readonly CacheKey _cacheKey;
		/// <summary>
		/// Set only by OnVideoStreamsConfigChanged(true). Cleared on resume and after a successful
		/// save, so an unchanged list is never rewritten.
		/// </summary>
		private bool _areConfigsDirty;

		public bool HasVideoStreams
		{
			get => _backingFieldHasVideoStreams;
			private set => SetBackingField(ref _backingFieldHasVideoStreams, value);
		}
		private bool _backingFieldHasVideoStreams;

		public bool IsLoading
		{
			get => _backingFieldIsLoading;
			private set => SetBackingField(ref _backingFieldIsLoading, value);
		}
		/// <summary>
		/// Starts true so the view shows the loading state before the first background load
		/// finishes.
		/// </summary>
		private bool _backingFieldIsLoading = true;

		/// <summary>
		/// Loading replaces its contents on the UI thread through ExecuteOnUiThreadAsync, while the
		/// commands modify it directly.
		/// </summary>
		public RangedObservableCollection<VideoStreamViewModel> VideoStreams { get; } = new();

		public IpCamerasSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle, INavigationController navigationController, IBusyController busyController) :
			base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
		{
			// Only live sources carry the SourceId needed to look up the connection and its cache
			// key.
			if (tabSourceInfo is not LiveDataSourceInfo lds)
			{
				throw new ArgumentException("This view can only be used for live data sources!", nameof(tabSourceInfo));
			}

			IBoilerConnection connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(lds.SourceId);
			_cacheKey = connection.CacheKey;
		}

		protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
		{
			LogOnResume();
			// Cleared before reloading so that a list which is only reloaded from disk is not
			// saved again on suspend.
			_areConfigsDirty = false;

			// Load streams asynchronously and DON'T wait!
			Task.Run(async () =>
			{
				// The finally block resets IsLoading even if loading throws, so the view cannot
				// stay stuck in the loading state.
				try
				{
					IsLoading = true;
					await LoadVideoStreamsConfigurationAsync().ConfigureAwait(false);
				}
				finally
				{
					IsLoading = false;
				}
			}).FireAndForgetSafeAsync(this);

			// Resume completes at once and does not wait for the file I/O started above.
			return Task.CompletedTask;
		}

		protected override async Task OnSuspendAsync(Bundle saveInstance)
		{
			LogOnSuspend();

			// Saving runs before the players are suspended, while their configurations can still
			// be read.
			if (_areConfigsDirty)
			{
				await SaveVideoStreamsConfigurationAsync().ConfigureAwait(false);
			}

			// NOTE: VideoStreams.Clear() crashes, due to concurrent access? Some backend thread continues accessing them!
			foreach (VideoStreamViewModel vm in VideoStreams)
			{
				// Players are suspended one at a time and stay in the collection.
				await vm.OnSuspendAsync().ConfigureAwait(false);
			}
		}

		public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Diagnosis;

		#region File Access and Export/Import

		private async Task LoadVideoStreamsConfigurationAsync()
		{
			string configFilePath = GetVideoStreamConfigurationFilePath();

			var serializer = new VideoStreamConfigurationXmlSerializer(Logger);

			List<VideoStreamConfiguration> configs;
			// A missing file, a failed TryDeserialize and any exception all fall back to an empty
			// list, so the tab still opens with no streams.
			try
			{
				if (!File.Exists(configFilePath))
				{
					configs = new List<VideoStreamConfiguration>(0);
				}
				else if (!serializer.TryDeserialize(configFilePath, out configs))
				{
					configs = new List<VideoStreamConfiguration>(0);
				}
			}
			catch (Exception ex)
			{
				Logger.Error($"[{nameof(IpCamerasSubContentViewModel)}.{nameof(LoadVideoStreamsConfigurationAsync)}] {ex.Message}");
				configs = new List<VideoStreamConfiguration>(0);
			}

			// Created with startPlaying false; playback starts only after the players are in
			// VideoStreams (see the loop below).
			List<VideoStreamViewModel> playerViewModels = await CreateVideoStreamViewModelsAsync(configs, false).ConfigureAwait(false);

			await ExecuteOnUiThreadAsync(() =>
			{
				// An empty result clears the collection instead of replacing its range with
				// nothing.
				if (playerViewModels.Count == 0)
				{
					VideoStreams.Clear();
				}
				else
				{
					VideoStreams.ReplaceRange(playerViewModels);
				}

				// Passes false so loading refreshes HasVideoStreams without marking the list
				// dirty.
				OnVideoStreamsConfigChanged(false);
			}, DispatcherPriority.Normal).ConfigureAwait(false);

			// Now "start" initially loaded players
			foreach (VideoStreamViewModel vm in playerViewModels)
			{
				vm.IsPlaying = true;
			}
		}

		private async Task SaveVideoStreamsConfigurationAsync()
		{
			// Repeats the dirty check, so a call with no changes returns without touching the
			// file.
			if (!_areConfigsDirty)
			{
				return;
			}

			try
			{
				string configFilePath = GetVideoStreamConfigurationFilePath();

				// The snapshot is taken on the UI thread because VideoStreams is bound to the
				// view.
				List<VideoStreamConfiguration> configs =
					await ExecuteOnUiThreadAsync(() => VideoStreams.Select(x => x.GetConfiguration()).ToList(), DispatcherPriority.Normal).ConfigureAwait(false);

				// Don't serialize empty list, just delete the file that apparently existed before for this purpose
				if (configs.Count == 0)
				{
					// An empty list deletes any existing file instead of writing an empty one. The
					// next load then finds no file and starts empty.
					if (File.Exists(configFilePath))
					{
						Logger.Info($"[{nameof(IpCamerasSubContentViewModel)}.{nameof(SaveVideoStreamsConfigurationAsync)}] Deleting config file since no configurations to serialize exist.");
						File.Delete(configFilePath);
					}

					return;
				}

				// Serialization runs off the calling thread. The dirty flag is cleared only when
				// TrySerialize succeeds, so a failed save is tried again on the next suspend.
				await Task.Run(() =>
				{
					var serializer = new VideoStreamConfigurationXmlSerializer(Logger);
					if (serializer.TrySerialize(configFilePath, configs))
					{
						_areConfigsDirty = false;
					}
					else
					{
						Logger.Error($"[{nameof(IpCamerasSubContentViewModel)}.{nameof(SaveVideoStreamsConfigurationAsync)}] Serialization failed.");
					}
				}).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Logger.Error($"[{nameof(IpCamerasSubContentViewModel)}.{nameof(SaveVideoStreamsConfigurationAsync)}] Failed to save configurations: {ex.Message}");
			}
		}

		/// <summary>
		/// Example: a cache directory C:\cache\a gives C:\cache\a\video_streams.xml.
		/// </summary>
		private string GetVideoStreamConfigurationFilePath()
		{
			string cacheDir = CacheDirectoryUtil.GetCacheDirectory(_cacheKey);
			string result = Path.Combine(cacheDir, CONFIGS_FILE_NAME);
			return result;
		}

		#endregion

		#region Helper

		/// <summary>
		/// The default of true marks the list dirty; only loading passes false.
		/// </summary>
		private void OnVideoStreamsConfigChanged(bool didConfigChange = true)
		{
			HasVideoStreams = (VideoStreams.Count != 0);
			if (didConfigChange)
			{
				_areConfigsDirty = true;
			}
		}

		#endregion

		#region Static Helper

		/// <summary>
		/// Resumes each new player in turn and then sets IsPlaying. Import keeps the default true,
		/// and loading passes false.
		/// </summary>
		private static async Task<List<VideoStreamViewModel>> CreateVideoStreamViewModelsAsync(IEnumerable<VideoStreamConfiguration> configs, bool startPlaying = true)
		{
			var viewModels = configs.Select(x => new VideoStreamViewModel(x)).ToList();
			foreach (VideoStreamViewModel viewModel in viewModels)
			{
				await viewModel.OnResumeAsync().ConfigureAwait(false);
				viewModel.IsPlaying = startPlaying;
			}

			return viewModels;
		}

		#endregion

		#region Commands

		public IAsyncCommand AddVideoStreamCommand => _backingFieldAddVideoStreamCommand ??= new AsyncCommand(async () =>
		{
			var dialog = new EditIpCameraStreamItemDialogViewModel(null, true);
			// Returns without changes when the dialog result is not Ok.
			if (await DialogController.ShowDialogAsync(dialog) != DialogResult.Ok)
			{
				return;
			}

			VideoStreamConfiguration newConfig = dialog.GetVideoStreamConfiguration();

			// Built empty and then given the dialog's configuration. Unlike the load and import
			// paths, IsPlaying is not set here.
			var itemViewModel = new VideoStreamViewModel(null);
			itemViewModel.ApplyConfiguration(newConfig);
			await itemViewModel.OnResumeAsync();

			VideoStreams.Add(itemViewModel);
			OnVideoStreamsConfigChanged();
		}, this);
		private IAsyncCommand? _backingFieldAddVideoStreamCommand;

		public IAsyncCommand<VideoStreamViewModel> EditVideoStreamCommand => _backingFieldEditVideoStreamCommand ??= new AsyncCommand<VideoStreamViewModel>(async (videoStreamVm) =>
		{
			// Rejects null items and items that are no longer in the list, so a command bound to
			// an item that was already removed does nothing.
			if (videoStreamVm == null || !VideoStreams.Contains(videoStreamVm))
			{
				Logger.Error($"[{nameof(IpCamerasSubContentViewModel)}.{nameof(EditVideoStreamCommand)}] Item was null or not part of the collection. Null={videoStreamVm == null}");
				return;
			}

			var dialog = new EditIpCameraStreamItemDialogViewModel(videoStreamVm.GetConfiguration());
			if (await DialogController.ShowDialogAsync(dialog) != DialogResult.Ok)
			{
				return;
			}

			VideoStreamConfiguration newConfig = dialog.GetVideoStreamConfiguration();
			// The configuration is applied to the existing instance, which keeps its place in the
			// collection.
			videoStreamVm.ApplyConfiguration(newConfig);

			OnVideoStreamsConfigChanged();
		}, this);
		private IAsyncCommand<VideoStreamViewModel>? _backingFieldEditVideoStreamCommand;

		public IAsyncCommand<VideoStreamViewModel> RemoveVideoStreamCommand => _backingFieldRemoveVideoStreamCommand ??= new AsyncCommand<VideoStreamViewModel>(async (videoStreamVm) =>
		{
			if (videoStreamVm == null || !VideoStreams.Contains(videoStreamVm))
			{
				Logger.Error($"[{nameof(IpCamerasSubContentViewModel)}.{nameof(RemoveVideoStreamCommand)}] Item was null or not part of the collection. Null={videoStreamVm == null}");
				return;
			}

			ViewLocalizationManager localizer = ViewLocalizationManager.Instance;

			var dialog = GenericDialogViewModelBuilder.FromWarning(localizer.BTN_REMOVE_IP_CAMERA_STREAM, localizer.TXT_IP_CAMERA_STREAM_REMOVE_MSG(videoStreamVm.Name))
													   .SetDisplayButtons(MessageBoxButton.YesNo)
													   .Build();

			// The item is removed only when the dialog returns DialogResult.Ok.
			if (await DialogController.ShowDialogAsync(dialog) != DialogResult.Ok)
			{
				return;
			}

			VideoStreams.Remove(videoStreamVm);
			OnVideoStreamsConfigChanged();
		}, this);
		private IAsyncCommand<VideoStreamViewModel>? _backingFieldRemoveVideoStreamCommand;

		public IAsyncCommand ExportVideoStreamsConfigurationCommand => _backingFieldExportVideoStreamsConfigurationCommand ??= new AsyncCommand(async () =>
		{
			// Exports the in-memory list, unsaved edits included, and does not touch the dirty
			// flag or the cache file.
			List<VideoStreamConfiguration> configs = VideoStreams.Select(x => x.GetConfiguration()).ToList();
			if (configs.Count == 0)
			{
				Logger.Warn($"[{nameof(ExportVideoStreamsConfigurationCommand)}] No configurations to export.");
				return;
			}

			// User needs to select a file (path)
			var saveFileDialog = new SaveFileDialog()
			{
				DefaultExt = "xml",
				FileName = ExportFileNamingUtil.GetSuggestedFileName(TabSourceInfo, ".xml", DateTime.Now, "_video_streams"),
				Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_XML_FILES} (.xml)|*.xml|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*",
				AddExtension = true,
				CheckPathExists = true,
				ValidateNames = true,
				Title = ViewLocalizationManager.Instance.BTN_EXPORT_IP_CAMERA_STREAMS,
			};

			DialogResult result = saveFileDialog.ShowDialogCentered();
			if (result != DialogResult.Ok)
			{
				return;
			}

			string filePath = saveFileDialog.FileName;

			// Get all items from the VM and serialize them to XML using the simple serializer
			var serializer = new VideoStreamConfigurationXmlSerializer(Logger);

			// Serialize without blocking the UI thread
			await Task.Run(async () =>
			{
				// A write failure is logged and passed to HandleErrorAsync instead of escaping the
				// background task.
				try
				{
					serializer.Serialize(filePath, configs);
				}
				catch (Exception ex)
				{
					Logger.Error($"[{nameof(ExportVideoStreamsConfigurationCommand)}] {ex.Message}");
					await HandleErrorAsync(ex).ConfigureAwait(false);
				}
			});
		}, this);
		private IAsyncCommand? _backingFieldExportVideoStreamsConfigurationCommand;

		public IAsyncCommand ImportVideoStreamsConfigurationCommand => _backingFieldImportVideoStreamsConfigurationCommand ??= new AsyncCommand(async () =>
		{
			ViewLocalizationManager localizer = ViewLocalizationManager.Instance;

			// User needs to select a file (path)
			var openFileDialog = new OpenFileDialog()
			{
				Filter = $"{localizer.PATH_DIALOG_FILTER_XML_FILES} (.xml)|*.xml|{localizer.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*",
				DefaultExt = "xml",
				CheckPathExists = true,
				ValidateNames = true,
				Title = localizer.BTN_IMPORT_IP_CAMERA_STREAMS
			};

			DialogResult result = openFileDialog.ShowDialogCentered();
			if (result != DialogResult.Ok)
			{
				return;
			}

			string filePath = openFileDialog.FileName;
			var serializer = new VideoStreamConfigurationXmlSerializer(Logger);
			// Deserialize is called directly on the command's thread with no try/catch here,
			// unlike the Try variant used when loading.
			List<VideoStreamConfiguration> configs = serializer.Deserialize(filePath);
			// An empty result counts as nothing to import; a warning is shown and the current list
			// is left unchanged.
			if (configs.Count == 0)
			{
				GenericDialogViewModel dialog = GenericDialogViewModelBuilder.FromWarning(localizer.TXT_DIAG_FALLBACK_TITLE, localizer.TXT_DIAG_IMPORT_ERR_EMPTY)
																			  .Build();
				await DialogController.ShowDialogAsync(dialog);
				return;
			}

			// Ask if should be appended or replace
			bool replace = false;
			// The user is asked only when streams already exist. No means replace; Yes or any
			// other result appends.
			if (VideoStreams.Count != 0)
			{
				var dialog = GenericDialogViewModelBuilder.FromInfo(localizer.BTN_IMPORT_IP_CAMERA_STREAMS, localizer.TXT_IMPORT_IP_CAMERA_STREAMS_ADD_OR_REPLACE)
														   .SetDisplayButtons(MessageBoxButton.YesNo)
														   .Build();
				dialog.YesButtonText = localizer.TXT_APPEND;
				dialog.NoButtonText = localizer.TXT_REPLACE;

				if (await DialogController.ShowDialogAsync(dialog) == DialogResult.No)
				{
					replace = true;
				}
			}

			// Imported players are created with the default startPlaying of true, so they play at
			// once.
			List<VideoStreamViewModel> playerViewModels = await CreateVideoStreamViewModelsAsync(configs);

			if (replace)
			{
				VideoStreams.ReplaceRange(playerViewModels);
			}
			else
			{
				foreach (VideoStreamViewModel item in playerViewModels)
				{
					VideoStreams.Add(item);
				}
			}

			// Marks the list dirty so the imported streams are saved to the cache file on suspend.
			OnVideoStreamsConfigChanged();
		}, this);
		private IAsyncCommand? _backingFieldImportVideoStreamsConfigurationCommand;

		#endregion
	}
}
