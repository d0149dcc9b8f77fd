/*
 * Backs a settings dialog for one schema value item: caption, font size, value-only rendering,
 * icon, a link to another page, and conditional format rules (a default rule plus optional
 * below-threshold, above-threshold and equals rules). The constructor copies the item's current
 * state into view-model properties while _isFullyInitialized is false, so none of those
 * assignments write back. OnResumeAsync then sets the flag. After that, the item-level setters
 * push their changes into the item through its Update or Link methods, and format setters rebuild
 * the item's whole rule list in SaveConditionalFormatSettings. Validation runs through
 * IDataErrorInfo, which also refreshes IsAllInputValid, and ApplyCommand or CancelCommand finish
 * the dialog by handing a DialogResult to Completion.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight;
using Logging;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Core.Utils;
using Visualization.App.Model.SystemSchema.PageData;
using Visualization.App.View.Dialog;
using Visualization.App.ViewModel.Helper;

namespace Visualization.App.ViewModel.Dialog.Schema;

/// <summary>
/// Implements IDataErrorInfo so bindings can ask the indexer for per-property errors; the only
/// cross-field rule is the ordering of the above and below thresholds.
/// </summary>
internal class SchemaItemValueSettingsDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
{
    /// <summary>
    /// Threshold setters treat a change smaller than this as no change. For example, setting
    /// 5.0000004 over 5 differs by 4e-7, so it is ignored: no notifications and no save.
    /// </summary>
    private const double TOLERANCE = 0.000001;

    /// <summary>
    /// The item being edited. Getters for caption, font size, render mode and icon read straight
    /// from it, so it stays the single source for those values.
    /// </summary>
    private readonly ISchemaValueItem _itemModel;
    /// <summary>
    /// Read only when the constructor builds AvailablePageLinks; nothing rebuilds the list
    /// afterwards.
    /// </summary>
    private readonly IReadOnlyList<ISchemaPage> _linkablePages;

    /// <summary>
    /// Both arguments are required. The two Update calls run before _isFullyInitialized is set, so
    /// the property assignments they make only fill backing fields and raise notifications, and
    /// nothing is written back to the item yet.
    /// </summary>
    public SchemaItemValueSettingsDialogViewModel(ISchemaValueItem item, IReadOnlyList<ISchemaPage> linkablePages) : base(null)
    {
        _itemModel = item ?? throw new ArgumentNullException(nameof(item));
        _linkablePages = linkablePages ?? throw new ArgumentNullException(nameof(linkablePages));

        UpdatePageLinkProperties();
        UpdateConditionalFormatProperties();

        DoDarkenBackground = false;

        // The title is fixed here, so later caption edits do not change it. A null, empty or
        // whitespace caption falls back to the localized text.
        WindowTitle = string.IsNullOrWhiteSpace(_itemModel.Caption)
            ? ViewLocalizationManager.Instance.TXT_FORMATION
            : _itemModel.Caption;
    }

    /// <summary>
    /// False until OnResumeAsync runs. While false, setters skip writing to _itemModel and
    /// SaveConditionalFormatSettings returns at once. Nothing here resets it, so after the first
    /// resume every edit is written through immediately.
    /// </summary>
    private bool _isFullyInitialized;

    #region AvailablePageLinks

    /// <summary>
    /// The first entry is the 'no selection' item with a null id, followed by one entry per
    /// linkable page in list order.
    /// </summary>
    public IList<LocalizedItem<string>> AvailablePageLinks { get; } = new List<LocalizedItem<string>>();

    #endregion

    /// <summary>
    /// The selected list entry itself; the item is only given its id through LinkPage.
    /// </summary>
    private LocalizedItem<string> _backingFieldTargetPageLink;

    /// <summary>
    /// Marks the point from which edits reach the item; the dialog must be resumed before any
    /// change made in it is kept.
    /// </summary>
    public override Task OnResumeAsync()
    {
        _isFullyInitialized = true;
        return Task.CompletedTask;
    }

    public override Task OnSuspendAsync()
    {
        return Task.CompletedTask;
    }

    public override string WindowTitle { get; }

    /// <summary>
    /// Builds a new list in ascending size order on each read, so every read returns a fresh
    /// instance.
    /// </summary>
    public IReadOnlyList<FontSize> FontSizeSelection =>
        new List<FontSize>
        {
            FontSize.ExtraSmall,
            FontSize.Small,
            FontSize.Default,
            FontSize.Large,
            FontSize.ExtraLarge,
        };

    /// <summary>
    /// Until OnResumeAsync has run, a set only raises notifications: the getter keeps returning the
    /// item's caption, so the assigned value is not retained. A null value is stored as an empty
    /// string. IsCaptionModified is notified too because it depends on Caption.
    /// </summary>
    public string Caption
    {
        get => _itemModel.Caption;
        set
        {
            if (_itemModel.Caption == value)
            {
                return;
            }

            if (_isFullyInitialized)
            {
                // Can not call "_itemModel.Caption = value ?? string.Empty;, bc. it would raise change events as well
                _itemModel.UpdateCaption(value ?? string.Empty);
            }
            RaisePropertyChanged(nameof(Caption));
            RaisePropertyChanged(nameof(IsCaptionModified));
        }
    }
        
    public string OriginalCaption => _itemModel.OriginalCaption;
    /// <summary>
    /// Uses an ordinal, case-sensitive comparison, so changing only letter case (for example 'Flow'
    /// to 'flow') counts as modified.
    /// </summary>
    public bool IsCaptionModified => !string.Equals(Caption, OriginalCaption, StringComparison.Ordinal);
    
    /// <summary>
    /// Same write-through rule as Caption: before resume the new value is only announced, not kept.
    /// </summary>
    public FontSize FontSize
    {
        get => _itemModel.FontSize;
        set
        {
            if (_itemModel.FontSize == value)
            {
                return;
            }

            if (_isFullyInitialized)
            {
                // Can not call "_itemModel.FontSize = value;, bc. it would raise change events as well
                _itemModel.UpdateFontSize(value);
            }
            RaisePropertyChanged(nameof(FontSize));
        }
    }

    /// <summary>
    /// Exposes the item's DoRenderValueOnly under a different name, with the same write-through
    /// rule as Caption.
    /// </summary>
    public bool DoRenderOnlyValue
    {
        get => _itemModel.DoRenderValueOnly;
        set
        {
            if (_itemModel.DoRenderValueOnly == value)
            {
                return;
            }

            if (_isFullyInitialized)
            {
                // Can not call "_itemModel.DoRenderValueOnly = value;, bc. it would raise change events as well
                _itemModel.UpdateDoRenderValueOnly(value);
            }
            RaisePropertyChanged(nameof(DoRenderOnlyValue));
        }
    }

    /// <summary>
    /// A null icon on the item reads as an empty string. The equality check compares against the
    /// raw item value, so setting an empty string while the item holds null is not skipped; once
    /// initialized, it stores an empty string.
    /// </summary>
    public string IconResource
    {
        get => _itemModel.IconResource ?? string.Empty;
        set
        {
            if (_itemModel.IconResource == value)
            {
                return;
            }

            if (_isFullyInitialized)
            {
                // Can not call "_itemModel.IconResource = value ?? string.Empty;, bc. it would raise change events as well
                _itemModel.UpdateIcon(value ?? string.Empty);
            }
            RaisePropertyChanged(nameof(IconResource));
        }
    }
        
    /// <summary>
    /// Unlike the item-level properties, the selection is always stored in the backing field, so
    /// the initial assignment from UpdatePageLinkProperties is kept even though it is not sent to
    /// the item. Selecting the 'no selection' entry, or assigning null, passes a null id to
    /// LinkPage.
    /// </summary>
    public LocalizedItem<string> TargetPageLink
    {
        get => _backingFieldTargetPageLink;
        set
        {
            if (_backingFieldTargetPageLink == value)
            {
                return;
            }

            var newPageLinkId = value?.Get();
            if (_isFullyInitialized)
            {
                // Can not call "_itemModel.PageLinkIdentifier = newPageLinkId", bc. it would raise change events as well
                _itemModel.LinkPage(newPageLinkId);
            }

            _backingFieldTargetPageLink = value;
            RaisePropertyChanged(nameof(TargetPageLink));
        }
    }

    private bool _backingFieldDefaultIsFlashing;
    /// <summary>
    /// Flashing flag of the default rule. Once initialized, every change rebuilds and stores the
    /// full rule list.
    /// </summary>
    public bool DefaultIsFlashing
    {
        get => _backingFieldDefaultIsFlashing;

        set
        {
            if (_backingFieldDefaultIsFlashing == value)
            {
                return;
            }

            _backingFieldDefaultIsFlashing = value;
            RaisePropertyChanged(nameof(DefaultIsFlashing));
            SaveConditionalFormatSettings();
        }
    }

    /// <summary>
    /// Brush half of the default color pair. Its initial color is read from the application
    /// resource keyed GreyDark when the instance is created, so construction needs
    /// Application.Current with a SolidColorBrush under that key. The getter makes a new brush on
    /// each read; the setter only updates and notifies and does not save.
    /// </summary>
    private System.Windows.Media.Color _defaultFontColor = ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["GreyDark"]).Color;
    public System.Windows.Media.SolidColorBrush DefaultFontColor
    {
        get => new(_defaultFontColor);
        set
        {
            if (_defaultFontColor == value.Color)
            {
                return;
            }

            _defaultFontColor = value.Color;
            RaisePropertyChanged(nameof(DefaultFontColor));
        }
    }

    /// <summary>
    /// Color half of the pair, and the one that saves. Setting it also refreshes DefaultFontColor
    /// through that setter and then stores the rule list. Setting only DefaultFontColor leaves this
    /// value and the item unchanged.
    /// </summary>
    private System.Windows.Media.Color _defaultFontColorColor = ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["GreyDark"]).Color;
    public System.Windows.Media.Color DefaultFontColorColor
    {
        get => _defaultFontColorColor;

        set
        {
            if (_defaultFontColorColor == value)
            {
                return;
            }

            _defaultFontColorColor = value;
            DefaultFontColor = new System.Windows.Media.SolidColorBrush(value);
            RaisePropertyChanged(nameof(DefaultFontColorColor));
            SaveConditionalFormatSettings();
        }
    }

    /// <summary>
    /// True when the item's rule list held an AboveThreshold rule at construction. It is assigned
    /// only in UpdateConditionalFormatProperties and feeds CheckAllInputValues;
    /// SaveConditionalFormatSettings checks the item's list itself instead.
    /// </summary>
    private bool _backingFieldHasAboveThresholdSettings;
    public bool HasAboveThresholdSettings
    {
        get => _backingFieldHasAboveThresholdSettings;

        private set
        {
            if (_backingFieldHasAboveThresholdSettings == value)
            {
                return;
            }

            _backingFieldHasAboveThresholdSettings = value;
            RaisePropertyChanged(nameof(HasAboveThresholdSettings));
        }
    }

    private bool _backingFieldIsAboveThresholdSettingEnabled;
    /// <summary>
    /// Toggling also renotifies both threshold values, so bindings that validate through
    /// IDataErrorInfo query them again. Whether the thresholds are compared at all depends on this
    /// flag.
    /// </summary>
    public bool IsAboveThresholdSettingsEnabled
    {
        get => _backingFieldIsAboveThresholdSettingEnabled;

        set
        {
            if (_backingFieldIsAboveThresholdSettingEnabled == value)
            {
                return;
            }

            _backingFieldIsAboveThresholdSettingEnabled = value;
            RaisePropertyChanged(nameof(IsAboveThresholdSettingsEnabled));
            RaisePropertyChanged(nameof(AboveThresholdValue));
            RaisePropertyChanged(nameof(BelowThresholdValue));
            SaveConditionalFormatSettings();
        }
    }
    
    private bool _backingFieldAboveThresholdIsFlashing;
    /// <summary>
    /// Flashing flag of the above-threshold rule; each change triggers a full rule save once
    /// initialized.
    /// </summary>
    public bool AboveThresholdIsFlashing
    {
        get => _backingFieldAboveThresholdIsFlashing;

        set
        {
            if (_backingFieldAboveThresholdIsFlashing == value)
            {
                return;
            }

            _backingFieldAboveThresholdIsFlashing = value;
            RaisePropertyChanged(nameof(AboveThresholdIsFlashing));
            SaveConditionalFormatSettings();
        }
    }

    /// <summary>
    /// Brush half of the above-threshold color pair; it behaves like DefaultFontColor and does not
    /// save.
    /// </summary>
    private System.Windows.Media.Color _aboveThresholdFontColor = ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["GreyDark"]).Color;
    public System.Windows.Media.SolidColorBrush AboveThresholdFontColor
    {
        get => new(_aboveThresholdFontColor);
        set
        {
            if (_aboveThresholdFontColor == value.Color)
            {
                return;
            }

            _aboveThresholdFontColor = value.Color;
            RaisePropertyChanged(nameof(AboveThresholdFontColor));
        }
    }
    
    private System.Windows.Media.Color _aboveThresholdFontColorColor = ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["GreyDark"]).Color;
    /// <summary>
    /// Saving half of the above-threshold color pair; it also refreshes AboveThresholdFontColor.
    /// </summary>
    public System.Windows.Media.Color AboveThresholdFontColorColor
    {
        get => _aboveThresholdFontColorColor;

        set
        {
            if (_aboveThresholdFontColorColor == value)
            {
                return;
            }

            _aboveThresholdFontColorColor = value;
            AboveThresholdFontColor = new System.Windows.Media.SolidColorBrush(value);
            RaisePropertyChanged(nameof(AboveThresholdFontColorColor));
            SaveConditionalFormatSettings();
        }
    }
    
    private double _backingFieldAboveThresholdValue;
    /// <summary>
    /// Any real change renotifies BelowThresholdValue too, so its validation message appears or
    /// clears together with this one. For example, with above 10 and below 5, setting above to 3
    /// makes both fields report the error.
    /// </summary>
    public double AboveThresholdValue
    {
        get => _backingFieldAboveThresholdValue;

        set
        {
            if (Math.Abs(_backingFieldAboveThresholdValue - value) < TOLERANCE)
            {
                return;
            }

            _backingFieldAboveThresholdValue = value;
            RaisePropertyChanged(nameof(AboveThresholdValue));
            RaisePropertyChanged(nameof(BelowThresholdValue));
            SaveConditionalFormatSettings();
        }
    }


    private bool _backingFieldHasBelowThresholdSettings;
    /// <summary>
    /// Assigned only during construction, when _isFullyInitialized is false, so the save call in
    /// this setter returns without effect.
    /// </summary>
    public bool HasBelowThresholdSettings
    {
        get => _backingFieldHasBelowThresholdSettings;
            
        private set
        {
            if (_backingFieldHasBelowThresholdSettings == value)
            {
                return;
            }

            _backingFieldHasBelowThresholdSettings = value;
            RaisePropertyChanged(nameof(HasBelowThresholdSettings));
            SaveConditionalFormatSettings();
        }
    }

    private bool _backingFieldIsBelowThresholdSettingsEnabled;
    /// <summary>
    /// Like the above-threshold toggle, this renotifies both values so the ordering rule is
    /// rechecked immediately.
    /// </summary>
    public bool IsBelowThresholdSettingsEnabled
    {
        get => _backingFieldIsBelowThresholdSettingsEnabled;

        set
        {
            if (_backingFieldIsBelowThresholdSettingsEnabled == value)
            {
                return;
            }

            _backingFieldIsBelowThresholdSettingsEnabled = value;
            RaisePropertyChanged(nameof(IsBelowThresholdSettingsEnabled));
            RaisePropertyChanged(nameof(AboveThresholdValue));
            RaisePropertyChanged(nameof(BelowThresholdValue));
            SaveConditionalFormatSettings();
        }
    }

    private bool _backingFieldIsBelowThresholdIsFlashing;
    /// <summary>
    /// Flashing flag of the below-threshold rule; each change triggers a full rule save once
    /// initialized.
    /// </summary>
    public bool BelowThresholdIsFlashing
    {
        get => _backingFieldIsBelowThresholdIsFlashing;

        set
        {
            if (_backingFieldIsBelowThresholdIsFlashing == value)
            {
                return;
            }

            _backingFieldIsBelowThresholdIsFlashing = value;
            RaisePropertyChanged(nameof(BelowThresholdIsFlashing));
            SaveConditionalFormatSettings();
        }
    }

    private System.Windows.Media.Color _belowThresholdFontColor = ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["GreyDark"]).Color;
    /// <summary>
    /// Brush half of the below-threshold color pair; it updates and notifies only.
    /// </summary>
    public System.Windows.Media.SolidColorBrush BelowThresholdFontColor
    {
        get => new(_belowThresholdFontColor);
        set
        {
            if (_belowThresholdFontColor == value.Color)
            {
                return;
            }

            _belowThresholdFontColor = value.Color;
            RaisePropertyChanged(nameof(BelowThresholdFontColor));
        }
    }

    private System.Windows.Media.Color _belowThresholdFontColorColor = ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["GreyDark"]).Color;
    /// <summary>
    /// Saving half of the below-threshold color pair; it also refreshes BelowThresholdFontColor.
    /// </summary>
    public System.Windows.Media.Color BelowThresholdFontColorColor
    {
        get => _belowThresholdFontColorColor;
            
        set
        {
            if (_belowThresholdFontColorColor == value)
            {
                return;
            }

            _belowThresholdFontColorColor = value;
            this.BelowThresholdFontColor = new System.Windows.Media.SolidColorBrush(value);
            RaisePropertyChanged(nameof(BelowThresholdFontColorColor));
            SaveConditionalFormatSettings();
        }
    }
    
    private double _backingFieldBelowThresholdValue;
    /// <summary>
    /// Mirrors AboveThresholdValue: both values are renotified on each change so the pair is
    /// validated together.
    /// </summary>
    public double BelowThresholdValue
    {
        get => _backingFieldBelowThresholdValue;
            
        set
        {
            if (Math.Abs(_backingFieldBelowThresholdValue - value) < TOLERANCE)
            {
                return;
            }

            _backingFieldBelowThresholdValue = value;
            RaisePropertyChanged(nameof(BelowThresholdValue));
            RaisePropertyChanged(nameof(AboveThresholdValue));
            SaveConditionalFormatSettings();
        }
    }


    private bool _backingFieldHasEqualsThresholdSettings;
    /// <summary>
    /// Set from the loaded rules. An equals rule has no editable threshold and takes no part in
    /// CheckAllInputValues.
    /// </summary>
    public bool HasEqualsThresholdSettings
    {
        get => _backingFieldHasEqualsThresholdSettings;

        private set
        {
            if (_backingFieldHasEqualsThresholdSettings == value)
            {
                return;
            }

            _backingFieldHasEqualsThresholdSettings = value;
            RaisePropertyChanged(nameof(HasEqualsThresholdSettings));
        }
    }

    private bool _backingFieldIsEqualsThresholdSettingsEnabled;
    /// <summary>
    /// Enable flag of the equals rule. It does not renotify the threshold values because the
    /// ordering rule does not involve it.
    /// </summary>
    public bool IsEqualsThresholdSettingsEnabled
    {
        get => _backingFieldIsEqualsThresholdSettingsEnabled;

        set
        {
            if (_backingFieldIsEqualsThresholdSettingsEnabled == value)
            {
                return;
            }

            _backingFieldIsEqualsThresholdSettingsEnabled = value;
            RaisePropertyChanged(nameof(IsEqualsThresholdSettingsEnabled));
            SaveConditionalFormatSettings();
        }
    }

    private bool _backingFieldEqualsThresholdIsFlashing;
    /// <summary>
    /// Flashing flag of the equals rule; each change triggers a full rule save once initialized.
    /// </summary>
    public bool EqualsThresholdIsFlashing
    {
        get => _backingFieldEqualsThresholdIsFlashing;

        set
        {
            if (_backingFieldEqualsThresholdIsFlashing == value)
            {
                return;
            }

            _backingFieldEqualsThresholdIsFlashing = value;
            RaisePropertyChanged(nameof(EqualsThresholdIsFlashing));
            SaveConditionalFormatSettings();
        }
    }

    private System.Windows.Media.Color _equalsThresholdFontColor = ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["GreyDark"]).Color;
    /// <summary>
    /// Brush half of the equals color pair; it updates and notifies only.
    /// </summary>
    public System.Windows.Media.SolidColorBrush EqualsThresholdFontColor
    {
        get => new(_equalsThresholdFontColor);
        set
        {
            if (_equalsThresholdFontColor == value.Color)
            {
                return;
            }

            _equalsThresholdFontColor = value.Color;
            RaisePropertyChanged(nameof(EqualsThresholdFontColor));
        }
    }

    private System.Windows.Media.Color _equalsThresholdFontColorColor = ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["GreyDark"]).Color;
    /// <summary>
    /// Saving half of the equals color pair; it also refreshes EqualsThresholdFontColor.
    /// </summary>
    public System.Windows.Media.Color EqualsThresholdFontColorColor
    {
        get => _equalsThresholdFontColorColor;

        set
        {
            if (_equalsThresholdFontColorColor == value)
            {
                return;
            }

            _equalsThresholdFontColorColor = value;
            this.EqualsThresholdFontColor = new System.Windows.Media.SolidColorBrush(value);
            RaisePropertyChanged(nameof(EqualsThresholdFontColorColor));
            SaveConditionalFormatSettings();
        }
    }

    /// <summary>
    /// Read straight from the item; the dialog cannot change it.
    /// </summary>
    public Visualization.App.Model.SystemSchema.PageData.ValueType ValueType => _itemModel.ValueType;

    /// <summary>
    /// Builds the page list, then picks the entry whose id matches the item's PageLinkIdentifier.
    /// The selection is assigned through TargetPageLink, which keeps it but does not call LinkPage
    /// during construction.
    /// </summary>
    private void UpdatePageLinkProperties()
    {
        AvailablePageLinks.Clear();
        // The null id stands for 'no link'.
        AvailablePageLinks.Add(new LocalizedItem<string>(null, ViewLocalizationManager.Instance.TXT_SCHEMA_PAGELINK_NO_SELECTION));
        foreach (var page in _linkablePages)
        {
            AvailablePageLinks.Add(new LocalizedItem<string>(page.PageId, page.PageName));
        }
        RaisePropertyChanged(nameof(AvailablePageLinks));
        // Ids are strings compared with ==, so the match is by value, and a null
        // PageLinkIdentifier matches the 'no selection' entry.
        var selectedPageLink = AvailablePageLinks.FirstOrDefault(x => x.Get() == _itemModel.PageLinkIdentifier);
        if (selectedPageLink == null)
        {
            // Reached when the stored id is not among the linkable pages, for example 'P9' with
            // only 'P1' and 'P2' offered. First cannot fail because a null-id entry was added
            // first. The item's stored id is left as it is.
            selectedPageLink = AvailablePageLinks.First(x => x.Get() == null);
        }
        TargetPageLink = selectedPageLink; // Set initial TargetPageLink value. Does not raise any updates inside model itemModel
    }

    /// <summary>
    /// Copies the item's rules into the view-model fields. If a kind appears twice, the later rule
    /// overwrites the earlier one. A Default rule supplies only color and flashing; its IsEnabled
    /// and Threshold are ignored. A kind that is absent keeps its fields at their initial values:
    /// the GreyDark color, false flags and threshold 0.
    /// </summary>
    private void UpdateConditionalFormatProperties()
    {
        var settings = _itemModel.FormatSettings;
        var hasAboveSettings = false;
        var hasBelowSettings = false;
        var hasEqualSettings = false;

        foreach (var setting in settings)
        {
            switch (setting.FormatSettingsKind)
            {
                case FormatSettingsKind.Default:
                    // ToColor falls back to #222222 when the stored text cannot be parsed.
                    this.DefaultFontColorColor = ToColor(setting.ColorHex);
                    this.DefaultIsFlashing = setting.IsFlashingEnabled;
                    break;

                case FormatSettingsKind.BelowThreshold:
                    hasBelowSettings = true;

                    this.BelowThresholdFontColorColor = ToColor(setting.ColorHex);
                    this.BelowThresholdIsFlashing = setting.IsFlashingEnabled;
                    this.IsBelowThresholdSettingsEnabled = setting.IsEnabled;
                    // Assigned through the setter, so a stored threshold within 0.000001 of the
                    // current 0, such as 0.0000005, leaves the field at exactly 0.
                    this.BelowThresholdValue = setting.Threshold;
                    break;

                case FormatSettingsKind.AboveThreshold:
                    hasAboveSettings = true;

                    this.AboveThresholdFontColorColor = ToColor(setting.ColorHex);
                    this.AboveThresholdIsFlashing = setting.IsFlashingEnabled;
                    this.IsAboveThresholdSettingsEnabled = setting.IsEnabled;
                    this.AboveThresholdValue = setting.Threshold;
                    break;

                case FormatSettingsKind.Equals:
                    hasEqualSettings = true;

                    // The stored threshold of an equals rule is not read; the save writes 1 for
                    // it.
                    this.EqualsThresholdFontColorColor = ToColor(setting.ColorHex);
                    this.EqualsThresholdIsFlashing = setting.IsFlashingEnabled;
                    this.IsEqualsThresholdSettingsEnabled = setting.IsEnabled;
                    break;
            }
        }

        // Set after the loop, once every rule has been seen.
        HasAboveThresholdSettings = hasAboveSettings;
        HasBelowThresholdSettings = hasBelowSettings;
        this.HasEqualsThresholdSettings = hasEqualSettings;
    }

    /// <summary>
    /// Rebuilds the whole rule list from the current fields and hands it to the item in one call.
    /// The Default rule is always written, enabled, with threshold 0. Below, Above and Equals rules
    /// are written only if the item's current list already has that kind, so the dialog edits rules
    /// but never adds or removes one. The output order is Default, Below, Above, Equals, regardless
    /// of the stored order.
    /// </summary>
    private void SaveConditionalFormatSettings()
    {
        if (!_isFullyInitialized)
        {
            // Do not save anything as long as the model is still initializing
            return;
        }

        // Materialized once; the three Any checks below scan this copy.
        var settings = _itemModel.FormatSettings.ToList();
        var newSettings = new List<SchemaItemFormatSettings>(settings.Count);

        // Default
        var defaultSettings = new SchemaItemFormatSettings(
            FormatSettingsKind.Default,
            isEnabled: true,
            colorHex: FromColor(DefaultFontColorColor),
            isFlashing: DefaultIsFlashing,
            threshold: 0);
        newSettings.Add(defaultSettings);

        // Below threshold
        if (settings.Any(x => x.FormatSettingsKind == FormatSettingsKind.BelowThreshold))
        {
            var settingsBelowThreshold = new SchemaItemFormatSettings(
                FormatSettingsKind.BelowThreshold,
                isEnabled: IsBelowThresholdSettingsEnabled,
                colorHex: FromColor(BelowThresholdFontColorColor),
                isFlashing: BelowThresholdIsFlashing,
                threshold: BelowThresholdValue);
            newSettings.Add(settingsBelowThreshold);
        }

        // Above threshold
        if (settings.Any(x => x.FormatSettingsKind == FormatSettingsKind.AboveThreshold))
        {
            var aboveSettings = new SchemaItemFormatSettings(
                FormatSettingsKind.AboveThreshold,
                isEnabled: IsAboveThresholdSettingsEnabled,
                colorHex: FromColor(AboveThresholdFontColorColor),
                isFlashing: AboveThresholdIsFlashing,
                threshold: AboveThresholdValue);
            newSettings.Add(aboveSettings);
        }

        // Equals
        if (settings.Any(x => x.FormatSettingsKind == FormatSettingsKind.Equals))
        {
            var equalsSettings = new SchemaItemFormatSettings(
                FormatSettingsKind.Equals,
                isEnabled: IsEqualsThresholdSettingsEnabled,
                colorHex: FromColor(EqualsThresholdFontColorColor),
                isFlashing: EqualsThresholdIsFlashing,
                threshold: 1);
            newSettings.Add(equalsSettings); // Value always equals 1
        }

        // Each individual format change leads to one full UpdateFormatSettings call; nothing
        // batches them.
        _itemModel.UpdateFormatSettings(newSettings);
    }

    /// <summary>
    /// Parses any text ColorConverter accepts, such as '#RRGGBB', '#AARRGGBB' or a named color. On
    /// any exception it logs the input and returns the fixed color #222222, so a bad stored value
    /// does not stop construction.
    /// </summary>
    private static System.Windows.Media.Color ToColor(string settingColorHex)
    {
        try
        {
            return (System.Windows.Media.Color) System.Windows.Media.ColorConverter.ConvertFromString(settingColorHex);
        }
        catch (Exception e)
        {
            Logging.Logger.Default().Error("Failed to convert color hex: " + settingColorHex, e);
            return (System.Windows.Media.Color) System.Windows.Media.ColorConverter.ConvertFromString("#222222");
        }
    }

    private static string FromColor(System.Windows.Media.Color color)
    {
        // Writes '#RRGGBB' in uppercase hex and drops alpha. For example, A=128, R=255, G=0, B=16
        // gives '#FF0010'. Reading that back with ToColor yields an opaque color, so transparency
        // is not preserved across a save.
        return "#" + color.R.ToString("X2", CultureInfo.InvariantCulture) + color.G.ToString("X2", CultureInfo.InvariantCulture) + color.B.ToString("X2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Starts true and changes only as a side effect of Validate, that is, when a binding queries
    /// the IDataErrorInfo indexer.
    /// </summary>
    private bool _backingFieldIsAllInputValid = true;

    public bool IsAllInputValid
    {
        get => _backingFieldIsAllInputValid;

        private set
        {
            if (_backingFieldIsAllInputValid == value)
            {
                return;
            }

            _backingFieldIsAllInputValid = value;
            RaisePropertyChanged(nameof(IsAllInputValid));
        }
    }

    #region ApplyCommand

    /// <summary>
    /// Valid unless both threshold rules exist, both are enabled, and above is not strictly greater
    /// than below. For example, above 20 with below 10 is valid; above 10 with below 10, or above
    /// 10 with below 20, is invalid; disabling either rule makes any values valid.
    /// </summary>
    private bool CheckAllInputValues()
    {
        // BelowThreshold needs to be a lower value as AboveThreshold.
        return !HasAboveThresholdSettings || !HasBelowThresholdSettings || !IsAboveThresholdSettingsEnabled || !IsBelowThresholdSettingsEnabled || AboveThresholdValue > BelowThresholdValue;
    }

    /// <summary>
    /// Created on first read. Apply is ignored while IsAllInputValid is false; it reads the flag
    /// cached by the last validation rather than running CheckAllInputValues itself. After resume,
    /// the setters have already written edits to the item, so this only completes the dialog.
    /// </summary>
    public IAsyncCommand ApplyCommand => _backingFieldApplyCommand ??= new AsyncCommand(() =>
        {
            if (!IsAllInputValid)
            {
                return;
            }

            Completion.TrySetResult(DialogResult.Apply);
        },
        this);

    private IAsyncCommand _backingFieldApplyCommand;

    #endregion

    #region CancelCommand

    /// <summary>
    /// Command triggered from a view when Cancel was requested.
    /// </summary>
    public IAsyncCommand CancelCommand => _backingFieldCancelCommand ??= new AsyncCommand(() =>
        {
            // Only completes the dialog; edits already written to the item by the setters are not
            // undone here.
            Completion.TrySetResult(DialogResult.Cancel);
        }, 
        this);

    private IAsyncCommand _backingFieldCancelCommand;

    #endregion

    #region RestoreOriginalCaptionCommand

    /// <summary>
    /// Command can be triggered from view to restore the original caption.
    /// </summary>
    public IAsyncCommand RestoreOriginalCaptionCommand => _backingFieldRestoreOriginalCaptionCommand ??= new AsyncCommand(() =>
        {
            // Goes through the Caption setter, so before resume this does not reach the item, and
            // afterwards it is written like any other caption edit.
            Caption = OriginalCaption;
        },
        this);

    private IAsyncCommand _backingFieldRestoreOriginalCaptionCommand;

    #endregion

    #region IDataErrorInfo implementation

    /// <summary>
    /// Gets a message that describes any validation errors for this object.
    /// </summary>
    public string Error => null;

    /// <summary>
    /// Gets the error message for the property with the given name.
    /// </summary>
    /// <param name="columnName">Name of the column.</param>
    /// <returns>Error message</returns>
    public string this[string columnName] => Validate(columnName);

    /// <summary>
    ///  Validates user input
    /// </summary>
    /// <param name="propertyName">the property name to validate</param>
    /// <returns></returns>
    private string Validate(string propertyName)
    {
        var error = string.Empty;

        // The overall check runs for every queried property, not only the threshold fields, so a
        // query for any property refreshes IsAllInputValid.
        var allInputValuesValid = CheckAllInputValues();
        switch (propertyName)
        {
            // Only the two threshold fields show the message; every other name gets an empty
            // string.
            case nameof(AboveThresholdValue):
            case nameof(BelowThresholdValue):
                if (!allInputValuesValid)
                {
                    error = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
                }

                break;
        }

        // Updated after the switch as a side effect of reading the indexer; ApplyCommand depends
        // on this value.
        IsAllInputValid = allInputValuesValid;
        return error;
    }

    #endregion
}
