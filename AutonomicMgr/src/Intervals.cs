/*
 * Intervals within a week: Start and End are offsets from the week's start, turned into absolute
 * times by adding them to a base time. AwayInterval adds a confidence score, and both contract
 * classes serialize with an empty namespace.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace AutonomicMgr
{
    public class RawInterval
    {
        public long WeeklyStartOffsetInUs { get; set; }
        public long WeeklyEndOffsetInUs { get; set; }
        public int Confidence { get; set; }
    }

    [DataContract(Namespace = "")]
    public class SimpleInterval
    {
        [DataMember]
        public TimeSpan Start { get; set; }
        [DataMember]
        public TimeSpan End { get; set; }

        public DateTime GetAbsStart(DateTime baseTime)
        {
            return baseTime + Start;
        }

        public DateTime GetAbsEnd(DateTime baseTime)
        {
            return baseTime + End;
        }

        public override string ToString()
        {
            // A fixed Sunday midnight as the base makes the printed weekday follow the offset. For
            // example, Start 1.09:30 prints as Mon 09:30.
            var sunday = new DateTime(2019, 6, 9, 0, 0, 0);
            return string.Format("{0}-{1}", GetAbsStart(sunday).ToString("ddd HH:mm", CultureInfo.InvariantCulture), GetAbsEnd(sunday).ToString("ddd HH:mm", CultureInfo.InvariantCulture));
        }
    }

    [DataContract(Namespace = "")]
    public class AwayInterval : SimpleInterval
    {
        [DataMember]
        public int Confidence { get; set; }

        public override string ToString()
        {
            return string.Format("{0}: {1}", base.ToString(), Confidence);
        }
    }
}
