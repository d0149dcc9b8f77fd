/*
 * Reads delimited text from a seekable stream, works out the column separator and decimal
 * separator from the content unless the separator is configured, and then hands out lines either
 * raw or split into fields. The constructor makes several full passes over the stream before
 * normal reading starts: decimal detection, or separator detection and then decimal detection,
 * followed by a line count. It seeks back to the start after each pass, so the stream must support
 * seeking. Later reads and peeks go through a read-ahead reader, whose line events are forwarded
 * to an overridable hook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Common.Streams;
using Common.Util;
using log4net;
using Logging;

namespace Visualization.App.Model.Common.ImportExport.Csv
{
    internal class CsvFileImporter : ICsvFileImporter, IDisposable
    {
        /// <summary>
        /// Settings that can only be set at creation; a null configuration passed to either
        /// constructor falls back to Default.
        /// </summary>
        internal record Configuration
        {
            /// <summary>
            /// Builds a new instance on every access, so callers can copy it with a with-expression
            /// without touching a shared object.
            /// </summary>
            internal static Configuration Default => new()
            {
                DefaultEncoding = DEFAULT_ENCODING,
                Separator = null,
                CultureDetectionFilterPredicate = null,
                DoCheckForQuotedValues = false
            };

            /// <summary>
            /// Used when no byte order mark is found, because each reader is created with
            /// byte-order-mark detection switched on.
            /// </summary>
            public Encoding DefaultEncoding { get; init; }

            /// <summary>
            /// When set, column separator detection is skipped, but decimal separator detection
            /// still scans the stream.
            /// </summary>
            public Separator? Separator { get; init; }

            /// <summary>
            /// Lines for which this returns false are left out of separator detection only; line
            /// counting and splitting still see every line.
            /// </summary>
            public Predicate<string> CultureDetectionFilterPredicate { get; init; }
            /// <summary>
            /// When true, fields may be wrapped in double quotes so that they can contain the
            /// separator, with a doubled quote standing for one literal quote.
            /// </summary>
            public bool DoCheckForQuotedValues { get; init; }
        }

        /// <summary>
        /// Detection stops early once this many consecutive lines agree; see
        /// TryDetectDominatingCharacter.
        /// </summary>
        private const int REQUIRED_CONFIRMATIONS_FOR_FORMAT_DETECTION = 20;

        private static readonly Encoding DEFAULT_ENCODING = Encoding.GetEncoding("ISO-8859-1");

        private readonly string _filePath;
        private char _separatorChar;

        private readonly Encoding _defaultEncoding;

        private FileStream _fileStream;
        private ReadAheadStreamReader _streamReader;

        private bool _disposed;
        private readonly ILog _logger;

        public Configuration Config { get; }

        /// <summary>
        /// The delegated constructor runs first and sets _filePath to empty, so the assignment in
        /// this body is the one that remains.
        /// </summary>
        public CsvFileImporter(string filePath, Configuration configuration = null)
            : this(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), configuration)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Starts as semicolon, but the constructor always assigns Separator, which keeps
        /// _separatorChar in step with it.
        /// </summary>
        private Separator _separator = Separator.Semicolon;

        public CsvFileImporter(Stream stream, Configuration configuration = null)
        {
            // Null is rejected here because both culture detection and line counting read from the
            // stream right away.
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            Config = configuration ?? Configuration.Default;
            _logger = Logger.Default();
            _filePath = string.Empty;

            // Configure encoding, start
            _defaultEncoding = Config.DefaultEncoding ?? DEFAULT_ENCODING;

            // Configure culture, start
            if (Config.Separator != null)
            {
                Separator = Config.Separator.Value;
                DecimalSeparator = GetDecimalSeparator(Separator, stream, Config.CultureDetectionFilterPredicate);
                // Detection leaves the stream wherever its reader's buffer stopped, so it is
                // rewound before the line count.
                stream.Seek(0, SeekOrigin.Begin);
            }
            else
            {
                DetectCultureFromFileContent(stream, Config.CultureDetectionFilterPredicate);
            }
            // Configure culture, end
            TotalLines = CountTotalLinesAndResetStream(stream);

            // Normal reading starts at the rewound position; the final flag lets a byte order mark
            // override _defaultEncoding.
            var streamReader = new StreamReader(stream, _defaultEncoding, true);
            _streamReader = new ReadAheadStreamReader(streamReader);
            // Each line the read-ahead reader reports is passed on to OnStreamReadLine.
            _streamReader.OnReadLine += OnStreamReaderReadLine;
        }

        public string FileName => Path.GetFileName(_filePath);

        public string FilePath => FileUtils.GetAbsolutePathOnly(_filePath);

        /// <summary>
        /// Counts every line, blank ones included, so it can be larger than the number of non-empty
        /// entries returned by NextEntry.
        /// </summary>
        public long TotalLines { get; }

        public Separator Separator
        {
            get => _separator;
            // The enum value is cast straight to the character used for splitting, so both fields
            // are always set together here.
            private set
            {
                _separator = value;
                _separatorChar = (char)value;
            }
        }

        public DecimalSeparator DecimalSeparator { get; private set; }

        /// <summary>
        /// Consumes one line and splits it; see SplitEntry for the null, blank and quoted cases.
        /// </summary>
        public IReadOnlyList<string> NextEntry()
        {
            var line = _streamReader.ReadLine(false);
            return SplitEntry(line);
        }

        /// <summary>
        /// Returns the same split as NextEntry would, without moving past the line.
        /// </summary>
        public IReadOnlyList<string> PeekNextEntry()
        {
            var line = _streamReader.PeekLine();
            return SplitEntry(line);
        }

        public string NextLine()
        {
            return _streamReader.ReadLine(false);
        }

        public string PeekNextLine()
        {
            return _streamReader.PeekLine();
        }

        /// <summary>
        /// Can be called more than once; after the first call the flag makes later calls return at
        /// once. The event is unsubscribed before the reader is closed so that no further hook
        /// calls come from it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_streamReader != null)
                {
                    _streamReader.OnReadLine -= OnStreamReaderReadLine;
                    _streamReader.Close();
                    _streamReader.Dispose();
                }

                _fileStream?.Close();
                _fileStream?.Dispose();
            }

            _streamReader = null;
            _fileStream = null;
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private long CountTotalLinesAndResetStream(Stream stream)
        {
            // leaveOpen is true so that disposing this counting reader does not close the stream
            // the importer keeps using; -1 picks the default buffer size.
            using var reader = new StreamReader(stream, _defaultEncoding, true, -1, true);
            long lines = 0;
            while (reader.ReadLine() is not null)
            {
                lines++;
            }

            // reset stream
            stream.Seek(0, SeekOrigin.Begin);

            return lines;
        }

        private void DetectCultureFromFileContent(Stream stream, Predicate<string> filterPredicate)
        {
            // If neither character wins, semicolon is used, which matches the initial value of
            // _separator.
            if (TryDetectColumnSeparator(stream, _defaultEncoding, filterPredicate, out var fieldSeparator))
            {
                Separator = fieldSeparator;
            }
            else
            {
                _logger.Warn("Failed to detect used CSV column separator. Setting it to semicolon");
                Separator = Separator.Semicolon;
            }

            // Each detection pass reads from the current position, so the stream is rewound before
            // the second pass and again after it.
            stream.Seek(0, SeekOrigin.Begin);
            DecimalSeparator = GetDecimalSeparator(Separator, stream, filterPredicate);
            stream.Seek(0, SeekOrigin.Begin);
        }

        private static bool TryDetectColumnSeparator(
            Stream stream,
            Encoding encoding,
            Predicate<string> predicate,
            out Separator separator)
        {
            const char semicolon = ';';
            const char comma = ',';
            var result = TryDetectDominatingCharacter(
                stream,
                encoding,
                REQUIRED_CONFIRMATIONS_FOR_FORMAT_DETECTION,
                semicolon,
                comma,
                predicate,
                out char detectedChar
            );

            if (result)
            {
                separator = detectedChar == semicolon ? Separator.Semicolon : Separator.Comma;
                return true;
            }

            separator = default;
            return false;
        }

        private DecimalSeparator GetDecimalSeparator(
            Separator columnSeparator,
            Stream stream,
            Predicate<string> filterPredicate)
        {
            // Comma (',') can only be both: as decimal separator or as column separator. If column separator is comma, then decimal separator in file has to be point
            if (columnSeparator == Separator.Comma)
            {
                return DecimalSeparator.Point;
            }

            var hasDetectedDecimalSeparator = TryDetectDecimalSeparator(
                columnSeparator,
                stream,
                _defaultEncoding,
                filterPredicate,
                out var decimalSeparator);

            if (hasDetectedDecimalSeparator)
            {
                return decimalSeparator;
            }

            _logger.Warn("Failed to detect used CSV decimal separator character. Setting it to decimal point.");
            return DecimalSeparator.Point;
        }

        private static bool TryDetectDecimalSeparator(
            Separator columnSeparator,
            Stream stream,
            Encoding encoding,
            Predicate<string> predicate,
            out DecimalSeparator separator)
        {
            // Passed as ignoreUntil, so on each line only the text after the first column
            // separator is counted; a first column such as an identifier with dots does not count
            // as decimal points.
            var ignoredSeparator = (char)columnSeparator;
            const char point = '.';
            const char comma = ',';
            var result = TryDetectDominatingCharacter(
                stream,
                encoding,
                REQUIRED_CONFIRMATIONS_FOR_FORMAT_DETECTION,
                point,
                comma,
                predicate,
                out char detectedChar,
                ignoredSeparator
            );

            if (result)
            {
                separator = detectedChar == point ? DecimalSeparator.Point : DecimalSeparator.Comma;
                return true;
            }

            separator = default;
            return false;
        }

        private static bool TryDetectDominatingCharacter(
            Stream stream,
            Encoding encoding,
            int requiredConfirmations,
            char c1,
            char c2,
            Predicate<string> predicate,
            out char result,
            char? ignoreUntil = null)
        {
            // Scans lines until one character has won on requiredConfirmations lines in a row, or
            // the stream ends. Blank lines, lines rejected by the predicate, lines with neither
            // character and lines where both appear equally often are skipped and do not break a
            // run. A line won by the other character resets both counters, so at most one counter
            // is ever above zero.
            var detectionFinished = false;
            var marks1Confirmations = 0;
            var marks2Confirmations = 0;

            // The reader is left open and not rewound here; callers seek afterwards.
            using var reader = new StreamReader(stream, encoding, true, -1, true);
            string currentLine;
            while (!detectionFinished && (currentLine = reader.ReadLine()) is not null)
            {
                if (string.IsNullOrWhiteSpace(currentLine))
                {
                    continue;
                }

                if (predicate is not null && !predicate(currentLine))
                {
                    continue;
                }

                var lineCount1 = 0;
                var lineCount2 = 0;
                // Example with ignoreUntil ';' on "a.b;1,5;2,0": collection starts after the first
                // ';', giving 2 commas and 0 points.
                var collectFrom = ignoreUntil == null;
                for (var i = 0; i < currentLine.Length; i++)
                {
                    var chr = currentLine[i];
                    if (!collectFrom)
                    {
                        collectFrom = chr == ignoreUntil.Value;
                        continue;
                    }

                    if (chr == c1)
                    {
                        lineCount1++;
                    }
                    else if (chr == c2)
                    {
                        lineCount2++;
                    }
                }

                if (lineCount1 == 0 && lineCount2 == 0)
                {
                    continue;
                }

                // Example with c1 ';' and c2 ',': three ';' lines give marks1 = 3; a following ','
                // line resets both to 0, and the next line starts a new run.
                if (lineCount1 > lineCount2)
                {
                    if (marks1Confirmations >= marks2Confirmations)
                    {
                        marks1Confirmations++;
                    }
                    else
                    {
                        // We only acknowledge c1 or c2 as dominating character if there are enough uninterrupted
                        marks1Confirmations = marks2Confirmations = 0;
                    }
                }
                else if (lineCount1 < lineCount2)
                {
                    if (marks2Confirmations >= marks1Confirmations)
                    {
                        marks2Confirmations++;
                    }
                    else
                    {
                        // We only acknowledge c1 or c2 as dominating character if there are enough uninterrupted
                        marks1Confirmations = marks2Confirmations = 0;
                    }
                }

                // If we have enough confirmations, then we found the dominating character
                if (marks2Confirmations + marks1Confirmations >= requiredConfirmations)
                {
                    detectionFinished = true;
                }
            }

            // Also reached at end of stream with a run shorter than requiredConfirmations; five
            // ';' lines and then end of file still return ';'. Both counters at zero means no
            // winner, and '\0' is returned with false.
            if (marks1Confirmations > marks2Confirmations)
            {
                result = c1;
                detectionFinished = true;
            }
            else if (marks2Confirmations > marks1Confirmations)
            {
                result = c2;
                detectionFinished = true;
            }
            else
            {
                result = '\0';
                detectionFinished = false;
            }

            return detectionFinished;
        }

        private void OnStreamReaderReadLine(string line)
        {
            OnStreamReadLine(line, _streamReader);
        }

        /// <summary>
        /// A null line is passed on as null rather than as an empty list, so callers can tell it
        /// apart from a blank line.
        /// </summary>
        private IReadOnlyList<string> SplitEntry(string line)
        {
            if (line is null)
            {
                return null;
            }

            // Null characters at either end are removed before the blank check, so a line made
            // only of them gives an empty array.
            line = line.TrimStart('\0').TrimEnd('\0');

            if (string.IsNullOrWhiteSpace(line))
            {
                return Array.Empty<string>();
            }

            if (!Config.DoCheckForQuotedValues)
            {
                // Plain split keeps empty fields and does not trim them: "1;;2 " gives "1", "" and
                // "2 ".
                IReadOnlyList<string> result = line.Split(_separatorChar);
                return result;
            }

            return SplitLineWithQuotedValues(line, _separatorChar);
        }

        private static IReadOnlyList<string> SplitLineWithQuotedValues(string line, char separatorChar)
        {
            var result = new List<string>();
            var value = new StringBuilder();

            var insideQuote = false;
            // Example with ';': a;"b;c";"d""e" gives a, b;c and d"e. A trailing empty field is
            // dropped, because the last value is only added when non-empty: "a;b;" gives a and b.
            var chars = line.Trim().ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                var c = chars[i];
                var quote = c == '\"';
                // Leading spaces of each value are skipped before the quote check, so a space at
                // the start of a quoted value is lost as well.
                if (value.Length == 0 && c == ' ')
                {
                    continue;
                }

                // A quote opens quoting only at the start of a value; a quote in the middle of an
                // unquoted value falls through to the last branch and is kept as text.
                if (quote && !insideQuote && value.Length == 0)
                {
                    insideQuote = true;
                }
                else if (quote && insideQuote)
                {
                    if (i + 1 < chars.Length && chars[i + 1] == '\"')
                    {
                        // Converting escape-character back to self
                        value.Append(c);

                        // Skip the escape-character
                        i += 1;
                    }
                    else
                    {
                        // Characters after a closing quote and before the next separator are still
                        // appended to the same value.
                        insideQuote = false;
                    }
                }
                else if (!insideQuote && c == separatorChar)
                {
                    result.Add(value.ToString().Trim());
                    value.Clear();
                }
                else
                {
                    value.Append(c);
                }
            }

            if (value.Length > 0)
            {
                result.Add(value.ToString().Trim());
            }

            return result;
        }

        /// <summary>
        /// Empty here; a subclass can override it to see each line the read-ahead reader reports,
        /// together with that reader.
        /// </summary>
        protected virtual void OnStreamReadLine(string line, ReadAheadStreamReader streamReader)
        {
        }
    }
}
