/*
 * Runs one database-client request at a time on a worker thread and exposes its progress and
 * outcome as bindable dialog state. ExecuteFdbApiRequestAsync raises IsProcessingRequests, builds
 * a fresh RequestQueueHelper through ResetAndInitFdbApiClientAsync (which shows Connecting for a
 * minimum time) and passes it to a subclass delegate. It turns each kind of failure into a
 * FdbDialogState and ErrorDetails. Changes to DialogState, IsProcessingRequests and
 * IsDialogDismissedBeforeFinished each recompute DoShowDismissButton. CancelCommand cancels the
 * shared CancellationTokenSource, which is never created here but is released by Dispose.
 */
namespace Visualization.App.ViewModel.Dialog.Fdb;

using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;

using Common.Exceptions;
using Common.Util;

using Facility.Db.Client;
using Facility.Db.Client.Api;
using Facility.Db.Client.Queue;

using Model.Common.Localization;

using System;
using System.Threading;
using System.Threading.Tasks;

using View.Dialog;

internal abstract class AbstractFdbDialogViewModel : AbstractDialogViewModel , IDisposable
{
    #region Constants

    protected const int DEFAULT_DISMISS_DELAY_MS = 2500;
    /// <summary>
    /// The Connecting state lasts at least this long, because ResetAndInitFdbApiClientAsync waits
    /// this many milliseconds before it creates the client.
    /// </summary>
    protected const int MIN_PROGRESS_DURATION_MS = 500;

    #endregion


    #region Delegates

    /// <summary>
    /// Subclasses supply the request body. It receives the connected client and returns true on
    /// success, and ExecuteFdbApiRequestAsync returns false rather than throwing for every failure
    /// it catches.
    /// </summary>
    protected delegate Task<bool> FdbApiRequestDelegate(IFdbApi fdbApi);

    #endregion


    #region Fields

    /// <summary>
    /// Uses the runtime type name, so log entries written here name the concrete subclass.
    /// </summary>
    protected readonly string LogTag;

    /// <summary>
    /// Null until something assigns it, and set back to null by Dispose, so every use in this class
    /// is null-conditional.
    /// </summary>
    protected CancellationTokenSource? CancellationTokenSource;

    /// <summary>
    /// Holds the client created by the latest ExecuteFdbApiRequestAsync call. It is disposed in
    /// that method's finally block but not cleared, and the dismiss command reads it to abandon
    /// pending requests.
    /// </summary>
    private RequestQueueHelper? _requestQueueHelper;

    #endregion


    protected AbstractFdbDialogViewModel() : base(null)
    {
        // For example, a subclass named FooDialogViewModel logs as "[FooDialogViewModel.Method]".
        LogTag = GetType().Name;
    }

    #region Properties

    private FdbDialogState              _backingFieldDialogState;
    private string?                     _backingFieldErrorDetails;
    private bool                        _backingFieldIsProcessingRequests;
    private bool                        _backingFieldIsDialogDismissedBeforeFinished;
    private bool                        _backingFieldDoShowDismissButton;
    private bool                        _backingFieldIsCancelEnabled = true;
    private IAsyncCommand?              _backingFieldCancelCommand;
    private IAsyncCommand?              _backingFieldDismissWhileRequestsInProgressCommand;

    public FdbDialogState DialogState
    {
        get => _backingFieldDialogState;
        protected set
        {
            // OnDialogStateChanged runs only when the value actually changes, so assigning the
            // same state twice notifies once; this setter is also called from the worker thread
            // inside ExecuteFdbApiRequestAsync.
            if (SetBackingField(ref _backingFieldDialogState, value))
            {
                OnDialogStateChanged(value);
            }
        }
    }

    public string? ErrorDetails
    {
        get => _backingFieldErrorDetails;
        protected set => SetBackingField(ref _backingFieldErrorDetails, value);
    }

    public bool IsProcessingRequests
    {
        get => _backingFieldIsProcessingRequests;
        private set
        {
            // Dismiss-button visibility depends on this flag, so it is recomputed on every change.
            if (SetBackingField(ref _backingFieldIsProcessingRequests, value))
            {
                DoShowDismissButton = UpdateDoShowDismissButton();
            }
        }
    }

    public bool IsDialogDismissedBeforeFinished
    {
        get => _backingFieldIsDialogDismissedBeforeFinished;
        private set
        {
            if (SetBackingField(ref _backingFieldIsDialogDismissedBeforeFinished, value))
            {
                DoShowDismissButton = UpdateDoShowDismissButton();
            }
        }
    }

    public bool DoShowDismissButton
    {
        get => _backingFieldDoShowDismissButton;
        private set => SetBackingField(ref _backingFieldDoShowDismissButton, value);
    }

    public bool IsCancelEnabled
    {
        get => _backingFieldIsCancelEnabled;
        private set => SetBackingField(ref _backingFieldIsCancelEnabled, value);
    }

    public IAsyncCommand CancelCommand =>
        _backingFieldCancelCommand ?? (_backingFieldCancelCommand = new AsyncCommand(() =>
        {
            // While a request phase is active, cancel switches to Cancelling and cancels the
            // token, and a request observing that token ends in the OperationCanceledException
            // handler as Cancelled; in any other state the dialog closes with No.
            if (DialogState is FdbDialogState.Connecting or FdbDialogState.ReadingFile or FdbDialogState.Uploading)
            {
                Logger.Info($"[{LogTag}.{nameof(CancelCommand)}]");

                DialogState = FdbDialogState.Cancelling;
                CancellationTokenSource?.SafeCancel(nameof(CancelCommand));
            }
            else
            {
                // TrySetResult does not throw if the dialog was already completed, so repeated
                // clicks are harmless.
                Completion?.TrySetResult(DialogResult.No);
            }
        } , this));

    public IAsyncCommand DismissWhileRequestsInProgressCommand =>
        _backingFieldDismissWhileRequestsInProgressCommand ??= new AsyncCommand(() =>
        {
            // Setting this flag keeps DoShowDismissButton true from then on; an abandoned request
            // reaching ExecuteFdbApiRequestAsync as RequestAbandonedException is only logged and
            // leaves DialogState unchanged.
            IsDialogDismissedBeforeFinished = true;

            _requestQueueHelper?.AbandonRequests();
            Completion?.TrySetResult(DialogResult.Yes);

        } , this);

    #endregion


    #region Methods

    /// <summary>
    /// Overrides need to call the base method, or the dismiss button and cancel availability stop
    /// following the state. Cancel is disabled only in Cancelling and Cancelled.
    /// </summary>
    protected virtual void OnDialogStateChanged(FdbDialogState newState)
    {
        DoShowDismissButton = UpdateDoShowDismissButton();
        IsCancelEnabled = newState is not (FdbDialogState.Cancelling or FdbDialogState.Cancelled);
    }

    /// <summary>
    /// Only a null requestDelegate throws synchronously. Failures from connecting or from the
    /// delegate become a false result plus a DialogState, and caller is captured only to tag log
    /// messages.
    /// </summary>
    protected Task<bool> ExecuteFdbApiRequestAsync(string                        connectionId, FdbApiRequestDelegate requestDelegate,
                                                   CancellationToken             cancellation,
                                                   [System.Runtime.CompilerServices.CallerMemberName]
                                                   string? caller = null)
    {
        ArgumentNullException.ThrowIfNull(requestDelegate);

        // The whole sequence, including every property change it makes, runs on a thread-pool
        // thread rather than the calling thread.
        return Task.Run(async () =>
        {
            try
            {
                IsProcessingRequests = true;

                // Checked before connecting and again after it, so a cancellation during the
                // minimum delay or client creation skips the delegate.
                cancellation.ThrowIfCancellationRequested();
                RequestQueueHelper requestQueueHelper = await ResetAndInitFdbApiClientAsync(connectionId , cancellation)
                                                            .ConfigureAwait(false);
                // Stored before the delegate runs so the dismiss command can abandon this client's
                // requests while they are still in progress.
                _requestQueueHelper = requestQueueHelper;

                cancellation.ThrowIfCancellationRequested();
                return await requestDelegate(_requestQueueHelper).ConfigureAwait(false);

            }
            catch (RequestAbandonedException)
            {
                Logger.Debug($"[{LogTag}.{caller}] Request abandoned.");
                return false;
            }
            catch (OperationCanceledException)
            {
                // This also catches the TaskCanceledException thrown by the cancellable delay in
                // ResetAndInitFdbApiClientAsync.
                Logger.Warn($"[{LogTag}.{caller}] Operation cancelled.");
                DialogState = FdbDialogState.Cancelled;
                return false;
            }
            catch (FileSizeLimitExceededException e)
            {
                Logger.Warn($"[{LogTag}.{caller}] File size exceeded: {e.Message}");
                DialogState = FdbDialogState.ErrorFileSizeLimitExceeded;
                // The localized text includes the limit carried by the exception, shown alongside
                // the ErrorFileSizeLimitExceeded state.
                ErrorDetails = ViewLocalizationManager.Instance.TXT_MAX_SIZE(e.MaxAllowedSize);
                return false;
            }
            catch (Exception e)
            {
                // A network exception counts as "no internet" only if the connectivity check also
                // fails. Otherwise it falls through to the generic Error state with the raw
                // exception message.
                bool isNoInternetException = e.IsNetworkException() && ! await NetworkUtil.HasInternetConnectionAsync(5);

                if(isNoInternetException)
                {
                    Logger.Error($"[{LogTag}.{caller}] Failed to execute request (no internet connection): {e.Message}");
                    // Cleared so details from an earlier attempt are not shown next to the
                    // no-internet state.
                    ErrorDetails = null;
                    DialogState  = FdbDialogState.ErrorNoInternet;
                }
                else
                {
                    Logger.Error($"[{LogTag}.{caller}] Failed to execute request: {e.Message}");
                    ErrorDetails = e.Message;
                    DialogState  = FdbDialogState.Error;
                }

                return false;
            }
            finally
            {
                // Runs after success and after every handled failure. On success DialogState stays
                // whatever the delegate last set, which is Connecting if the delegate never
                // changes it.
                IsProcessingRequests = false;
                _requestQueueHelper?.Dispose();
            }
        });
    }

    private bool UpdateDoShowDismissButton()
    {
        // Example: in ErrorNoInternet or ErrorFileSizeLimitExceeded with nothing running and no
        // early dismissal, this returns false; in Error, Cancelling or Cancelled it returns true.
        return IsProcessingRequests
            || IsDialogDismissedBeforeFinished
            || DialogState is FdbDialogState.Error or FdbDialogState.Cancelling or FdbDialogState.Cancelled;
    }

    /// <summary>
    /// Clears earlier error details, enters Connecting, waits the cancellable minimum delay, then
    /// creates a new helper for connectionId; caller resolves to ExecuteFdbApiRequestAsync when
    /// called from there.
    /// </summary>
    private async Task<RequestQueueHelper> ResetAndInitFdbApiClientAsync(string            connectionId,
                                                                         CancellationToken cancellation,
                                                                         [System.Runtime.CompilerServices.CallerMemberName]
                                                                         string? caller = null)
    {
        RequestQueueHelper? fdbApiClient = null;

        try
        {
            ErrorDetails = null;
            DialogState  = FdbDialogState.Connecting;
            await Task.Delay(MIN_PROGRESS_DURATION_MS, cancellation)
                      .ConfigureAwait(false);

            fdbApiClient = new RequestQueueHelper(connectionId);

            Logger.Info($"[{LogTag}.{caller}] {fdbApiClient}");
            return fdbApiClient;
        }
        catch
        {
            // If creation succeeded but a later step threw, the helper is disposed before
            // rethrowing; when the delay itself throws, fdbApiClient is still null.
            fdbApiClient?.Dispose();
            throw;
        }
    }

    #endregion


    public void Dispose()
    {
        // Only the token source is released here; the request helper is disposed by
        // ExecuteFdbApiRequestAsync, and nulling the field turns later cancel attempts on it into
        // no-ops.
        CancellationTokenSource?.SafeDispose();
        CancellationTokenSource = null;
    }
}
