using System.Reflection;
using OxyPlot;

namespace Visualization.App.ViewModel.Helper.OxyPlot;

/// <summary>
///     Adapted for OxyPlot 1.0_nightly
/// </summary>
public class ViewResolvingPlotModel : PlotModel, IPlotModel
{
    /// <summary>
    /// The base type is PlotModel, whose attach method is reached by reflection because it is a
    /// private explicit interface implementation.
    /// </summary>
    private static readonly Type BASE_TYPE = typeof(ViewResolvingPlotModel).BaseType!;

    /// <summary>
    /// Picks the first private final instance method whose name ends in AttachPlotView; if none
    /// matches, the field is null and every attach call throws.
    /// </summary>
    private static readonly MethodInfo BASE_ATTACH_METHOD = BASE_TYPE
        .GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic)
        .Where(methodInfo => methodInfo.IsFinal && methodInfo.IsPrivate)
        .FirstOrDefault(methodInfo => methodInfo.Name.EndsWith("AttachPlotView", StringComparison.Ordinal))!;

    /// <summary>
    ///     Attaches the plot view on the model. This allows the model to communicate with the view when needed.
    ///     This method is not thread-safe.
    /// </summary>
    /// <param name="plotView">The plot view.</param>
    void IPlotModel.AttachPlotView(IPlotView plotView)
    {
        var originalView = PlotView;
        var newView = plotView;
        // When the model moves to a different view it is first detached and then attached again,
        // so it is never attached to two views.
        if (newView != null && originalView != null && !originalView.Equals(newView))
        {
            BASE_ATTACH_METHOD.Invoke(this, new object[] { null! });
            BASE_ATTACH_METHOD.Invoke(this, new object[] { newView });
        }
        else
        {
            BASE_ATTACH_METHOD.Invoke(this, new object[] { newView! });
        }

        // Runs after every attach, including an attach of null.
        OnAttachedPlotView(plotView);
    }

    protected virtual void OnAttachedPlotView(IPlotView plotView)
    {
    }
}
