/*
 * Tests ReadAheadStreamReader over an in-memory UTF-8 stream. Peeking leaves a line unread, and
 * only reads passed false raise OnReadLine. A handler that reads on and then calls Disable ends
 * all further reading.
 */
using System.Text;
using Common.Streams;
using Xunit;

namespace Common.Tests;

public class StreamsTests
{
    private static ReadAheadStreamReader CreateReader(string text)
    {
        return new ReadAheadStreamReader(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text))));
    }

    [Fact]
    public void PeekLine_DoesNotConsume_AndOnlyReportedReadsRaiseOnReadLine()
    {
        using var reader = CreateReader("a\nb\nc\n");
        var reported = new List<string>();
        reader.OnReadLine += reported.Add;

        Assert.Equal("a", reader.PeekLine());
        Assert.Equal("a", reader.PeekLine());
        Assert.Equal("a", reader.ReadLine(false));
        Assert.Equal("b", reader.ReadLine(true));
        Assert.Equal("c", reader.ReadLine(false));
        Assert.Null(reader.ReadLine(false));
        // Only a and c are reported: b was read with true, and the two peeks raised nothing.
        Assert.Equal(new[] { "a", "c" }, reported);
    }

    [Fact]
    public void Disable_FromHandler_EndsReadingWithTheLineInHand()
    {
        using var reader = CreateReader("data\nBEGIN\nsum\nafter\n");
        string readInHandler = null;
        reader.OnReadLine += line =>
        {
            if (line == "BEGIN")
            {
                readInHandler = reader.ReadLine(true);
                reader.Disable();
            }
        };

        Assert.Equal("data", reader.ReadLine(false));
        // Reading BEGIN runs the handler, which takes sum and disables the reader, so this call
        // returns null and a later peek finds nothing.
        Assert.Null(reader.ReadLine(false));
        Assert.Equal("sum", readInHandler);
        Assert.Null(reader.PeekLine());
    }
}
