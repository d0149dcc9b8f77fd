/*
 * Base view model for one value in the component menu tree, wrapping an IValueDescriptor and a
 * CacheKey used for localized text lookups. Caption text is fetched from the shared language
 * manager and kept, while InfoText is looked up on every read and falls back to the caption.
 * Visibility and search-match state are stored in change-notifying properties. A caller first
 * turns the raw filter term into its cleaned form with GetCleanedFilterTerm, then passes that to
 * UpdateDoesMatchSearchTerm, which cleans the caption the same way and tests whether it contains
 * the term.
 */
namespace Visualization.App.ViewModel.SubContent.Components.Values
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    using Communication.Common.Caching;
    using Communication.Common.Data.Text;
    using Communication.Common.Values;
    using Communication.Plugin;

    using GalaSoft.MvvmLight.Ioc;

    using Visualization.App.Model.Common.Localization;
    using Visualization.App.Model.Components;

    #endregion

    /// <summary>
    /// Represents the view model for an <see cref="IValueDescriptor"/>.
    /// </summary>
    internal abstract partial class AbstractComponentValueViewModel : BaseViewModel, IComponentValueViewModel
    {
        #region constants

        /// <summary>
        /// Contains singleton instance of multi language manager.
        /// </summary>
        protected static readonly ILanguageManager LANGUAGE_MANAGER = SimpleIoc.Default.GetInstance<ILanguageManager>();

        #endregion

        #region fields

        /// <summary>
        /// Protected so that subclasses overriding IsSelected can read and write the same backing
        /// field.
        /// </summary>
        protected bool BackingFieldIsSelected = false;

        private bool _backingFieldIsVisible;
        private string? _backingFieldValueCaption;
        /// <summary>
        /// Starts as true so that every value shows before any filter has been applied.
        /// </summary>
        private bool _backingFieldDoesMatchSearchTerm = true;

        #endregion

        #region constructors

        protected AbstractComponentValueViewModel(IValueDescriptor valueDescriptor,
                                                  CacheKey cacheKey)
            : base(null)
        {
            ValueDescriptor = valueDescriptor ?? throw new ArgumentNullException(nameof(valueDescriptor));
            CacheKey = cacheKey;
        }

        #endregion

        #region properties

        /// <inheritdoc cref="BaseViewModel.IsSelected" />
        public virtual bool IsSelected
        {
            get => BackingFieldIsSelected;
            set => SetBackingField(ref BackingFieldIsSelected, value);
        }

        /// <summary>
        /// Gets whether this <see cref="AbstractComponentValueViewModel"/> is visible to the user or not.
        /// </summary>
        public bool IsVisible
        {
            get => _backingFieldIsVisible;
            protected set => SetBackingField(ref _backingFieldIsVisible, value);
        }

        public bool DoesMatchSearchTerm
        {
            get => _backingFieldDoesMatchSearchTerm;
            private set => SetBackingField(ref _backingFieldDoesMatchSearchTerm, value);
        }

        /// <summary>
        /// Gets the underlying <see cref="IValueDescriptor"/>.
        /// </summary>
        public IValueDescriptor ValueDescriptor { get; }

        /// <summary>
        /// Gets the unique text id of the caption.
        /// </summary>
        public ITextId CaptionTextId => ValueDescriptor.CaptionTextId;

        /// <summary>
        /// Gets the caption.
        /// </summary>
        public string Caption
        {
            get
            {
                // The check runs on every read, so an empty string from the language manager is
                // not kept and is looked up again on the next read.
                if (string.IsNullOrEmpty(_backingFieldValueCaption))
                {
                    _backingFieldValueCaption = LANGUAGE_MANAGER.GetString(CaptionTextId, CacheKey);
                }

                return _backingFieldValueCaption;
            }
        }

        /// <summary>
        /// Gets the unique text id of the info.
        /// </summary>
        public ITextId InfoTextId => ValueDescriptor.InfoTextId;

        /// <summary>
        /// Gets the info text.
        /// </summary>
        public string InfoText
        {
            get
            {
                // No info id, or an info id whose text is blank, falls back to the caption, so a
                // tooltip is never empty while a caption exists.
                if (InfoTextId.IsNullOrEmpty())
                {
                    return Caption;
                }

                string? infoText = LANGUAGE_MANAGER.GetString(InfoTextId, CacheKey);
                if (string.IsNullOrWhiteSpace(infoText))
                {
                    return Caption;
                }

                return infoText;
            }
        }

        /// <summary>
        /// Contains cache key to get the correct text.
        /// </summary>
        public CacheKey CacheKey { get; }

        public IComponentMenuTreeItemViewModel? Parent { get; set; }

        #endregion

        #region methods

        [GeneratedRegex(@"(\s|\-|\:|\(|\)|\.)")]
        private static partial Regex GetFilterReplaceRegex();

        /// <summary>
        /// Removes whitespace, '-', ':', '(', ')' and '.', then upper-cases with the invariant
        /// culture. For example, "Flow-Temp (1)" becomes "FLOWTEMP1". Input that is left empty,
        /// such as " - ", gives null.
        /// </summary>
        public static string? GetCleanedFilterTerm(string? filterTerm)
        {
            if (filterTerm is null)
            {
                return null;
            }

            string result = GetFilterReplaceRegex().Replace(filterTerm, "").ToUpperInvariant();
            return string.IsNullOrEmpty(result) ? null : result;
        }

        /// <inheritdoc cref="IComponentValueViewModel.UpdateVisibility"/>
        public virtual bool? UpdateVisibility(IValueVisibilityEvaluator evaluator)
        {
            if (evaluator is null)
            {
                // Returning false here looks the same to callers as a value that has just become
                // hidden.
                Logger.Error($"[{GetType().Name}.{nameof(UpdateVisibility)}] Null argument.");
                return false;
            }

            bool isVisible = evaluator.IsValueVisible(ValueDescriptor);
            // Returns null when visibility did not change. Otherwise it returns the new state, so
            // callers can tell a change from no change.
            if (IsVisible == isVisible)
            {
                // No change.
                return null;
            }

            IsVisible = isVisible;
            return isVisible;
        }

        /// <inheritdoc cref="IComponentValueViewModel.ResetValue"/>
        public virtual void ResetValue() { }

        /// <inheritdoc cref="IComponentValueViewModel.UpdateValue"/>
        public virtual void UpdateValue(IReadOnlyList<IValue> valueUpdates) { }

        /// <inheritdoc cref="IComponentValueViewModel.SetIsForcingEnabled"/>
        public virtual void SetIsForcingEnabled(bool isForcingEnabled) { }

        void IComponentValueViewModel.UpdateDoesMatchSearchTerm(in string filterTerm)
        {
            // The explicit interface member passes the call on to the public overload, which also
            // accepts null.
            UpdateDoesMatchSearchTerm(in filterTerm);
        }

        public void UpdateDoesMatchSearchTerm(in string? filterTerm)
        {
            if (filterTerm is null)
            {
                /* We cannot filter, therefore everything should be displayed. */
                DoesMatchSearchTerm = true;
                return;
            }

            string? cleanedCaption = GetCleanedFilterTerm(Caption);
            // The term is not cleaned here, so it must already be in cleaned, upper-case form.
            // Passing "flow" would never match "FLOWTEMP1". A caption that cleans to null never
            // matches.
            DoesMatchSearchTerm = cleanedCaption?.Contains(filterTerm, StringComparison.InvariantCulture) == true;
        }

        #endregion
    }
}
