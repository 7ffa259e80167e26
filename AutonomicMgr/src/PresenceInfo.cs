/*
 * Builds a week-long map of how likely the user is to be away, from a presence event in XML. Every
 * three Data values under ComplexData become a start microsecond, an inclusive end microsecond and
 * a confidence, which are checked to tile the week and then stored as TimeSpan intervals.
 * UpdatePresenceDataProperties recomputes the two summary flags whenever awayIntervals is rebuilt.
 * Auto-wake records can raise confidence in single 15-minute slots, after which the slots are
 * merged back into intervals. The result can be saved with DataContractSerializer, read back for
 * printing, or drawn as a text grid per confidence threshold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace AutonomicMgr
{
    /// <summary>
    /// Only the DataMember items, including the private interval list, go into the saved XML, and
    /// the empty namespace keeps its elements unqualified.
    /// </summary>
    [DataContract(Namespace = "")]
    class PresenceInfo
    {
        /// <summary>
        /// Time-ordered intervals with exclusive ends that together cover the week from offset
        /// zero, as built by the constructor or by BuildConnectedAwayIntervals.
        /// </summary>
        [DataMember]
        List<AwayInterval> awayIntervals;
        [DataMember] public bool HasNon100Interval { get; private set; }
        /// <summary>
        /// True once intervals with confidence 50 or lower add up to at least two hours.
        /// </summary>
        [DataMember] public bool IsPresenceDataSufficient { get; private set; }
        [DataMember] public DateTime EventTime { get; private set; }
        [DataMember] public DateTime ReportGenerated { get; private set; }

        public PresenceInfo(XElement presenceEvent)
        {
            awayIntervals = new List<AwayInterval>();

            // A missing TimeCreated element or SystemTime attribute yields a fixed fallback date
            // instead of a null, so the parse below still has input.
            string eventTimeString = presenceEvent?.Element(Constants.XmlNs + "System")
                                                  ?.Element(Constants.XmlNs + "TimeCreated")
                                                  ?.Attribute("SystemTime")
                                                  ?.Value ?? "2001-01-01T00:00:00";
            EventTime = DateTime.Parse(eventTimeString);
            Console.WriteLine("Event taken at: {0}", EventTime);

            XElement eventData = presenceEvent?.Element(Constants.XmlNs + "EventData");
            int? intervalCount = (int?)eventData?.Elements(Constants.XmlNs + "Data")?
                                           .FirstOrDefault(x => x.Attribute("Name")?.Value == "IntervalCount");
            Console.WriteLine("IntervalCount: {0}", intervalCount);
            IEnumerable<XElement> intervalDataElements = eventData?.Element(Constants.XmlNs + "ComplexData")?
                                                                   .Elements(Constants.XmlNs + "Data");
            List<RawInterval> rawIntervals = new List<RawInterval>();
            // Data elements come in triplets of start, end and confidence, so i advances by three
            // and the explicit XElement casts parse each element's text; for example the triplet
            // 0, 899999999, 50 is one raw interval for the first 15 minutes at confidence 50.
            for (int i = 0; i < intervalDataElements.Count(); i += 3)
            {
                RawInterval rawInterval = new RawInterval
                {
                    WeeklyStartOffsetInUs = (long)intervalDataElements.ElementAt(i),
                    WeeklyEndOffsetInUs = (long)intervalDataElements.ElementAt(i + 1),
                    Confidence = (int)intervalDataElements.ElementAt(i + 2)
                };
                rawIntervals.Add(rawInterval);
            }

            // A failed check throws out of the constructor, so no PresenceInfo is built from
            // malformed interval data.
            ValidateRawIntervals(rawIntervals);

            foreach (RawInterval raw in rawIntervals)
            {
                // One microsecond is ten ticks, and adding one to the inclusive end makes End
                // exclusive: 0 to 899999999 becomes Start 0 and End 9,000,000,000 ticks, exactly
                // 15 minutes, so the next interval starts where this one ends.
                AwayInterval awayInterval = new AwayInterval
                {
                    Start = new TimeSpan(raw.WeeklyStartOffsetInUs * 10),
                    End = new TimeSpan((raw.WeeklyEndOffsetInUs + 1) *10),
                    Confidence = raw.Confidence
                };
                awayIntervals.Add(awayInterval);
            }

            UpdatePresenceDataProperties();
        }

        public int GetConfidence(DateTime dateTime)
        {
            TimeSpan offset = dateTime.GetOffset();
            // First throws InvalidOperationException when no interval contains the offset; because
            // ends are exclusive, an offset on a boundary matches only the interval that starts
            // there.
            return awayIntervals.First(i => i.Start <= offset && offset < i.End).Confidence;
        }

        public IEnumerable<SimpleInterval> GetFrequents()
        {
            // Confidence 60 or lower; the query is lazy, so it reflects awayIntervals as it stands
            // when enumerated.
            return awayIntervals.Where(x => x.Confidence <= 60);
        }

        public IEnumerable<SimpleInterval> GetOccasionals()
        {
            // Confidence 61 through 99; intervals at 100 fall into neither this set nor the
            // frequent one.
            return awayIntervals.Where(x => 60 < x.Confidence && x.Confidence < 100);
        }

        public void ApplyAdjustmentByAutoWake()
        {
            // Keeps auto-wake records flagged as affecting presence whose UTC time is later than
            // midnight today minus PresenceInfoLifetime days.
            IEnumerable<DateTimeOffset> affectedEventTimes = AutoWakeXml
                .ReadFromXml()
                .Where(a => a.AffectsPresence &&
                            DateTime.Today.AddDays(-1 * Constants.PresenceInfoLifetime) < a.EventTime.UtcDateTime)
                .Select(a => a.EventTime);
            if (!affectedEventTimes.Any())
            {
                return;
            }

            // Working on 15-minute slots lets a wake raise confidence only for the slot it falls
            // in rather than for its whole interval.
            List<AwayInterval> griddedIntervals = MakeGriddedAwayIntervals();

            bool modified = false;
            foreach (DateTimeOffset dto in affectedEventTimes)
            {
                // DateTime takes the clock time of the DateTimeOffset and drops its offset.
                DateTime affectedTime = dto.DateTime;
                TimeSpan affectedTimeOffset = affectedTime.GetOffset();
                // The slots are contiguous with exclusive ends, so at most one matches; two wakes
                // in the same slot raise it twice, for example 25 to 50 to 75.
                griddedIntervals
                    .Where(i => i.Start <= affectedTimeOffset && affectedTimeOffset < i.End)
                    .ToList()
                    .ForEach(i =>
                        {
                            string original =
                                $"Fixing affected autowake... {affectedTime.ToString("yyyy-MM-dd (ddd) HH:mm:ss", CultureInfo.InvariantCulture)}, " +
                                $"Confidence: {i.Confidence}";
                            i.Confidence = IncrementConfidence(i.Confidence);
                            modified = true;
                            Logging.Write(EventLogger.Net.EtwLogger.Level.Informational, original + $" -> {i.Confidence}");
                        });
            };

            if (modified)
            {
                // Merges runs of equal confidence back into intervals and then recomputes the
                // flags, which can change now that confidences rose; for example 00:00-01:00 at 50
                // with a wake at 00:20 becomes 00:00-00:15 at 50, 00:15-00:30 at 75 and
                // 00:30-01:00 at 50.
                BuildConnectedAwayIntervals(griddedIntervals);

                UpdatePresenceDataProperties();
            }
        }

        public void GenerateXml()
        {
            if (!HasNon100Interval)
            {
                //Don't want to save useless result.
                return;
            }

            XmlWriterSettings settings = new XmlWriterSettings { Encoding = System.Text.Encoding.UTF8, Indent = true };
            // Writes to a fixed file under the program data folder, replacing any earlier copy.
            using (var writer = XmlWriter.Create(Path.Combine(Constants.MyProgramDataFolder, Constants.PresenceInfoXml), settings))
            {
                var serializer = new DataContractSerializer(GetType());
                serializer.WriteObject(writer, this);
                Logging.Write(EventLogger.Net.EtwLogger.Level.Informational, "Saved Presence Info XML.");
            }
        }

        public void PrintIntervals()
        {
            awayIntervals.ForEach(Console.WriteLine);
        }

        public void PrintUserPresenceMap()
        {
            // Draws one grid per threshold, from 100 down to 25; each pass marks the intervals at
            // or above that confidence.
            var confidences = new int[] {100, 75, 50, 25};
            for (int j = 0; j < confidences.Length; j++)
            {
                int confidenceToShow = confidences[j];
                // Each row holds 96 fifteen-minute slots, each tested at its midpoint 7.5 minutes
                // in, so no boundary point is ever sampled; both values are re-created per
                // threshold, so every pass restarts at the week's beginning.
                TimeSpan slotLength = TimeSpan.FromSeconds(900);
                TimeSpan slotMiddle = TimeSpan.FromSeconds(450);

                // Only labels the rows; which slot lands in which row is decided by slotMiddle.
                DateTime day = TimeTools.GetBaseTime(DateTime.Now);
                Console.WriteLine(
                    $"  Predicted user presence [*= User AWAY with confidence level {confidenceToShow}%" +
                    $"{ (confidenceToShow == 100 ? "" : " or greater confidence") }]\r\n" +
$@"            
       0   1   2   3   4   5   6   7   8   9   10  11  12  13  14  15  16  17  18  19  20  21  22  23  24
       +---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+---+");
                var currentIntervals = awayIntervals.Where(x => x.Confidence >= confidenceToShow);
                for (int i = 0; i < 7; i++)
                {
                    string line = $"  {day.ToString("ddd", CultureInfo.InvariantCulture)}: ";
                    // slotMiddle runs on from the start of the week, so its Days value tells which
                    // row it belongs to.
                    while (slotMiddle.Days == i)
                    {
                        bool isAway = false;
                        // Filtering by threshold can leave gaps, so a slot is marked only when
                        // some remaining interval contains its midpoint.
                        foreach (AwayInterval interval in currentIntervals)
                        {
                            if (slotMiddle >= interval.Start &&
                                slotMiddle < interval.End)
                            {
                                isAway = true;
                            }
                        }

                        line += isAway ? "*" : "-";
                        slotMiddle += slotLength;
                    }

                    Console.WriteLine(line);
                    day = day.AddDays(1);
                }

                Console.WriteLine();
            }
        }

        public static void PrintAdjustedIntervalsFromXml(string filePath = "")
        {
            // An empty path means the default saved file; a missing file prints nothing.
            if (filePath == "")
            {
                filePath = Path.Combine(Constants.MyProgramDataFolder, Constants.PresenceInfoXml);
            }

            if (File.Exists(filePath))
            {
                Console.WriteLine("File: {0}", Path.GetFullPath(filePath));
                using (var reader = XmlReader.Create(filePath))
                {
                    // DataContractSerializer does not run the constructor, so the list comes
                    // straight from the XML that GenerateXml saved.
                    var serializer = new DataContractSerializer(typeof(PresenceInfo));
                    var tmp = serializer.ReadObject(reader) as PresenceInfo;
                    tmp.awayIntervals.ForEach(Console.WriteLine);
                }
            }
        }

        /// <summary>
        /// Checks in order that each confidence is 0 to 100, the first interval starts at 0, the
        /// last ends at 604799999999 (the last microsecond of seven days), and each interval has
        /// start below end and begins one microsecond after the previous end, which together mean
        /// the week is covered with no gap or overlap; an empty list throws
        /// InvalidOperationException from First instead.
        /// </summary>
        void ValidateRawIntervals(IReadOnlyList<RawInterval> rawIntervals)
        {
            if (rawIntervals.Any(r => r.Confidence < 0 || 100 < r.Confidence))
            {
                throw new ArgumentOutOfRangeException("Confidence level out of range.");
            }

            if (rawIntervals.First().WeeklyStartOffsetInUs != 0)
            {
                throw new ArgumentOutOfRangeException("WeeklyStartOffsetInUs does NOT begin with 0.");
            }

            if (rawIntervals.Last().WeeklyEndOffsetInUs != 604799999999)
            {
                throw new ArgumentOutOfRangeException("WeeklyEndOffsetInUs does NOT end with 604799999999.");
            }

            //Are the intervals contiguous?
            for (int i = 0; i < rawIntervals.Count; i++)
            {
                if (rawIntervals[i].WeeklyStartOffsetInUs >= rawIntervals[i].WeeklyEndOffsetInUs)
                {
                    throw new ArgumentOutOfRangeException("WeeklyEndOffsetInUs is NOT greater than WeeklyStartOffsetInUs.");
                }

                if (i >= 1 && rawIntervals[i].WeeklyStartOffsetInUs != rawIntervals[i-1].WeeklyEndOffsetInUs + 1)
                {
                    throw new ArgumentOutOfRangeException("Raw intervals NOT contiguous.");
                }
            }

        }

        /// <summary>
        /// The two-hour limit is compared against the total over the whole week, not per day; for
        /// example eight 15-minute intervals at confidence 50 reach two hours. Breaking early
        /// leaves HasNon100Interval correct, since any interval counted here is below 100 and has
        /// already set it.
        /// </summary>
        void UpdatePresenceDataProperties()
        {
            ReportGenerated = DateTime.Now;
            HasNon100Interval = false;
            IsPresenceDataSufficient = false;
            const double limitInHoursPerDay = 2.0;
            TimeSpan awayTimeLength = TimeSpan.FromMinutes(0);
            foreach (AwayInterval awayInterval in awayIntervals)
            {
                if (100 > awayInterval.Confidence)
                {
                    HasNon100Interval = true;
                }

                if (50 >= awayInterval.Confidence)
                {
                    var length = awayInterval.End - awayInterval.Start;
                    awayTimeLength += length;

                    if (TimeSpan.FromHours(limitInHoursPerDay) <= awayTimeLength)
                    {
                        IsPresenceDataSufficient = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Divides the away intervals into a finer grain, with 15 minutes basis.
        /// </summary>
        List<AwayInterval> MakeGriddedAwayIntervals()
        {
            List<AwayInterval> ret = new List<AwayInterval>();
            foreach (AwayInterval awayInterval in awayIntervals)
            {
                TimeSpan slotStart = awayInterval.Start;
                // Consecutive slots keep the parent's confidence and order, so the list stays
                // contiguous; an hour from 01:00 yields 01:00-01:15 through 01:45-02:00.
                for (TimeSpan i = awayInterval.Start + TimeSpan.FromMinutes(15); i <= awayInterval.End; i += TimeSpan.FromMinutes(15))
                {
                    AwayInterval addition = new AwayInterval { Start = slotStart, End = i, Confidence = awayInterval.Confidence };
                    ret.Add(addition);
                    slotStart += TimeSpan.FromMinutes(15);
                }
            }

            return ret;
        }

        /// <summary>
        /// Run-length merge: start, end and confidence describe the current run, which grows while
        /// confidence matches and is flushed when it changes and again at the last slot, so slots
        /// at 50, 50, 75, 50 give three intervals. The slots must be in time order, since
        /// awayIntervals is cleared and rebuilt from them.
        /// </summary>
        void BuildConnectedAwayIntervals(IReadOnlyList<AwayInterval> griddedIntervals)
        {
            awayIntervals.Clear();

            TimeSpan start = griddedIntervals.First().Start;
            TimeSpan end = griddedIntervals.First().End;
            int confidence = griddedIntervals.First().Confidence;
            for (int i = 1; i < griddedIntervals.Count(); i++)
            {
                var current = griddedIntervals[i];
                if (current.Confidence == confidence)
                {
                    end = current.End;
                }
                else
                {
                    var addition = new AwayInterval {Start = start, End = end, Confidence = confidence};
                    awayIntervals.Add(addition);
                    start = current.Start;
                    end = current.End;
                    confidence = current.Confidence;
                }

                if (i == griddedIntervals.Count() - 1)
                {
                    var addition = new AwayInterval { Start = start, End = end, Confidence = confidence };
                    awayIntervals.Add(addition);
                }
            }
        }

        /// <summary>
        /// Steps confidence one level up the ladder 0, 25, 50, 75, 100, or from 33 to 66; any other
        /// value, including 66 and 100, becomes 100.
        /// </summary>
        int IncrementConfidence(int original)
        {
            switch (original)
            {
                case 0:
                case 25:
                case 50:
                case 75:
                    return original + 25;
                case 33:
                    return original + 33;
                default:
                    return 100;
            }
        }
    }
}
