namespace Visualization.App.ViewModel.TitleBar
{
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using ZENROVEX.MVVM.Command;
    using ZENROVEX.MVVM.Navigation;
    using Communication.Common.Data.Text;
    using Facility.Db.Client.Queue;
    using GalaSoft.MvvmLight.Ioc;
    using Model.Common.Localization;
    using View.Helper.ValueConverters;
    using ViewModel.Dialog.Generic;

    /// <summary>
    /// The view-model for <see cref="SerializedRequest"/>.
    /// </summary>
    internal class FdbRequestQueueItemViewModel : BaseViewModel
    {
        private readonly long _requestId;
        private SerializedRequest _request;
        private readonly Action<SerializedRequest> _cancelRequest;

        /// <summary>
        /// Initializes a new instance of the <see cref="FdbRequestQueueItemViewModel"/> class.
        /// </summary>
        /// <param name="request">The request object which is encapsulated by this view-model.</param>
        /// <param name="cancelRequest">A method to cancel the request.</param>
        public FdbRequestQueueItemViewModel(SerializedRequest request, Action<SerializedRequest> cancelRequest)
            : base(null)
        {
            // Set before validation and before the first status update, because a Pending first
            // status equals the default enum value and would not pass through the Status setter.
            this.IsPending = true;

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Only the id is kept for matching, so TryUpdateProperties accepts newer request
            // objects for the same request.
            this._requestId = request.Id;
            this._cancelRequest = cancelRequest ?? throw new ArgumentNullException(nameof(cancelRequest));
            this.RequestType = request.RequestType;
            this.EnqueuedTimestamp = request.EnqueuedTimestamp;
            this.LocalizedInfo = GetLocalizedRequestInfo(request);
            this.UpdateProperties(request);
        }

        /// <summary>
        /// Gets the request type.
        /// </summary>
        public FdbRequestType RequestType { get; }

        /// <summary>
        /// Gets the request status.
        /// </summary>
        public FdbRequestStatus Status
        {
            get => this._backingFieldStatus;
            private set
            {
                // The derived flags are recalculated only when the status really changes, so they
                // always follow the last status set.
                if (this.SetBackingField(ref this._backingFieldStatus, value))
                {
                    this.IsPending = value == FdbRequestStatus.Pending;
                    this.IsInProgress = value == FdbRequestStatus.InProgress;
                    this.IsCancelled = value == FdbRequestStatus.Cancelled;
                    this.HasFailed = value == FdbRequestStatus.Failed;
                    this.IsCompleted = value == FdbRequestStatus.Completed;
                    // Must be computed after IsCompleted and IsCancelled, since it reads both of
                    // them.
                    this.IsCompletedOrCancelled = this.IsCompleted || this.IsCancelled;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the request is pending.
        /// </summary>
        public bool IsPending
        {
            get => this._backingFieldIsPending;
            private set => this.SetBackingField(ref this._backingFieldIsPending, value);
        }

        /// <summary>
        /// Gets a value indicating whether the request is in progress.
        /// </summary>
        public bool IsInProgress
        {
            get => this._backingFieldIsInProgress;
            set => this.SetBackingField(ref this._backingFieldIsInProgress, value);
        }

        /// <summary>
        /// Gets a value indicating whether the request is cancelled.
        /// </summary>
        public bool IsCancelled
        {
            get => this._backingFieldIsCancelled;
            private set => this.SetBackingField(ref this._backingFieldIsCancelled, value);
        }

        /// <summary>
        /// Gets a value indicating whether the request has failed.
        /// </summary>
        public bool HasFailed
        {
            get => this._backingFieldHasFailed;
            private set => this.SetBackingField(ref this._backingFieldHasFailed, value);
        }

        /// <summary>
        /// Gets a value indicating whether the request is completed.
        /// </summary>
        public bool IsCompleted
        {
            get => this._backingFieldIsCompleted;
            private set => this.SetBackingField(ref this._backingFieldIsCompleted, value);
        }

        /// <summary>
        /// Gets a value indicating whether the request is completed or cancelled.
        /// </summary>
        public bool IsCompletedOrCancelled
        {
            get => this._backingFieldIsCompletedOrCancelled;
            set => this.SetBackingField(ref this._backingFieldIsCompletedOrCancelled, value);
        }

        /// <summary>
        /// Gets the localized info text.
        /// </summary>
        public string LocalizedInfo { get; }

        /// <summary>
        /// Gets the timestamp when the request was initially enqueued.
        /// </summary>
        public DateTimeOffset EnqueuedTimestamp { get; }

        /// <summary>
        /// Gets the timestamp when the request was last tried.
        /// </summary>
        public DateTimeOffset LastTryTimestamp
        {
            get => this._backingFieldLastTryTimestamp;
            private set => this.SetBackingField(ref this._backingFieldLastTryTimestamp, value);
        }

        /// <summary>
        /// Gets a pretty formatted version of the <see cref="EnqueuedTimestamp"/>.
        /// </summary>
        public string PrettyEnqueuedTimestamp => FormatTimestamp(this.EnqueuedTimestamp);

        /// <inheritdoc />
        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Tries to update the view model with a new request with a matching ID.
        /// </summary>
        /// <param name="request">The new request object.</param>
        /// <returns>True if the view-model was updated. False if they did not match.</returns>
        public bool TryUpdateProperties(SerializedRequest request)
        {
            // A null request or a different id leaves this view-model unchanged and reports false.
            if (request == null || request.Id != this._requestId)
            {
                return false;
            }

            this.UpdateProperties(request);
            return true;
        }

        private static string GetLocalizedRequestInfo(SerializedRequest request)
        {
            ITextId textId = request.LocalizedMessage;
            // No info text is shown when the message id is missing or empty; the result is null,
            // not an empty string.
            if (textId == null || textId.IsEmpty)
            {
                return null;
            }

            return textId.ResolveText(null);
        }

        private void UpdateProperties(SerializedRequest request)
        {
            // The latest request object is kept, so a cancel always passes the most recent
            // snapshot.
            this._request = request;
            this.Status = request.Status;
            this.LastTryTimestamp = request.LastTryTimestamp;
        }

        private static string FormatTimestamp(DateTimeOffset dt)
        {
            var culture = ViewLocalizationManager.Instance.UiCulture;
            // Both dates are compared as local calendar dates, so "today" and "yesterday" follow
            // the local midnight and not a 24-hour span. For example, 23:50 on the previous day
            // shows as yesterday 23:50.
            var now = DateTimeOffset.Now.LocalDateTime.Date;
            var targetTime = dt.ToLocalTime();
            var targetDate = targetTime.Date;
            if (targetDate == now)
            {
                return ViewLocalizationManager.Instance.TXT_TODAY + " " + targetTime.ToString("t", culture);
            }

            if (targetDate == now.AddDays(-1))
            {
                return ViewLocalizationManager.Instance.TXT_YESTERDAY + " " + targetTime.ToString("t", culture);
            }

            // Older timestamps use the culture's general short date and time pattern.
            return targetTime.ToString("g", culture);
        }

        /// <summary>
        /// Gets the command to cancel the request.
        /// </summary>
        public IAsyncCommand CancelRequestCommand => this._backingFieldCancelRequestCommand ??= new AsyncCommand(
                                                         async () =>
                                                         {
                                                             // Requests that are already completed or cancelled
                                                             // show no dialog and are not cancelled again; failed
                                                             // requests can still be cancelled.
                                                             if (this.Status == FdbRequestStatus.Completed || this.Status == FdbRequestStatus.Cancelled)
                                                             {
                                                                 return;
                                                             }

                                                             var localization = ViewLocalizationManager.Instance;
                                                             var diag = GenericDialogViewModelBuilder.FromWarning(localization.DIAG_FDB_CANCEL_TITLE, localization.DIAG_FDB_CANCEL_DESC)
                                                                       .SetDetails(
                                                                            $"{EnumToLocalizedStringConverter.Convert(this.RequestType)}, {this.PrettyEnqueuedTimestamp}\n{this.LocalizedInfo}")
                                                                       .SetDisplayButtons(MessageBoxButton.YesNo)
                                                                       .Build();
                                                             var result = await this.DialogController.ShowDialogAsync(diag);
                                                             if (result == DialogResult.Yes)
                                                             {
                                                                 // This could lead to a lengthy process, so do it off-thread
                                                                 Task.Run(() => { this._cancelRequest.Invoke(this._request); }).FireAndForgetSafeAsync(this);
                                                             }
                                                         },
                                                         this);

        /// <summary>
        /// Declared after the members that use them; the order has no effect.
        /// </summary>
        private IAsyncCommand _backingFieldCancelRequestCommand;
        private FdbRequestStatus _backingFieldStatus;
        private bool _backingFieldIsPending;
        private bool _backingFieldIsInProgress;
        private bool _backingFieldIsCancelled;
        private bool _backingFieldHasFailed;
        private bool _backingFieldIsCompleted;
        private bool _backingFieldIsCompletedOrCancelled;
        private DateTimeOffset _backingFieldLastTryTimestamp;
    }
}
