/*
 * Grid that builds its column definitions from the integer Columns property, giving every column
 * an equal star width. The columns are rebuilt whenever Columns changes and once more when the
 * grid is first loaded, using the value current at that moment.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Controls
{
    internal class AutoColumnGrid : Grid
    {
        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register("Columns", typeof(int), typeof(AutoColumnGrid),
                new PropertyMetadata(0, OnColumnsAmountChanged));

        public AutoColumnGrid()
        {
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            // Runs once: the handler unsubscribes itself, so later loads do not rebuild the
            // columns.
            CreateColumnDefinitions(this, Columns);
        }

        public int Columns
        {
            get => (int)GetValue(ColumnsProperty);
            set => SetValue(ColumnsProperty, value);
        }

        private static void OnColumnsAmountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // d as Grid yields null for other types, which CreateColumnDefinitions ignores.
            CreateColumnDefinitions(d as Grid, (int)e.NewValue);
        }

        private static void CreateColumnDefinitions(Grid grid, int columns)
        {
            if (grid is null)
            {
                return;
            }

            GridLength starColumnWidth = new GridLength(1, GridUnitType.Star);
            // Existing definitions, including any declared in markup, are discarded first. With
            // columns = 3 the loop adds three 1* columns, each taking a third of the width; zero
            // or a negative count leaves no definitions.
            grid.ColumnDefinitions.Clear();
            for (int i = 0; i < columns; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition{ Width = starColumnWidth });
            }
        }
    }
}
