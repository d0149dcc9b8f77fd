/*
 * Backs the dialog that saves a trend template under a new name in a fixed target directory. The
 * name must be non-blank and must not match an existing file there. It is validated at
 * construction and again each time a binding reads the indexer. The result is kept in Error, and
 * every change to Error also announces AreAllInputsValid. Save completes the dialog with OK only
 * while that result is empty, and Cancel completes it with Cancel.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Microsoft.Win32;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem.Config;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.TrendSystem
{
    internal class SaveTrendTemplateAsDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
    {
        private readonly string _targetDirectory;

        private string? _backingFieldTemplateName;
        private string? _backingFieldError = string.Empty;

        private IAsyncCommand? _cancelCommand;
        private IAsyncCommand? _saveCommand;

        public SaveTrendTemplateAsDialogViewModel(string targetDirectory, string? templateName = null) : base()
        {
            // A blank directory is refused at once, since every later existence check combines the
            // name with this path.
            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                throw new ArgumentException("Target directory was null or whitespace!", nameof(targetDirectory));
            }
            _targetDirectory = targetDirectory;
            _backingFieldTemplateName = templateName ?? string.Empty;
            // Validation runs once up front, so Error and AreAllInputsValid already describe the
            // starting name (for example an empty default) before any binding asks.
            this.ValidateInputs();
        }

        public override Task OnResumeAsync() => Task.CompletedTask;

        public override Task OnSuspendAsync() => Task.CompletedTask;

        public string TemplateName
        {
            get => _backingFieldTemplateName ?? string.Empty;
            // A null value is stored as string.Empty. The setter does not revalidate, so Error
            // changes only when the constructor or the indexer calls ValidateInputs.
            set => SetBackingField(ref _backingFieldTemplateName, value ?? string.Empty);
        }

        public bool AreAllInputsValid => string.IsNullOrEmpty(Error);

        public override string WindowTitle => ViewLocalizationManager.Instance.BTN_TREND_CONFIG_SAVE_AS;

        public string? Error
        {
            get => _backingFieldError;
            private set
            {
                if (SetBackingField(ref _backingFieldError, value))
                { RaisePropertyChanged(nameof(AreAllInputsValid)); }
            }
        }

        /// <summary>
        /// columnName is ignored: every query revalidates TemplateName and, as a side effect,
        /// stores the result in Error.
        /// </summary>
        public string? this[string? columnName] => ValidateInputs();

        public IAsyncCommand CancelCommand => _cancelCommand
                                           ??= new AsyncCommand(() => { Completion?.TrySetResult(DialogResult.Cancel); }, this);

        public IAsyncCommand SaveCommand => _saveCommand
                                         ??=
                                         new AsyncCommand(() =>
                                             {
                                                 // This relies on the Error stored by the last
                                                 // validation; while an error is present the command
                                                 // returns without setting a result.
                                                 if (!AreAllInputsValid) { return; }
                                                 ;
                                                 Completion?.TrySetResult(DialogResult.OK);
                                             },
                                             this);

        private string? ValidateInputs()
        {
            string? result = this.Validate(propertyName: nameof(TemplateName));
            this.Error = result;
            return result;
        }

        private string? Validate(string propertyName)
        {
            try
            {
                switch (propertyName)
                {
                    case nameof(TemplateName):
                        if (string.IsNullOrWhiteSpace(TemplateName))
                        { return ViewLocalizationManager.Instance.VALIDATION_EMPTY_INPUT; }

                        // The name is trimmed before it becomes a file name, so " Plan " and
                        // "Plan" check the same file in the target directory.
                        string name = TrendConfigurationItem.GetFileNameFromName(TemplateName?.Trim());
                        if (File.Exists(Path.Combine(_targetDirectory, name)))
                        { return ViewLocalizationManager.Instance.VALIDATION_FILE_EXISTS_ARG(name); }

                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from building the file name or checking the path is logged with
                // the property name and returned as the general error text, so it does not
                // propagate out of validation.
                Logger.Error($"[{nameof(SaveTrendTemplateAsDialogViewModel)}.{nameof(SaveTrendTemplateAsDialogViewModel.Validate)}] '{propertyName}' -> {ex.Message}");
                return ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
            }

            return string.Empty;
        }
    }
}
