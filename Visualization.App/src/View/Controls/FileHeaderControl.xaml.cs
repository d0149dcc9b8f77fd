/*
 * Shows a file's header fields in a collapsible panel whose layout depends on the controller type.
 * Setting FileHeaderInformation triggers a static callback that rebuilds the read-only
 * VersionString, rearranges the grid for legacy or compact mode, and recomputes IsExpanded. Layout
 * changes end by calling AutoSizeMetaDataFieldGrid. That method gives tagged wrapper grids in the
 * same column one shared size group, so their label columns line up.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Common;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.ViewModel.SubContent.Configuration.Transfer;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Interaction logic for FileHeaderControl.xaml
    /// </summary>
    internal partial class FileHeaderControl
    {
        /// <summary>
        /// Its change callback is the only path that updates VersionString, the layout mode and the
        /// expansion state.
        /// </summary>
        public static readonly DependencyProperty FileHeaderInformationProperty;
        
        /// <summary>
        /// Read-only for callers; only this control writes it, through the private setter that uses
        /// this key.
        /// </summary>
        internal static readonly DependencyPropertyKey VersionStringPropertyKey;

        public static readonly DependencyProperty TransferViewModelProperty;

        public static readonly DependencyProperty IsExpandedProperty;

        static FileHeaderControl()
        {
            FileHeaderInformationProperty = DependencyProperty.Register(
                nameof(FileHeaderInformation),
                typeof(FileHeader),
                typeof(FileHeaderControl),
                new FrameworkPropertyMetadata(OnFileHeaderInformationChanged));
            
            VersionStringPropertyKey = DependencyProperty.RegisterReadOnly(
                nameof(VersionString),
                typeof(string),
                typeof(FileHeaderControl),
                new FrameworkPropertyMetadata(null));

            TransferViewModelProperty = DependencyProperty.Register(
                nameof(TransferViewModel),
                typeof(ConfigurationTransferViewModel),
                typeof(FileHeaderControl),
                new FrameworkPropertyMetadata(null));

            // Defaults to true, but every change of FileHeaderInformation overwrites it with
            // GetInitialExpansionState.
            IsExpandedProperty = DependencyProperty.Register(
                nameof(IsExpanded),
                typeof(bool),
                typeof(FileHeaderControl),
                new FrameworkPropertyMetadata(true));

        }

        public FileHeaderControl()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Runs after InitializeComponent, so named elements such as MetaDataFieldsContainer
            // exist when shared sizes are assigned.
            this.AutoSizeMetaDataFieldGrid();
        }

        public Model.Common.ImportExport.FileHeader FileHeaderInformation
        {
            get => GetValue(FileHeaderInformationProperty) as Model.Common.ImportExport.FileHeader;
            set => SetValue(FileHeaderInformationProperty, value);
        }

        private static void OnFileHeaderInformationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FileHeaderControl owner = d as FileHeaderControl;
            if (owner is null) return;
            
            Model.Common.ImportExport.FileHeader? header = e.NewValue as Model.Common.ImportExport.FileHeader;
            if (header == null)
            {
                // A null header clears the version, but UpdateViewMode is not called, so the grid
                // keeps its previous arrangement.
                owner.VersionString = null;
            }
            else
            {
                BoilerControllerType? controllerType = header.ControllerType;
                // The null-conditional leaves VersionString null when the header has no software
                // version.
                owner.VersionString = 
                    header.ControllerSoftwareVersion?.ToString(Model.Common.Localization.ViewLocalizationManager.Instance.UiCulture, controllerType, true);
                owner.UpdateViewMode(controllerType);
            }

            // Recomputed on each header change, so a user's earlier toggle is replaced; a null
            // header collapses the panel.
            owner.IsExpanded = GetInitialExpansionState(header);
        }

        private static bool GetInitialExpansionState(Model.Common.ImportExport.FileHeader? newValue)
        {
            if (newValue == null)
            {
                return false;
            }

            // Expands when any descriptive field carries data, for example a header with only
            // Issuer set, or when a customer address is present.
            if (!(string.IsNullOrWhiteSpace(newValue.BoilerType) &&
                  string.IsNullOrWhiteSpace(newValue.Issuer) && 
                  string.IsNullOrWhiteSpace(newValue.BoilerState) &&
                  string.IsNullOrWhiteSpace(newValue.SystemState) &&
                  string.IsNullOrWhiteSpace(newValue.Material) &&
                  !newValue.WaterVolumeContent.HasValue &&
                  newValue.ControllerSoftwareVersion == null) ||
                !Communication.Common.Api.Requests.Info.Address.IsNullOrEmpty(newValue.CustomerAddress))
            {
                return true;
            }
            // Otherwise it expands only for a non-legacy controller with a CustomerId of 0 or
            // more; a null CustomerId fails the pattern and yields false.
            if (newValue.ControllerType.HasValue)
            {
                if (!Common.BoilerControllerTypeExtensions.IsLegacyType(newValue.ControllerType.Value))
                {
                    return newValue.CustomerId is >= 0;
                }
            }
            return false;
        }
        
        public string VersionString
        {
            // Reads through the key's public DependencyProperty, because the key itself cannot be
            // passed to GetValue.
            get => (string) GetValue(VersionStringPropertyKey.DependencyProperty);
            private set => SetValue(VersionStringPropertyKey, value);
        }

        public bool IsExpanded
        {
            get => (bool) GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public ConfigurationTransferViewModel TransferViewModel
        {
            get => GetValue(TransferViewModelProperty) as ConfigurationTransferViewModel;
            set => SetValue(TransferViewModelProperty, value);
        }
        
        /// <summary>
        /// Switches the expanded state, when the header is double clicked.
        /// </summary>
        private void FileHeaderControl_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the double click does not keep bubbling to ancestor elements.
            this.IsExpanded = !this.IsExpanded;
            e.Handled = true;
        }
        
        /// <summary>
        /// Switches the expanded state on click.
        /// </summary>
        private void ToggleExpanderState_OnClick(object sender, RoutedEventArgs e)
        {
            // toggle, switch expander state
            this.IsExpanded = !this.IsExpanded;
            // Handled here so the click is not also processed further up the tree.
            e.Handled = true;
        }
        
        /// <summary>
        /// Swallows the double click so it is not routed on to ancestors.
        /// </summary>
        private void EmptyOnMouseDoubleClickHandler(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void UpdateViewMode(BoilerControllerType? controllerType)
        {
            // A missing controller type counts as legacy, so the full field set stays visible.
            bool isLegacy = !controllerType.HasValue || controllerType.Value.IsLegacyType();

            this.BoilerIdTextBlock   .Visibility = isLegacy ? Visibility.Visible : Visibility.Collapsed;
            this.FuelMaterialContainer.Visibility= isLegacy ? Visibility.Visible : Visibility.Collapsed; 
            this.BoilerStateContainer.Visibility = isLegacy ? Visibility.Visible : Visibility.Collapsed; 
            this.SystemStateContainer.Visibility = isLegacy ? Visibility.Visible : Visibility.Collapsed; 
            
            // Legacy places the technician field at row 3, column 2; compact moves it to row 2,
            // column 0, next to the hidden state fields.
            Grid.SetRow(this.ServiceTechnicianContainer, isLegacy ? 3 : 2);
            Grid.SetColumn(this.ServiceTechnicianContainer, isLegacy ? 2 : 0);
            
            Grid.SetRow(this.CustomerIdContainer, isLegacy ? 1 : 0);
            Grid.SetColumn(this.CustomerIdContainer, isLegacy ? 4 : 2);
            
            Grid.SetRow(this.CustomerAddressContainer, isLegacy ? 1 : 0);
            Grid.SetRowSpan(this.CustomerAddressContainer, isLegacy ? 4 : 5);
            
            // The expanded height is kept in the grid's Tag as a double, so both resources must
            // hold doubles for the cast to succeed.
            this.ExpansionGrid.Tag = (double)this.FindResource(isLegacy ? "HeaderExpandedLegacyHeight" : "HeaderExpandedCompactHeight");
            
            // Columns just moved, so the shared size groups, which are named after columns, must
            // be assigned again.
            this.AutoSizeMetaDataFieldGrid();
        }

        private void AutoSizeMetaDataFieldGrid()
        {
            object autoSizeRequest = this.FindResource("AutoSharedGridSizeTag");
            if (autoSizeRequest == null)
            {
                Logging.Logger.Default().Error("[FileHeaderControl.AutoSizeMetaDataFieldGrid] Resource not found.");
                return;
            }

            // Null when the named element is not yet created, which ends the method early.
            Grid content = MetaDataFieldsContainer;
            if (content is null)
            {
                return;
            }

            List<Grid> relevant = new List<Grid>();
            foreach (object? child in LogicalTreeHelper.GetChildren(content))
            {
                if (child is not Grid wrapper)
                {
                    continue;
                }

                // Only wrappers whose Tag equals the AutoSharedGridSizeTag resource take part;
                // other children keep their own sizing.
                if (object.Equals(wrapper.Tag, autoSizeRequest))
                {
                    relevant.Add(wrapper);
                }
            }
            foreach (Grid wrapper in relevant)
            {
                int col = Grid.GetColumn(wrapper);
                // A wrapper in column 2 gets "MetaDataFieldsCol2", so every tagged wrapper in that
                // column shares its first column width.
                string sharedSize = $"MetaDataFieldsCol{col}";
                if (wrapper.ColumnDefinitions.Count > 0)
                {
                    wrapper.ColumnDefinitions[0].SharedSizeGroup = sharedSize;
                }
            }
            // Declares the container as the scope in which the group names are matched.
            content.SetValue(Grid.IsSharedSizeScopeProperty, true);
        }
    }
}
