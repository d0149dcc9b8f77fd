// Stand-in for OxyPlot.SkiaSharp.Wpf's PlotView: a WPF control that shows a PlotModel (Model) through the real
// OxyPlot.Core model and controller. It attaches the model and updates it on InvalidatePlot; it draws nothing.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using OxyPlot;

[assembly: XmlnsDefinition("http://oxyplot.org/skiawpf", "OxyPlot.SkiaSharp.Wpf")]

namespace OxyPlot.SkiaSharp.Wpf
{
    /// <summary>
    ///     A control that hosts a plot model and its controller.
    /// </summary>
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model),
            typeof(PlotModel),
            typeof(PlotView),
            new PropertyMetadata(null, OnModelChanged));

        private readonly IPlotController _defaultController = new PlotController();
        private PlotModel _currentModel;

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public PlotModel ActualModel => _currentModel;

        public IPlotController ActualController => _defaultController;

        Model IView.ActualModel => _currentModel;

        IController IView.ActualController => _defaultController;

        public OxyRect ClientArea => new(0, 0, ActualWidth, ActualHeight);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PlotView)d).AttachModel((PlotModel)e.NewValue);
        }

        private void AttachModel(PlotModel model)
        {
            // A model is shown by one view at a time, as in OxyPlot's own views.
            ((IPlotModel)_currentModel)?.AttachPlotView(null);
            _currentModel = model;
            ((IPlotModel)model)?.AttachPlotView(this);
            InvalidatePlot();
        }

        public void InvalidatePlot(bool updateData = true)
        {
            PlotModel model = _currentModel;
            if (model == null)
            {
                return;
            }

            lock (model.SyncRoot)
            {
                ((IPlotModel)model).Update(updateData);
            }
        }

        public void HideTracker()
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }
    }
}
