/*
 * Checks ValueAndDescriptor with a float descriptor that takes its minimum and maximum from other
 * values. It accepts updates for the referenced ids, rejects an older timestamp and an unrelated
 * id, and reports the limits once both have arrived. A second test checks that PointArrayValue
 * compares by content in a HashSet.
 */
using Common;
using Communication.Common.Caching;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Xunit;

namespace Communication.Common.Tests
{
    /// <summary>
    /// Values cached together with their descriptor and the values their limits refer to.
    /// </summary>
    public class ValuesTests
    {
        [Fact]
        public void ValueAndDescriptorResolvesReferencedLimits()
        {
            var descriptor = FloatValueDescriptor.CreateWithReferencedMinMaxValue("set", 1, "setMin", "setMax", 20);
            var cached = new ValueAndDescriptor(descriptor, new CacheKey(BoilerControllerType.Ltc3200, 42));
            var now = DateTime.Now;

            Assert.True(cached.HasReferencedLimits);
            Assert.False(cached.HasStaticLimits);
            Assert.True(cached.UpdateValue(new FloatValue("setMin", now, 5, false)));
            // With only the minimum known, the limits are not yet available.
            Assert.False(cached.TryGetReferencedLimits(out _, out _));
            Assert.True(cached.UpdateValue(new FloatValue("setMax", now, 70, false)));
            // An update one second older than the stored setMax is rejected, so the maximum stays
            // 70.
            Assert.False(cached.UpdateValue(new FloatValue("setMax", now.AddSeconds(-1), 60, false)));
            Assert.False(cached.UpdateValue(new FloatValue("other", now, 1, false)));

            Assert.True(cached.TryGetReferencedLimits(out var min, out var max));
            Assert.Equal(5, ((FloatValue)min).Value);
            Assert.Equal(70, ((FloatValue)max).Value);
        }

        [Fact]
        public void EqualPointArrayValuesAreFoundInASet()
        {
            var now = DateTime.Now;
            var set = new HashSet<PointArrayValue> { new("curve", now, new[] { new Point(1, 2) }, false) };

            // A separately built array with the same point must match, so equality and hash code
            // follow the contents.
            Assert.True(set.Contains(new PointArrayValue("curve", now, new[] { new Point(1, 2) }, false)));
        }
    }
}
