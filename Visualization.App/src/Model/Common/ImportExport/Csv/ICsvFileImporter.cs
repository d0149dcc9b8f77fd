/*
 * Declares a disposable CSV reader that exposes its file name, path, separator settings and line
 * count, and returns rows as split fields or raw lines, each with a peek variant.
 */
using System;
using System.Collections.Generic;

namespace Visualization.App.Model.Common.ImportExport.Csv;

interface ICsvFileImporter : IDisposable {
    public string FileName { get; }
    public string FilePath { get; }

    public Separator Separator { get; }
    public DecimalSeparator DecimalSeparator { get; }
    public long TotalLines { get; }

    IReadOnlyList<string> NextEntry();
    IReadOnlyList<string> PeekNextEntry();
    string NextLine();
    string PeekNextLine();
}
