/*
 * Keeps one dashboard tile's live data: up to four displayed values, an optional status value and
 * a caption that can come from a live value. The page calls OnResumeAsync, which rebuilds the
 * value list, sets the caption, then registers the tile as an observer and subscribes the
 * descriptor ids of all three sources. OnSuspendAsync unregisters the tile and empties the list.
 * Updates arrive through OnValuesReceived and OnConnectionStatusChanged, and these handlers and
 * reloads touch the list, the status and the caption source only inside _valueInfosLock.
 */
using Common.Util;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.SubContent.Home.Dashboard
{
    internal class DashboardPageComponentItemViewModel : BaseViewModel, IValueObserver
    {
        /// <summary>
        /// Cap on the tile's displayed values, applied both to the overview list and to the
        /// fallback search in ReloadValues.
        /// </summary>
        private const int NUMBER_OF_VALUES_TO_SHOW = 4;

        public Component Component { get; }
        public CacheKey CacheKey { get; }

        private readonly string _connectionId;
        /// <summary>
        /// Text id used as the caption whenever the caption value is absent, blank or "---".
        /// </summary>
        private readonly ITextId _captionDefaultTextId;

        /// <summary>
        /// Guards ValueInfos, StatusInfo and the caption value, because value callbacks and the
        /// page's rebuild may run on different threads.
        /// </summary>
        private readonly object _valueInfosLock = new object();
        /// <summary>
        /// Filled only by ReloadValues and emptied on suspend; it holds at most
        /// NUMBER_OF_VALUES_TO_SHOW entries.
        /// </summary>
        public IList<ValueAndDescriptorViewModel> ValueInfos { get; } = new List<ValueAndDescriptorViewModel>();
        public ValueAndDescriptor StatusInfo { get; private set; }
        /// <summary>
        /// Null when the component has no caption value descriptor; the caption then always comes
        /// from _captionDefaultTextId.
        /// </summary>
        private readonly ValueAndDescriptor _captionValueAndDescriptor;

        private string _backingFieldComponentCaption = string.Empty;
        public string ComponentCaption
        {
            get => _backingFieldComponentCaption;
            private set
            {
                // Skips the notification when the text is unchanged, so repeated updates with the
                // same text do not re-render.
                if (_backingFieldComponentCaption == value) { return; }
                _backingFieldComponentCaption = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Builds the status and caption holders right away but leaves the displayed values empty
        /// until OnResumeAsync calls ReloadValues, which also replaces StatusInfo with a fresh
        /// instance.
        /// </summary>
        public DashboardPageComponentItemViewModel(string connectionId, Component component, CacheKey cacheKey) : base(null)
        {
            Component = component;
            CacheKey = cacheKey;

            _connectionId = connectionId;
            _captionDefaultTextId = component.CaptionTextId;

            if (component.Status != null)
            {
                StatusInfo = new ValueAndDescriptor(component.Status, cacheKey);
            }

            if (component.CaptionValueDescriptor != null)
            {
                _captionValueAndDescriptor = new ValueAndDescriptor(component.CaptionValueDescriptor, cacheKey);
            }
        }

        public override Task OnResumeAsync()
        {
            // Must run before the ids are collected below, or ValueInfos would still be empty
            // after a suspend and its ids would not be subscribed.
            ReloadValues();
            UpdateComponentCaption();

            // Register for value updates.
            IComponentsModel compModel = SimpleIoc.Default.GetInstance<IComponentsModel>();
            // Registers the tile as an observer for the connection; the ids it wants are added
            // separately below.
            compModel.RegisterForValueChanges(_connectionId, this);

            // Collects the caption, displayed and status ids. For example, a caption, three values
            // and a status give five ids, and an id shared between them is added twice.
            var idsToSubscribe = new List<string>();
            lock (_valueInfosLock)
            {
                if (_captionValueAndDescriptor != null)
                {
                    idsToSubscribe.Add(_captionValueAndDescriptor.ValueDescriptor.Id);
                }

                idsToSubscribe.AddRange(ValueInfos.Select(x => x.ValueAndDescriptor.ValueDescriptor.Id));
                if (StatusInfo != null)
                {
                    idsToSubscribe.Add(StatusInfo.ValueDescriptor.Id);
                }
            }

            // Skips the subscription call when the tile has no caption, values or status.
            if (idsToSubscribe.Count != 0)
            {
                compModel.UpdateValueSubscriptionAdd(_connectionId, this, idsToSubscribe);
            }

            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            // Unregister from value updates.
            SimpleIoc.Default.GetInstance<IComponentsModel>().UnregisterFromValueChanges(_connectionId, this);

            lock (_valueInfosLock)
            {
                // Only the displayed values are dropped; the status and caption holders stay and
                // are reused or rebuilt on the next resume.
                ValueInfos.Clear();
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Feeds each incoming value to the status, the caption and every displayed value.
        /// Notifications are raised after the lock is released, and the caption is recomputed only
        /// when its value reported a change.
        /// </summary>
        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            bool statusValueChanged = false;
            bool captionValueChanged = false;
            lock (_valueInfosLock)
            {
                foreach (IValue val in args.ValueUpdates)
                {
                    // Local copy because UpdateValue takes it by ref; a replacement made by one
                    // holder is what the later holders receive.
                    IValue v = val;
                    if (StatusInfo != null && StatusInfo.UpdateValue(ref v))
                    {
                        statusValueChanged = true;
                    }
                    
                    if (_captionValueAndDescriptor != null && _captionValueAndDescriptor.UpdateValue(ref v))
                    {
                        captionValueChanged = true;
                    }
                    
                    foreach (ValueAndDescriptorViewModel info in ValueInfos)
                    {
                        info.UpdateValue(v);
                    }
                }
            }

            if (statusValueChanged)
            {
                RaisePropertyChanged(nameof(StatusInfo));
            }

            if (captionValueChanged)
            {
                UpdateComponentCaption();
            }
        }

        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
            // Only a full disconnect matters; other status transitions leave the values as they
            // are.
            if (args.Status != ConnectionStatus.Disconnected)
            {
                return;
            }

            // Connection was lost. Reset values.
            lock (_valueInfosLock)
            {
                if (StatusInfo != null)
                {
                    StatusInfo.ResetValues();
                    // The caption value is not reset here, so the caption keeps its last text.
                    RaisePropertyChanged(nameof(StatusInfo));
                }

                foreach (ValueAndDescriptorViewModel info in ValueInfos)
                {
                    info.ResetValues();
                }
            }
        }

        private void ReloadValues()
        {
            // Resolved on each reload, so the visibility checks use the connection's current
            // state.
            IBoilerConnection conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(_connectionId);
            if (conn == null)
            {
                // Without a connection the previous list and status stay unchanged.
                Logger.Error("[DashboardPageComponentItemViewModel.ReloadValues] Connection could not be resolved.");
                return;
            }

            // Visible overview values, deduplicated by Id and cut to four. For example, six
            // overview entries with one hidden and one repeated id leave four, and all four are
            // kept.
            List<IValueDescriptor> valuesToShow = 
                Component.OverviewValues?.Where(x => conn.IsValueVisible(x)).DistinctBy(x => x.Id).Take(NUMBER_OF_VALUES_TO_SHOW).ToList();
            // Null means the component defines no overview values; empty means all of them were
            // hidden.
            if (valuesToShow == null || valuesToShow.IsEmpty())
            {
                // If nothing was defined as overview, use the first four visible leaf values that aren't an action as fallback.
                var fallbackValues = new List<IValueDescriptor>(NUMBER_OF_VALUES_TO_SHOW);
                // Walks the flattened value tree in order, skipping actions, hidden values and ids
                // already taken, and stops once four are collected. Fewer than four are shown if
                // the tree runs out first.
                foreach (IValueDescriptor x in Component.Values.Flatten().Where(v => v.ValueCategory != ValueCategory.Action))
                {
                    if (fallbackValues.Count == NUMBER_OF_VALUES_TO_SHOW)
                    {
                        break;
                    }

                    if (conn.IsValueVisible(x) && fallbackValues.All(r => r.Id != x.Id))
                    {
                        fallbackValues.Add(x);
                    }
                }

                valuesToShow = fallbackValues;
            }

            lock (_valueInfosLock)
            {
                ValueInfos.Clear();
                foreach (IValueDescriptor v in valuesToShow)
                {
                    ValueInfos.Add(new ValueAndDescriptorViewModel(new ValueAndDescriptor(v, CacheKey)));
                }

                // StatusInfo is rebuilt here as well, replacing the instance made by the
                // constructor or by the previous reload.
                StatusInfo = Component.Status != null ? new ValueAndDescriptor(Component.Status, CacheKey) : null;
            }

            // Raised outside the lock; ValueInfos is a plain list, so the view only sees its new
            // contents through this notification.
            RaisePropertyChanged(nameof(ValueInfos));
            RaisePropertyChanged(nameof(StatusInfo));
        }

        private void UpdateComponentCaption()
        {
            lock (_valueInfosLock)
            {
                // A caption value that converts to blank or to "---" is treated as missing.
                if (_captionValueAndDescriptor?.Value != null)
                {
                    string text = ValueConversionUtil.ToString(in _captionValueAndDescriptor, ViewLocalizationManager.Instance.UiCulture);
                    if (!string.IsNullOrWhiteSpace(text) && text != "---")
                    {
                        // We have a text.
                        ComponentCaption = text;
                        return;
                    }
                }
            }

            // Fall back to default-caption.
            ILanguageManager langManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
            // Also reached when there is no caption descriptor or no value has arrived yet.
            ComponentCaption = langManager.GetString(_captionDefaultTextId, CacheKey);
        }
    }
}
