/*
 * Checks TimeStampRange's inclusive overlap and containment, trimming to an intersection and
 * shifting by a TimeSpan, and BidirectionalMap's two-way lookup with its refusal of duplicates.
 */
using Common.Data;
using Xunit;

namespace Common.Tests;

public class DataTests
{
    [Fact]
    public void TimeStampRange_OverlapsIncludesTouchingBoundsAndContainsNeedsWholeRange()
    {
        var range = new TimeStampRange(1000L, 2000L);

        // Ranges that share only the bound 2000 still count as overlapping, while one starting at
        // 2001 leaves a 1 ms gap and does not.
        Assert.True(range.Overlaps(new TimeStampRange(2000L, 3000L)));
        Assert.True(range.Overlaps(new TimeStampRange(500L, 1500L)));
        Assert.False(range.Overlaps(new TimeStampRange(2001L, 3000L)));
        Assert.True(range.Contains(new TimeStampRange(1000L, 2000L)));
        // Contains needs the whole argument inside: 500–1500 overlaps 1000–2000 but starts before
        // 1000.
        Assert.False(range.Contains(new TimeStampRange(500L, 1500L)));
    }

    [Fact]
    public void TimeStampRange_TrimKeepsTheCommonPartOrBecomesNullRange()
    {
        var range = new TimeStampRange(1000L, 5000L);
        range.Trim(new TimeStampRange(2000L, 9000L));
        Assert.Equal(new TimeStampRange(2000L, 5000L), range);

        // 6000–7000 shares nothing with 2000–5000, so the trim yields NULL_RANGE rather than an
        // inverted range.
        range.Trim(new TimeStampRange(6000L, 7000L));
        Assert.True(range == TimeStampRange.NULL_RANGE);

        // A null range stays null, and trimming it leaves later NULL_RANGE values untouched.
        var nullRange = TimeStampRange.NULL_RANGE;
        nullRange.Trim(new TimeStampRange(1000L, 2000L));
        Assert.True(nullRange == TimeStampRange.NULL_RANGE);
        Assert.Equal(0L, TimeStampRange.NULL_RANGE.EndMs);
    }

    [Fact]
    public void TimeStampRange_AddMovesBothBoundsAndDateTimesMatchMilliseconds()
    {
        var start = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Local);
        var range = new TimeStampRange(start, start.AddMinutes(1));

        range.Add(TimeSpan.FromSeconds(30));

        Assert.Equal(start.AddSeconds(30), range.Start);
        Assert.Equal(start.AddSeconds(90), range.End);
        // Both bounds move by 30 s, so the length stays one minute, which is 60 000 ms.
        Assert.Equal(60_000L, range.EndMs - range.StartMs);
    }

    [Fact]
    public void BidirectionalMap_LooksUpBothWaysAndRefusesDuplicateKeyOrValue()
    {
        var map = new BidirectionalMap<string, ushort>();

        Assert.True(map.Add("a", 1));
        Assert.True(map.Add("b", 2));
        // Add returns false, rather than throwing, both for a key already mapped (a→3) and for a
        // value already mapped (c→2), and the first pairs stay in place.
        Assert.False(map.Add("a", 3));
        Assert.False(map.Add("c", 2));

        Assert.Equal((ushort)2, map.Forward["b"]);
        Assert.True(map.Reverse.TryGet(1, out var key));
        Assert.Equal("a", key);
        Assert.False(map.Forward.TryGet("c", out _));
        // GetAll keeps the order of the keys given: b then a gives 2 then 1.
        Assert.Equal(new ushort[] { 2, 1 }, map.Forward.GetAll(new[] { "b", "a" }));
    }
}
