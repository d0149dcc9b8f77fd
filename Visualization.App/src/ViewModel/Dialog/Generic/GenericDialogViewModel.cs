using System;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.Localization;
using System.Threading.Tasks;
using System.Windows;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.Generic
{
    /// <summary>
    /// The ViewModel corresponding to the <see cref="View.Dialog.Generic.GenericDialog"/>
    /// </summary>
    class GenericDialogViewModel : AbstractDialogViewModel
    {
        /// <summary>
        /// Main constructor; passing failureCause fills the three failure-cause texts, otherwise
        /// they are set to null or empty.
        /// </summary>
        public GenericDialogViewModel(string windowTitle,
                                      Severity messageSeverity,
                                      string description,
                                      MessageBoxButton displayButtons,
                                      string details = "",
                                      Exception failureCause = null,
                                      bool doDarkenBackground = true,
                                      bool allowMinimize = false,
                                      IWindowDialog owner = null) : base(null)
        {
            this.WindowTitle = windowTitle;
            this.MessageSeverity = messageSeverity;
            this.Description = description;
            this.Details = details;
            this.DisplayButtons = displayButtons;
            this.DoDarkenBackground = doDarkenBackground;
            this.AllowMinimize = allowMinimize;
            this.OwnerDialog = owner;

            if (failureCause == null)
            {
                this.FailureCause = null;
                this.FailureCauseDetails = string.Empty;
                this.FailureCauseMessage = string.Empty;
            }
            else
            {
                // Only the short type name is shown, for example "InvalidOperationException"
                // without its namespace.
                this.FailureCause = failureCause.GetType().Name;
                this.FailureCauseMessage = failureCause.Message;
                this.FailureCauseDetails = ExceptionsUtil.GetExceptionDetails(failureCause);
            }
        }

        /// <summary>
        /// For a failure whose exception is given only as text: always Exception severity with a
        /// single OK button.
        /// </summary>
        public GenericDialogViewModel(string windowTitle, string description, string exceptionName, string exceptionMessage, string exceptionDetails) : base(null)
        {
            this.WindowTitle = windowTitle;
            this.Description = description;
            this.MessageSeverity = Severity.Exception;
            this.DisplayButtons = MessageBoxButton.OK;
            this.DoDarkenBackground = true;

            this.FailureCause = exceptionName;
            this.FailureCauseMessage = exceptionMessage;
            this.FailureCauseDetails = exceptionDetails;
        }

        /// <summary>
        /// Returns a builder to simplify creation of <see cref="GenericDialogViewModelBuilder"/> instances.
        /// </summary>
        /// <returns>A new builder.</returns>
        public static GenericDialogViewModelBuilder Builder() => new GenericDialogViewModelBuilder();

        /// <summary>
        /// Convenience function that returns a builder, to simplify creation of <see cref="GenericDialogViewModelBuilder"/> instances.
        /// The severity and failure cause are set based on the exception.
        /// </summary>
        /// <param name="e">The failure cause.</param>
        /// <returns>A new builder with severity and failure cause set from this exception.</returns>
        public static GenericDialogViewModelBuilder FromUnhandledException(Exception e) => GenericDialogViewModelBuilder.FromUnhandledException(e);

        /// <summary>
        /// Convenience function that returns a builder, to simplify creation of <see cref="GenericDialogViewModelBuilder"/> instances.
        /// The severity is set to <see cref="Severity.Error"/>.
        /// </summary>
        /// <param name="title">The title of the dialog.</param>
        /// <param name="description">The description or main message of the dialog.</param>
        /// <returns>A new builder with severity set to <see cref="Severity.Error"/></returns>
        public static GenericDialogViewModelBuilder FromError(string title, string description) => GenericDialogViewModelBuilder.FromError(title, description);

        /// <summary>
        /// Convenience function that returns a builder, to simplify creation of <see cref="GenericDialogViewModelBuilder"/> instances.
        /// The severity is set to <see cref="Severity.Warning"/>.
        /// </summary>
        /// <param name="title">The title of the dialog.</param>
        /// <param name="description">The description or main message of the dialog.</param>
        /// <returns>A new builder with severity set to <see cref="Severity.Warning"/></returns>
        public static GenericDialogViewModelBuilder FromWarning(string title, string description) => GenericDialogViewModelBuilder.FromWarning(title, description);

        /// <summary>
        /// Convenience function that returns a builder, to simplify creation of <see cref="GenericDialogViewModelBuilder"/> instances.
        /// The severity is set to <see cref="Severity.Info"/>.
        /// </summary>
        /// <param name="title">The title of the dialog.</param>
        /// <param name="description">The description or main message of the dialog.</param>
        /// <returns>A new builder with severity set to <see cref="Severity.Info"/></returns>
        public static GenericDialogViewModelBuilder FromInfo(string title, string description) => GenericDialogViewModelBuilder.FromInfo(title, description);

        /// <summary>
        /// Convenience function that returns a builder, to simplify creation of <see cref="GenericDialogViewModelBuilder"/> instances.
        /// The severity is set based on the response and the descriptions are set before returning.
        /// </summary>
        /// <param name="response">The response to base the message on.</param>
        /// <param name="title">The title of the dialog.</param>
        /// <param name="successText">The text to display if the response did not indicate a failure. This method will automatically set error text if necessary.</param>
        /// <param name="errorText">The text to display if the response indicated a failure. <paramref name="successText"/> used as fallback if null.</param>
        /// <returns>A new builder with properties set based on <paramref name="response"/>.</returns>
        public static GenericDialogViewModelBuilder FromResponse(Communication.Common.Api.Requests.AbstractResponse response, string title, string successText, string errorText = null)
            => GenericDialogViewModelBuilder.FromResponse(response, title, successText, errorText);

        public override Task OnResumeAsync()
        {
            this.LogOnResume($"{this.WindowTitle} ({this.MessageSeverity})");
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            this.LogOnSuspend($"{this.WindowTitle} ({this.MessageSeverity})");
            return Task.CompletedTask;
        }

        public override string WindowTitle { get; }

        public void ApplyResponse(Communication.Common.Api.Requests.AbstractResponse response, string successText, string errorText = null)
        {
            // The title is empty because only the severity, description and details of the builder
            // are used.
            GenericDialogViewModelBuilder builder = GenericDialogViewModel.FromResponse(response, string.Empty, successText, errorText);

            // Copy the severity, description and details from the response builder.
            this.MessageSeverity = builder.MessageSeverity;
            this.Description = builder.Description;
            this.Details = builder.Details;

            // Disable buttons.
            this.DisplayButtons = MessageBoxButton.OK;
            // Leaves only OK, enabled, so the dialog can always be closed after the response is
            // shown.
            this.IsOkOrYesButtonEnabled = true;
            this.IsCancelButtonEnabled = false;
        }

        private Severity _backingFieldMessageSeverity;
        public Severity MessageSeverity
        {
            get => this._backingFieldMessageSeverity;
            set => this.SetBackingField(ref this._backingFieldMessageSeverity, value);
        }

        private string _backingFieldDescription;
        public string Description
        {
            get => this._backingFieldDescription;
            set => this.SetBackingField(ref this._backingFieldDescription, value);
        }

        private string _backingFieldDetails;
        public string Details
        {
            get => this._backingFieldDetails;
            set => this.SetBackingField(ref this._backingFieldDetails, value);
        }

        public string FailureCause { get; }

        public string FailureCauseMessage { get; }

        public string FailureCauseDetails { get; }

        private MessageBoxButton _backingFieldDisplayButtons;
        public MessageBoxButton DisplayButtons
        {
            get => this._backingFieldDisplayButtons;
            set => this.SetBackingField(ref this._backingFieldDisplayButtons, value);
        }

        private bool _backingFieldIsOkOrYesButtonEnabled = true;
        public bool IsOkOrYesButtonEnabled
        {
            get => this._backingFieldIsOkOrYesButtonEnabled;
            set => this.SetBackingField(ref this._backingFieldIsOkOrYesButtonEnabled, value);
        }

        private bool _backingFieldIsCancelButtonEnabled = true;
        public bool IsCancelButtonEnabled
        {
            get => this._backingFieldIsCancelButtonEnabled;
            set => this.SetBackingField(ref this._backingFieldIsCancelButtonEnabled, value);
        }

        private bool _backingFieldIsNoButtonEnabled = true;
        public bool IsNoButtonEnabled
        {
            get => this._backingFieldIsNoButtonEnabled;
            set => this.SetBackingField(ref this._backingFieldIsNoButtonEnabled, value);
        }

        private string _backingFieldOkButtonText = ViewLocalizationManager.Instance.BTN_OK;
        public string OkButtonText
        {
            get => this._backingFieldOkButtonText;
            set => this.SetBackingField(ref this._backingFieldOkButtonText, value);
        }

        private string _backingFieldYesButtonText = ViewLocalizationManager.Instance.TXT_YES;
        public string YesButtonText
        {
            get => this._backingFieldYesButtonText;
            set => this.SetBackingField(ref this._backingFieldYesButtonText, value);
        }

        private string _backingFieldNoButtonText = ViewLocalizationManager.Instance.TXT_NO;
        public string NoButtonText
        {
            get => this._backingFieldNoButtonText;
            set => this.SetBackingField(ref this._backingFieldNoButtonText, value);
        }

        private bool _backingFieldIsDismissed;
        public bool IsDismissed
        {
            get => this._backingFieldIsDismissed;
            private set => this.SetBackingField(ref this._backingFieldIsDismissed, value);
        }

        /// <summary>
        /// Dismiss this dialog as if the cancel button was pressed.
        /// </summary>
        public void Cancel()
        {
            // Prevents a second dismissal while the dialog is already closing or closed.
            if (this.IsDismissed)
            {
                return;
            }

            // Set before the hook so the hook runs with the dialog already marked dismissed; it is
            // reset if the hook keeps the dialog open.
            this.IsDismissed = true;
            if (!this.OnCancelPressed())
            {
                this.IsDismissed = false;
                return;
            }

            // Unlike the other dialogs, no null check on Completion here, so it must be set before
            // any button is used.
            this.Completion.TrySetResult(DialogResult.Cancel);
        }

        private IAsyncCommand _backingFieldOkOrYesCommand;
        public IAsyncCommand OkOrYesCommand
        {
            get
            {
                this._backingFieldOkOrYesCommand ??= new AsyncCommand(() =>
                                                  {
                                                      // Unlike Cancel, no early exit when already
                                                      // dismissed; TrySetResult keeps a repeated press
                                                      // from completing twice.
                                                      this.IsDismissed = true;
                                                      if (!this.OnOkOrYesPressed())
                                                      {
                                                          this.IsDismissed = false;
                                                          return;
                                                      }

                                                      this.Completion.TrySetResult(DialogResult.Ok);
                                                  }, this);

                return this._backingFieldOkOrYesCommand;
            }
        }

        private IAsyncCommand _backingFieldNoCommand;
        public IAsyncCommand NoCommand
        {
            get
            {
                this._backingFieldNoCommand ??= new AsyncCommand(() =>
                                               {
                                                   this.IsDismissed = true;
                                                   if (!this.OnNoPressed())
                                                   {
                                                       this.IsDismissed = false;
                                                       return;
                                                   }

                                                   this.Completion.TrySetResult(DialogResult.No);
                                               }, this);

                return this._backingFieldNoCommand;
            }
        }

        private IAsyncCommand _backingFieldCancelCommand;
        public IAsyncCommand CancelCommand
        {
            get
            {
                this._backingFieldCancelCommand ??= new AsyncCommand(this.Cancel, this);
                return this._backingFieldCancelCommand;
            }
        }

        private IAsyncCommand _backingFieldCopyStackTraceToClipboardCommand;
        public IAsyncCommand CopyStackTraceToClipboardCommand
        {
            get
            {
                this._backingFieldCopyStackTraceToClipboardCommand ??= new AsyncCommand(() =>
                                                                   {
                                                                       // FailureCause is null only when no exception was
                                                                       // given, and then there is no stack trace to copy.
                                                                       if (this.FailureCause == null)
                                                                       {
                                                                           this.Logger.Warn($"Tried to copy stacktrace of a null exception.");
                                                                           return;
                                                                       }

                                                                       try
                                                                       {
                                                                           // The clipboard can be held by another process, so a
                                                                           // failure here is logged instead of being thrown.
                                                                           Clipboard.SetText(this.FailureCauseDetails);
                                                                       }
                                                                       catch (Exception ex)
                                                                       {
                                                                           this.Logger.Error($"[{nameof(this.CopyStackTraceToClipboardCommand)}] Failed to set text on {nameof(Clipboard)}: {ex.Message}");
                                                                       }
                                                                   }, this);

                return this._backingFieldCopyStackTraceToClipboardCommand;
            }
        }

        /// <summary>
        /// Executed when the Cancel button is pressed.
        /// </summary>
        /// <returns>True if the dialog is allowed to close; else false.</returns>
        protected virtual bool OnCancelPressed() => true;

        /// <summary>
        /// Executed when the OK or Yes button is pressed.
        /// </summary>
        /// <returns>True if the dialog is allowed to close; else false.</returns>
        protected virtual bool OnOkOrYesPressed() => true;

        /// <summary>
        /// Executed when the No button is pressed.
        /// </summary>
        /// <returns>True if the dialog is allowed to close; else false.</returns>
        protected virtual bool OnNoPressed() => true;
    }
}
