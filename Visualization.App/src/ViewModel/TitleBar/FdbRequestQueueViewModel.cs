/*
 * Shows the injected request queue as two lists of item view models: outstanding requests and a
 * history of completed or cancelled ones. OnResumeAsync subscribes to the queue's state and change
 * events and loads the lists. Each change event rebuilds both lists from a fresh snapshot,
 * creating new item view models instead of updating the old ones. Both collections share one lock
 * registered for WPF collection synchronization, so they can be replaced off the UI thread while
 * bound. OnSuspendAsync unsubscribes and empties both lists. Cancelling goes back to the queue and
 * then reloads; clearing history goes back to the queue without a reload.
 */
namespace Visualization.App.ViewModel.TitleBar
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Data;
    using System.Windows.Threading;
    using ZENROVEX.MVVM.Command;
    using Facility.Db.Client.Queue;
    using GalaSoft.MvvmLight.Ioc;
    using Common.Util;

    /// <summary>
    /// The view-model for the <see cref="IRequestQueue"/>.
    /// </summary>
    internal class FdbRequestQueueViewModel : BaseViewModel
    {
        /// <summary>
        /// Resolved when the instance is constructed, so IRequestQueue must be registered in
        /// SimpleIoc before this view model is created.
        /// </summary>
        private readonly IRequestQueue _requestQueue = SimpleIoc.Default.GetInstance<IRequestQueue>();
        private bool _backingFieldHasPendingErrorRequests;
        private bool _backingFieldHasPendingRequests;
        private bool _backingFieldHasInternet;
        private bool _backingFieldDoShowHistory;
        private bool _backingFieldHasHistory;
        private IAsyncCommand _backingFieldShowHistoryCommand;
        private IAsyncCommand _backingFieldClearHistoryCommand;
        /// <summary>
        /// One lock guards both collections. It is the object passed to
        /// EnableCollectionSynchronization, so bindings take it while reading, and
        /// ReplaceRangeAsync takes it while changing the collections.
        /// </summary>
        private readonly object _queueItemsLock = new();

        /// <summary>
        /// Gets the queue items.
        /// </summary>
        public RangedObservableCollection<FdbRequestQueueItemViewModel> QueueItems { get; } = new();

        /// <summary>
        /// Gets the items from history.
        /// </summary>
        public RangedObservableCollection<FdbRequestQueueItemViewModel> HistoricItems { get; } = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="FdbRequestQueueViewModel"/> class.
        /// </summary>
        public FdbRequestQueueViewModel()
            : base(null)
        {
            // After this registration, bindings read the collections under _queueItemsLock, which
            // lets ReloadItemsAsync change them after ConfigureAwait(false) has moved it off the
            // UI thread.
            this.ExecuteOnUiThread(() =>
            {
                BindingOperations.EnableCollectionSynchronization(this.QueueItems, this._queueItemsLock);
                BindingOperations.EnableCollectionSynchronization(this.HistoricItems, this._queueItemsLock);
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Gets a value indicating whether any pending item has failed.
        /// </summary>
        public bool HasPendingErrorRequests
        {
            get => this._backingFieldHasPendingErrorRequests;
            private set => this.SetBackingField(ref this._backingFieldHasPendingErrorRequests, value);
        }

        /// <summary>
        /// Gets a value indicating whether there are pending requests.
        /// </summary>
        public bool HasPendingRequests
        {
            get => this._backingFieldHasPendingRequests;
            private set => this.SetBackingField(ref this._backingFieldHasPendingRequests, value);
        }

        /// <summary>
        /// Gets a value indicating whether the queue has internet connection.
        /// </summary>
        public bool HasInternet
        {
            get => this._backingFieldHasInternet;
            private set => this.SetBackingField(ref this._backingFieldHasInternet, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the history should be expanded.
        /// </summary>
        public bool DoShowHistory
        {
            get => this._backingFieldDoShowHistory;
            set => this.SetBackingField(ref this._backingFieldDoShowHistory, value);
        }

        /// <summary>
        /// Gets a value indicating whether there are completed requests.
        /// </summary>
        public bool HasHistory
        {
            get => this._backingFieldHasHistory;
            private set => this.SetBackingField(ref this._backingFieldHasHistory, value);
        }

        /// <inheritdoc />
        public override async Task OnResumeAsync()
        {
            // Only the NoInternet state clears HasInternet; every other queue state sets it.
            this._requestQueue.OnStateChanged += this.OnRequestQueueStateChanged;
            this.HasInternet = this._requestQueue.State != RequestQueueState.NoInternet;
            this._requestQueue.OnRequestQueueChanged += this.OnRequestQueueChanged;
            await this.ReloadItemsAsync();
        }

        /// <inheritdoc />
        public override async Task OnSuspendAsync()
        {
            this._requestQueue.OnStateChanged -= this.OnRequestQueueStateChanged;
            this._requestQueue.OnRequestQueueChanged -= this.OnRequestQueueChanged;
            // Passing null clears each collection and suspends the items it held.
            await ReplaceRangeAsync(this.QueueItems, this._queueItemsLock, null);
            await ReplaceRangeAsync(this.HistoricItems, this._queueItemsLock, null);
        }

        private void OnRequestQueueStateChanged(object sender, RequestQueueStateChangedEventArgs e)
        {
            this.HasInternet = e.State != RequestQueueState.NoInternet;
        }

        private void OnRequestQueueChanged(object sender, RequestQueueChangedEventArgs e)
        {
            // The handler returns before the reload finishes; the reload runs as a fire-and-forget
            // task.
            this.ReloadItemsAsync().FireAndForgetSafeAsync(this);
        }

        private async Task ReloadItemsAsync()
        {
            // Every reload wraps each request of the snapshot in a new item view model. Fork
            // splits them on the predicate Completed or Cancelled into completedItems and
            // pendingItems, so Pending, InProgress and Failed requests stay in the queue list.
            this._requestQueue.GetCurrentQueue().Select(x => new FdbRequestQueueItemViewModel(x, this.CancelRequest)).Fork(
                x => x.Status == FdbRequestStatus.Completed || x.Status == FdbRequestStatus.Cancelled,
                out var completedItems,
                out var pendingItems);

            // History is sorted by last try, newest first, and the queue by enqueue time, newest
            // first. For example, requests enqueued at 10:00 and 10:05 list the 10:05 one on top.
            var completedItemViewModels = completedItems.OrderByDescending(x => x.LastTryTimestamp).ToList();
            var pendingViewModels = pendingItems.OrderByDescending(x => x.EnqueuedTimestamp).ToList();

            await ReplaceRangeAsync(this.QueueItems, this._queueItemsLock, pendingViewModels).ConfigureAwait(false);
            await ReplaceRangeAsync(this.HistoricItems, this._queueItemsLock, completedItemViewModels).ConfigureAwait(false);

            this.HasPendingRequests = pendingViewModels.Count != 0;
            // Failed requests stay in the pending list, so this flag is true only when at least
            // one outstanding request has Failed status; an empty list gives false.
            this.HasPendingErrorRequests = pendingViewModels.Count != 0 && pendingViewModels.Any(x => x.Status == FdbRequestStatus.Failed);
            this.HasHistory = completedItemViewModels.Count != 0;
        }

        /// <summary>
        /// New items are resumed first, the contents are swapped under the lock, and the old items
        /// are suspended after the lock is released. Awaiting is not allowed inside a C# lock
        /// block, so both await loops sit outside it. A null newItems clears the collection, and
        /// its old items are suspended the same way.
        /// </summary>
        private static async Task ReplaceRangeAsync(RangedObservableCollection<FdbRequestQueueItemViewModel> collection, object lockObject, List<FdbRequestQueueItemViewModel> newItems)
        {
            List<FdbRequestQueueItemViewModel> oldItems;
            if (newItems == null)
            {
                lock (lockObject)
                {
                    oldItems = collection.ToList();
                    collection.Clear();
                }
            }
            else
            {
                foreach (var item in newItems)
                {
                    await item.OnResumeAsync();
                }

                lock (lockObject)
                {
                    oldItems = collection.ToList();
                    collection.ReplaceRange(newItems);
                }
            }

            // Suspend on an await so we can throw old view models away asynchronously.
            foreach (var oldItem in oldItems)
            {
                await oldItem.OnSuspendAsync().ConfigureAwait(false);
            }
        }

        private void CancelRequest(SerializedRequest request)
        {
            this.Logger.Info($"[{nameof(FdbRequestQueueViewModel)}.{nameof(this.CancelRequest)}] {request.Id} {request.RequestType} {request.EnqueuedTimestamp}");
            this._requestQueue.Dequeue(request);

            // Calls the change handler directly with null event args, which the handler ignores,
            // so the lists reload right after the dequeue.
            this.OnRequestQueueChanged(this, null);
        }

        /// <summary>
        /// Command to toggle display of history. This can only be done once.
        /// </summary>
        public IAsyncCommand ShowHistoryCommand => this._backingFieldShowHistoryCommand ??= new AsyncCommand(() => { this.DoShowHistory = true; }, this);

        /// <summary>
        /// A command to clear history.
        /// </summary>
        public IAsyncCommand ClearHistoryCommand => this._backingFieldClearHistoryCommand ??= new AsyncCommand(
                                                        () =>
                                                        {
                                                            // Deletes completed items with int.MaxValue as the
                                                            // argument on a thread pool thread; the history list
                                                            // changes only when the queue then raises its change
                                                            // event.
                                                            Task.Run(() => { this._requestQueue.DeleteCompletedItems(int.MaxValue); }).FireAndForgetSafeAsync(this);
                                                        },
                                                        this);
    }
}
