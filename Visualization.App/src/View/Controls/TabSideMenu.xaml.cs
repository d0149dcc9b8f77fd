/*
 * A WPF user control for a side menu, whose code-behind only declares dependency properties for a
 * host view or binding to set. It has boolean flags for each menu section, a CanNavigate flag, the
 * current SubContentNavigationStateEnum value and an async command parameterised by that enum.
 * Each CLR property is a thin wrapper over GetValue/SetValue on its registered property. The
 * constructor loads the markup and, only inside the designer, sets a sample navigation state.
 */
using ZENROVEX.MVVM.Command;
using GalaSoft.MvvmLight;
using System.Windows;
using System.Windows.Controls;
using Visualization.App.ViewModel.SubContent;

namespace Visualization.App.View.Controls;

/// <summary>
/// Interaction logic for TabSideMenu.xaml
/// </summary>
internal partial class TabSideMenu : UserControl
{
    #region Dependency Properties...
    /*=====================================================================*/
    public static readonly DependencyProperty CanNavigateProperty = DependencyProperty.Register(nameof(CanNavigate), typeof(bool), typeof(TabSideMenu),
        new PropertyMetadata(true /* Default */));

    /// <summary>
    /// All section flags default to false, so every section stays hidden until a host sets or binds
    /// it to true, while CanNavigate defaults to true.
    /// </summary>
    public static readonly DependencyProperty DoShowDashboardMenuProperty = DependencyProperty.Register(nameof(DoShowDashboardMenu), typeof(bool), typeof(TabSideMenu),
        new PropertyMetadata(false /* Default */));

    public static readonly DependencyProperty DoShowTrendMenuProperty = DependencyProperty.Register(nameof(DoShowTrendMenu), typeof(bool), typeof(TabSideMenu),
        new PropertyMetadata(false /* Default */));

    public static readonly DependencyProperty DoShowComponentsMenuProperty = DependencyProperty.Register(nameof(DoShowComponentsMenu), typeof(bool), typeof(TabSideMenu),
        new PropertyMetadata(false /* Default */));

    public static readonly DependencyProperty DoShowInputOutputDiagnosisMenuProperty = DependencyProperty.Register(nameof(DoShowInputOutputDiagnosisMenu), typeof(bool), typeof(TabSideMenu),
        new PropertyMetadata(false /* Default */));

    public static readonly DependencyProperty DoShowDiagnosisMenuProperty = DependencyProperty.Register(nameof(DoShowDiagnosisMenu), typeof(bool), typeof(TabSideMenu),
        new PropertyMetadata(false /* Default */));

    public static readonly DependencyProperty DoShowConfigurationMenuProperty = DependencyProperty.Register(nameof(DoShowConfigurationMenu), typeof(bool), typeof(TabSideMenu),
        new PropertyMetadata(false /* Default */));

    /// <summary>
    /// BindsTwoWayByDefault means a binding with no Mode still writes changes made inside the
    /// control back to the source. AffectsRender invalidates rendering on each change, and Journal
    /// lets navigation journaling keep the value. The default is Home.
    /// </summary>
    public static readonly DependencyProperty NavigationStateProperty = DependencyProperty.Register(nameof(NavigationState), typeof(SubContentNavigationStateEnum), typeof(TabSideMenu),
        new FrameworkPropertyMetadata(SubContentNavigationStateEnum.Home /* Default */, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Journal));

    /*=====================================================================*/
    public static readonly DependencyProperty NavigateToAsyncCommandProperty = DependencyProperty.Register(nameof(NavigateToAsyncCommand), typeof(IAsyncCommand<SubContentNavigationStateEnum>), typeof(TabSideMenu),
        new FrameworkPropertyMetadata());
    /*=====================================================================*/
    #endregion
    public TabSideMenu()
    {
        // Builds the markup-defined content, so any element lookup or property work that relies on
        // that content has to come after this call.
        InitializeComponent();

        // True only when hosted by a designer, so the TrendSystem preview value never reaches
        // runtime. There, the value stays Home until a binding supplies one.
        if (ViewModelBase.IsInDesignModeStatic)
        {
            NavigationState = SubContentNavigationStateEnum.TrendSystem;
        }
    }

    #region Properties...
    /*=====================================================================*/
    public bool CanNavigate
    {
        // WPF bindings, styles and animations call GetValue/SetValue directly and skip these
        // wrappers. Any logic added to the getters or setters here would not run for bound
        // updates, so it would need a property-changed callback in the metadata instead.
        get => ((bool)GetValue(CanNavigateProperty));
        set => SetValue(CanNavigateProperty, value);
    }

    public bool DoShowDashboardMenu
    {
        get => ((bool)GetValue(DoShowDashboardMenuProperty));
        set => SetValue(DoShowDashboardMenuProperty, value);
    }

    public bool DoShowTrendMenu
    {
        get => ((bool)GetValue(DoShowTrendMenuProperty));
        set => SetValue(DoShowTrendMenuProperty, value);
    }

    public bool DoShowComponentsMenu
    {
        get => ((bool)GetValue(DoShowComponentsMenuProperty));
        set => SetValue(DoShowComponentsMenuProperty, value);
    }

    public bool DoShowInputOutputDiagnosisMenu
    {
        get => ((bool)GetValue(DoShowInputOutputDiagnosisMenuProperty));
        set => SetValue(DoShowInputOutputDiagnosisMenuProperty, value);
    }

    public bool DoShowDiagnosisMenu
    {
        get => ((bool)GetValue(DoShowDiagnosisMenuProperty));
        set => SetValue(DoShowDiagnosisMenuProperty, value);
    }

    public bool DoShowConfigurationMenu
    {
        get => ((bool)GetValue(DoShowConfigurationMenuProperty));
        set => SetValue(DoShowConfigurationMenuProperty, value);
    }

    public SubContentNavigationStateEnum NavigationState
    {
        // The unboxing cast matches the stored value because the property is registered with this
        // enum type and has an enum default.
        get => ((SubContentNavigationStateEnum)GetValue(NavigationStateProperty));

        set => SetValue(NavigationStateProperty, value);
    }

    /*=====================================================================*/
    public IAsyncCommand<SubContentNavigationStateEnum> NavigateToAsyncCommand
    {
        // The metadata has no default value, so this returns null until a host assigns or binds a
        // command.
        get => ((IAsyncCommand<SubContentNavigationStateEnum>)GetValue(NavigateToAsyncCommandProperty));
        set => SetValue(NavigateToAsyncCommandProperty, value);
    }
    /*=====================================================================*/
    #endregion
}
