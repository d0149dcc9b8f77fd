/*
 * Declares a disposable CSV writer that exposes its file name and path and takes rows as
 * collections, arrays or row batches, along with blank lines, raw text and flushes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Visualization.App.Model.Common.ImportExport.Csv;

interface ICsvFileExporter : IDisposable {
    public string FileName { get; }
    public string FilePath { get; }

    void Write(IReadOnlyCollection<string> entry);
    void Write(string[] entry);
    void Write(IReadOnlyCollection<IReadOnlyCollection<string>> entries);
    void WriteEmptyLine();
    void WritePlainString(in string content);
    void WritePlainString(in StringBuilder buffer);
    void Flush();
}
