/*
 * Writes CSV like CsvFileExporter, but feeds every line that passes through the overridden
 * WriteToStream into a Checksum and ends the file with a checksum block. WriteHashSection writes
 * that block when called directly or from Dispose: an empty line, a header string, the protected
 * hash and a footer string. The block goes through base.WriteToStream, so it is not hashed itself.
 */
using System.IO;
using System.Text;
using Common.Licensing;
using Visualization.App.Model.Common.ImportExport.Csv;

namespace Visualization.App.Model.Common.ImportExport.Checksum;

internal class ChecksummingCsvExporter : CsvFileExporter
{
    public enum ChecksumMode
    {
        None,
        Append,
        AppendInvalid
    }

    public ChecksumMode ChecksummingMode { get; set; } = ChecksumMode.Append;

    private readonly Checksum _checksum;
    private bool _isDisposed;
    private bool _isHashAdded;

    public ChecksummingCsvExporter(string filePath, Encoding encoding, Separator separator = Separator.Semicolon, bool overrideExisting = true)
        : base(filePath, encoding, separator, overrideExisting)
    {
        _checksum = new Checksum();
    }

    public ChecksummingCsvExporter(string filePath, Separator separator = Separator.Semicolon, bool overrideExisting = true)
        : base(filePath, separator, overrideExisting)
    {
        _checksum = new Checksum();
    }

    public ChecksummingCsvExporter(Stream stream, Separator separator = Separator.Semicolon)
        : base(stream, separator)
    {
        _checksum = new Checksum();
    }

    internal void WriteHashSection()
    {
        if (_isHashAdded)
        {
            return;
        }

        if (ChecksummingMode == ChecksumMode.None)
        {
            return;
        }

        // AppendInvalid mixes an extra token into the hash, so the written checksum will not match
        // one computed over the written lines alone.
        if (ChecksummingMode == ChecksumMode.AppendInvalid)
        {
            _checksum.AddToHash("InvalidChecksumMode");
        }

        // Set before writing, so the call from Dispose cannot add a second block after an explicit
        // call.
        _isHashAdded = true;

        var hashString = Checksum.ProtectHash(_checksum.GetHashAndReset());

        base.WriteToStream(string.Empty);
        base.WriteToStream(CertificateHandling.GetHeaderString("CHECKSUM"));
        base.WriteToStream(hashString);
        base.WriteToStream(CertificateHandling.GetFooterString("CHECKSUM"));
    }

    protected override string WriteToStream(in string line)
    {
        var writtenLine = base.WriteToStream(line);
        // Hashes the line as the base writer returned it, not the caller's input.
        _checksum.AddToHash(writtenLine);
        return writtenLine;
    }

    protected override void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            // Runs before the Checksum is disposed and before base.Dispose, while the hash and the
            // stream can still be used; in None mode it writes nothing.
            WriteHashSection();
            _isDisposed = true;
            _checksum.Dispose();
        }

        base.Dispose(disposing);
    }
}
