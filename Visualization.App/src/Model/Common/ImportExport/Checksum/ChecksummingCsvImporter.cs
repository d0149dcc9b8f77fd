/*
 * CSV importer that checks integrity while the input is read. Each line passed in before the
 * checksum header feeds a running hash. When the header appears, the lines up to the matching
 * footer are read as the expected checksum and compared with the protected form of that hash. The
 * outcome goes to FileValidationResult and Disable is called on the reader. If no header line is
 * met, FileValidationResult keeps its default value.
 */
using System;
using System.IO;
using System.Text;
using Common.Licensing;
using Common.Streams;
using Logging;
using Visualization.App.Model.Common.ImportExport.Csv;

namespace Visualization.App.Model.Common.ImportExport.Checksum;

internal class ChecksummingCsvImporter : CsvFileImporter
{
    private readonly string _checksumHeaderString;
    private readonly Checksum _checksum;

    /// <summary>
    /// Once set, later lines are no longer added to the hash.
    /// </summary>
    private bool _isChecksumReached;

    private bool _isDisposed;

    public ChecksummingCsvImporter(string filePath, Configuration configuration = null)
        : base(filePath, configuration)
    {
        _checksum = new Checksum();
        _checksumHeaderString = CertificateHandling.GetHeaderString(ChecksummingDefinitions.CHECKSUM_REGION_NAME);
    }

    public ChecksummingCsvImporter(Stream stream, Configuration configuration = null)
        : base(stream, configuration)
    {
        _checksum = new Checksum();
        _checksumHeaderString = CertificateHandling.GetHeaderString(ChecksummingDefinitions.CHECKSUM_REGION_NAME);
    }

    public FileValidationResult FileValidationResult { get; private set; }

    protected override void OnStreamReadLine(string line, ReadAheadStreamReader reader)
    {
        // The header line itself is never hashed, because this branch returns before the hashing
        // step.
        if (line == _checksumHeaderString)
        {
            _isChecksumReached = true;

            try
            {
                StringBuilder checksumBuilder = new();
                bool isChecksumEndReached = false;
                string currentLine;
                string checksumFooterString = CertificateHandling.GetFooterString(ChecksummingDefinitions.CHECKSUM_REGION_NAME);

                do
                {
                    // Reading stops at the footer or at end of stream (null), and the footer line
                    // is not kept.
                    currentLine = reader.ReadLine(true);

                    // Check if end of file is reached.
                    if (currentLine == checksumFooterString)
                    {
                        isChecksumEndReached = true;
                    }
                    // Check if end of file is NOT reached. (Null means EoF)
                    else if (currentLine != null)
                    {
                        // Lines are joined with line breaks and no trailing break, so lines A and
                        // B give A, a newline, then B.
                        if (checksumBuilder.Length != 0)
                        {
                            checksumBuilder.AppendLine();
                        }

                        checksumBuilder.Append(currentLine);
                    }
                }
                while (!isChecksumEndReached && currentLine != null);

                string checksum = checksumBuilder.ToString();
                // A missing footer is not an error by itself; whatever was gathered before end of
                // stream is compared.
                FileValidationResult = VerifyChecksum(in checksum) ? FileValidationResult.Valid : FileValidationResult.Invalid;
            }
            catch (Exception e)
            {
                // Any exception during reading or hashing marks the input invalid instead of
                // propagating.
                Logger.Default()
                    .Error("Failed to verify CSV import checksum.", e);
                FileValidationResult = FileValidationResult.Invalid;
            }

            reader.Disable();
            return;
        }

        if (!_isChecksumReached)
        {
            _checksum.AddToHash(in line);
        }
    }

    private bool VerifyChecksum(in string foundChecksum)
    {
        // The running hash is finished and reset here. An empty protected string never matches, so
        // an empty checksum block cannot pass.
        byte[] generatedHash = _checksum.GetHashAndReset();
        string generatedChecksumString = Checksum.ProtectHash(generatedHash);
        return !string.IsNullOrEmpty(generatedChecksumString) && generatedChecksumString == foundChecksum;
    }

    protected override void Dispose(bool disposing)
    {
        // The flag makes sure the checksum object is disposed once, while base Dispose still runs
        // on every call.
        if (!_isDisposed)
            {
                _isDisposed = true;
                _checksum.Dispose();
            }
            base.Dispose(disposing);
    }
}
