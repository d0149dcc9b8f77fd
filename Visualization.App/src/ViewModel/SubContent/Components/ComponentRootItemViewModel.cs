/*
 * Makes a tree root for one component, passing the component as both its descriptor and its
 * ComponentRoot, and adds a display caption. The caption comes from a live caption value when the
 * component has a caption value descriptor and that value yields usable text; otherwise it comes
 * from the language manager through the default text id. OnResumeAsync sets the caption, registers
 * this object with the components model for its source id, and subscribes to the caption value;
 * OnSuspendAsync unregisters. Updates arriving through UpdateValue or OnValuesReceived refresh the
 * caption when the caption value changed.
 */
using Common.Util;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.Plugin;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.SubContent.Components
{
    internal class ComponentRootItemViewModel : ComponentMenuTreeItemViewModel, IValueObserver
    {
        private readonly ITextId _captionDefaultTextId;
        private readonly ValueAndDescriptor? _captionValueAndDescriptor;
        private readonly string _sourceId;
        /// <summary>
        /// Prevents a second registration on repeated resumes, and makes suspend unregister only
        /// after a registration.
        /// </summary>
        private bool _isSubscribedToValueUpdates;
        private string _backingFieldComponentCaption = string.Empty;

        public ComponentRootItemViewModel(Component component, CacheKey cacheKey, IEnumerable<IComponentValueViewModel> subNodes, string sourceId)
            : base(component, cacheKey, subNodes, component)
        {
            _sourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
            _captionDefaultTextId = component.CaptionTextId;
            // Without a caption value descriptor the caption always comes from the default text
            // id, and resume never subscribes.
            if (component.CaptionValueDescriptor is not null)
                _captionValueAndDescriptor = new ValueAndDescriptor(component.CaptionValueDescriptor, cacheKey);
        }

        public override async Task OnResumeAsync()
        {
            await base.OnResumeAsync().ConfigureAwait(false);

            // Setting the caption before subscribing gives it text at once; while no caption value
            // has arrived, this falls back to the default text.
            UpdateComponentCaption();

            if (!_isSubscribedToValueUpdates &&
                _captionValueAndDescriptor is not null &&
                _sourceId is not null)
            {
                var captionValueId = _captionValueAndDescriptor.ValueDescriptor.Id;
                var componentsModel = SimpleIoc.Default.GetInstance<Model.Components.IComponentsModel>();
                componentsModel.RegisterForValueChanges(_sourceId, this);
                // Subscribes to exactly one value id, the caption's, as a one-element array.
                componentsModel.UpdateValueSubscriptionAdd(_sourceId, this, captionValueId.Yield().ToArray());
                _isSubscribedToValueUpdates = true;
            }
        }

        public override async Task OnSuspendAsync()
        {
            await base.OnSuspendAsync().ConfigureAwait(false);

            if (_isSubscribedToValueUpdates)
            {
                SimpleIoc.Default.GetInstance<Model.Components.IComponentsModel>().UnregisterFromValueChanges(_sourceId, this);
                // Clearing the flag lets the next resume register again.
                _isSubscribedToValueUpdates = false;
            }
        }

        public string ComponentCaption
        {
            get => _backingFieldComponentCaption;
            private set => SetBackingField(ref _backingFieldComponentCaption, value);
        }

        /// <summary>
        /// Clears the stored caption value and recomputes the caption from it, so the visible text
        /// follows the reset.
        /// </summary>
        public override void ResetValue()
        {
            base.ResetValue();

            if (_captionValueAndDescriptor is not null)
            {
                _captionValueAndDescriptor.ResetValues();
                UpdateComponentCaption();
            }
        }

        public override void UpdateValue(IReadOnlyList<IValue> valueUpdates)
        {
            base.UpdateValue(valueUpdates);

            if (_captionValueAndDescriptor is not null)
            {
                // The caption is recomputed only when this returns true.
                if (_captionValueAndDescriptor.UpdateValue(ref valueUpdates))
                    UpdateComponentCaption();
            }
        }

        /// <summary>
        /// Notifications from the components model follow the same path as UpdateValue.
        /// </summary>
        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            if (_captionValueAndDescriptor is not null)
            {
                var valueUpdates = args.ValueUpdates;
                if (_captionValueAndDescriptor.UpdateValue(ref valueUpdates))
                    UpdateComponentCaption();
            }
        }

        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
        }

        /// <summary>
        /// Filter handler for the visible-components CollectionViewSource: it accepts a
        /// ComponentRootItemViewModel only while IsVisible is true and rejects every other item.
        /// </summary>
        public static void FilterVisibleComponentsViewSource(object sender, FilterEventArgs e)
        {
            if (e.Item is ComponentRootItemViewModel vm)
                e.Accepted = vm.IsVisible;
            else
                e.Accepted = false;
        }

        /// <summary>
        /// Live text, converted with the UI culture, is used only when it is not blank and not
        /// "---". Example: a value that converts to "---" gives the default caption from the
        /// language manager.
        /// </summary>
        private void UpdateComponentCaption()
        {
            if (_captionValueAndDescriptor?.Value is not null)
            {
                var text = ValueConversionUtil.ToString(in _captionValueAndDescriptor, ViewLocalizationManager.Instance.UiCulture);
                if (!string.IsNullOrWhiteSpace(text) && text != "---")
                {
                    ComponentCaption = text;
                    return;
                }
            }

            var languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
            ComponentCaption = languageManager.GetString(_captionDefaultTextId, CacheKey);
        }
    }
}
