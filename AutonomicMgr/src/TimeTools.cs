using System;
using System.Collections.Generic;
using System.Linq;

namespace AutonomicMgr
{
    /// <summary>
    /// Offsets are TimeSpans from Sunday 00:00, the start of the week.
    /// </summary>
    internal static class TimeTools
    {
        private static readonly TimeSpan Week = TimeSpan.FromDays(7);

        /// <summary>
        /// Sunday 00:00 of the week that holds the given time.
        /// </summary>
        public static DateTime GetBaseTime(DateTime t)
        {
            return t.Date.AddDays(-(int)t.DayOfWeek);
        }

        public static TimeSpan GetOffset(this DateTime t)
        {
            return t - GetBaseTime(t);
        }

        /// <summary>
        /// Merges each run of touching intervals, where one ends at the next one's start, into
        /// one group.
        /// </summary>
        public static List<SimpleInterval> GroupExtendedIntervals(IEnumerable<SimpleInterval> intervals)
        {
            return JoinAhs(intervals);
        }

        /// <summary>
        /// A group ending at the end of the week and another starting at its beginning become one
        /// group that runs past the end of the week. The occasional groups are connected too, as
        /// they bound the expansion. Returns the frequent groups.
        /// </summary>
        public static List<SimpleInterval> ConnectAdjacentAhs(List<SimpleInterval> freqAhs, List<SimpleInterval> occAhs)
        {
            ConnectAtWeekEdge(occAhs);
            ConnectAtWeekEdge(freqAhs);
            return freqAhs;
        }

        private static void ConnectAtWeekEdge(List<SimpleInterval> groups)
        {
            var last = groups.FirstOrDefault(g => g.End == Week);
            var first = groups.FirstOrDefault(g => g.Start == TimeSpan.Zero);
            if (last != null && first != null && last != first)
            {
                last.End += first.End;
                groups.Remove(first);
            }
        }

        /// <summary>
        /// Moves each active hour's start earlier (isPre) or its end later by the margin, but only
        /// into an occasional group that touches it on that side, and no further than that group's
        /// far edge. Touching is judged across the edge of the week too.
        /// </summary>
        public static List<SimpleInterval> ExpandAhsWithMargin(List<SimpleInterval> ahs, List<SimpleInterval> occAhs, int marginMinutes, bool isPre)
        {
            var margin = TimeSpan.FromMinutes(marginMinutes);
            return ahs.Select(ah =>
            {
                var room = occAhs
                    .Where(g => isPre ? InWeek(g.End) == InWeek(ah.Start) : InWeek(g.Start) == InWeek(ah.End))
                    .Select(g => g.End - g.Start)
                    .DefaultIfEmpty(TimeSpan.Zero)
                    .First();
                var expansion = room < margin ? room : margin;
                return isPre
                    ? new SimpleInterval { Start = ah.Start - expansion, End = ah.End }
                    : new SimpleInterval { Start = ah.Start, End = ah.End + expansion };
            }).ToList();
        }

        /// <summary>
        /// Merges overlapping or touching active hours, ordered by start.
        /// </summary>
        public static List<SimpleInterval> JoinAhs(IEnumerable<SimpleInterval> ahs)
        {
            var joined = new List<SimpleInterval>();
            foreach (var ah in ahs.OrderBy(a => a.Start))
            {
                var previous = joined.LastOrDefault();
                if (previous != null && ah.Start <= previous.End)
                {
                    previous.End = ah.End > previous.End ? ah.End : previous.End;
                }
                else
                {
                    joined.Add(new SimpleInterval { Start = ah.Start, End = ah.End });
                }
            }

            return joined;
        }

        /// <summary>
        /// Shifts each active hour by whole weeks so that it starts within the week, ordered by
        /// start.
        /// </summary>
        public static List<SimpleInterval> TakeCurrentWeekAhs(IEnumerable<SimpleInterval> ahs)
        {
            return ahs
                .Select(ah => new SimpleInterval { Start = InWeek(ah.Start), End = ah.End + (InWeek(ah.Start) - ah.Start) })
                .OrderBy(ah => ah.Start)
                .ToList();
        }

        /// <summary>
        /// The offset taken modulo a week, in [0, 7 days).
        /// </summary>
        private static TimeSpan InWeek(TimeSpan offset)
        {
            return TimeSpan.FromTicks(((offset.Ticks % Week.Ticks) + Week.Ticks) % Week.Ticks);
        }
    }
}
