using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Common.Util;
using JetBrains.Annotations;

namespace Communication.Common.Api.Requests {
    /// <summary>
    /// Represents a timeframe for e.g. shared matrix values
    /// </summary>
    [Serializable]
    public class TimeFrame : AbstractTimeFrame, IEquatable<TimeFrame>, ICloneable {
        /// <summary>
        /// The first applicable day for this timeframe.
        /// </summary>
        public DayOfWeek StartDay { get; }
        
        /// <summary>
        /// The last applicable day for this timeframe.
        /// </summary>
        public DayOfWeek EndDay { get; }

        [JsonConstructor]
        public TimeFrame(DayOfWeek startDay, int startTotalMinutes, DayOfWeek endDay, int endTotalMinutes)
            : base(startTotalMinutes, endTotalMinutes) {
            StartDay = startDay;
            EndDay = endDay;
        }
        
        public bool Equals(TimeFrame? other) {
            if (other == null) {
                return false;
            }

            if (ReferenceEquals(this, other)) {
                return true;
            }

            return base.Equals(other) && StartDay.Equals(other.StartDay) && EndDay.Equals(other.EndDay);
        }

        public override bool Equals(object? obj) {
            if (obj == null) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            if (obj.GetType() != GetType()) {
                return false;
            }

            return Equals((TimeFrame)obj);
        }

        public override int GetHashCode() {
            return HashCode.Combine(StartDay, StartTotalMinutes, EndDay, EndTotalMinutes);
        }

        public static bool operator ==(TimeFrame? left, TimeFrame? right) {
            return Equals(left, right);
        }

        public static bool operator !=(TimeFrame? left, TimeFrame? right) {
            return !Equals(left, right);
        }

        public override string ToString() {
            return base.ToString() + $" ({StartDay} - {EndDay})";
        }

        #region Getter
        
        /// <summary>
        /// Determines whether this timeframe has any effect on the specified day, whether from any hour until any hour.
        /// E.g. the frame is from Monday 22:00 until Thursday 14:00.
        /// On Tuesday and Wednesday the full day is enabled, on Monday from 22:00, on Thursday to 14:00 and from Friday to Sunday it is disabled.  
        /// </summary>
        [Pure]
        public bool DoesAffectDay(DayOfWeek dayOfWeek) {
            // Both boundary days are always affected, whatever their minutes.
            if (dayOfWeek == StartDay || dayOfWeek == EndDay) {
                return true;
            }
            
            // A single-day frame touches no other day.
            if (StartDay == EndDay) {
                return false;
            }
            
            // Days run Sunday through Saturday. The walk takes up to 15 steps, so a frame that
            // wraps past Saturday, e.g. Friday to Tuesday, still reaches its end day after the
            // start is found.
            DayOfWeek[] days = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToArray();
            bool didStartDayAlreadyOccur = false;
            bool didFullLoop = false;
            int startedDays = 0;
            
            do {
                int dayIndex = startedDays++ % 7;
                DayOfWeek currentDay = days[dayIndex];

                // Only days strictly between start and end count, and reaching EndDay ends the
                // walk.
                if (didStartDayAlreadyOccur) {
                    if (currentDay == EndDay) {
                        didFullLoop = true;
                    } else if (currentDay == dayOfWeek) {
                        return true;
                    }
                } else if (currentDay == StartDay) {
                    didStartDayAlreadyOccur = true;
                }
            } while (!didFullLoop && startedDays <= 14);

            return false;
        }

        /// <summary>
        /// Gets the daily time frame for the specified day of week. 
        /// </summary>
        /// <returns>A tuple containing the start and end minute of that day. If this timeframe has no effect on given day of week (-1, -1) is returned.</returns>
        [Pure]
        public (int, int) GetFrameForDay(DayOfWeek dayOfWeek) {
            // This must run before the start-day check, which would otherwise stretch a same-day
            // frame to the end of the day.
            if (StartDay == dayOfWeek && EndDay == dayOfWeek) {
                return (StartTotalMinutes, EndTotalMinutes);
            }
            
            if (!DoesAffectDay(dayOfWeek)) {
                return (-1, -1);
            }
            
            // E.g. a Monday 22:00 start gives (1320, MINUTES_PER_DAY) on Monday.
            if (StartDay == dayOfWeek) {
                return (StartTotalMinutes, MINUTES_PER_DAY);
            }
            
            if (EndDay == dayOfWeek) {
                return (0, EndTotalMinutes);
            }

            // Days strictly between start and end are covered whole.
            return (0, MINUTES_PER_DAY);
        }
        
        /// <summary>
        /// Converts a multi-day timeframe into multiple single-day timeframes
        /// </summary>
        /// <example>o → o--x → o-----x → o------o</example>
        [Pure]
        public IEnumerable<TimeFrame> AsSingleDayFrames() {
            // This yields the same instance, not a copy.
            if (StartDay == EndDay) {
                yield return this;
                yield break;
            }
            
            foreach (DayOfWeek currentDay in StartDay.GetEnumValuesStartingWith()) {
                // This is read before the yield so the walk stops right after EndDay's piece.
                bool isLastDay = currentDay == EndDay;
                (int startMinute, int endMinute) = GetFrameForDay(currentDay);
                yield return new TimeFrame(currentDay, startMinute, currentDay, endMinute);

                if (isLastDay) {
                    break;
                }
            }
        }
        #endregion

        #region ICloneable
        /// <summary>
        /// The result equals this frame under Equals and has the same hash.
        /// </summary>
        public object Clone() {
            return new TimeFrame(StartDay, StartTotalMinutes, EndDay, EndTotalMinutes);
        }
        #endregion
    }
}
