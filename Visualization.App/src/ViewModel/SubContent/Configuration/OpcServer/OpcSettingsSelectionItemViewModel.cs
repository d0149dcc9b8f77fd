/*
 * Wraps one value descriptor from the selection list, together with its cache key and the
 * identifier of the source it came from. Marking it as mapped goes through the inherited selection
 * flag, and dragging it hands a DragDropData struct to the mapping rows.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Communication.Common.Values;
using GalaSoft.MvvmLight;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Components.Values;

namespace Visualization.App.ViewModel.SubContent.Configuration.OpcServer
{
    /// <summary>
    /// Viewmodel for a single item of the value selection list in the OPC settings view.
    /// </summary>
    internal class OpcSettingsSelectionItemViewModel : AbstractComponentValueViewModel, IComponentValueViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Carried into the drag data, because OpcSettingsMappingItemViewModel.CanDrop accepts a
        /// drop only when this identifier equals its own source identifier.
        /// </summary>
        private readonly string _sourceId;

        public OpcSettingsSelectionItemViewModel(IValueDescriptor valueDescriptor, CacheKey cacheKey, string sourceId) : base(valueDescriptor, cacheKey)
        {
            _sourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
        }

        /// <summary>
        /// The ID of the value descriptor.
        /// </summary>
        public string ValueId => ValueDescriptor.Id;

        /// <summary>
        /// True if the value is currently assigned to the configuration.
        /// </summary>
        public bool IsAddedToMapping
        {
            // Holds no state of its own: it reads and writes the inherited IsSelected, and raises
            // its own change notification only when the value actually changes.
            get => IsSelected;
            set
            {
                if (IsSelected == value)
                {
                    return;
                }
                IsSelected = value;
                RaisePropertyChanged("IsAddedToMapping");
            }
        }

        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The mapping row's Drop casts the dragged object back to this struct and uses the
        /// descriptor and cache key to look up caption and unit text.
        /// </summary>
        public DragDropData CreateDragDropData()
        {
            return new DragDropData(_sourceId, ValueDescriptor, CacheKey);
        }

        /// <summary>
        /// The explicit interface member forwards to the inherited method of the same name, passing
        /// the term by readonly reference.
        /// </summary>
        void IComponentValueViewModel.UpdateDoesMatchSearchTerm(in string filterTerm)
        {
            UpdateDoesMatchSearchTerm(in filterTerm);
        }

        internal readonly struct DragDropData
        {
            public string SourceIdentifier { get; }
            public IValueDescriptor ValueDescriptor { get; }
            public CacheKey CacheKey { get; }

            public DragDropData(string sourceIdentifier, IValueDescriptor valueDescriptor, CacheKey cacheKey)
            {
                SourceIdentifier = sourceIdentifier ?? throw new ArgumentNullException(nameof(sourceIdentifier));
                ValueDescriptor = valueDescriptor ?? throw new ArgumentNullException(nameof(valueDescriptor));
                CacheKey = cacheKey;
            }
        }
    }
}
