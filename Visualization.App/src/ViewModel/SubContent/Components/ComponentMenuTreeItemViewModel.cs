/*
 * Builds one node of a component menu tree and keeps its visible contents in sync with a
 * visibility evaluator and a search term. The constructor splits the given sub-nodes into child
 * menus and plain values, makes this node their Parent, and keeps both full lists.
 * UpdateVisibility walks those full lists recursively and rebuilds Menus, Values and the combined
 * ValuesAndMenus from the visible entries only. UpdateDoesMatchSearchTerm and GetValuesRecursive
 * then walk only those visible lists, so their results depend on the last visibility pass.
 * BubbleEvent hands an event up the Parent chain until some node marks it handled.
 */
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Components;
using Visualization.App.ViewModel.Helper;

namespace Visualization.App.ViewModel.SubContent.Components
{
    internal class ComponentMenuTreeItemViewModel : BaseViewModel, IComponentMenuTreeItemViewModel
    {
        /// <summary>
        /// Shared empty lists are assigned whenever a node shows nothing, so a hidden or empty node
        /// gets no new list on each visibility pass.
        /// </summary>
        protected static readonly IReadOnlyList<IComponentMenuTreeItemViewModel> EMPTY_COLLECTION = new List<IComponentMenuTreeItemViewModel>(0);
        protected static readonly IReadOnlyList<IComponentValueViewModel> EMPTY_COLLECTION_VALUES = new List<IComponentValueViewModel>(0);
        /// <summary>
        /// Full, unfiltered lists fixed at construction; every visibility pass starts from these,
        /// while Menus and Values hold only what was visible after the last pass.
        /// </summary>
        private readonly IReadOnlyList<IComponentValueViewModel> _allValues;
        private readonly IReadOnlyList<IComponentMenuTreeItemViewModel> _allChildren;

        public ExpansionState ExpansionState { get; } = new();

        /// <summary>
        /// value and subNodes must not be null; cacheKey and componentRoot are stored as given.
        /// Until the first UpdateVisibility, Menus and Values hold every sub-node, while IsVisible
        /// is still false.
        /// </summary>
        public ComponentMenuTreeItemViewModel(IValueDescriptor value, CacheKey cacheKey,
            IEnumerable<IComponentValueViewModel> subNodes, Component componentRoot)
        {
            if (subNodes == null)
                throw new ArgumentNullException(nameof(subNodes));

            ValueDescriptor = value ?? throw new ArgumentNullException(nameof(value));
            CacheKey = cacheKey;
            ComponentRoot = componentRoot;

            // Besides sorting, this sets this node as Parent of every sub-node, which is the link
            // BubbleEvent climbs.
            SortSubNodesToChildrenAndParameter(subNodes, this, out List<IComponentMenuTreeItemViewModel> children, out List<IComponentValueViewModel> values);

            Menus = children;
            Values = values;
            ValuesAndMenus = new Common.Data.CombinedList<IComponentValueViewModel>(Values, Menus);
            _allChildren = children;
            _allValues = values;
        }

        /// <summary>
        /// Menu nodes need no work on resume or suspend; ComponentRootItemViewModel overrides both
        /// to manage its caption subscription.
        /// </summary>
        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetBackingField(ref _isSelected, value);
        }

        private bool _backingFieldIsVisible;
        public bool IsVisible
        {
            get => _backingFieldIsVisible;
            private set => SetBackingField(ref _backingFieldIsVisible, value);
        }

        /// <summary>
        /// Starts true so that, before any search has run, every node counts as matching.
        /// </summary>
        private bool _backingFieldDoesMatchSearchTerm = true;
        public bool DoesMatchSearchTerm
        {
            get => _backingFieldDoesMatchSearchTerm;
            private set => SetBackingField(ref _backingFieldDoesMatchSearchTerm, value);
        }

        private bool _backingFieldDoesMatchSearchTermSubMenus = true;
        public bool DoesMatchSearchTermSubMenus
        {
            get => _backingFieldDoesMatchSearchTermSubMenus;
            private set => SetBackingField(ref _backingFieldDoesMatchSearchTermSubMenus, value);
        }

        public IValueDescriptor ValueDescriptor { get; }
        public ITextId CaptionTextId => ValueDescriptor.CaptionTextId;
        public ITextId InfoTextId => ValueDescriptor.InfoTextId;

        public CacheKey CacheKey { get; }

        public IComponentMenuTreeItemViewModel? Parent { get; set; }
        public IReadOnlyList<IComponentMenuTreeItemViewModel> Menus { get; private set; }
        public IReadOnlyList<IComponentValueViewModel> Values { get; private set; }
        public IReadOnlyList<IComponentValueViewModel> ValuesAndMenus { get; private set; }
        public IReadOnlyList<IComponentValueViewModel> AllValues => _allValues;

        /// <summary>
        /// Synchronized locks on this instance, so concurrent calls on the same node run one after
        /// another. Returns the new visibility only when IsVisible changed and null when it stayed
        /// the same; a null evaluator is logged and gives false with no state changed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual bool? UpdateVisibility(IValueVisibilityEvaluator evaluator)
        {
            if (evaluator == null)
            {
                Logger.Error($"[{nameof(ComponentMenuTreeItemViewModel)}.{nameof(UpdateVisibility)}] Null argument.");
                return false;
            }

            // When the node itself is hidden its children are not evaluated at all and its lists
            // are emptied in the else branch.
            var isVisible = evaluator.IsValueVisible(ValueDescriptor);
            if (isVisible)
            {
                var subMenuCount = 0;
                var valueCount = 0;
                // Only RemoteParameters nodes are hidden for being empty; other categories stay
                // visible with nothing inside. Example: a RemoteParameters node whose 3 values are
                // all hidden and that has no menus ends with valueCount 0 and subMenuCount 0, so
                // isVisible becomes false.
                var hideIfAllValuesAreHidden = ValueDescriptor.ValueCategory == ValueCategory.RemoteParameters;
                foreach (var subMenu in _allChildren)
                {
                    // Each child is updated before its IsVisible is read, so the count reflects
                    // this pass; the child's return value is not used.
                    subMenu.UpdateVisibility(evaluator);
                    if (subMenu.IsVisible)
                        subMenuCount++;
                }

                foreach (var value in _allValues)
                {
                    value.UpdateVisibility(evaluator);
                    if (value.IsVisible)
                        valueCount++;
                }

                if (hideIfAllValuesAreHidden && valueCount == 0 && subMenuCount == 0)
                    isVisible = false;

                // The counts decide between a fresh filtered list and the shared empty list, so
                // all three lists are replaced on every visible pass.
                Values = valueCount > 0 ? _allValues.Where(x => x.IsVisible).ToList() : EMPTY_COLLECTION_VALUES;
                Menus = subMenuCount > 0 ? _allChildren.Where(x => x.IsVisible).ToList() : EMPTY_COLLECTION;
                ValuesAndMenus =
                    valueCount > 0 || subMenuCount > 0
                        ? new Common.Data.CombinedList<IComponentValueViewModel>(Values, Menus)
                        : EMPTY_COLLECTION_VALUES;
            }
            else
            {
                Menus = EMPTY_COLLECTION;
                Values = EMPTY_COLLECTION_VALUES;
                ValuesAndMenus = EMPTY_COLLECTION_VALUES;
            }

            // Raised on every call, because the list instances may have been replaced even when
            // their contents did not change.
            RaisePropertyChanged(nameof(Menus));
            RaisePropertyChanged(nameof(Values));
            RaisePropertyChanged(nameof(ValuesAndMenus));

            // Callers can tell "no change" (null) from "became hidden" (false).
            if (IsVisible != isVisible)
            {
                IsVisible = isVisible;
                return isVisible;
            }

            return null;
        }

        /// <summary>
        /// Menu nodes carry no value of their own; ComponentRootItemViewModel overrides this and
        /// UpdateValue to keep its caption value current.
        /// </summary>
        public virtual void ResetValue()
        {
        }

        public virtual void UpdateValue(IReadOnlyList<IValue> valueUpdates)
        {
        }

        /// <summary>
        /// The explicit interface member forwards to the public method, so calls through either
        /// interface run the same search update.
        /// </summary>
        void IComponentValueViewModel.UpdateDoesMatchSearchTerm(in string filterTerm)
        {
            UpdateDoesMatchSearchTerm(in filterTerm);
        }

        public void SetIsForcingEnabled(bool isForcingEnabled)
        {
        }

        /// <summary>
        /// Depth-first: this node's visible values first, then each visible menu in turn.
        /// Cancellation is checked before every item and simply returns, leaving the rest unvisited
        /// without throwing.
        /// </summary>
        public void GetValuesRecursive(Action<IComponentValueViewModel> action, CancellationToken cancellationToken)
        {
            var values = Values;
            for (var i = 0; i < values.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;
                IComponentValueViewModel value = values[i];
                action.Invoke(value);
            }

            for (var i = 0; i < Menus.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                Menus[i].GetValuesRecursive(action, cancellationToken);
            }
        }

        /// <summary>
        /// Wraps the action in a type check: an item that is not a T is logged as an error and
        /// skipped, and the traversal goes on to the next item.
        /// </summary>
        public void GetValuesRecursive<T>(Action<T> action, CancellationToken cancellationToken)
            where T : IComponentValueViewModel
        {
            GetValuesRecursive(x =>
            {
                if (x is T typedViewModel)
                {
                    action.Invoke(typedViewModel);
                    return;
                }

                Logging.Logger.Default()
                    .Error($"[{nameof(ComponentMenuTreeItemViewModel)}.{nameof(GetValuesRecursive)}] Unexpected type '{x?.GetType().Name}', expected: '{typeof(T).Name}'");
            }, cancellationToken);
        }

        /// <summary>
        /// A node matches when any visible value or any visible submenu matches;
        /// DoesMatchSearchTermSubMenus counts only the submenus. A node with no visible entries
        /// ends up not matching. With an empty term the expansion state is switched to false before
        /// recomputing; with a non-empty term it is switched to true afterwards.
        /// </summary>
        public void UpdateDoesMatchSearchTerm(in string filterTerm)
        {
            var filterTermNullOrEmpty = string.IsNullOrEmpty(filterTerm);
            if (filterTermNullOrEmpty)
                ExpansionState.SwitchState(false);

            var matches = false;
            var values = Values;
            for (var i = 0; i < values.Count; i++)
            {
                IComponentValueViewModel value = values[i];
                value.UpdateDoesMatchSearchTerm(in filterTerm);
                // The guard only skips a redundant assignment: the loop never stops early, so
                // every visible value has its own match flag refreshed.
                if (!matches && value.DoesMatchSearchTerm)
                    matches = true;
            }

            var menusMatch = false;
            var menus = Menus;
            for (var i = 0; i < menus.Count; i++)
            {
                IComponentMenuTreeItemViewModel menu = menus[i];
                menu.UpdateDoesMatchSearchTerm(in filterTerm);
                if (menu.DoesMatchSearchTerm)
                {
                    matches = true;
                    menusMatch = true;
                }
            }

            DoesMatchSearchTerm = matches;
            DoesMatchSearchTermSubMenus = menusMatch;
            if (!filterTermNullOrEmpty)
                ExpansionState.SwitchState(true);
        }

        /// <summary>
        /// Each node first runs OnBubbleEvent, then passes the event to Parent if it is still
        /// unhandled; climbing ends at a handler or at a node whose Parent is null.
        /// </summary>
        public void BubbleEvent(BubbleEventArgs eventArgs)
        {
            if (eventArgs.IsHandled) return;
            OnBubbleEvent(eventArgs);
            if (!eventArgs.IsHandled)
                Parent?.BubbleEvent(eventArgs);
        }

        public Component ComponentRoot { get; }

        protected virtual void OnBubbleEvent(BubbleEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Sorts by runtime type: anything that implements IComponentMenuTreeItemViewModel becomes
        /// a child menu, and everything else becomes a value, with input order kept within each
        /// list. TrimExcess shrinks capacity because these lists are kept for the node's lifetime.
        /// </summary>
        private static void SortSubNodesToChildrenAndParameter(IEnumerable<IComponentValueViewModel> subNodes, IComponentMenuTreeItemViewModel parent,
            out List<IComponentMenuTreeItemViewModel> children, out List<IComponentValueViewModel> values)
        {
            children = new List<IComponentMenuTreeItemViewModel>();
            values = new List<IComponentValueViewModel>();

            foreach (var subNode in subNodes)
            {
                subNode.Parent = parent;
                if (subNode is IComponentMenuTreeItemViewModel vm)
                    children.Add(vm);
                else
                    values.Add(subNode);
            }

            children.TrimExcess();
            values.TrimExcess();
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
