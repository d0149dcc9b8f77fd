/*
 * Turns a non-empty list of trend import candidates into display view models and lets the user
 * pick one to import. Each TrendImportSelectionEntryViewModel computes its texts once in its
 * constructor: a name from the directory, a localized time range, an export reason, an optional
 * error entry, and whether the entry may be chosen. The dialog view model keeps the pick in
 * SelectedOption and refuses unselectable entries. ImportCommand completes the dialog with Save
 * and CancelCommand with Cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using Common.Util;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Service;
using GalaSoft.MvvmLight;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.DialogService
{
    class ChooseImportTrendDialogViewModel : AbstractDialogViewModel
    {
        public IReadOnlyList<TrendImportSelectionEntryViewModel> Options { get; }

        private TrendImportSelectionEntryViewModel? _backingFieldSelectedOption;
        public TrendImportSelectionEntryViewModel? SelectedOption
        {
            get => _backingFieldSelectedOption;
            set
            {
                // Prevent re-selecting a non selectable item
                if (value != null && !value.IsSelectable)
                {
                    // Raising the notification without storing the value makes bound views read
                    // the getter again, so the UI falls back to the option held before.
                    RaisePropertyChanged(nameof(SelectedOption));
                    return;
                }

                SetBackingField(ref _backingFieldSelectedOption, value);
            }
        }

        public ChooseImportTrendDialogViewModel(IReadOnlyList<TrendImportSelectionEntry> trendSelection)
        {
            // Null or empty input throws before any entry view model is built, so Options holds at
            // least one entry, though possibly none that is selectable.
            if (trendSelection == null || trendSelection.Count == 0)
            {
                throw new ArgumentException("Cannot show a selection dialog with 0 options to choose from!", nameof(trendSelection));
            }

            // Options keep the input order. The default selection below goes through the setter
            // and stays null when no entry is selectable.
            Options = trendSelection
                .Select(x => new TrendImportSelectionEntryViewModel(x))
                .ToList();

            // Try to select the first _selectable_ item by default
            SelectedOption = Options.FirstOrDefault(x => x.IsSelectable);
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.DIAG_CHOOSE_TREND_IMPORT_TITLE;

        public override Task OnResumeAsync() => Task.CompletedTask;

        public override Task OnSuspendAsync() => Task.CompletedTask;


        #region Commands


        private IAsyncCommand? _backingFieldImportCommand;
        public IAsyncCommand ImportCommand => _backingFieldImportCommand ??= new AsyncCommand(() =>
        {
            Completion.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.Save);
        }, this);

        private IAsyncCommand? _backingFieldCancelCommand;
        public IAsyncCommand CancelCommand => _backingFieldCancelCommand ??= new AsyncCommand(() =>
        {
            Completion.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.Cancel);
        }, this);


        #endregion
    }

    /// <summary>
    /// All display values are get-only and computed once from the wrapped entry in the constructor.
    /// </summary>
    class TrendImportSelectionEntryViewModel : BaseViewModel
    {
        public TrendImportSelectionEntry Entry { get; }

        public string Name { get; }
        public string FormattedTimeRange { get; }
        public string? ExportReason { get; }
        public ErrorEntry? ErrorEntry { get; }
        public bool IsSelectable { get; }
        public string? NotSelectableReason { get; }

        public TrendImportSelectionEntryViewModel(TrendImportSelectionEntry entry) : base(null)
        {
            Entry = entry;
            // Takes the last path segment and strips any extension; for example, a directory
            // ending in "run.v2" yields "run".
            Name = Path.GetFileNameWithoutExtension(entry.Directory);
            FormattedTimeRange = GetTimeRangeString(entry);
            ExportReason = GetExportReason(entry);
            ErrorEntry = GetErrorEntry(entry);

            // Selectability mirrors IsSupported. Only unsupported entries get a reason, either the
            // outdated-format text or the update-required text.
            IsSelectable = entry.IsSupported;
            if (!entry.IsSupported)
            {
                NotSelectableReason = entry.IsOutdatedFormat
                    ? ViewLocalizationManager.Instance.TXT_DIAG_IMPORT_ERR_VERSION_OUTDATED
                    : ViewLocalizationManager.Instance.TXT_DIAG_IMPORT_ERR_VERSION_VISU_UPDATE_REQUIRED;
            }
        }

        public override Task OnResumeAsync() => Task.CompletedTask;

        public override Task OnSuspendAsync() => Task.CompletedTask;

        /// <summary>
        /// Formats the start with the UI culture's general date/time pattern. When a stop exists,
        /// it is appended after a dash: only its time if it falls on the same calendar day as the
        /// start, otherwise the full pattern again. An open range yields just the start.
        /// </summary>
        private static string GetTimeRangeString(TrendImportSelectionEntry entry)
        {
            var culture = ViewLocalizationManager.Instance.UiCulture;
            var result = entry.StartTimestamp.ToString("G", culture);

            if (entry.StopTimestamp != null)
            {
                result += " – ";
                result += (entry.StopTimestamp.Value.Date == entry.StartTimestamp.Date)
                    ? entry.StopTimestamp.Value.ToString("T", culture)
                    : entry.StopTimestamp.Value.ToString("G", culture);
            }

            return result;
        }

        /// <summary>
        /// Builds the reason from the entry's flags: a data format version change replaces the
        /// config-changed text, and an error log entry is appended after a comma or stands alone.
        /// Config changed plus an error gives "&lt;config text&gt;, &lt;error text&gt;", and no
        /// flags give null.
        /// </summary>
        private static string? GetExportReason(TrendImportSelectionEntry entry)
        {
            string? result = null;

            if (entry.HasConfigChanged)
            {
                result = ViewLocalizationManager.Instance.DIAG_CHOOSE_TREND_IMPORT_CONFIG_CHANGED;
            }

            if (entry.DataFormatVersionChanged != null)
            {
                result = string.Format(ViewLocalizationManager.Instance.DIAG_CHOOSE_TREND_IMPORT_VERSION_CHANGED,
                    entry.DataFormatVersionChanged.OldVersion, entry.DataFormatVersionChanged.NewVersion);
            }

            if (entry.ErrorLogEntry != null)
            {
                if (result == null) result = string.Empty;
                else result += ", ";

                result += ViewLocalizationManager.Instance.TXT_AN_ERROR_OCCURRED;
            }

            return result;
        }

        private static ErrorEntry? GetErrorEntry(TrendImportSelectionEntry? entry)
        {
            var logEntry = entry?.ErrorLogEntry;
            if (logEntry == null) return null;

            var state = ErrorEntry.MapErrorState(logEntry.EventFlags);
            var severity = logEntry.Error.Severity;
            var group = logEntry.Error.Key.Group;

            // ErrorText holds one of two alternatives: the left value is used as is, and the right
            // one contributes its Key.
            string text = logEntry.ErrorText.IsLeft
                ? logEntry.ErrorText.LeftTypeValue
                : logEntry.ErrorText.RightTypeValue.Key;

            return new ErrorEntry(logEntry.TimeStamp, severity, state, logEntry.Error.Key.Id, group, text);
        }
    }
}
