/*
 * Stores each decimal separator as its character, so (char)Comma yields ','.
 */
namespace Visualization.App.Model.Common.ImportExport.Csv;

enum DecimalSeparator {
    Comma = ',',
    Point = '.'
}
