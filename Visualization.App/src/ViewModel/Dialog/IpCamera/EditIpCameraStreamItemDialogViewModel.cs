/*
 * Backs a dialog for adding or editing one IP camera stream entry with a name, an absolute stream
 * URI and a zoom-to-fit flag. The Name and Source setters revalidate on each change, so Error and
 * IsAllInputValid follow the current text. The IDataErrorInfo indexer gives per-field messages,
 * but on a new entry it hides empty-field errors until the inputs have once been valid.
 * ApplyCommand completes with Ok only after a final validation, and the caller then reads the
 * result through GetVideoStreamConfiguration.
 */
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Streaming;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.IpCamera
{
    internal class EditIpCameraStreamItemDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
    {
        /// <summary>
        /// Source must parse as an absolute URI both in validation and when the configuration is
        /// built, so a relative text such as "cam/stream" is rejected.
        /// </summary>
        private const UriKind ALLOWED_URI_KIND = UriKind.Absolute;

        /// <summary>
        /// Replaced by the add-stream title in the constructor when a new entry is created.
        /// </summary>
        public override string WindowTitle { get; } = ViewLocalizationManager.Instance.BTN_EDIT_IP_CAMERA_STREAM;

        private string _backingFieldError = string.Empty;

        private string _backingFieldName;
        private string _backingFieldSource;
        private bool _backingFieldZoomToFit = true;
        private bool _backingFieldIsAllInputValid;

        /// <summary>
        /// False for a new entry, so the indexer doesn't flag fields the user hasn't filled yet;
        /// the first fully valid validation sets it to true and nothing resets it.
        /// </summary>
        private bool _showEmptyInputErrors;

        private IAsyncCommand _backingFieldApplyCommand;
        private IAsyncCommand _backingFieldCancelCommand;

        public EditIpCameraStreamItemDialogViewModel(VideoStreamConfiguration configurationItem, bool isNewInstance = false) : base(null)
        {
            // Set before ApplyConfiguration, so that a validation run by its setters, which turns
            // the flag on when the loaded values are valid, isn't overwritten afterwards.
            this._showEmptyInputErrors = !isNewInstance;
            this.ApplyConfiguration(configurationItem);

            if (isNewInstance)
            {
                this.WindowTitle = ViewLocalizationManager.Instance.BTN_ADD_IP_CAMERA_STREAM;
            }
        }

        public string Name
        {
            get => this._backingFieldName;
            set
            {
                // Revalidates only when SetBackingField reports a change, so assigning the same
                // text leaves Error untouched.
                if (this.SetBackingField(ref this._backingFieldName, value))
                {
                    this.ValidateAllInputs();
                }
            }
        }

        public string Source
        {
            get => this._backingFieldSource;
            set
            {
                if (this.SetBackingField(ref this._backingFieldSource, value))
                {
                    this.ValidateAllInputs();
                }
            }
        }

        public bool EnableZoomToFit
        {
            get => this._backingFieldZoomToFit;
            set => this.SetBackingField(ref this._backingFieldZoomToFit, value);
        }

        public bool IsAllInputValid
        {
            get => this._backingFieldIsAllInputValid;
            private set => this.SetBackingField(ref this._backingFieldIsAllInputValid, value);
        }

        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        public string Error
        {
            get => this._backingFieldError;
            private set => this.SetBackingField(ref this._backingFieldError, value);
        }

        /// <summary>
        /// While _showEmptyInputErrors is false, empty fields count as valid here, although Error
        /// from ValidateAllInputs still reports them.
        /// </summary>
        public string this[string columnName] => this.Validate(columnName, !this._showEmptyInputErrors);

        /// <summary>
        /// Returns an empty string when the property is valid or is neither Name nor Source. A
        /// blank Source passes only with allowEmpty; a non-blank one must be a well-formed absolute
        /// URI regardless of allowEmpty.
        /// </summary>
        private string Validate(string propertyName, bool allowEmpty = false)
        {
            ViewLocalizationManager localizationManager = ViewLocalizationManager.Instance;
            switch (propertyName)
            {
                case nameof(this.Name):
                    if (!allowEmpty && string.IsNullOrWhiteSpace(this.Name))
                    {
                        return localizationManager.VALIDATION_EMPTY_INPUT;
                    }

                    break;

                case nameof(this.Source):
                    if (string.IsNullOrWhiteSpace(this.Source))
                    {
                        if (!allowEmpty)
                        {
                            return localizationManager.VALIDATION_EMPTY_INPUT;
                        }
                    }
                    else
                    {
                        if (!Uri.IsWellFormedUriString(this.Source, ALLOWED_URI_KIND ))
                        {
                            return localizationManager.VALIDATION_INVALID_URI;
                        }
                    }

                    break;
            }

            return string.Empty;
        }

        public IAsyncCommand ApplyCommand
        {
            get
            {
                this._backingFieldApplyCommand ??= new AsyncCommand(() =>
                                                  {
                                                      // Validates again, so Ok is never set while an input
                                                      // is invalid; on failure the dialog stays open and
                                                      // Error shows the first problem.
                                                      if (this.ValidateAllInputs())
                                                          this.Completion?.TrySetResult(DialogResult.Ok);
                                                  }, this);

                return this._backingFieldApplyCommand;
            }
        }

        public IAsyncCommand CancelCommand
            => this._backingFieldCancelCommand ??= new AsyncCommand(() => { this.Completion?.TrySetResult(DialogResult.Cancel); }, this);

        /// <summary>
        /// The Uri constructor throws unless Source is a valid absolute URI, which holds once
        /// ApplyCommand has completed with Ok.
        /// </summary>
        public VideoStreamConfiguration GetVideoStreamConfiguration() => new VideoStreamConfiguration
                                                                        {
                                                                            Name = this.Name,
                                                                            StreamUrl = new Uri(this.Source, ALLOWED_URI_KIND ),
                                                                            IsZoomToFitEnabled = this.EnableZoomToFit
                                                                        };

        private void ApplyConfiguration(VideoStreamConfiguration configuration)
        {
            // A null configuration yields a blank entry with zoom-to-fit on, matching the field
            // defaults.
            if (configuration == null)
            {
                this.Name = null;
                this.Source = null;
                this.EnableZoomToFit = true;

                return;
            }

            this.Name = configuration.Name;
            // OriginalString keeps the URI text as it was given, so the editor shows it rather
            // than a normalized form.
            this.Source = configuration.StreamUrl.OriginalString;
            this.EnableZoomToFit = configuration.IsZoomToFitEnabled;
        }

        private bool ValidateAllInputs()
        {
            // Source is checked only when Name passes, so Error holds one message at a time; for
            // example, a blank Name with a bad URI reports only the empty-input message.
            string error = this.Validate(nameof(this.Name));
            if (string.IsNullOrEmpty(error))
            {
                error = this.Validate(nameof(this.Source));
            }

            this.Error = error;

            bool allInputValid = string.IsNullOrEmpty(error);
            this.IsAllInputValid = allInputValid;

            if (allInputValid)
            {
                this._showEmptyInputErrors = true;
            }

            return allInputValid;
        }
    }
}
