/*
 * View model for a time schedule value that holds one TimeScheduleEntryViewModel per schedule
 * entry. The entry list is built once in the constructor and filled from any referenced values
 * that are already present. After that, UpdateValue and ResetValue pass each update or reset to
 * every entry and raise a change notification for the list. A lazily created async command opens
 * the edit dialog for a chosen day.
 */
namespace Visualization.App.ViewModel.SubContent.Components.Values
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using ZENROVEX.MVVM.Command;

    using Common.Util;

    using Communication.Common.Values;
    using Communication.Common.Values.Concrete;
    using Communication.Common.Values.Descriptor;

    #endregion

    /// <summary>
    /// Represents a <see cref="ComponentValueViewModel"/> for <see cref="TimeScheduleValue"/>s.
    /// </summary>
    internal class ComponentTimeScheduleValueViewModel : ComponentValueViewModel
    {
        #region constructors

        public ComponentTimeScheduleValueViewModel(ValueAndDescriptor valueAndDescriptor, bool isForcingEnabled)
            : base(valueAndDescriptor, isForcingEnabled)
        {
            // The list is built once here and never replaced. Updates change the entries in place.
            TimeScheduleEntries = SetupTimeScheduleEntryViewModels(in valueAndDescriptor);
        }

        #endregion

        #region properties

        /// <summary>
        /// Gets the time schedule entries.
        /// </summary>
        public IReadOnlyList<TimeScheduleEntryViewModel> TimeScheduleEntries { get; }

        #endregion

        #region methods

        /// <inheritdoc cref="IComponentValueViewModel.UpdateValue"/>
        public override void UpdateValue(IReadOnlyList<IValue> valueUpdates)
        {
            base.UpdateValue(valueUpdates);

            bool stateUpdated = false;
            foreach (TimeScheduleEntryViewModel entry in TimeScheduleEntries)
            {
                // Every entry is updated, with no stop at the first change, so each one sees the
                // whole batch of updates.
                if (entry.UpdateValue(valueUpdates))
                {
                    stateUpdated = true;
                }
            }

            if (stateUpdated)
            {
                // The change is raised only when at least one entry reported that it changed,
                // which avoids needless UI refreshes.
                RaisePropertyChanged(nameof(TimeScheduleEntries));
            }
        }

        public override void ResetValue()
        {
            base.ResetValue();
            foreach (TimeScheduleEntryViewModel entry in TimeScheduleEntries)
            {
                entry.ResetValue();
            }

            // A reset always raises the change, whether or not any entry actually changed.
            RaisePropertyChanged(nameof(TimeScheduleEntries));
        }

        #endregion

        private static List<TimeScheduleEntryViewModel> SetupTimeScheduleEntryViewModels(in ValueAndDescriptor valueAndDescriptor)
        {
            IValueDescriptor valueDescriptor = valueAndDescriptor.ValueDescriptor;
            // A null descriptor also fails this test, and its type name in the message is then
            // empty.
            if (valueDescriptor is not TimeScheduleValueDescriptor tsDescriptor)
            {
                throw new NotSupportedException($"Value descriptor of type {valueDescriptor?.GetType().Name} is not supported for {nameof(ComponentTimeScheduleValueViewModel)}");
            }

            // The bool result is ignored. A null out list just means entries start without values.
            valueAndDescriptor.TryGetReferencedValues(out IReadOnlyList<IValue>? referencedValues);


            // A legacy descriptor gives one entry per listed time window, using that window's own
            // id and day.
            if (tsDescriptor is TimeScheduleValueDescriptorLegacy legacyDescriptor)
            {
                return legacyDescriptor.TimeWindows.Select(x =>
                {
                    var viewModel = new TimeScheduleEntryViewModel(x.WindowId, x.Day);
                    if (referencedValues is not null)
                    {
                        viewModel.UpdateValue(referencedValues);
                    }

                    return viewModel;
                }).ToList();
            }

            // Otherwise, each day returned by GetEnumValuesStartingWith gets an entry, and all of
            // these entries share the descriptor's id.
            string id = tsDescriptor.Id;
            var entries = EnumExtensions.GetEnumValuesStartingWith(DayOfWeek.Monday)
                                        .Select(day =>
                                        {
                                            var viewModel = new TimeScheduleEntryViewModel(id, day);
                                            if (referencedValues is not null)
                                            {
                                                viewModel.UpdateValue(referencedValues);
                                            }

                                            return viewModel;
                                        })
                                        .ToList();

            return entries;
        }

        #region properties

        private IAsyncCommand<DayOfWeek>?  _backingFieldOpenEditTimeScheduleEditDialogCommand;
        public IAsyncCommand<DayOfWeek>  OpenEditTimeScheduleEditDialogCommand
        {
            get
            {
                // The command is created on first access and cached, so bindings always receive
                // the same instance.
                _backingFieldOpenEditTimeScheduleEditDialogCommand ??= new AsyncCommand<DayOfWeek>(
                    async dayToEdit =>
                    {
                        // ConfigureAwait(true) resumes on the captured context, which keeps the
                        // dialog work on the UI context it started from.
                        await OpenValueEditDialogAsync(dayToEdit).ConfigureAwait(true);
                    },
                    this);
                return _backingFieldOpenEditTimeScheduleEditDialogCommand;
            }
        }

        #endregion
    }
}
