/*
 * Stores each field separator as its character, so (char)Semicolon yields ';'.
 */
namespace Visualization.App.Model.Common.ImportExport.Csv;

enum Separator {
    Comma = ',',
    Semicolon = ';'
}
