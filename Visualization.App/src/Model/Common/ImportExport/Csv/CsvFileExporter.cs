namespace Visualization.App.Model.Common.ImportExport.Csv
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text;

  using global::Common.Util;

  using Logging;

  /// <summary>
  /// Implementation for exporting CSV files.
  /// </summary>
  /// <seealso cref="Visualization.App.Model.Common.ImportExport.Csv.ICsvFileExporter"/>
  internal class CsvFileExporter : ICsvFileExporter
  {
    private readonly string _filePath;
    private readonly char _separator;
    private FileStream _fileStream;
    private StreamWriter _streamWriter;
    private bool _isDisposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="CsvFileExporter" /> class.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="encoding">The encoding.</param>
    /// <param name="separator">The separator.</param>
    /// <param name="overrideExisting">if set to <c>true</c> [override existing].</param>
    public CsvFileExporter(string filePath, Encoding encoding, Separator separator = Separator.Semicolon, bool overrideExisting = true)
    {
      this._filePath = filePath;
      // Only Separator.Comma yields a comma; every other value, including undefined casts, falls
      // back to a semicolon.
      this._separator = separator == Separator.Comma ? ',' : ';';

      var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));

      bool isCreated = false;
      // The folder must exist before the FileStream is opened, or opening throws
      // DirectoryNotFoundException.
      DirectoryUtil.TryCreateDirectoryWithPermissions(directory, ref isCreated);

      // Create truncates an existing file, while CreateNew throws an IOException if the file
      // already exists.
      var mode = overrideExisting ? FileMode.Create : FileMode.CreateNew;
      // FileShare.None blocks every other open of the file until this exporter is disposed.
      this._fileStream = new FileStream(this._filePath, mode, FileAccess.Write, FileShare.None);
      this._streamWriter = new StreamWriter(this._fileStream, encoding);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CsvFileExporter" /> class.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="separator">The separator.</param>
    /// <param name="overrideExisting">if set to <c>true</c> [override existing].</param>
    public CsvFileExporter(string filePath, Separator separator = Separator.Semicolon, bool overrideExisting = true)
      : this(filePath, Encoding.UTF8, separator, overrideExisting)
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="CsvFileExporter" /> class.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="separator">The separator.</param>
    public CsvFileExporter(Stream stream, Separator separator = Separator.Semicolon)
    {
      // With an empty path, FileName returns an empty string and _fileStream stays null.
      this._filePath = string.Empty;
      this._separator = separator == Separator.Comma ? ',' : ';';

      // Encoding.UTF8 writes a byte order mark first when the stream starts at position zero.
      this._streamWriter = new StreamWriter(stream, Encoding.UTF8);
    }

    #region ICsvFileExporter

    /// <summary>
    /// Gets the name of the file.
    /// </summary>
    /// <value>
    /// The name of the file.
    /// </value>
    public string FileName
    {
      get { return Path.GetFileName(this._filePath); }
    }

    /// <summary>
    /// Gets the location aka directory of the file.
    /// </summary>
    /// <value>
    /// The location of the file.
    /// </value>
    public string FilePath
    {
      get { return FileUtils.GetAbsolutePathOnly(this._filePath); }
    }

    /// <summary>
    /// Writes a CSV entry to the file.
    /// </summary>
    /// <param name="entry">The entry item, e.g. "John Doe" or "23".</param>
    public void Write(IReadOnlyCollection<string> entry)
    {
      this.Write((IEnumerable<string>)entry);
    }

    /// <summary>
    /// Writes a CSV entry to the file.
    /// </summary>
    /// <param name="entry">The entry item, e.g. "John Doe" or "23".</param>
    public void Write(string[] entry)
    {
      this.Write((IEnumerable<string>)entry);
    }

    /// <summary>
    /// Writes the entries.
    /// </summary>
    /// <param name="entries">The CSV entries.</param>
    public void Write(IReadOnlyCollection<IReadOnlyCollection<string>> entries)
    {
      for (int i = 0; i < entries.Count; i++)
      {
        this.Write(entries.ElementAt(i));
      }
    }

    /// <summary>
    /// Writes a empty line to the CVS file.
    /// </summary>
    public void WriteEmptyLine()
    {
      this.WriteToStream(string.Empty);
    }

    /// <summary>
    /// Writes a plain string to the CVS file.
    /// </summary>
    /// <param name="content">The content.</param>
    public void WritePlainString(in string content)
    {
      this.WriteToStream(content);
    }

    /// <summary>
    /// Writes a plain string to the CVS file.
    /// </summary>
    /// <param name="buffer">The buffer.</param>
    public void WritePlainString(in StringBuilder buffer)
    {
      this.WriteToStream(buffer.ToString());
    }

    /// <summary>
    /// Flushes the CSV stream writer.
    /// </summary>
    public void Flush()
    {
      this._streamWriter.Flush();
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing">
    /// <c>true</c> to release both managed and unmanaged resources;
    /// <c>false</c> to release only unmanaged resources.
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
      if (!this._isDisposed)
      {
        if (disposing)
        {
          // Flushing first makes sure buffered text reaches the stream. Closing the writer also
          // closes the stream it wraps, including one passed in by the caller.
          this._streamWriter?.Flush();
          this._streamWriter?.Close();
          this._streamWriter?.Dispose();

          this._fileStream?.Close();
          this._fileStream?.Dispose();
        }

        // After disposal the fields are null, so a later Write or Flush throws a
        // NullReferenceException.
        this._streamWriter = null;
        this._fileStream = null;
        this._isDisposed = true;
      }
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    #region private methods

    /// <summary>
    /// Values are appended unchanged and joined by the separator, so a value that contains the
    /// separator reads back as two columns.
    /// </summary>
    private void Write(IEnumerable<string> entry)
    {
      var builder = new StringBuilder();

      foreach (var line in entry)
      {
        builder.Append(line);
        builder.Append(this._separator);
      }

      // A separator follows each value, so the last one is dropped: "a;b;" becomes "a;b". An empty
      // entry gives an empty line.
      if (builder.Length > 0)
      {
        builder.Remove(builder.Length - 1, 1);
      }

      this.WriteToStream(builder.ToString());
    }

    /// <summary>
    /// Writes a line of CSV data to the stream.
    /// </summary>
    /// <param name="line">The CSV line.</param>
    protected virtual string WriteToStream(in string line)
    {
      // Round-tripping through the writer's encoding swaps characters it cannot encode for its
      // fallback. Under ASCII, "ä" becomes "?". The returned text is what was written.
      var encoding = this._streamWriter.Encoding;
      byte[] bytes = encoding.GetBytes(line); // Write the text into bytes
      string text = encoding.GetString(bytes);

      this._streamWriter.WriteLine(text);

      return text;
    }

    #endregion

    void ICsvFileExporter.WritePlainString(in string content)
    {
      this.WritePlainString(in content);
    }

    void ICsvFileExporter.WritePlainString(in StringBuilder buffer)
    {
      this.WritePlainString(in buffer);
    }
  }
}
