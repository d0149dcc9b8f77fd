/*
 * Picks the WPF data template for a parameter edit dialog's content from the runtime type of its
 * view model. The template properties are assigned from outside, usually in XAML, and the switch
 * maps each view model type to one of them. A type with no mapping throws inside the try block, is
 * logged as fatal, and falls back to the base selector.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Visualization.App.ViewModel.Dialog.Parameter;
using Visualization.App.ViewModel.Dialog.Parameter.PointArray;
using Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule;

namespace Visualization.App.View.Dialog.Parameter;

internal class ParameterEditDialogContentTemplateSelector : DataTemplateSelector
{
    public DataTemplate? FloatParameterTemplate { get; set; }
    public DataTemplate? IntegerParameterTemplate { get; set; }
    public DataTemplate? SelectionParameterTemplate { get; set; }
    public DataTemplate? TextParameterTemplate { get; set; }
    public DataTemplate? ModulePortConfigurationParameterTemplate { get; set; }
    public DataTemplate? DigitalParameterTemplate { get; set; }
    public DataTemplate? TimeScheduleParameterTemplate { get; set; }
    public DataTemplate? PointOfTimeParameterTemplate { get; set; }
    public DataTemplate? DateTimeParameterTemplate { get; set; }
    public DataTemplate? DirectionalParameterTemplate { get; set; }
    public DataTemplate? PointArrayParameterTemplate { get; set; }

    #region Methods

    public override DataTemplate SelectTemplate(object? item, DependencyObject container)
    {
        if (item == null)
        {
            // A null item bypasses the type switch and gets the base selector's default result.
            return base.SelectTemplate(null, container);
        }

        try
        {
            switch (item)
            {
                // The first matching type pattern wins, so if one view model type derives from
                // another, the more specific case must come earlier.
                case DirectionalNumberParameterEditDialogViewModel:
                    // The null-forgiving operator only silences the compiler; if the template
                    // property was never set, null is returned.
                    return DirectionalParameterTemplate!;
                case FloatParameterEditDialogViewModel:
                    return FloatParameterTemplate!;
                case IntegerParameterEditDialogViewModel:
                    return IntegerParameterTemplate!;
                case BooleanParameterEditDialogViewModel:
                // The boolean and string selection view models share the selection template by
                // falling through to the same return.
                case StringSelectionParameterEditDialogViewModel:
                    return SelectionParameterTemplate!;
                case TextParameterEditDialogViewModel:
                    return TextParameterTemplate!;
                case ModulePortParameterEditDialogViewModel:
                    return ModulePortConfigurationParameterTemplate!;
                case DigitalParameterEditDialogViewModel:
                    return DigitalParameterTemplate!;
                case TimeScheduleEditDialogViewModel:
                    return TimeScheduleParameterTemplate!;
                case PointOfTimeParameterEditDialogViewModel:
                    return PointOfTimeParameterTemplate!;
                case DateTimeParameterEditDialogViewModel:
                    return DateTimeParameterTemplate!;
                case PointArrayParameterEditDialogViewModel:
                    return PointArrayParameterTemplate!;
                default:
                    // This exception is caught just below rather than reaching WPF, so an unmapped
                    // type ends up logged and given the fallback template.
                    throw new ArgumentOutOfRangeException(nameof(item),
                        $"Template not implemented for the view model type '{item.GetType().Name}'");
            }
        }
        catch (Exception e)
        {
            Logging.Logger.Default()
                .Fatal("[ParameterEditDialogContentTemplateSelector.SelectTemplate] An exception occurred.", e);
            // The base DataTemplateSelector returns null by default, so the content is shown
            // without a chosen template.
            return base.SelectTemplate(item, container);
        }
    }

    #endregion
}
