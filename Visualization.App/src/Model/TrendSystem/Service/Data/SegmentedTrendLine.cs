/*
 * Reduces a stream of trend values to a bounded set of plot points for one value of one source.
 * SegmentedTrendLine splits its current time range into equal-width segments and routes each value
 * into one TrendLineSegment, while separately tracking the nearest value before the range, the
 * nearest after it and the newest one seen. Each segment keeps at most six values: its earliest,
 * its latest, its two lowest and its two highest, so peaks survive the reduction. UpdateRange must
 * set a range before values can land in segments; GetLineValues then assembles the points in time
 * order, and IsDirty reports changes until ResetIsDirtyFlag clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Trend.Db.Poco;
using int64 = System.Int64;
using Common.Data;

namespace Visualization.App.Model.TrendSystem.Service.Data
{
    /// <summary>
    /// Contract for feeding values into one trend line and reading back its plot points; any change
    /// sets IsDirty, and only ResetIsDirtyFlag clears it.
    /// </summary>
    internal interface ISegmentedTrendLine
    {
        public string ValueId { get; }
        public string SourceId { get; }
        public bool IsDirty { get; }


        public void UpdateRange(TimeStampRange lineRange);
        public bool Insert(TrendValue item);
        public bool Insert(in TrendLineValue item);
        public void Clear(bool clearClosestBeforeAndAfter);
        public void ResetIsDirtyFlag();


        public ReadOnlySpan<TrendLineValue> GetLineValues();

        /// <summary>
        /// Updates the end of this trend line therefore indicating the last time there could actually
        /// have been some new data since the subscription was started or range get was issued.
        /// In a way it tells us how up to date the data in this line is.
        /// </summary>
        /// <param name="timestampMs"></param>
        public void UpdateEndTimestamp(int64 timestampMs);
    }

    /// <summary>
    /// Uses no locks; all state, including the buffer behind GetLineValues, is changed in place, so
    /// concurrent calls need outside synchronization.
    /// </summary>
    internal sealed class SegmentedTrendLine : ISegmentedTrendLine
    {
        // ctor
        public string ValueId { get; }
        public string SourceId { get; }
        // runtime-variables
        public bool IsDirty { get; private set; }

        // value-range and segment-dividing
        private double _segmentLength = double.NaN;
        /// <summary>
        /// int64.MinValue in _start and _end means no range is set; in _availableRangeEnd it means
        /// no end was reported, and GetLineValues then adds no extension point.
        /// </summary>
        private int64 _start = int64.MinValue;
        private int64 _end = int64.MinValue;
        private int64 _availableRangeEnd = int64.MinValue;
        /// <summary>
        /// These three are unset while they hold the default value, which the code detects by a
        /// Timestamp of 0.
        /// </summary>
        private TrendLineValue _closestValueBefore;
        private TrendLineValue _closestValueAfter;
        private TrendLineValue _lastValue;


        // current segments of the whole line
        private const int BINS_COUNT =
            (TrendDataLoaderServiceDefs.TOTAL_LINE_POINTS - 2) / TrendDataLoaderServiceDefs.LINE_SEGMENT_SIZE;
        /// <summary>
        /// With the shown defs BINS_COUNT is (1501 - 2) / 6 = 249 by integer division. The two
        /// subtracted points leave room for the values before and after the range, and 249 * 6 =
        /// 1494 segment points plus at most three extra points still fit the 1501-entry buffer.
        /// </summary>
        private readonly TrendLineSegment[] _segments = new TrendLineSegment[BINS_COUNT];

        // used for providing the current data in-order 
        // without additional allocs
        private readonly TrendLineValue[] _fullLineBuffer =
            new TrendLineValue[TrendDataLoaderServiceDefs.TOTAL_LINE_POINTS];


        /// <summary>
        /// All segments are created up front so inserts never allocate. IsDirty starts true, so the
        /// first check after construction reports a change.
        /// </summary>
        public SegmentedTrendLine(string sourceId, string valueId)
        {
            ValueId = valueId;
            SourceId = sourceId;

            for (var i = 0; i < _segments.Length; i++)
            {
                _segments[i] = new TrendLineSegment();
            }

            IsDirty = true;
        }


        public void UpdateRange(TimeStampRange lineRange)
        {
            // validate range
            int64 rangeStartMs = lineRange.StartMs;
            int64 rangeEndMs = lineRange.EndMs;

            // A start at or after the end, including a zero-length range, is logged and handled as
            // NULL_RANGE, which clears the line.
            if (rangeStartMs >= rangeEndMs)
            {
                Logging.Logger
                    .Default()
                    .Error("Passed invalid range to segmented trend line! Range: " + lineRange);
                lineRange = TimeStampRange.NULL_RANGE;
            }

            // check if range to set is same... if yes => nothing to do
            // but only if we already set a beginning (initialized)
            if (lineRange == TimeStampRange.NULL_RANGE)
            {
                // With a NaN segment length GetSegmentIndex returns -1, so no value lands in a
                // segment until a valid range is set. With _start and _end at int64.MinValue every
                // later insert counts as after the range.
                _segmentLength = double.NaN;
                _start = int64.MinValue;
                _end = int64.MinValue;
                Clear(true);
                return;
            }

            // An unchanged range returns early without touching values or IsDirty.
            if (_start == rangeStartMs && _end == rangeEndMs)
            {
                return;
            }

            // gather all current values
            var currentValues = _segments.SelectMany(x => x.GetAllValidValues()).ToArray();

            // set new range
            _start = rangeStartMs;
            // The segment values were copied into an array just above because each segment reuses
            // the list it returns and the rearrangement below clears the segments. The segment
            // length computed next is the range width divided by the segment count; for example 0
            // to 249000 ms over 249 segments gives 1000 ms.
            _end = rangeEndMs;

            // calculate segment length
            _segmentLength = (_end - _start) / (double)BINS_COUNT;

            // re-dispatch old values in segments...
            // closest before and after are also cleared...
            var valueBeforeCpy = _closestValueBefore;
            // Both closest values are copied because RearrangeCurrentSegments calls Clear(true),
            // which resets them. The old segment values are reinserted first, so ones now outside
            // the range compete with the reinserted closest values by timestamp, and a closest
            // value now inside the range lands in a segment.
            var valueAfterCpy = _closestValueAfter;

            RearrangeCurrentSegments(currentValues);

            if (valueBeforeCpy != default)
            {
                Insert(in valueBeforeCpy);
            }

            if (valueAfterCpy != default)
            {
                Insert(in valueAfterCpy);
            }

            IsDirty = true;
        }


        /// <summary>
        /// Updates the before, after and newest values before routing the item to a segment, and
        /// one item can update several of them. Returns true only when the segment changed, so a
        /// change confined to those three values sets IsDirty but returns false.
        /// </summary>
        public bool Insert(TrendValue item)
        {
            // Among values earlier than the range the latest wins, and on equal timestamps the
            // later insert wins. Because an unset value has timestamp 0, any value before the
            // range with a non-negative timestamp replaces it.
            if (item.TimeStampMs < _start && item.TimeStampMs >= _closestValueBefore.Timestamp)
            {
                _closestValueBefore = new TrendLineValue(item);
                IsDirty = true;
            }

            if (item.TimeStampMs > _end)
            {
                // Among values later than the range the earliest wins; timestamp 0 marks the slot
                // as unset.
                if (_closestValueAfter.Timestamp == 0 || item.TimeStampMs <= _closestValueAfter.Timestamp)
                {
                    _closestValueAfter = new TrendLineValue(item);
                    IsDirty = true;
                }
            }

            // Tracks the newest timestamp regardless of the range; Clear never resets it.
            if (item.TimeStampMs >= _lastValue.Timestamp)
            {
                _lastValue = new TrendLineValue(item);
                IsDirty = true;
            }

            // Index -1 means no range is set or the timestamp lies outside it, and the segments
            // stay unchanged.
            int index = GetSegmentIndex(item.TimeStampMs);
            if (index != -1 && _segments[index].Update(item))
            {
                IsDirty = true;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Used when values are redistributed after a range change. Interpolated items skip the
        /// before, after and newest tracking and can only land in a segment. Unlike the other
        /// overload it returns IsDirty, which may still be true from an earlier change that was not
        /// reset.
        /// </summary>
        public bool Insert(in TrendLineValue item)
        {
            if (!item.IsInterpolated)
            {
                if (item.Timestamp < _start && item.Timestamp >= _closestValueBefore.Timestamp)
                {
                    _closestValueBefore = item;
                    IsDirty = true;
                }

                if (item.Timestamp > _end)
                {
                    if (_closestValueAfter.Timestamp == 0 || item.Timestamp <= _closestValueAfter.Timestamp)
                    {
                        _closestValueAfter = item;
                        IsDirty = true;
                    }
                }

                if (item.Timestamp >= _lastValue.Timestamp)
                {
                    _lastValue = item;
                    IsDirty = true;
                }
            }

            var index = GetSegmentIndex(item.Timestamp);
            if (index != -1 && _segments[index].Update(item))
            {
                IsDirty = true;
            }

            return IsDirty;
        }


        /// <summary>
        /// _lastValue survives both variants; passing false keeps the neighbours outside the range.
        /// </summary>
        public void Clear(bool clearClosestBeforeAndAfter)
        {
            foreach (var t in _segments)
            {
                t.Clear();
            }

            if (clearClosestBeforeAndAfter)
            {
                _closestValueAfter = default;
                _closestValueBefore = default;
            }

            IsDirty = true;
        }


        /// <summary>
        /// Only this call clears the flag, so a consumer resets it after reading the current
        /// values.
        /// </summary>
        public void ResetIsDirtyFlag()
        {
            IsDirty = false;
        }


        /// <summary>
        /// Returns a span over _fullLineBuffer, which the next call overwrites, so the points must
        /// be used or copied before calling again. The order is the closest value before, each
        /// segment's values sorted by timestamp in segment order, one trailing point, and an
        /// optional extension to the reported end.
        /// </summary>
        public ReadOnlySpan<TrendLineValue> GetLineValues()
        {
            int bufferOffset = 0;

            // closest before is always considered
            if (_closestValueBefore.Timestamp != 0)
            {
                _fullLineBuffer[bufferOffset++] = _closestValueBefore;
            }

            // add all valid values in the segments
            foreach (var segm in _segments)
            {
                foreach (var item in segm.GetAllValidValues())
                {
                    _fullLineBuffer[bufferOffset++] = item;
                }
            }

            // The newest value is appended only if it lies in (_start, _end] and differs from the
            // point already last in the buffer. Otherwise the closest value after the range is
            // appended, so the line continues past the right edge; the two are never both
            // appended.
            if (_lastValue.Timestamp > _start && _lastValue.Timestamp <= _end)
            {
                if (bufferOffset == 0 || _fullLineBuffer[bufferOffset - 1] != _lastValue)
                {
                    _fullLineBuffer[bufferOffset++] = _lastValue;
                }
            }
            else if (_closestValueAfter.Timestamp != 0)
            {
                if (bufferOffset == 0 || _fullLineBuffer[bufferOffset - 1] != _closestValueAfter)
                {
                    _fullLineBuffer[bufferOffset++] = _closestValueAfter;
                }
            }

            // Repeats the final point's value at the reported end timestamp, flagged as
            // interpolated, so the line reaches the time up to which data is known. Example: a
            // last point at 1000 with value 7 and an end of 1500 adds (1500, 7). Nothing is added
            // when no end was reported, the end is not after _start, the buffer is empty or the
            // last point is already at or past it.
            if (_availableRangeEnd != int64.MinValue && _availableRangeEnd > _start
                && bufferOffset != 0)
            {
                var lastCpy = _fullLineBuffer[bufferOffset - 1];

                if (lastCpy.Timestamp < _availableRangeEnd)
                {
                    _fullLineBuffer[bufferOffset++] = new TrendLineValue(
                        _availableRangeEnd, 
                        lastCpy.Value, 
                        true,  // interpolate value by repeating same value
                        lastCpy.StringValue);
                }
            }

            return _fullLineBuffer.AsSpan(0, bufferOffset);
        }


        /// <summary>
        /// Only a changed value sets IsDirty, so reporting the same end again does not mark the
        /// line dirty.
        /// </summary>
        public void UpdateEndTimestamp(int64 timestampMs)
        {
            if (_availableRangeEnd != timestampMs)
            {
                _availableRangeEnd = timestampMs;
                IsDirty = true;
            }
        }


        #region Helpers
        /// <summary>
        /// Maps a timestamp to its segment, or -1 when no range is set or the timestamp lies
        /// outside [_start, _end]. Example with 0 to 249000 ms and 1000 ms segments: 1500 maps to 1
        /// and 248999 to 248, while 249000 would compute 249, one past the array, which the _end
        /// case maps to the last segment instead. The bounds check after the division guards
        /// against floating-point rounding.
        /// </summary>
        private int GetSegmentIndex(int64 timestamp)
        {
            if (double.IsNaN(_segmentLength))
            {
                return -1;
            }

            if (timestamp < _start || timestamp > _end)
            {
                return -1;
            }

            // edge case: last position
            if (timestamp == _end)
            {
                return _segments.Length - 1;
            }

            // the normal case
            var index = (int)((timestamp - _start) / _segmentLength);

            // safety...
            if (index < 0 || index > _segments.Length - 1)
            {
                return -1;
            }

            return index;
        }


        /// <summary>
        /// Clears segments and closest values, then reinserts each previous value. Values now
        /// outside the range become before or after candidates unless they are interpolated, in
        /// which case they are dropped. When the range widens, values from several old segments
        /// fall into one new segment and are reduced to its six slots again.
        /// </summary>
        private void RearrangeCurrentSegments(ReadOnlySpan<TrendLineValue> currentValues)
        {
            Clear(true);

            foreach (TrendLineValue v in currentValues)
            {
                Insert(in v);
            }

            IsDirty = true; // we insert data => rearranged new data
        }
        #endregion Helpers
    }


    /// <summary>
    /// Keeps at most six representative values of one segment in fixed slots: 0 holds the earliest
    /// timestamp, 5 the latest, 1 and 2 the two lowest values, 3 and 4 the two highest. A slot with
    /// timestamp 0 is empty, and one value may fill several slots; GetAllValidValues drops such
    /// duplicates.
    /// </summary>
    internal sealed class TrendLineSegment
    {
        // internal values for accessing
        private const int INDEX_SMALLEST_TIMESTAMP = 0;
        private const int INDEX_BIGGEST_TIMESTAMP = 5;
        private const int SPIKES_RANGE_HALF = 2;
        private const int INDEX_BEGIN_SPIKES_LOW = INDEX_SMALLEST_TIMESTAMP + 1;
        /// <summary>
        /// With SPIKES_RANGE_HALF at 2 this is 3, so low spikes use slots 1 and 2 and high spikes
        /// use slots 3 and 4.
        /// </summary>
        private const int INDEX_BEGIN_SPIKES_HIGH = SPIKES_RANGE_HALF + 1 + INDEX_SMALLEST_TIMESTAMP;

        /// <summary>
        /// Tolerance for treating two float values as equal in the tie-breaking of the spike
        /// checks.
        /// </summary>
        private const double FLOAT_COMPARE_THRESHOLD = 0.000001f;


        // holds all values, 0 and 5 are 'non-spikes'
        // if both points represent the same value, the one with
        // smaller timestamp is kept
        private readonly TrendLineValue[] _allValues = new TrendLineValue[6];
        /// <summary>
        /// Reused result of GetAllValidValues; a capacity of 6 matches the slot count, so
        /// rebuilding it does not grow the list.
        /// </summary>
        private readonly List<TrendLineValue> _validValues = new(6);

        // index of entry with biggest value (low spikes)
        private int _indexLowSpikesBiggestValue;
        // hold index of entry with smallest value (high spikes)
        private int _indexHighSpikesSmallestValue;
        

        /// <summary>
        /// Each spike index starts at the first slot of its group, which is also where the first
        /// value of that group is placed.
        /// </summary>
        public TrendLineSegment()
        {
            _indexLowSpikesBiggestValue = INDEX_BEGIN_SPIKES_LOW;
            _indexHighSpikesSmallestValue = INDEX_BEGIN_SPIKES_HIGH;
        }


        #region value inserts
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Update(TrendValue item)
        {
            TrendLineValue l = new (item);
            return Update(l);
        }


        /// <summary>
        /// Returns true if any slot changed. An item earlier than slot 0, or any item while slot 0
        /// is empty, takes slot 0 and the displaced value is fed back through Update so it can
        /// still become a spike; later than slot 5 works the same way. Displaced interpolated
        /// values are dropped. Example: timestamps 10, 20, 30 put 10 in slot 0 and 20 in slot 5,
        /// then 30 takes slot 5 and 20 is fed back into a low and a high spike slot.
        /// </summary>
        public bool Update(TrendLineValue item)
        {
            // first, easy cases: smallest and biggest timestamp
            int64 currentTimestamp = item.Timestamp;
            int64 smallestEntryTimestamp = _allValues[INDEX_SMALLEST_TIMESTAMP].Timestamp;
            
            // An item with the same timestamp as slot 0 is not earlier, so it goes on to the later
            // checks.
            if (smallestEntryTimestamp == 0 || currentTimestamp < smallestEntryTimestamp)
            {
                TrendLineValue oldFirst = _allValues[INDEX_SMALLEST_TIMESTAMP];
                _allValues[INDEX_SMALLEST_TIMESTAMP] = item;

                if (oldFirst.Timestamp != 0 && !oldFirst.IsInterpolated)
                {
                    Update(oldFirst);
                }
                return true;
            }

            int64 biggestEntryTimestamp = _allValues[INDEX_BIGGEST_TIMESTAMP].Timestamp;
            if (biggestEntryTimestamp == 0 || currentTimestamp > biggestEntryTimestamp)
            {
                TrendLineValue oldLast = _allValues[INDEX_BIGGEST_TIMESTAMP];
                _allValues[INDEX_BIGGEST_TIMESTAMP] = item;

                if (oldLast.Timestamp != 0 && !oldLast.IsInterpolated)
                {
                    Update(oldLast);
                }
                return true;
            }

            // Both checks always run, so one item can fill a low and a high spike slot at the same
            // time.
            bool anyUpdate = InsertIfSignificantLowSpike(in item);
            if (InsertIfSignificantHighSpike(in item))
            {
                anyUpdate = true;
            }

            return anyUpdate;
        }


        /// <summary>
        /// Rebuilds the shared _validValues list, so the result is valid only until the next call
        /// on this segment. Each non-empty slot is insertion-sorted by timestamp: it goes before
        /// the first entry with a larger timestamp and is skipped when an Equals match is met
        /// first.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IReadOnlyList<TrendLineValue> GetAllValidValues()
        {
            _validValues.Clear();

            for (var i = 0; i < _allValues.Length; i++)
            {
                var item = _allValues[i];

                // default undefined value => no contained data
                if (item.Timestamp == 0)
                {
                    continue;
                }

                bool exists = false;
                for (var index = 0; index < _validValues.Count; index++)
                {
                    var comp = _validValues[index];

                    // not only that equal values need to not be added,
                    // but the also need to have same order by timestamp! (important!)
                    if (item.Equals(comp))
                    {
                        exists = true;
                        break;
                    }

                    // add on right position by timestamp
                    if (item.Timestamp < comp.Timestamp)
                    {
                        _validValues.Insert(index, item);
                        exists = true;
                        break;
                    }
                }

                // add if not found
                if (!exists)
                {
                    _validValues.Add(item);
                }
            }

            return _validValues;
        }


        /// <summary>
        /// Returns slots and spike indices to the state right after construction.
        /// </summary>
        public void Clear()
        {
            Array.Fill(_allValues, TrendLineValue.UNDEFINED);

            _indexLowSpikesBiggestValue = INDEX_BEGIN_SPIKES_LOW;
            _indexHighSpikesSmallestValue = INDEX_BEGIN_SPIKES_HIGH; 
        }
        #endregion value inserts


        /// <summary>
        /// Diagnostic dump that labels each slot with its role, including which spike slot is the
        /// current replacement candidate.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();

            sb.Append("{ ");
            sb.Append(nameof(TrendLineValue));
            sb.AppendLine(": ");

            for (var i = 0; i < _allValues.Length; i++)
            {
                TrendLineValue val = _allValues[i];

                sb.Append("Val " + i);
                sb.Append(" = ");
                sb.Append(val);

                if (i == INDEX_SMALLEST_TIMESTAMP)
                {
                    sb.Append(" (smallest timestamp)");
                }
                else if (i == INDEX_BIGGEST_TIMESTAMP)
                {
                    sb.Append(" (biggest timestamp)");
                }
                else if (i == _indexLowSpikesBiggestValue)
                {
                    sb.Append(" (low spike with biggest value)");
                }
                else if (i == _indexHighSpikesSmallestValue)
                {
                    sb.Append(" (high spike with smallest value)");
                }
                else if (i >= INDEX_BEGIN_SPIKES_HIGH)
                {
                    sb.Append(" (high spike)");
                }
                else
                {
                    sb.Append(" (low spike)");
                }

                sb.AppendLine();
            }

            sb.Append("}");
            return sb.ToString();
        }


        #region Helpers
        /// <summary>
        /// Keeps the two lowest values in slots 1 and 2, with _indexLowSpikesBiggestValue on the
        /// larger one, which is the next to be replaced. An empty slot is filled first, moving the
        /// index if the new value is larger. When both are full a smaller value replaces the
        /// candidate and a scan finds the new one. Example: slots hold 5 and 8 with the index on 8;
        /// inserting 3 replaces 8 and the index moves to 5.
        /// </summary>
        private bool InsertIfSignificantLowSpike(in TrendLineValue item)
        {
            float value = item.Value;

            // find empty index first
            for (var i = INDEX_BEGIN_SPIKES_LOW; i < INDEX_BEGIN_SPIKES_HIGH; i++)
            {
                TrendLineValue lo = _allValues[i];
                if (lo.Timestamp == 0)
                {
                    _allValues[i] = item;

                    if (i != _indexLowSpikesBiggestValue)
                    {
                        var compVal = _allValues[_indexLowSpikesBiggestValue];
                        if (value > compVal.Value)
                        {
                            _indexLowSpikesBiggestValue = i;
                        }
                    }

                    return true;
                }
            }

            var compareLow = _allValues[_indexLowSpikesBiggestValue].Value;
            if (compareLow > value)
            {
                _allValues[_indexLowSpikesBiggestValue] = item;

                // need to find new biggest value now...
                var newBiggest = INDEX_BEGIN_SPIKES_LOW;
                for (var i = INDEX_BEGIN_SPIKES_LOW + 1; i < INDEX_BEGIN_SPIKES_HIGH; i++)
                {
                    if (_allValues[i].Value > _allValues[newBiggest].Value)
                    {
                        newBiggest = i;
                    }
                }
                _indexLowSpikesBiggestValue = newBiggest;

                return true;
            }
            
            // has to be same value here... 
            if (Math.Abs(compareLow - value) < FLOAT_COMPARE_THRESHOLD)
            {
                // On a tie with the candidate, a later timestamp replaces it when it sits in slot
                // 2 and an earlier one when it sits in slot 1, unless the item equals the adjacent
                // timestamp slot. Any other value leaves the slots unchanged and returns false.
                bool wasFirstDiff = _indexLowSpikesBiggestValue >= INDEX_SMALLEST_TIMESTAMP + SPIKES_RANGE_HALF;

                if (wasFirstDiff
                    && item.Timestamp > _allValues[_indexLowSpikesBiggestValue].Timestamp
                    && !item.Equals(_allValues[INDEX_BIGGEST_TIMESTAMP]))
                {
                    _allValues[_indexLowSpikesBiggestValue] = item;
                    return true;
                }

                if (!wasFirstDiff
                    && item.Timestamp < _allValues[_indexLowSpikesBiggestValue].Timestamp
                    && !item.Equals(_allValues[INDEX_SMALLEST_TIMESTAMP]))
                {
                    _allValues[_indexLowSpikesBiggestValue] = item;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Mirror of the low-spike logic for slots 3 and 4: it keeps the two highest values, with
        /// _indexHighSpikesSmallestValue on the smaller one, which a larger value replaces.
        /// </summary>
        private bool InsertIfSignificantHighSpike(in TrendLineValue item)
        {
            float value = item.Value;

            // find empty index first
            for (var i = INDEX_BEGIN_SPIKES_HIGH; i < INDEX_BIGGEST_TIMESTAMP; i++)
            {
                var test = _allValues[i];
                if (test.Timestamp == 0)
                {
                    _allValues[i] = item;

                    if (i != _indexHighSpikesSmallestValue)
                    {
                        var compVal = _allValues[_indexHighSpikesSmallestValue];
                        if (value < compVal.Value)
                        {
                            _indexHighSpikesSmallestValue = i;
                        }
                    }

                    return true;
                }
            }

            var compareHigh = _allValues[_indexHighSpikesSmallestValue].Value;
            if (compareHigh < value)
            {
                _allValues[_indexHighSpikesSmallestValue] = item;

                // need to find new lowest value now...
                var newSmallest = INDEX_BEGIN_SPIKES_HIGH;
                for (var i = INDEX_BEGIN_SPIKES_HIGH + 1; i < INDEX_BIGGEST_TIMESTAMP; i++)
                {
                    if (_allValues[i].Value < _allValues[newSmallest].Value)
                    {
                        newSmallest = i;
                    }
                }
                _indexHighSpikesSmallestValue = newSmallest;

                return true;
            }

            // has to be same value here... 
            if (Math.Abs(compareHigh - value) < FLOAT_COMPARE_THRESHOLD)
            {
                // Here the candidate counts as the second slot when it is slot 4; tie handling
                // then matches the low-spike case.
                bool wasFirstDiff = _indexHighSpikesSmallestValue >= INDEX_BEGIN_SPIKES_HIGH + 1;

                if (wasFirstDiff
                    && item.Timestamp > _allValues[_indexHighSpikesSmallestValue].Timestamp
                    && !item.Equals(_allValues[INDEX_BIGGEST_TIMESTAMP]))
                {
                    _allValues[_indexHighSpikesSmallestValue] = item;
                    return true;
                }

                if (!wasFirstDiff
                    && item.Timestamp < _allValues[_indexHighSpikesSmallestValue].Timestamp
                    && !item.Equals(_allValues[INDEX_SMALLEST_TIMESTAMP]))
                {
                    _allValues[_indexHighSpikesSmallestValue] = item;
                    return true;
                }
            }

            return false;
        }
        #endregion Helpers
    }
}
