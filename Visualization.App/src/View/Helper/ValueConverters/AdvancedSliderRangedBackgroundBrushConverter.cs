/*
 * Builds the slider's background brush. The base converter gives it a tick position and a
 * converted slider position. It then layers three rectangles so that the second brush shows only
 * between the tick and the slider position, and the first brush covers the rest. Missing or
 * wrongly typed input returns Binding.DoNothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    ///     Erzeugt für den AdvancedSlider einen DrawingBrush, der den Hintergrund anhand von Tick- und
    ///     Sliderposition in zweifarbige Bereiche aufteilt.
    /// </summary>
    internal sealed class AdvancedSliderRangedBackgroundBrushConverter : AdvancedSliderOldValueTickPositionConverter
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // At least eight values are needed because indices 5 to 7 are read below.
            if (values == null || values.Length < 8)
            {
                return Binding.DoNothing;
            }

            // Values[5] = Sliderposition
            if (!(values[5] is double sliderPosition))
            {
                return Binding.DoNothing;
            }

            // Values[6] = Background brush
            if (!(values[6] is SolidColorBrush firstBackgroundBrush))
            {
                return Binding.DoNothing;
            }

            // Values[7] = Referenzbrush
            if (!(values[7] is SolidColorBrush secondBackgroundBrush))
            {
                return Binding.DoNothing;
            }

            // The first base call uses the values as bound, and its result is the tick position.
            // Any non-double result is passed through unchanged.
            object tickPositionObject = base.Convert(values, targetType, parameter, culture);
            if (!(tickPositionObject is double tickPosition))
            {
                return tickPositionObject;
            }

            // Putting the slider position into values[0] runs it through the same base conversion
            // as the tick. This changes the bound array, so it must come after the tick
            // conversion.
            values[0] = sliderPosition;
            object sliderPositionObject = base.Convert(values, targetType, parameter, culture);
            if (!(sliderPositionObject is double convertedSliderPosition))
            {
                return sliderPositionObject;
            }


            var backgroundBrushPen = new Pen();


            // Clamping to 0 keeps the width non-negative, since Rect throws on a negative width.
            if (tickPosition < 0)
            {
                tickPosition = 0;
            }
            var surplusRect = new Rect(0, 0, tickPosition, 1000);
            var surplusGeometry = new RectangleGeometry(surplusRect);
            var surplusGeometryDrawing = new GeometryDrawing(firstBackgroundBrush, backgroundBrushPen, surplusGeometry);


            var sliderPositionRect = new Rect(convertedSliderPosition, 0, 15000, 1000);
            var sliderPositionGeometry = new RectangleGeometry(sliderPositionRect);
            var sliderPositionGeometryDrawing = new GeometryDrawing(firstBackgroundBrush, backgroundBrushPen, sliderPositionGeometry);


            var emptyRect = new Rect(0, 0, 15000, 1000);
            var geometry = new RectangleGeometry(emptyRect);
            var emptyDrawing = new GeometryDrawing(secondBackgroundBrush, backgroundBrushPen, geometry);

            // The backdrop in the second brush is drawn first, and both first-brush rectangles
            // paint over it. With tick 40 and slider 120, the first brush covers 0–40, the second
            // 40–120 and the first again from 120. With slider 30, the whole area uses the first
            // brush.
            var group = new DrawingGroup
            {
                Children = new DrawingCollection(new List<GeometryDrawing>
               {
                    emptyDrawing,
                    surplusGeometryDrawing,
                    sliderPositionGeometryDrawing,
               })
            };

            // No stretch and top-left alignment keep the drawing unscaled, so x positions apply as
            // given.
            var tileBrush = new DrawingBrush(group)
            {
                TileMode = TileMode.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                Stretch = Stretch.None,
            };
            return tileBrush;
        }
    }
}
